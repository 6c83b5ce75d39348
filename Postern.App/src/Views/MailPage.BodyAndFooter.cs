using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Postern.App.Services;
using Postern.App.Services.Updates;
using Postern.App.Views.Settings;
using Postern.Core.Commands;
using Postern.Core.Models;
using Postern.Core.Rendering;
using Windows.System;
using Windows.UI;

namespace Postern.App.Views;

public sealed partial class MailPage : ICommandContext
{
    // --- Rendering -------------------------------------------------------

    /// <summary>
    /// Initialise the WebView off the UI constructor. A locked /browser-data (another
    /// Postern instance running) must not crash this window.
    /// </summary>
    private async Task InitBodyCoreAsync()
    {
        try
        {
            // The setup itself (one shared environment, the locked-down settings, the navigation
            // rules) is InitializeBodyAsync's, which shows its own message when it fails; what
            // this adds is the catch-up render below.
            await InitializeBodyAsync();
            if (!_bodyReady) return;
            var current = _s.Body;
            // A body may have arrived while the WebView was starting. It is applied only if its
            // generation is non-zero and it belongs to the thread that is still open; otherwise
            // the default view stays.
            if (current.generation != 0 && current.uid == _s.UidOf(_s.OpenThreadId))
            {
                Log.Info($"Body ready: apply gen={current.generation} (html={current.body.Html is { Length: > 0 }}, text={current.body.Text?.Length ?? 0})");
                await RenderAsync(current.body);
            }
            else
            {
                Log.Info($"Body ready: keep default. gen={current.generation}, currentUid={current.uid}, openUid={_s.UidOf(_s.OpenThreadId)}");
            }
        }
        catch (Exception ex)
        {
            Log.Error("Body viewer init failed", ex);
            ShowBodyMessage("The message viewer could not start. Close other Postern windows and reopen this message.");
        }
    }

    private static Task<CoreWebView2Environment> CreateBodyEnvironmentAsync()
    {
        // The data folder is created first so the WebView never has to create its own user-data
        // folder.
        Directory.CreateDirectory(AppPaths.WebViewData);
        var options = new CoreWebView2EnvironmentOptions
        {
            // No background traffic, sync or SmartScreen lookups from the WebView.
            AdditionalBrowserArguments = "--disable-background-networking --disable-sync --disable-features=msSmartScreenProtection",
        };
        return CoreWebView2Environment.CreateWithOptionsAsync(null, AppPaths.WebViewData, options).AsTask();
    }

    private async Task RenderAsync(MessageBody body)
    {
        await InitBodyAsync();
        if (!_bodyReady)
        {
            return;
        }

        var dark = ActualTheme == ElementTheme.Dark;
        // A null result means the body is past the renderer's size cap. It never means an empty
        // message.
        var html = MailDocument.Build(body, _s.Api?.BaseUrl, dark);
        if (html == null)
        {
            // Past the renderer's size cap: show as text, never as markup.
            var text = body.Text;
            ShowBodyMessage(string.IsNullOrEmpty(text)
                ? "This message is too large to show here."
                : text);
            return;
        }

        BodyMessagePanel.Visibility = Visibility.Collapsed;
        Body.Visibility = Visibility.Visible;
        // HTML mail is authored for a white ground; plain text in dark mode gets a dark
        // backdrop, or the window flashes white between navigations.
        Body.DefaultBackgroundColor = string.IsNullOrEmpty(body.Html) && dark
            ? Color.FromArgb(0xFF, 0x20, 0x20, 0x20)
            : Microsoft.UI.Colors.White;
        // Set immediately before the navigation so that NavigationStarting lets this one through.
        _internalNavigation = true;
        Body.CoreWebView2.NavigateToString(html);
    }

    private void ShowBodyMessage(string text)
    {
        Body.Visibility = Visibility.Collapsed;
        // The skeleton and the retry button are hidden so that only the message text stays
        // visible.
        ShowBodySkeleton(on: false);
        BodyMessage.Text = text;
        BodyRetry.Visibility = Visibility.Collapsed;
        BodyMessagePanel.Visibility = Visibility.Visible;
    }

    private static void OpenExternal(string uri)
    {
        // Anything MailDocument does not count as an external link is dropped without any notice.
        // The navigation has already been cancelled by this point.
        if (!MailDocument.IsExternalLink(uri))
        {
            return;
        }
        // Fire-and-forget, so the handler does not wait for the external app to open.
        _ = Launcher.LaunchUriAsync(new Uri(uri));
    }

    // --- Footer / sign-out ------------------------------------------------

    private void OpenHub() => _ = Launcher.LaunchUriAsync(_s.Account.Hub);

    /// <summary>
    /// Top-level button: putting Settings in the command bar's footer slot hid it behind the
    /// window's title-bar buttons at min window width.
    /// </summary>
    private void OnOpenHub(object sender, RoutedEventArgs e) => OpenHub();

    /// <summary>
    /// Behind the command bar's ... at every width now — the footer slot collided with
    /// the title bar at min window width.
    /// </summary>
    private void OnOpenSettings(object sender, RoutedEventArgs e)
        => SettingsWindow.Open(_s, null);

    /// <summary>
    /// Hidden until a download is verified and staged; the tooltip names the new release.
    /// </summary>
    private void UpdateUpdateLink()
    {
        var updater = Updater.Current;
        var ready = updater.State == UpdateState.Ready;
        UpdateLink.Visibility = ready ? Visibility.Visible : Visibility.Collapsed;
        if (ready)
            ToolTipService.SetToolTip(UpdateLink,
                $"Postern {updater.NewVersion} is ready. Restart Postern to install it.");
    }

    private void OnRestartToUpdate(object sender, RoutedEventArgs e) => Updater.Current.RestartToUpdate();

    private void OnOpenLogs(object sender, RoutedEventArgs e)
    {
        // Creating the folder first makes sure a folder exists to open, even before anything has
        // been logged.
        Directory.CreateDirectory(AppPaths.Logs);
        _ = Launcher.LaunchFolderPathAsync(AppPaths.Logs);
    }

    private async void OnSignOut(object sender, RoutedEventArgs e)
    {
        // The session's sign-out finishes before the sign-in view is shown.
        await _s.SignOutAsync();
        AppServices.ShowSignIn();
    }


    // --- Compose ---------------------------------------------------------

    private void OnNewMessage(object sender, RoutedEventArgs e) => NewMessage();

    private void OnNewMessageAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        // The accelerator is marked handled, so the key is not also processed elsewhere.
        args.Handled = true;
        NewMessage();
    }

    /// <summary>
    /// Sees sends started anywhere in the process — a reply from the conversation window must
    /// reach this list, just as 2b.2 needed the same path to exist at all.
    /// </summary>
    private void OnComposeNotice(AppSession s, ComposeNotice n)
    {
        // Notices can come from any session in the process. Only those for this page's session are
        // acted on.
        if (!ReferenceEquals(s, _s))
        {
            return;
        }

        // A Ms of zero or less passes null, leaving ShowNote to use its default duration.
        ShowNote(n.Text, n.Error, n.Ms > 0 ? n.Ms : null, n.ActionLabel, n.Action);
        if (IsSpecialView)
        {
            _ = LoadSpecialAsync();       // left both special views stale after a send
        }
        _ = LoadDraftCountsAsync();        // sync runs on its own cadence; don't wait for it (2e.6c)
    }

    // --- Dev targets -------------------------------------------------------

    /// <summary>Drives the shell without a pointer or keyboard — see DevTarget.</summary>
    public async void OpenDevTarget(string what, string arg)
    {
        Log.Info($"dev: open {what} {arg}");
        switch (what)
        {
            // An arg of null, "new" or empty starts a blank message. Any other arg is passed as
            // the compose argument for the first listed thread.
            case "compose" when arg is null or "new" or "":
                NewMessage();
                break;
            case "compose":
            {
                // Each thread-based target uses the first thread in the store and does nothing if
                // the store has none.
                var id = await FirstThreadIdAsync();
                if (id != null)
                {
                    await ComposeForThreadAsync(id, arg);
                }
                break;
            }
            case "palette":
                await OpenPaletteAsync();
                break;
            case "shortcuts":
                await ShowShortcutsAsync();
                break;
            case "conversation":
            {
                var id = await FirstThreadIdAsync();
                if (id != null)
                {
                    // The third argument is false here and true for "print"; the two cases differ
                    // only in that value.
                    ConversationWindow.Open(_s, id, false);
                }
                break;
            }
            case "print":
            {
                var id = await FirstThreadIdAsync();
                if (id != null)
                {
                    ConversationWindow.Open(_s, id, true);
                }
                break;
            }
        }
    }

    private async Task<string?> FirstThreadIdAsync()
    {
        var store = await _s.GetStoreAsync();
        // Arguments 1 and 0 request a single row at offset 0.
        var rows = await store.ListThreadsAsync(1, 0);
        return rows.FirstOrDefault()?.ThreadId;
    }

    // --- Smoke test ------------------------------------------------------

    public bool SmokeReport()
    {
        var rows = _threads?.RowCount ?? 0;
        Log.Info($"smoke: nav items={_nav.Count} (mailboxes={_nav.Count(n => n.Kind == NavKind.Mailbox)}, folders={_nav.Count(n => n.Kind == NavKind.Folder)}, spaces={_nav.Count(n => n.Kind == NavKind.Space)})");
        Log.Info($"smoke: list '{_listTitle}' threads={rows} first='{_threads?.Rows.FirstOrDefault()?.Subject}'");
        Log.Info($"smoke: reading pane thread={_shownThreadId} messages={_detail?.Messages.Count} body={_lastBodyResult} webview={_bodyReady}");
        // A pass needs at least one listed thread, a ready WebView and a last body result of "ok".
        return rows > 0 && _bodyReady && _lastBodyResult == "ok";
    }

    public async Task SmokeOpenFirstAsync()
    {
        var rows = await LoadCurrentViewAsync();
        if (rows.Count > 0)
        {
            // Opens only the first row. Nothing is opened when the current view is empty.
            await OpenThreadAsync(rows[0].ThreadId);
        }
    }
}

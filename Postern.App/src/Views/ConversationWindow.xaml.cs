/*
 * Opens one conversation in a window of its own and renders all its messages as a single HTML
 * string in a WebView2 that is locked down against script, downloads, permissions and outside
 * navigation. The constructor builds the title bar, the images bar and a card holding the web
 * view, a message text and a busy ring, and then starts LoadAsync. LoadAsync fetches the thread
 * and each message body, builds the document with MailDocument.BuildConversation, sets up the web
 * view through InitWebAsync the first time, and navigates to the string. The _internal flag is set
 * just before that navigation so the NavigationStarting handler lets it through and cancels every
 * other navigation. When _print is set, the print dialog is raised after a load completes
 * successfully. Theme changes and the "Show images" button both run LoadAsync again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Controls;
using Postern.App.Services;
using Postern.App.Views.Settings;
using Postern.Core.Api;
using Postern.Core.Models;
using Postern.Core.Rendering;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Input;
using Microsoft.Web.WebView2.Core;
using WinRT.Interop;

namespace Postern.App.Views;

/// <summary>
/// Shows a whole conversation, in a window of its own so it can be printed on its own and left open
/// beside the mailbox. It is a WebView2 rendering a sanitised document, with no script, and nothing
/// reaches the network but the local daemon's own attachment and image URLs.
///
/// Bodies are fetched per message, so one body that fails does not blank the whole conversation.
/// </summary>
public sealed class ConversationWindow : Window
{
    /// <summary>
    /// Used only to scale the starting size; a result of zero falls back to a scale of 1.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);
    private readonly AppSession _s;
    private readonly string _threadId;
    /// <summary>
    /// Set when the window is opened to print. It is cleared after the first successful navigation,
    /// so later reloads such as theme changes do not open the dialog again.
    /// </summary>
    private bool _print;

    /// <summary>
    /// Returns without creating a window when the session has no API client, since LoadAsync could
    /// not fetch anything.
    /// </summary>
    public static void Open(AppSession s, string threadId, bool print)
    {
        Log.Info($"conversation window: {threadId} print={print}");
        if (s.Api is null) return;
        new ConversationWindow(s, threadId, print).Activate();
    }

    private readonly Grid _root = new();
    private readonly TextBlock _title = new()
    {
        VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis
    };
    private readonly WebView2 _web = new();
    private readonly InfoBar _images = new()
    {
        IsOpen = false,
        IsClosable = true,
        Severity = InfoBarSeverity.Informational,
        Margin = new Thickness(12, 0, 12, 8),
        Title = "Images from the internet are hidden",
        Message = "They can tell the sender that you opened this message."
    };
    private readonly ProgressRing _busy = new() { IsActive = true, Width = 28, Height = 28 };
    private readonly TextBlock _message = new()
    {
        Visibility = Visibility.Collapsed,
        Margin = new Thickness(24),
        TextWrapping = TextWrapping.Wrap
    };
    /// <summary>
    /// _internal marks the next navigation as the window's own NavigateToString. _ready records
    /// that InitWebAsync has finished setting up the web view, so that setup runs only once.
    /// </summary>
    private bool _internal, _ready;

    private ConversationWindow(AppSession s, string threadId, bool print)
    {
        _s = s;
        _threadId = threadId;
        _print = print;
        Title = "Conversation · Postern";
        SystemBackdrop = new Microsoft.UI.Xaml.Media.MicaBackdrop();

        // The client's own title bar, so the window reads as part of it and not a plain frame.
        ExtendsContentIntoTitleBar = true;
        AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Tall;
        // If the icon is missing or cannot be read, the window keeps the default icon.
        try { AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Postern.ico")); }
        catch { }

        // The size is in device-independent pixels, scaled to the window's DPI.
        var dpi = GetDpiForWindow(WindowNative.GetWindowHandle(this));
        // At 144 DPI the scale is 1.5, so the window opens at 1350 by 1140 physical pixels.
        var scale = dpi > 0 ? dpi / 96.0 : 1.0;
        AppWindow.Resize(new Windows.Graphics.SizeInt32((int)(900 * scale), (int)(760 * scale)));

        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The rows are the title bar, then the images bar, which takes no height while closed,
        // then the card, which fills the remaining space.
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var bar = new Grid
        {
            Height = 48,
            Padding = new Thickness(16, 0, 0, 0),
            ColumnSpacing = 12
        };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // This last column holds nothing and keeps 150 pixels at the right end of the bar free of
        // content.
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });

        // Reads as the app, not as a plain dialog: the logo and title up the left.
        var mark = new Image
        {
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center
        };
        try { mark.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri("ms-appx:///Assets/Postern-256.png")); }
        catch { }
        bar.Children.Add(mark);

        _title.Style = SettingsUi.StyleRes("CaptionTextBlockStyle");
        _title.Text = "Conversation";
        AutomationProperties.SetAutomationId(_title, "ConversationTitle");
        Grid.SetColumn(_title, 1);
        bar.Children.Add(_title);

        var printButton = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    new FontIcon { Glyph = "\uE749", FontSize = 14 },
                    new TextBlock { Text = "Print" }
                }
            },
            Background = Ui.Transparent,
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetAutomationId(printButton, "ConversationPrint");
        ToolTipService.SetToolTip(printButton, "Print this conversation (Ctrl+P)");
        printButton.Click += (_, _) => Print();
        Grid.SetColumn(printButton, 2);
        bar.Children.Add(printButton);
        _root.Children.Add(bar);

        var imagesButton = new Button { Content = "Show images" };
        AutomationProperties.SetAutomationId(imagesButton, "ConversationImages");
        // The bar is closed first, then the load runs with "load" to ask for remote content.
        // Because that load does not pass null, it leaves the bar closed.
        imagesButton.Click += async (_, _) =>
        {
            _images.IsOpen = false;
            await LoadAsync("load");
        };
        _images.ActionButton = imagesButton;
        Grid.SetRow(_images, 1);
        _root.Children.Add(_images);

        var card = new Grid
        {
            Margin = new Thickness(12, 0, 12, 12),
            CornerRadius = new CornerRadius(8),
            Background = SettingsUi.Res("LayerFillColorDefaultBrush"),
            BorderThickness = new Thickness(1),
            BorderBrush = SettingsUi.Res("CardStrokeColorDefaultBrush")
        };
        AutomationProperties.SetAutomationId(_web, "ConversationBody");
        AutomationProperties.SetName(_web, "Conversation");
        _web.DefaultBackgroundColor = Colors.Transparent;
        card.Children.Add(_web);
        // In a Grid, later children draw on top, so the ring sits over the message text and the
        // web view while a load runs.
        card.Children.Add(_message);
        card.Children.Add(_busy);
        Grid.SetRow(card, 2);
        _root.Children.Add(card);

        var printAccelerator = new KeyboardAccelerator
        {
            Key = Windows.System.VirtualKey.P,
            Modifiers = Windows.System.VirtualKeyModifiers.Control
        };
        printAccelerator.Invoked += (_, e) =>
        {
            e.Handled = true;
            Print();
        };
        _root.KeyboardAccelerators.Add(printAccelerator);

        var close = new KeyboardAccelerator
        {
            Key = Windows.System.VirtualKey.W,
            Modifiers = Windows.System.VirtualKeyModifiers.Control
        };
        close.Invoked += (_, e) =>
        {
            e.Handled = true;
            Close();
        };
        _root.KeyboardAccelerators.Add(close);

        Content = _root;
        SetTitleBar(bar);
        AppTheme.Register(this);
        _root.ActualThemeChanged += (_, _) =>
        {
            // Re-set the card's brushes, then re-render so the markup's own colours follow the theme.
            card.Background = SettingsUi.Res("LayerFillColorDefaultBrush");
            card.BorderBrush = SettingsUi.Res("CardStrokeColorDefaultBrush");
            // The reload passes null, as the first load does, and the page is rebuilt with the new
            // dark or light setting.
            _ = LoadAsync(null);
        };
        _ = LoadAsync(null);
    }

    /// <summary>
    /// Later calls return true at once through _ready. If setup fails, the runtime message replaces
    /// the page and the method returns false. Since _ready stays false in that case, the next load
    /// tries again.
    /// </summary>
    private async Task<bool> InitWebAsync()
    {
        if (_ready) return true;
        try
        {
            var env = await WebViewEnv.GetAsync();
            await _web.EnsureCoreWebView2Async(env);
            var core = _web.CoreWebView2;
            var settings = core.Settings;
            settings.IsScriptEnabled = false;
            settings.AreDefaultScriptDialogsEnabled = false;
            settings.IsWebMessageEnabled = false;
            settings.AreDevToolsEnabled = false;
            settings.AreHostObjectsAllowed = false;
            settings.IsStatusBarEnabled = false;
            settings.IsGeneralAutofillEnabled = false;
            settings.IsPasswordAutosaveEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.IsSwipeNavigationEnabled = false;
            settings.IsZoomControlEnabled = true;

            // The page's only network is the attachment and image URLs it names, and those belong to
            // the local client API and nowhere else. Cancel everything else the page tries to fetch.
            WebViewEnv.AllowOnlyEngine(core, env, () => _s.Api);
            core.NavigationStarting += (sender, e) =>
            {
                // The first navigation after _internal is set is the document from
                // NavigateToString. Clearing the flag here means any later navigation, such as a
                // clicked link, is cancelled. External links then open in the default handler
                // instead of replacing the conversation.
                if (_internal) { _internal = false; return; }
                e.Cancel = true;
                if (MailDocument.IsExternalLink(e.Uri))
                    _ = Windows.System.Launcher.LaunchUriAsync(new Uri(e.Uri));
            };
            core.NewWindowRequested += (sender, e) =>
            {
                // Marking the request handled stops WebView2 from opening a window of its own.
                // Links aimed at a new window get the same check as ordinary navigations.
                e.Handled = true;
                if (MailDocument.IsExternalLink(e.Uri))
                    _ = Windows.System.Launcher.LaunchUriAsync(new Uri(e.Uri));
            };
            core.DownloadStarting += (_, e) => e.Cancel = true;
            core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;

            // Keep only the context menu entries that cannot lead out of the window.
            core.ContextMenuRequested += (_, e) =>
            {
                var keep = new HashSet<string> { "copy", "selectAll", "copyLinkLocation", "copyImage", "copyImageLocation", "print" };
                // The loop walks backwards so that RemoveAt does not shift items it has not
                // checked yet. With menu items [copy, inspect, print], "inspect" is removed and
                // the other two stay.
                for (var i = e.MenuItems.Count - 1; i >= 0; i--)
                    if (!keep.Contains(e.MenuItems[i].Name)) e.MenuItems.RemoveAt(i);
            };
            core.NavigationCompleted += (_, e) =>
            {
                // The ring is hidden after every completed navigation. If the navigation failed,
                // _print stays set, so a later successful load still prints.
                _busy.IsActive = false;
                _busy.Visibility = Visibility.Collapsed;

                // Opened to print: show the print dialog once the conversation has loaded.
                if (_print && e.IsSuccess)
                {
                    _print = false;
                    // The call is queued rather than made directly, so the dialog opens after this
                    // completion handler has returned.
                    DispatcherQueue.TryEnqueue(Print);
                }
            };
            _ready = true;
            return true;
        }
        catch (Exception ex)
        {
            Log.Info("conversation window: WebView2 failed: " + ex.Message);
            ShowMessage("Postern needs the Microsoft Edge WebView2 Runtime to show messages. It comes with Windows 11; install it from microsoft.com/edge/webview2.");
            return false;
        }
    }

    private void Print()
    {
        // Does nothing until the web view is set up, so Ctrl+P pressed during the first load is
        // ignored. A window opened to print relies on _print instead.
        if (!_ready || _web.CoreWebView2 is null) return;
        try { _web.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.Browser); }
        catch (Exception ex) { Log.Info("conversation window: print: " + ex.Message); }
    }

    private void ShowMessage(string text)
    {
        // The ring is hidden because no navigation will follow to hide it.
        _busy.Visibility = Visibility.Collapsed;
        _message.Text = text;
        _message.Visibility = Visibility.Visible;
        _web.Visibility = Visibility.Collapsed;
    }

    /// <param name="remote">The API's remoteContent value; null asks the daemon not to reach out.</param>
    private async Task LoadAsync(string? remote)
    {
        // With no API client there is nothing to load, and the window stays as it is.
        if (_s.Api is not { } api) return;
        try
        {
            var detail = await api.GetThreadAsync(_threadId);
            var subject = string.IsNullOrWhiteSpace(detail.Thread.Subject) ? "(no subject)" : detail.Thread.Subject;
            _title.Text = subject;
            Title = subject + " · Postern";

            var messages = detail.Messages.Where(m => !m.IsDraft).ToList();
            // Drafts are left out unless every message in the thread is a draft. In that case all
            // messages are shown, rather than an empty page.
            if (messages.Count == 0) messages = detail.Messages;

            // One request per body: a body that fails leaves that message empty rather than taking
            // the conversation down with it.
            var bodies = await Task.WhenAll(messages.Select(async m =>
            {
                try
                {
                    // The thread detail already carries the newest body; no second request for it.
                    return remote is null && detail.NewestBody is { } newest && newest.MessageId == m.Id
                        ? newest
                        : await api.GetMessageBodyAsync(m.Id, remote);
                }
                catch (PosternApiException ex)
                {
                    // An API error leaves this message's body as null, and that null is passed on
                    // to the document builder in the message's place.
                    Log.Info($"conversation window: body {m.Id}: {ex.Message}");
                    return null;
                }
            }));

            // The bar opens only on a load that did not ask for remote content and where at least
            // one body reports "blocked".
            _images.IsOpen = remote is null && bodies.Any(b => b?.RemoteContent == "blocked");

            // Task.WhenAll returns its results in the order of the input, so bodies[i] belongs to
            // messages[i]. To and Cc become null when empty, and only attachments that are not
            // inline are listed, by file name.
            var parts = messages.Select((m, i) => new MailDocument.ConversationPart(
                Format(m.From),
                m.To.Count > 0 ? string.Join(", ", m.To.Select(Format)) : null,
                m.Cc.Count > 0 ? string.Join(", ", m.Cc.Select(Format)) : null,
                Ui.LongDate(m.Date),
                bodies[i],
                m.Attachments.Where(a => !a.Inline).Select(a => a.Filename).ToList())).ToList();

            // The page takes the window's current theme.
            var dark = _root.ActualTheme == ElementTheme.Dark;
            var doc = MailDocument.BuildConversation(subject, parts, api.BaseUrl, dark);
            // A null document means the builder declined to render the conversation, so the window
            // shows a message instead.
            if (doc is null)
            {
                ShowMessage("This conversation is too large to show in one window.");
                return;
            }

            // The web view is set up only after the document has been built. An API error or an
            // oversized conversation therefore does not start WebView2.
            if (!await InitWebAsync()) return;
            _message.Visibility = Visibility.Collapsed;
            _web.Visibility = Visibility.Visible;
            // This is set right before NavigateToString so that NavigationStarting lets exactly
            // this navigation through.
            _internal = true;
            _web.CoreWebView2.NavigateToString(doc);
        }
        catch (PosternApiException ex)
        {
            Log.Info("conversation window: " + ex.Message);
            ShowMessage("Couldn't open the conversation. " + ex.Message);
        }
    }

    /// <summary>
    /// An address with a name becomes "Name &lt;email&gt;". A blank or whitespace-only name gives
    /// the bare email address.
    /// </summary>
    private static string Format(Address a)
        => string.IsNullOrWhiteSpace(a.Name) ? a.Email : $"{a.Name} <{a.Email}>";
}

using System.Text.Json.Nodes;
using Postern.Core.Api;
using Postern.Core.Settings;

using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Postern.App.Views.Settings;

// **Connect a device**. Creates a single-use code and renders it the way the Account
// window did — the spec QR from `qr`, the code in groups, the link, and a countdown that
// asks for a new code when it lapses.
public static class PairDeviceDialog
{
    // The app for each platform, linked from here so a new user need not hunt for one. There
    // are no store listings yet, so this is the releases page rather than a store URL.
    private static readonly (string Key, string Label)[] AppLinks =
    [
        ("ios", "iPhone"),
        ("android", "Android"),
        ("mac", "Mac"),
        ("windows", "Windows"),
        ("linux", "Linux"),
    ];

    private const string DownloadsPage = "https://downloads.example/releases/latest";

    // The open dialog, and a task that completes once it has closed, so that another dialog
    // can wait for this one to be gone before it opens.
    private static ContentDialog? _open;
    private static Task _closed = Task.CompletedTask;

    // Closes this dialog if it is open, so approving somebody signing in is never behind the
    // code that was being shown for another device.
    public static async Task CloseAsync()
    {
        _open?.Hide();
        await _closed;
    }

    public static async Task ShowAsync(SettingsContext ctx)
    {
        // Only one pairing dialog at a time; a second call while one is open returns at once
        // without waiting for it.
        if (_open != null) return;

        var qrHost = new Border
        {
            Width = 200, Height = 200,
            CornerRadius = new CornerRadius(8),
        };
        AutomationProperties.SetAutomationId(qrHost, "pair-qr");

        var codeText = new TextBlock
        {
            Text = "····-····",
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            FontSize = 26,
            FontWeight = FontWeights.SemiBold,
            IsTextSelectionEnabled = true,
        }.WithId("pair-code", "Code");
        var hint = SettingsUi.Caption("Getting a code…");
        AutomationProperties.SetAutomationId(hint, "pair-countdown");
        // Holds the last server response; null means no usable code, which Tick shows as "Getting
        // a code…" and the copy button reads as nothing to copy.
        JsonNode? code = null;
        var copy = SettingsUi.Button("Copy link", () => { if (AccountKit.Str(code, "url") is { } u) ctx.Copy(u, "Link copied"); },
            glyph: Glyphs.Copy, id: "pair-copy-link");
        // A placeholder so the button can be built before GetCodeAsync exists; it is replaced
        // further down, and until then a click does nothing.
        var newCode = () => { };
        var fresh = SettingsUi.Button("New code", () => newCode(), glyph: Glyphs.Refresh, id: "pair-new-code");

        var codePanel = SettingsUi.VStack(8,
            SettingsUi.Caption("Code"), codeText, hint, copy, fresh);
        codePanel.VerticalAlignment = VerticalAlignment.Center;
        codePanel.MinWidth = 190;                              // enough for the long link

        var box = new Grid { ColumnSpacing = 24 };
        box.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        box.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        box.Children.Add(qrHost);
        Grid.SetColumn(codePanel, 1);
        box.Children.Add(codePanel);

        var retry = new Button { Content = "Try again" };
        AutomationProperties.SetAutomationId(retry, "pair-retry");
        var error = SettingsUi.Info("Couldn't create a code.", "", InfoBarSeverity.Error,
            id: "pair-error", action: retry);
        error.IsOpen = false;
        error.Visibility = Visibility.Collapsed;

        var panel = SettingsUi.VStack(16,
            SettingsUi.Text(
                "Scan this with the Postern app on your phone, or open the link on another computer. Then approve the sign-in here.",
                "BodyTextBlockStyle", secondary: true),
            error, box, GetTheApp(ctx));

        var dialog = SettingsUi.Dialog("Connect a device", panel, "Done", width: 520)
            .WithId("pair-dialog");

        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Increases on every request and again on close; a response whose number no longer matches
        // is dropped, so a slow earlier request cannot overwrite a newer code or a closed dialog.
        var attempt = 0;
        DateTimeOffset? expires = null;
        void ShowQr(UIElement child)
        {
            qrHost.Background = SettingsUi.Res("CardBackgroundFillColorSecondaryBrush");
            qrHost.BorderBrush = SettingsUi.Res("CardStrokeColorDefaultBrush");
            qrHost.BorderThickness = new Thickness(1);
            qrHost.Child = child;
        }

        // Called once a second while the timer runs, and directly after each state change so the
        // text never waits up to a second to catch up.
        void Tick()
        {
            if (code == null || expires is not { } at)
            {
                hint.Text = "Getting a code…";
                copy.Visibility = Visibility.Collapsed;
                fresh.Style = SettingsUi.StyleRes("DefaultButtonStyle");
                return;
            }
            // Rounded and clamped at zero, so 89.6 s left shows "1:30", and a clock past expiry
            // counts as 0 and never as a negative.
            var left = (int)Math.Max(0, Math.Round((at - DateTimeOffset.UtcNow).TotalSeconds));
            if (left > 0)
            {
                hint.Text = $"Works for another {left / 60}:{left % 60:00}";
                copy.Visibility = Visibility.Visible;
                return;
            }
            // The timer stops here, so the expired view is drawn once, and only New code starts it
            // again, through GetCodeAsync.
            timer.Stop();
            var expiredText = SettingsUi.Text("This code has expired", "BodyTextBlockStyle", secondary: true);
            expiredText.HorizontalAlignment = HorizontalAlignment.Center;
            expiredText.VerticalAlignment = VerticalAlignment.Center;
            expiredText.TextAlignment = TextAlignment.Center;
            expiredText.Foreground = SettingsUi.Res("TextFillColorSecondaryBrush");
            ShowQr(expiredText);
            hint.Text = "Get a new code to continue.";
            copy.Visibility = Visibility.Collapsed;
            fresh.Style = SettingsUi.StyleRes("AccentButtonStyle");
        }
        timer.Tick += (_, _) => Tick();

        async Task GetCodeAsync()
        {
            // Taken before the first await, so this call keeps its own number even if another
            // request starts in the meantime.
            var mine = ++attempt;
            // Cleared first so that while the request is pending Tick shows the waiting state and
            // the copy button cannot copy the old link.
            code = null; expires = null;
            timer.Stop();
            error.IsOpen = false; error.Visibility = Visibility.Collapsed;
            box.Visibility = Visibility.Visible;
            codeText.Text = "····-····";
            ShowQr(new ProgressRing { IsActive = true, Width = 32, Height = 32,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            Tick();
            try
            {
                var data = await ctx.Api.SendJsonAsync(HttpMethod.Post, "/api/v1/pairing", null);
                // A newer request or a close has started since this one began, so this result is
                // stale and is thrown away.
                if (mine != attempt) return;
                code = data;
                expires = SettingsText.Date(data?["expiresAt"]);
                codeText.Text = AccountKit.Str(data, "code") ?? "";
                // Prefers the server's QR markup and falls back to drawing the link itself; if
                // both are missing an empty string goes to the renderer, and if that throws the
                // catch below shows a text hint instead.
                var svg = AccountKit.Str(data, "qr") ?? AccountKit.Str(data, "url") ?? "";
                try
                {
                    // The placeholder frame is removed before the real QR is put in.
                    qrHost.Background = null; qrHost.BorderThickness = new Thickness(0);
                    qrHost.Child = SettingsUi.Qr(svg, 200);
                }
                catch { ShowQr(SettingsUi.Caption("The QR code couldn't be drawn. Use the code or the link instead.")); }
                Tick();
                if (PairDeviceDialog._open != null) timer.Start();   // not running on a dialog they can't see
            }
            catch (Exception e)
            {
                // Stale failures are dropped for the same reason as stale successes, so an old
                // error cannot cover a code that already arrived.
                if (mine != attempt) return;
                error.Message = SettingsText.ErrorText(e);
                error.IsOpen = true; error.Visibility = Visibility.Visible;
                box.Visibility = Visibility.Collapsed;
            }
        }
        newCode = () => _ = GetCodeAsync();
        retry.Click += (_, _) => _ = GetCodeAsync();

        // Completed in the finally block whether the dialog closes normally or throws, so
        // CloseAsync callers never wait forever.
        var closed = new TaskCompletionSource();
        _open = dialog;
        _closed = closed.Task;
        // Stops the countdown as soon as the dialog closes, before ShowDialogAsync returns to the
        // finally block.
        dialog.Closed += (_, _) => timer.Stop();
        try
        {
            // Not awaited: the request runs while the dialog is showing, and the attempt check is
            // what ties its result back to this dialog.
            _ = GetCodeAsync();
            await ctx.ShowDialogAsync(dialog);
        }
        finally
        {
            timer.Stop();
            attempt++;              // an in-flight request must not repopulate a closed dialog
            _open = null;
            closed.TrySetResult();
        }
    }

    // "No app yet? iPhone / Android / Mac / Windows / Linux" — *under* the whole panel, with an
    // icon of its own. The builds are not in the app stores yet, so the releases page stands in
    // until the per-platform store listings exist.
    private static UIElement GetTheApp(SettingsContext ctx)
    {
        var icon = SettingsUi.Icon(Glyphs.Download, 14);
        icon.Foreground = SettingsUi.Res("TextFillColorSecondaryBrush");
        var row = SettingsUi.HStack(12,
            icon,
            SettingsUi.Caption("No app yet?"));
        foreach (var (key, label) in AppLinks)
        {
            var link = SettingsUi.Link(label, () => ctx.OpenUrl(DownloadsPage), id: "pair-get-app-" + key);
            link.FontSize = 12;
            row.Children.Add(link);
        }
        AutomationProperties.SetAutomationId(row, "pair-get-app");
        return row;
    }
}

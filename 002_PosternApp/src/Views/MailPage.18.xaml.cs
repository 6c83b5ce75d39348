using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Windows.System;
using Postern.Core.Commands;
using Postern.App.Services;
using Postern.Core.Models;
using Postern.App.Views.Settings;
using Postern.Core.Settings;

namespace Postern.App.Views;


public sealed partial class MailPage : UserControl, ICommandContext
{
    // Shows the attachment in a dialog sized to the window; the body shows a
    // progress ring until the preview is loaded once the dialog has opened.
    async Task Open(Attachment a)
    {
        // Without an API client or a XamlRoot the preview silently does nothing, because the
        // dialog needs both to show and load.
        if (_s.Api is null || XamlRoot is null) return;
        var item = new AttachmentItem(a);
        Log.Info("attachment: preview " + Path.GetExtension(item.Name));
        var rootSize = XamlRoot.Size;
        // Width and height follow the window less a margin, but never go below 360 by 300. For
        // example, a 1000 by 700 window gives 880 by 560, and the body below the header is then
        // 504 high.
        var width = Math.Max(360, rootSize.Width - 120);
        var height = Math.Max(300, rootSize.Height - 140);
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot, RequestedTheme = ActualTheme,
        };
        dialog.Padding = new Thickness(0);
        // The dialog's own maximums sit 48 above the body size, so the dialog template does not
        // cap the content narrower or shorter than the body asks for.
        dialog.Resources["ContentDialogMaxWidth"] = width + 48;
        dialog.Resources["ContentDialogMaxHeight"] = height + 48;
        dialog.Resources["ContentDialogPadding"] = new Thickness(12);

        var title = new TextBlock { Text = item.Name, Style = SettingsUi.StyleRes("BodyStrongTextBlockStyle"), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(title, "PreviewTitle");
        var size  = new TextBlock { Text = item.SizeText, Style = SettingsUi.StyleRes("CaptionTextBlockStyle"), VerticalAlignment = VerticalAlignment.Center, Foreground = SettingsUi.Res("TextFillColorSecondaryBrush") };
        var open  = IconButton("\uE8A7", null, "Open " + item.Name, "PreviewOpen");
        var dl    = IconButton("\uE74E", "Download", "Download " + item.Name, "PreviewDownload");
        var close = IconButton("\uE711", null, "Close (Esc)", "PreviewClose");
        // the close control is not named by its tooltip for screen readers; the glyph is modest,
        // so label it explicitly rather than shipping the icon as the whole interface
        AutomationProperties.SetName(close, "Close");

        open.Click += async (_, _) => await OpenNativeInPlaceAsync(a);
        dl.Click += (_, _) => dialog.Hide();
        close.Click += (_, _) => dialog.Hide();

        var layout = new Grid
        {
            ColumnSpacing = 10,
        };
        foreach (var w in new GridLength[] {GridLength.Auto, GridLength.Auto, new(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto, GridLength.Auto})
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = w });
        // The title column is capped at 60% of the width, so a long file name ends in an ellipsis
        // instead of pushing the buttons out of view.
        layout.ColumnDefinitions[0].MaxWidth = width * 0.6;
        int column = 0;
        foreach (var fe in new FrameworkElement[] { title, size })
        {
            Grid.SetColumn(fe, column++);
            layout.Children.Add(fe);
        }
        // Column 2 is the star spacer, so the three buttons start at column 3 and stay
        // right-aligned.
        column = 3;
        foreach (var fe in new FrameworkElement[] { open, dl, close })
        {
            Grid.SetColumn(fe, column++);
            layout.Children.Add(fe);
        }

        var body = new Grid
        {
            Width  = width,
            Height = height - 56,
        };
        var ring = new ProgressRing { IsActive = true, Width = 28, Height = 28 };
        AutomationProperties.SetName(ring, "Loading " + item.Name);
        body.Children.Add(ring);

        var surface = new Grid { RowSpacing = 10 };
        surface.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        surface.RowDefinitions.Add(new RowDefinition());
        surface.Children.Add(layout);
        Grid.SetRow(body, 1);
        surface.Children.Add(body);
        dialog.Content = surface;

        // The preview loads only once the dialog has opened. Until then the body holds just the
        // progress ring.
        dialog.Opened += (_, _) => OnPreviewOpened(item, body, width, height);
        await dialog.ShowAsync();
    }

    async Task ShowShortcutsAsync()
    {
        var stack = new StackPanel { Spacing = 14, Width = 520, Padding = new Thickness(0, 0, 18, 0) };
        foreach (var group in ShortcutModel.Groups)
        {
            var panel = new StackPanel { Spacing = 4 };
            panel.Children.Add(new TextBlock { Text = group, Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"] });
            // Within each group, rebindable shortcuts come first and fixed ones follow. A group
            // with neither still shows its heading.
            var rows = ShortcutModel.All.Where(d => d.Group == group).Select(d => (d.Label, d.Keys))
                .Concat(ShortcutModel.Fixed.Where(f => f.Group == group).Select(f => (f.Label, f.Keys)));
            foreach (var (label, keys) in rows)
            {
                var row = new Grid { MinHeight = 28, ColumnSpacing = 12 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
                var caps = Keycaps(keys);
                Grid.SetColumn(caps, 1);
                row.Children.Add(caps);
                panel.Children.Add(row);
            }
            stack.Children.Add(panel);
        }
        var link = new HyperlinkButton { Content = "Change them in Settings" };
        link.Click += (_, _) => OpenSettingsSection(SettingsSections.Shortcuts);
        stack.Children.Add(link);
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Keyboard shortcuts",
            Content = new ScrollViewer { Content = stack, MaxHeight = 520 },
            CloseButtonText = "Close",
            RequestedTheme = ActualTheme,
        };
        Roomy(dialog);
        await dialog.ShowAsync();
    }

    // Waits up to ten seconds for the thread list to fill, then selects its first row.
    async Task SelectFirstThreadWhenLoadedAsync()
    {
        // The loop polls every 250 ms at most 40 times, about ten seconds in all. A missing list
        // and an empty list both keep it waiting.
        for (int i = 0; i < 40 && (_threads is null || _threads.RowCount == 0); i++)
            await Task.Delay(250);
        // If the list is still empty after the wait, nothing is selected.
        var first = _threads?.Rows.FirstOrDefault();
        if (first is not null) ThreadList.SelectedItem = first;
    }

    async Task UnsubscribeAsync(string threadId)
    {
        if (!await ConfirmAsync("Unsubscribe from this mailing list?", "Postern asks the sender to stop and archives this conversation.", "Unsubscribe and archive"))
            return;
        var (_, batch) = await _runner.RunAsync("", [MailCommand.Unsubscribe(threadId)]);
        // A missing batch or an empty result list counts as a failure, the same as a result that
        // is not Ok.
        var result = batch?.Results.FirstOrDefault();
        if (result is null || !result.Ok)
        {
            ShowNote("Couldn't unsubscribe. " + (result?.Error?.Message ?? "The mail service did not answer."), true);
            return;
        }
        string? method = null, url = null;
        // If the data is absent or not a JSON object, method and url stay null and the plain
        // success note is shown.
        if (result.Data is { ValueKind: JsonValueKind.Object } data)
        {
            if (data.TryGetProperty("method", out var m)) method = m.GetString();
            if (data.TryGetProperty("url", out var u)) url = u.GetString();
        }
        // The conversation is archived on every successful unsubscribe, before any web page opens,
        // so it is archived even when the user still has to finish on the sender's site.
        await Archive([threadId]);
        // some lists can only be left on the sender's own web page
        if (method == "url" && url is not null && Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http")
        {
            await Launcher.LaunchUriAsync(uri);
            ShowNote("The sender's unsubscribe page is open in your browser. Finish there.", false);
        }
        else
        {
            ShowNote("Unsubscribed. You shouldn't get more mail from this list.", false);
        }
    }
}

/*
 * Builds the keyboard-shortcuts dialog and handles two mail actions for MailPage: selecting the
 * first thread once the list has loaded, and unsubscribing from a mailing list. The dialog puts
 * one section per entry in ShortcutModel.Groups, pairs each label with keycaps from Keycaps, and
 * links to the shortcuts section of Settings. Unsubscribing asks for confirmation and sends one
 * Unsubscribe command through _runner. On success it archives the thread, then reads the returned
 * method and url to decide whether to open the sender's page in the browser.
 */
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

    async Task ShowShortcutsAsync()
    {
        var stack = new StackPanel { Spacing = 14, Width = 520, Padding = new Thickness(0, 0, 18, 0) };
        foreach (var group in ShortcutModel.Groups)
        {
            var panel = new StackPanel { Spacing = 4 };
            panel.Children.Add(new TextBlock { Text = group, Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"] });
            // Within a group, rows from ShortcutModel.All come first, followed by matching rows
            // from ShortcutModel.Fixed, each in their source order.
            var rows = ShortcutModel.All.Where(d => d.Group == group).Select(d => (d.Label, d.Keys))
                .Concat(ShortcutModel.Fixed.Where(f => f.Group == group).Select(f => (f.Label, f.Keys)));
            foreach (var (label, keys) in rows)
            {
                var row = new Grid { MinHeight = 28, ColumnSpacing = 12 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // The label column takes the leftover width and the keycaps column sizes to its
                // content, so keycaps line up on the right edge.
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
        // The loop ends early as soon as any row appears, so a list that is already filled costs
        // no delay.
        for (int i = 0; i < 40 && (_threads is null || _threads.RowCount == 0); i++)
            await Task.Delay(250);
        // If the list is still empty or null after the last wait, first is null and the selection
        // is left unchanged.
        var first = _threads?.Rows.FirstOrDefault();
        if (first is not null) ThreadList.SelectedItem = first;
    }

    async Task UnsubscribeAsync(string threadId)
    {
        if (!await ConfirmAsync("Unsubscribe from this mailing list?", "Postern asks the sender to stop and archives this conversation.", "Unsubscribe and archive"))
            return;
        var (_, batch) = await _runner.RunAsync("", [MailCommand.Unsubscribe(threadId)]);
        // Only the first result is read because exactly one command is sent; a missing batch or an
        // empty result list counts as no answer.
        var result = batch?.Results.FirstOrDefault();
        if (result is null || !result.Ok)
        {
            ShowNote("Couldn't unsubscribe. " + (result?.Error?.Message ?? "The mail service did not answer."), true);
            return;
        }
        string? method = null, url = null;
        // Data that is not a JSON object, or lacks either property, leaves method or url null,
        // which leads to the plain success note.
        if (result.Data is { ValueKind: JsonValueKind.Object } data)
        {
            if (data.TryGetProperty("method", out var m)) method = m.GetString();
            if (data.TryGetProperty("url", out var u)) url = u.GetString();
        }
        // The thread is archived before either note is shown, including when the sender's page
        // still has to be opened.
        await Archive([threadId]);
        // some lists can only be left on the sender's own web page
        if (method == "url" && url is not null && Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http")
        {
            await Launcher.LaunchUriAsync(uri);
            ShowNote("The sender's unsubscribe page is open in your browser. Finish there.", false);
        }
        else
        {
            // Reached for any method other than "url", and also when the url is missing, not
            // absolute, or not http or https.
            ShowNote("Unsubscribed. You shouldn't get more mail from this list.", false);
        }
    }
}

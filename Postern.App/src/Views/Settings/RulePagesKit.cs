using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Postern.Core.Settings;
using System.Text;
using System.Text.Json.Nodes;
using WindowsStorage = global::Windows.Storage;

namespace Postern.App.Views.Settings;

/// <summary>
/// Code the per record list pages share: the query string, loading more, and small builders that fit the page
/// around it.
/// </summary>
internal static class RulePagesKit
{
    /// <summary>Builds a query string from name, value pairs, skipping empty values, escaping each.</summary>
    public static string Query(params (string Name, string Value)[] pairs)
    {
        var sb = new StringBuilder();
        foreach (var (name, value) in pairs)
        {
            if (string.IsNullOrEmpty(value))
            {
                continue;
            }
            // The first pair kept starts with '?', later ones with '&'; with every value empty the
            // result is the empty string, so it can be appended to a path as is. Names are escaped
            // too, not only values.
            sb.Append(sb.Length == 0 ? '?' : '&').Append(Uri.EscapeDataString(name)).Append('=').Append(Uri.EscapeDataString(value));
        }
        return sb.ToString();
    }

    public static string Enc(string id) => Uri.EscapeDataString(id);

    /// <summary>
    /// An empty or missing nextCursor counts as no further page.
    /// </summary>
    public static PagedList ToPage(JsonNode? r) => new() { Items = RuleModel.ObjList(r?["items"]), Next = (RuleModel.Str(r, "nextCursor")) is { Length: > 0 } n ? n : null };

    /// <summary>Appends the next page to what is already on screen. The list is read again when the page arrives, and a record that is already shown is left out.</summary>
    public static async Task LoadMoreAsync(SettingsContext ctx, Loader<PagedList> load, Func<string, Task<PagedList>> fetch, Func<bool> stillCurrent)
    {
        var cursor = load.Data?.Next;
        // No cursor means the last page is already shown, so there is nothing to fetch.
        if (cursor is null)
        {
            return;
        }
        try
        {
            var page = await fetch(cursor);
            // The awaited fetch may finish after the user has moved to another page or the list
            // was reloaded, so the result is dropped unless this view is still current and data is
            // still loaded.
            if (!stillCurrent() || load.Data is not { } d)
            {
                return;
            }
            // Read the shown items again now rather than before the fetch, since they may have
            // changed meanwhile. Duplicate ids that arrive on the new page are skipped, so a
            // record that moved between pages is shown once.
            var have = d.Items.Select(x => RuleModel.Str(x, "id")).ToHashSet();
            var added = new List<JsonObject>(d.Items);
            added.AddRange(page.Items.Where(x => !have.Contains(RuleModel.Str(x, "id"))));
            // The cursor becomes the new page's Next, so when the last page arrives it is null and
            // the button goes away.
            load.SetData(d.With(added, page.Next));
        }
        catch (Exception ex)
        {
            ctx.Toast("Couldn't load more. " + SettingsText.ErrorText(ex), null, null, true);
        }
    }

    /// <summary>The button below a list that loads the next page, or nothing when the list fits on one page.</summary>
    public static UIElement? ShowOlder(PagedList d, Func<Task> loadMore, string id)
    {
        if (d.Next is null)
        {
            return null;
        }
        // The button is produced only while a next cursor exists.
        var load = SettingsUi.AsyncButton("Show older", loadMore, ButtonKind.Standard, id: id);
        load.HorizontalAlignment = HorizontalAlignment.Center;
        load.Margin = new Thickness(0, 8, 0, 0);
        return load;
    }

    /// <summary>A local time that says the full date and time when you hover it.</summary>
    public static Microsoft.UI.Xaml.Controls.TextBlock Time(JsonNode? at)
    {
        var d = SettingsText.Date(at);
        // A missing or unreadable date shows as empty text with no tooltip.
        var block = SettingsUi.Caption(d is { } value ? SettingsText.ListDate(value) : "");
        block.TextWrapping = TextWrapping.NoWrap;
        // Set against the right edge, so the dates line up at the end of their rows.
        block.HorizontalAlignment = HorizontalAlignment.Right;
        if (d is { } when)
        {
            ToolTipService.SetToolTip(block, SettingsText.FullDate(when));
            // The full date goes to help text too, since a tooltip alone is not read by a screen
            // reader.
            AutomationProperties.SetHelpText(block, SettingsText.FullDate(when));
        }
        return block;
    }

    /// <summary>The local time of a date, for lists where the exact second is not worth the width.</summary>
    public static string ListDate(JsonNode? at) => SettingsText.Date(at) is { } d ? SettingsText.ListDate(d) : "";

    /// <summary>The mailbox an id belongs to, or a stand-in when the mailbox is no longer there.</summary>
    public static string MailboxEmail(SettingsContext ctx, string id) => ctx.State.Mailbox(id)?.Email ?? "a removed mailbox";

    public static string Subject(JsonObject o) => (RuleModel.Str(o, "subject")) is { Length: > 0 } s ? s : "(no subject)";

    public static TextBlock Detail(string text, bool error = false)
    {
        var block = SettingsUi.Caption(text);
        if (error)
        {
            block.Foreground = SettingsUi.Res("SystemFillColorCriticalBrush");
        }
        return block;
    }

    /// <summary>Confirms an action that is hard to take back, then runs it and says so.</summary>
    public static async Task ConfirmRunAsync(SettingsContext ctx, string title, string body, string primary, bool danger, string? done, Func<Task> run)
    {
        var d = SettingsUi.Dialog(title, SettingsUi.Text(body), primary, "Cancel", danger: danger);
        // A failure keeps the dialog open.
        SettingsUi.OnPrimary(d, async () =>
        {
            try
            {
                await run();
                if (done is not null)
                {
                    ctx.Toast(done);
                }
                // Returning true lets the dialog close; false keeps it open for another try or
                // Cancel.
                return true;
            }
            catch (Exception ex)
            {
                ctx.Toast(SettingsText.ErrorText(ex), null, null, true);
                return false;
            }
        });
        await ctx.ShowDialogAsync(d);
    }

    public static async Task DownloadEmlAsync(SettingsContext ctx, string apiPath, string subject, string id)
    {
        // A null file means the user cancelled the picker, and nothing is downloaded.
        var file = await ctx.PickSaveFileAsync(SettingsText.EmlName(subject, id), ".eml", "Email message");
        if (file is null)
        {
            return;
        }
        try
        {
            // The message is buffered in memory first, so the chosen file is written only after
            // the whole download succeeded.
            using (var ms = new MemoryStream())
            {
                await ctx.Api.DownloadAsync(apiPath, ms);
                await using (var stream = await file.OpenStreamForWriteAsync())
                {
                    // Truncate in case the picked file already existed and was longer than the new
                    // content.
                    stream.SetLength(0);
                    // Rewind the buffer, which was left at its end by the download.
                    ms.Position = 0;
                    await ms.CopyToAsync(stream);
                }
                ctx.Toast("Saved " + file.Name);
            }
        }
        catch (Exception download)
        {
            // The pick already created an empty file. Leaving it there would read as the download succeeding and offer a file
            // with nothing in it when the Hub said no, so it is removed before the failure is reported.
            try { var props = await file.GetBasicPropertiesAsync(); if (props.Size == 0) { await file.DeleteAsync(); } }
            catch { } // Already gone, or something was written before it failed. Either way there is nothing more to do here.
            ctx.Toast(SettingsText.IsNotImplemented(download) ? "Your Hub can't do this yet." : "The download didn't work. " + SettingsText.ErrorText(download), null, null, true);
        }
    }

    /// <summary>A card for one record, with the name on it for a screen reader.</summary>
    public static Border Row(UIElement header, UIElement? details, UIElement? side, string id, string name)
    {
        var card = SettingsUi.Card(header, details, side);
        AutomationProperties.SetAutomationId(card, id);
        AutomationProperties.SetName(card, name);
        return card;
    }

    /// <summary>What a record is called, and the quiet labels after it.</summary>
    public static StackPanel HeaderLine(string title, params UIElement[] labels)
    {
        var style = SettingsUi.Text(title, "BodyTextBlockStyle");
        style.FontWeight = FontWeights.SemiBold;
        // Caps a long title so the labels after it stay in view.
        style.MaxWidth = 560;
        return SettingsUi.HStack(8, [style, .. labels]);
    }

    /// <summary>A segmented control over a fixed set of options, firing only on a genuine change.</summary>
    public static SelectorBar Segmented(IReadOnlyList<(string Tag, string Text)> options, string current, Action<string> changed, string name, string id, out Dictionary<string, SelectorBarItem> items)
    {
        var bar = new SelectorBar();
        // A name for the group as one control rather than only for the option that happens to be selected now.
        AutomationProperties.SetName(bar, name);
        AutomationProperties.SetAutomationId(bar, id);
        var d = new Dictionary<string, SelectorBarItem>();
        foreach (var (tag, text) in options)
        {
            var item = new SelectorBarItem { Text = text, Tag = tag };
            // Underscores in a tag become hyphens in the automation id, so "a_b" under id "x"
            // gives "x-a-b".
            AutomationProperties.SetAutomationId(item, id + "-" + tag.Replace('_', '-'));
            bar.Items.Add(item);
            d[tag] = item;
        }
        // An unknown current tag leaves nothing selected instead of throwing.
        bar.SelectedItem = d.GetValueOrDefault(current);
        string last = current;
        bar.SelectionChanged += (s, e) =>
        {
            // Setting SelectedItem above can raise SelectionChanged before any user action;
            // comparing with the last tag keeps the callback to real changes and ignores a cleared
            // selection.
            if (bar.SelectedItem?.Tag is string tag && tag != last)
            {
                last = tag;
                changed(tag);
            }
        };
        items = d;
        return bar;
    }
}

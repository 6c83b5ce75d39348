/*
 * Lists mail that rules kept on the Hub, fetched fifty at a time from the captured-mail route and
 * filtered by kind, and opens each entry in a reader that loads the full message. The reader can
 * download the .eml, restore the message or delete it. It reports restores and deletes back
 * through callbacks that patch the list's loaded data in place rather than refetching it.
 * CapturedPage shares a generation counter between the filter and its "show older" requests, and a
 * flag with OnShown, so that returning from the reader does not reload the list.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Postern.Core.Settings;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Postern.App.Views.Settings;

/// <summary>Mail that rules took out of a mailbox and kept on the Hub, listed by kind.
/// An entry opens in a reader where it can be downloaded, put back or deleted.</summary>
public sealed class CapturedPage : SettingsPage
{
    private readonly Loader<PagedList> _load;
    private readonly SelectorBar _tools;
    /// <summary>
    /// Holds the selected filter; "all" means no kind is sent with the query.
    /// </summary>
    private string _kind = "all";
    /// <summary>
    /// Bumped on every filter change; each render captures its value so that a later page load can
    /// tell whether the filter has changed since.
    /// </summary>
    private int _gen;
    private bool _shownOnce;
    /// <summary>
    /// Set when a reader is opened so the next OnShown keeps the list as patched by the reader's
    /// callbacks.
    /// </summary>
    private bool _backFromReader;

    /// <summary>The human word for what an entry of this kind is.</summary>
    internal static string KindLabel(string kind) => kind switch
    {
        "capture" => "Captured",
        "redirect_source" => "Redirected",
        "deleted" => "Deleted for good",
        "outgoing" => "Sent by a rule",
        _ => kind,
    };

    public CapturedPage(SettingsContext ctx) : base(ctx)
    {
        var root = SettingsUi.Section(NewPage("Captured mail",
            "Mail your rules took out of a mailbox and kept on your Hub. Read it, download it, " +
            "or put it back.").Body, id: "captured-list");

        // The callback reads _load when it runs, not when it is built, so it can be created before
        // _load is assigned below.
        _tools = RulePagesKit.Segmented(
            [("all", "All"), ("capture", "Captured"),
             ("redirect_source", "Redirected"), ("deleted", "Deleted for good")],
            _kind, v => { _kind = v; _gen++; _load.Reload(); },
            "Show", "captured-kind", out _);
        _tools.Margin = new Thickness(-8, 0, 0, 8);
        root.Children.Add(_tools);
        // The loader always asks for the first page; later pages go through LoadMoreAsync with a
        // cursor.
        _load = new Loader<PagedList>(ctx, "captured mail", () => FetchAsync(cursor: null), Render, "captured mail");
        root.Children.Add(_load.View);
        _load.Reload();
    }

    public override void OnShown()
    {
        // The first show is skipped because the constructor already loaded, and a return from the
        // reader is skipped once; any other show reloads, for example coming back from another
        // settings page.
        if (!_shownOnce || _backFromReader) { _shownOnce = true; _backFromReader = false; return; }
        _load.Reload();
    }

    // ---- List ---------------------------------------------------------------

    private async Task<PagedList> FetchAsync(string? cursor)
    {
        try
        {
            // Passes null for kind when the filter is "all", and caps each page at 50 entries.
            var q = RulePagesKit.Query(("kind", _kind == "all" ? null : _kind),
                                       ("cursor", cursor), ("limit", "50"));
            var page = RulePagesKit.ToPage(await Ctx.Api.GetJsonAsync("/api/v1/rules/captured" + q, CancellationToken.None));
            // Only a first-page success shows the filter row again, undoing an earlier collapse.
            if (cursor is null) _tools.Visibility = Visibility.Visible;
            return page;
        }
        catch (Exception e) when (cursor is null && SettingsText.IsNotImplemented(e))
        {
            // The service doesn't offer this route; hide the filter row.
            _tools.Visibility = Visibility.Collapsed;
            // Rethrowing lets the loader show its own failure state after the row is hidden.
            throw;
        }
    }

    private UIElement Render(PagedList d)
    {
        // The empty text depends on the filter: under "all" it explains how mail gets here,
        // otherwise it just says the kind has no entries.
        if (d.Items.Count == 0)
            return SettingsUi.Empty(_kind == "all"
                    ? "Nothing here. A rule with “Capture” keeps mail here instead of in the mailbox."
                    : "Nothing of this kind.",
                Glyphs.Archive);

        var list = new StackPanel { Spacing = 4 };
        AutomationProperties.SetName(list, "Captured mail");
        foreach (var item in d.Items) list.Children.Add(Row(item));
        // Copied into a local so the check compares this render's generation with the current one.
        var gen = _gen;
        var more = RulePagesKit.ShowOlder(d, () => RulePagesKit.LoadMoreAsync(Ctx, _load, FetchAsync, () => gen == _gen), "captured-more");
        // ShowOlder can return null, in which case no "show older" control is added.
        if (more is not null) list.Children.Add(more);
        return list;
    }

    private UIElement Row(JsonObject c)
    {
        var id = RuleModel.Str(c, "id");
        var kind = RuleModel.Str(c, "kind");
        var subject = RulePagesKit.Subject(c);
        var from = c["from"] as JsonObject;
        var who = RuleModel.Str(from, "name") is { Length: > 0 } nm ? nm : RuleModel.Str(from, "email");
        var ruleName = RuleModel.Str(c, "ruleName");

        // Plain captures get no kind badge; other kinds show their label, and any entry with a
        // restoredAt value also shows "Put back".
        var line = RulePagesKit.HeaderLine(subject, kind != "capture" ? SettingsUi.Badge(KindLabel(kind), Tone.Neutral) : null,
            RuleModel.Str(c, "restoredAt").Length > 0 ? SettingsUi.Badge("Put back", Tone.Success) : null);

        var caption = new StackPanel { Spacing = 2 };
        caption.Children.Add(SettingsUi.Caption(who));
        // Joins the mailbox address and the rule name with a middle dot, leaving out the dot when
        // the rule has no name.
        caption.Children.Add(SettingsUi.Caption(RulePagesKit.MailboxEmail(Ctx, RuleModel.Str(c, "mailboxId"))
                                                + (ruleName.Length > 0 ? " · " + ruleName : "")));
        // With no expiresAt the entry is kept until deleted.
        caption.Children.Add(SettingsUi.Caption(
            RuleModel.Str(c, "expiresAt").Length > 0
                ? "Kept until " + RulePagesKit.ListDate(c["expiresAt"])
                : "Kept until you delete it"));

        var end = SettingsUi.HStack(12, RulePagesKit.Time(c["createdAt"]), SettingsUi.Icon(Glyphs.ChevronRight, 12));
        var card = SettingsUi.Card(line, caption, end);

        // The whole row opens the message; the card's own spacing and the chevron
        // already say it is one.
        var content = card.Child!;
        // A XAML element can have only one parent, so the card's content is detached before it
        // becomes the button's content; the button then recreates the card's padding, corners and
        // brushes itself.
        card.Child = null;
        var button = new Button
        {
            Content = content,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(16, 12, 16, 12),
            MinHeight = 68,
            CornerRadius = new CornerRadius(4),
            Background = SettingsUi.Res("CardBackgroundFillColorDefaultBrush"),
            BorderBrush = SettingsUi.Res("CardStrokeColorDefaultBrush"),
        };
        AutomationProperties.SetName(button, subject);
        AutomationProperties.SetAutomationId(button, "captured-row-" + id);
        // Passes the row's own list object, so the reader starts from the summary data already
        // loaded.
        button.Click += (_, _) => Open(c);
        return button;
    }

    private void Open(JsonObject item)
    {
        // Set before pushing the reader so the matching OnShown skips its reload.
        _backFromReader = true;
        // A restore replaces the entry with the server's updated object; a delete drops it by id.
        var view = new CapturedReaderView(Ctx, item,
            r => _load.Update(d => d.Replace(r)),
            id => _load.Update(d => d.Drop(id)));
        Ctx.Push(RulePagesKit.Subject(item), view);
    }
}

/// <summary>One captured message, shown in full: its headers, attachments and plain text,
/// with buttons for deleting it, downloading the original bytes and putting it back
/// where it arrived.</summary>
internal sealed class CapturedReaderView : UserControl
{
    private readonly SettingsContext _ctx;
    private readonly JsonObject _item;
    private readonly Action<JsonObject> _restored;
    private readonly Action<string> _deleted;
    private readonly string _id;

    public CapturedReaderView(SettingsContext ctx, JsonObject item, Action<JsonObject> restored, Action<string> deleted)
    {
        _ctx = ctx; _item = item; _restored = restored; _deleted = deleted;
        _id = RuleModel.Str(item, "id");
        AutomationProperties.SetAutomationId(this, "captured-reader");

        // The subtitle combines kind and rule, for example kind "redirect_source" with no rule
        // name gives "Redirected by a rule".
        var page = SettingsUi.Page(RulePagesKit.Subject(item),
            CapturedPage.KindLabel(RuleModel.Str(item, "kind")) + " by " +
            (RuleModel.Str(item, "ruleName") is { Length: > 0 } rn ? rn : "a rule"));
        Content = page.Root;

        var delete = SettingsUi.Button("Delete", () => DeleteAsync(), ButtonKind.Standard, Glyphs.Delete,
            id: "captured-delete");
        delete.Foreground = SettingsUi.Res("SystemFillColorCriticalBrush");
        page.Actions.Children.Add(delete);
        page.Actions.Children.Add(SettingsUi.AsyncButton("Download .eml",
            () => RulePagesKit.DownloadEmlAsync(_ctx,
                "/api/v1/rules/captured/" + RulePagesKit.Enc(_id) + "/eml",
                RuleModel.Str(item, "subject"), _id),
            ButtonKind.Standard, Glyphs.Download, id: "captured-download"));
        // Decided from the list entry's restoredAt, not from the fetched detail.
        var alreadyRestored = RuleModel.Str(item, "restoredAt").Length > 0;
        var restore = SettingsUi.AsyncButton(alreadyRestored ? "Already put back" : "Restore to mailbox",
            RestoreAsync, ButtonKind.Accent, Glyphs.Undo, id: "captured-restore");
        if (alreadyRestored) restore.IsEnabled = false;
        page.Actions.Children.Add(restore);

        // Any answer that is not a JSON object becomes an error the loader displays.
        var load = new Loader<JsonObject>(ctx, "this message",
            async () => await ctx.Api.GetJsonAsync("/api/v1/rules/captured/" + RulePagesKit.Enc(_id), CancellationToken.None)
                        as JsonObject ?? throw new InvalidOperationException("Unexpected answer from the mail service."),
            Render, "captured mail");
        page.Body.Children.Add(load.View);
        load.Reload();
    }

    private string Mailbox(string id) => RulePagesKit.MailboxEmail(_ctx, id);

    /// <summary>
    /// Gives "Name &lt;email&gt;" when a name is present, otherwise just the address.
    /// </summary>
    private static string Addr(JsonObject a) => RuleModel.Str(a, "name") is { Length: > 0 } nm
        ? nm + " <" + RuleModel.Str(a, "email") + ">"
        : RuleModel.Str(a, "email");

    private UIElement Render(JsonObject d)
    {
        var stack = new StackPanel { Spacing = 16 };

        var grid = new Grid { ColumnSpacing = 16, RowSpacing = 6 };
        // Appends one row: the label in the auto-sized first column and a selectable value in the
        // star column, with the row index taken from the count before adding.
        void Header(string label, string value)
        {
            var row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var l = SettingsUi.Caption(label);
            Grid.SetRow(l, row);
            grid.Children.Add(l);
            var v = SettingsUi.Text(value, "BodyTextBlockStyle");
            v.IsTextSelectionEnabled = true;
            AutomationProperties.SetName(v, label + ": " + value);
            Grid.SetRow(v, row);
            Grid.SetColumn(v, 1);
            grid.Children.Add(v);
        }
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // A missing sender becomes an empty object, so the From row shows an empty value instead
        // of failing.
        Header("From", Addr(d["from"] as JsonObject ?? new JsonObject()));
        var to = RuleModel.ObjList(d["to"]);
        if (to.Count > 0) Header("To", string.Join(", ", to.Select(Addr)));
        var cc = RuleModel.ObjList(d["cc"]);
        if (cc.Count > 0) Header("Cc", string.Join(", ", cc.Select(Addr)));
        // The Received row appears only when the date parses.
        if (SettingsText.Date(d["receivedAt"]) is { } received) Header("Received", SettingsText.FullDate(received));
        Header("Mailbox", Mailbox(RuleModel.Str(d, "mailboxId")));
        stack.Children.Add(SettingsUi.CardBorder(grid));

        // Attachments get their own card.
        var atts = RuleModel.ObjList(d["attachments"]);
        if (atts.Count > 0)
        {
            var list = new StackPanel { Spacing = 6 };
            AutomationProperties.SetName(list, "Attachments");
            foreach (var a in atts)
                list.Children.Add(SettingsUi.HStack(8,
                    SettingsUi.Icon(Glyphs.Attach, 14),
                    SettingsUi.Text(RuleModel.Str(a, "filename"), "BodyTextBlockStyle")));
            stack.Children.Add(SettingsUi.CardBorder(list));
        }

        var text = RuleModel.Str(d, "text");
        // Without plain text, a secondary-coloured hint pointing to the .eml download is shown
        // instead.
        var body = SettingsUi.Text(text.Length > 0 ? text : "This message has no plain text. Download the .eml file to see all of it.",
                                   "BodyTextBlockStyle");
        body.IsTextSelectionEnabled = true;
        if (text.Length == 0) body.Foreground = SettingsUi.Res("TextFillColorSecondaryBrush");
        AutomationProperties.SetAutomationId(body, "captured-text");
        stack.Children.Add(SettingsUi.CardBorder(body, new Thickness(20, 16, 20, 16)));
        return stack;
    }

    private async Task RestoreAsync()
    {
        var mailbox = Mailbox(RuleModel.Str(_item, "mailboxId"));
        try
        {
            // The list is patched only when the server answers with an object; the toast and Pop
            // still follow any answer that does not throw.
            if (await _ctx.Api.SendJsonAsync(HttpMethod.Post,
                        "/api/v1/rules/captured/" + RulePagesKit.Enc(_id) + "/restore", null,
                        CancellationToken.None) is JsonObject updated)
                _restored(updated);
            _ctx.Toast("Put back in " + mailbox + ".");
            _ctx.Pop();
        }
        catch (Exception e) { _ctx.Toast("It wasn't put back. " + SettingsText.ErrorText(e), null, null, true); }
    }

    /// <summary>
    /// The delete request runs only after confirmation, and _deleted and Pop run only when that
    /// request returns without throwing.
    /// </summary>
    private Task DeleteAsync() => RulePagesKit.ConfirmRunAsync(_ctx,
        "Delete this message for good?", "Your Hub's copy is removed. This can't be undone.",
        "Delete", danger: true, done: "Deleted.",
        run: async () =>
        {
            await _ctx.Api.SendJsonAsync(HttpMethod.Delete,
                "/api/v1/rules/captured/" + RulePagesKit.Enc(_id), null, CancellationToken.None);
            _deleted(_id);
            _ctx.Pop();
        });
}

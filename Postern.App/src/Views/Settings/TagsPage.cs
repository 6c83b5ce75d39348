/*
 * Shows the tag list with a conversation count per tag and lets the user add, rename, recolour and
 * delete tags. Refresh rebuilds the visible rows from the session's tags merged with local pending
 * edits held in _ov. Each edit records an entry there so the list shows the change before the
 * session catches up. Counts come from a separate counts request that is reloaded when the page is
 * shown and on mail changes that touch counts, and a generation number drops stale replies. Rows
 * are synced by tag id and a name|colour|count signature.
 */
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Postern.Core.Json;
using Postern.Core.Models;
using Postern.Core.Settings;
using Postern.Core.State;
using static Postern.App.Views.Settings.SettingsPage;

namespace Postern.App.Views.Settings;

/// <summary>"Settings → Tags": a name and a colour per tag, the same for every
/// mailbox. Renaming or recolouring is one PATCH; deleting takes the tag off
/// every conversation that carried it.</summary>
public sealed class TagsPage : SettingsPage
{
    /// <summary>
    /// Holds either a spinner or _section, depending on whether a user is loaded.
    /// </summary>
    readonly ContentControl _body = new() { HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch, IsTabStop = false };
    readonly StackPanel _section = new() { Spacing = 4 };
    readonly StackPanel _list;
    readonly KeyedRows _rows;
    /// <summary>
    /// Pending local edits keyed by tag id, which Refresh merges over the session's tags.
    /// </summary>
    readonly Optimistic<Tag> _ov = new(t => t.Id);
    readonly Border _empty;
    readonly TextBox _newName;
    readonly Button _add;
    /// <summary>
    /// Conversation totals per tag id; a tag missing here counts as zero through Count.
    /// </summary>
    Dictionary<string, int> _counts = [];
    List<Tag> _current = [];
    /// <summary>
    /// Set while an add request is running, so Enter and the Add button cannot post twice.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Bumped by each counts load so that only the most recent load may apply its result.
    /// </summary>
    int _countsGen;

    public TagsPage(SettingsContext ctx) : base(ctx)
    {
        var b = NewPage("Tags", "One set of tags for all your mailboxes. They are saved as Gmail labels, Outlook categories or keywords at your mail provider.");

        _list = new StackPanel { Spacing = 4 };
        AutomationProperties.SetAutomationId(_list, "tags-list");
        _rows = new KeyedRows(_list);
        _empty = SettingsUi.Empty("No tags yet. Add one below, or tag a conversation with L.", Glyphs.Tag);

        _newName = new TextBox { PlaceholderText = "New tag", MaxLength = 60, Width = 280 };
        AutomationProperties.SetName(_newName, "New tag name");
        AutomationProperties.SetAutomationId(_newName, "tags-new-name");
        _add = SettingsUi.Button("Add", () => AddAsync(), ButtonKind.Standard, Glyphs.Add, "tags-add");
        _add.IsEnabled = false;
        // Add is enabled only when the text is not blank and no add is in progress.
        _newName.TextChanged += (_, _) => _add.IsEnabled = !_busy && _newName.Text.Trim().Length > 0;
        SettingsUi.OnEnter(_newName, () => AddAsync());

        var add = SettingsUi.HStack(8, _newName, _add);
        var addRow = SettingsUi.Card(add, null, null, Glyphs.Add, "tags-add-row");
        AutomationProperties.SetName(addRow, "New tag");
        _section.Children.Add(_list);
        _section.Children.Add(addRow);
        b.Body.Children.Add(_body);

        // Each Hook pairs a subscription with its matching unsubscription.
        Hook(() => Ctx.Session.NavigationChanged += Refresh, () => Ctx.Session.NavigationChanged -= Refresh);
        Hook(() => Ctx.Session.MailChanged += OnMail, () => Ctx.Session.MailChanged -= OnMail);
        Refresh();
        _ = LoadCountsAsync();
    }

    public override void OnShown()
    {
        Refresh();
        _ = LoadCountsAsync();
    }

    /// <summary>
    /// Tags sort by SortOrder, with ties broken by name, ignoring case in the current culture.
    /// </summary>
    static IEnumerable<Tag> Order(IEnumerable<Tag> t) => t.OrderBy(x => x.SortOrder).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase);
    Tag? Cur(string id) => _current.FirstOrDefault(t => t.Id == id);
    int Count(string id) => _counts.GetValueOrDefault(id);

    /// <summary>Reloads the per-tag conversation counts (the /counts tags
    /// totals) whenever a mail change touches the counts.</summary>
    void OnMail(ChangeSummary s)
    {
        if (s.Counts) _ = LoadCountsAsync();
    }

    async Task LoadCountsAsync()
    {
        // For example, if loads 1 and 2 overlap and load 1 returns last, mine is 1 while
        // _countsGen is 2, so its counts are discarded.
        var mine = ++_countsGen;
        // A failed load leaves the previous counts in place and shows no message.
        try
        {
            var c = await Ctx.Api.GetCountsAsync(null, null, CancellationToken.None);
            if (mine != _countsGen) return;
            _counts = c.Tags.ToDictionary(kv => kv.Key, kv => kv.Value.Total);
            Refresh();
        }
        catch (Exception) { }
    }

    void Refresh()
    {
        // With no user yet, the body shows a spinner and no rows are built.
        if (Ctx.State.User is null) { _body.Content = SettingsUi.Spinner(20); return; }
        // Content is reassigned only when it differs, so a section already on screen is not
        // replaced on every refresh.
        if (!ReferenceEquals(_body.Content, _section)) _body.Content = _section;
        _current = _ov.Merge(Ctx.State.Tags, Order);
        if (_current.Count == 0)
        {
            _rows.Sync([]);
            // The empty-state card is added once and is removed again as soon as a tag exists.
            if (!_list.Children.Contains(_empty)) _list.Children.Add(_empty);
            return;
        }
        _list.Children.Remove(_empty);
        // Each row is keyed by tag id, and its signature includes the count, so a changed total
        // gives a different signature just as a changed name or colour does. Row builds the
        // element only when it is needed.
        _rows.Sync(_current.Select(t => (t.Id, Sig(t.Name, t.Color, Count(t.Id)), (Func<FrameworkElement>)(() => Row(t)))));
    }

    /// <summary>
    /// For example, Sig("Work", c, 3) gives "Work|" + c + "|3".
    /// </summary>
    static string Sig(string name, string color, int n) => $"{name}|{color}|{n}";

    FrameworkElement Row(Tag tg)
    {
        var id = tg.Id;
        // Read once here, so the caption shows the count at the time the row was built.
        var n = Count(id);

        var name = SettingsUi.SavedTextBox(Ctx, tg.Name, async v =>
        {
            var resp = await Ctx.Api.SendJsonAsync(HttpMethod.Patch, "/api/v1/tags/" + Uri.EscapeDataString(id), new JsonObject { ["name"] = v }, CancellationToken.None) as JsonObject;
            // Uses the name from the server's reply when the reply parses as a tag, otherwise the
            // typed value.
            var shown = (resp is null ? null : JsonSerializer.Deserialize(resp, PosternJsonContext.Default.Tag))?.Name ?? v;
            // The signature uses the latest known colour, so a rename does not bring back an older
            // one.
            _rows.SetSig(id, Sig(shown, Cur(id)?.Color ?? tg.Color, Count(id)));
            // The entry renames the tag, and its test passes once the session tag carries that
            // name or no longer exists.
            _ov.Settled(_ov.Add(id, t => t is null ? null : t with { Name = shown }, t => t is null || t.Name == shown));
        }, "Tag name", null, true, "tags-name-" + id, 240);

        var colors = SettingsUi.ColorPicker(tg.Color, c => _ = SetColorAsync(id, c), "Tag color", "tags-color-" + id);

        var del = SettingsUi.IconButton(Glyphs.Delete, "Delete the tag " + tg.Name, () => DeleteAsync(id), "tags-delete-" + id);
        ToolTipService.SetToolTip(del, "Delete tag");

        var row = SettingsUi.Card(name, SettingsText.Plural(n, "{n} conversation", "{n} conversations"),
            SettingsUi.HStack(8, colors, del), null, "tags-row-" + id);
        AutomationProperties.SetName(row, tg.Name);
        return row;
    }

    async Task SetColorAsync(string id, string c)
    {
        var cur = Cur(id);
        if (cur is null) return;
        // The row's signature is updated before Refresh so that it already carries the new colour.
        _rows.SetSig(id, Sig(cur.Name, c, Count(id)));
        // The test ignores case, so a colour that comes back in other casing still counts as the
        // same colour.
        var e = _ov.Add(id, t => t is null ? null : t with { Color = c }, t => t is null || t.Color.Equals(c, StringComparison.OrdinalIgnoreCase));
        Refresh();
        try
        {
            await Ctx.Api.SendJsonAsync(HttpMethod.Patch, "/api/v1/tags/" + Uri.EscapeDataString(id), new JsonObject { ["color"] = c });
            _ov.Settled(e);
        }
        catch (Exception ex)
        {
            // On failure the pending colour is removed, so the next Refresh shows the session's
            // colour again.
            _ov.Drop(e);
            Ctx.Toast("That wasn't saved. " + SettingsText.ErrorText(ex), error: true);
        }
        Refresh();
    }

    async Task DeleteAsync(string id)
    {
        var tg = Cur(id);
        if (tg is null) return;
        var n = Count(id);
        // The body text depends on the count; with zero it says that no conversation uses the tag.
        await SettingsKit.ConfirmRunAsync(Ctx, "Delete the tag “" + tg.Name + "”?",
            n > 0 ? SettingsText.Plural(n, "It is taken off {n} conversation. The conversation itself stays.", "It is taken off {n} conversations. The conversations themselves stay.") : "No conversation uses it.",
            "Delete tag", true, "The tag “" + tg.Name + "” was deleted.",
            async () =>
            {
                await Ctx.Api.SendJsonAsync(HttpMethod.Delete, "/api/v1/tags/" + Uri.EscapeDataString(id), null);
                // Mapping the tag to null hides it until the session no longer lists it.
                _ov.Settled(_ov.Add(id, _ => null, t => t is null));
                Refresh();
            });
    }

    async Task AddAsync()
    {
        var name = _newName.Text.Trim();
        // A blank name, or a second submit while one is running, is ignored.
        if (name.Length == 0 || _busy) return;
        _busy = true;
        _add.IsEnabled = false;
        try
        {
            // The client mints the id; the new tag takes the next palette colour.
            var input = new JsonObject
            {
                ["id"] = ClientIds.New("tag"),
                ["name"] = name,
                ["color"] = SettingsUi.ColorSwatches[_current.Count % SettingsUi.ColorSwatches.Length],
            };
            // The colour index wraps around the palette; with 8 swatches and 10 existing tags, for
            // example, it picks swatch 2.
            var created = await Ctx.Api.SendJsonAsync(HttpMethod.Post, "/api/v1/tags", input) as JsonObject;
            // A reply that is not a tag object adds no pending entry, so the new tag appears only
            // once the session state lists it.
            if (created is not null && JsonSerializer.Deserialize(created, PosternJsonContext.Default.Tag) is { } c)
                _ov.Settled(_ov.Add(c.Id, t => t ?? c, t => t is not null));
            // The field is cleared only after a successful post, so a name that failed to save
            // stays in place for a retry.
            _newName.Text = "";
            Refresh();
        }
        catch (Exception ex)
        {
            Ctx.Toast("The tag wasn't added. " + SettingsText.ErrorText(ex), error: true);
        }
        finally
        {
            _busy = false;
            // Re-enabled only if the field still holds text, since a successful add has cleared
            // it.
            _add.IsEnabled = _newName.Text.Trim().Length > 0;
        }
    }
}

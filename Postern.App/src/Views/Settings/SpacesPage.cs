/*
 * Lists the user's spaces and lets them create, edit, delete and reorder them. Refresh is the one
 * render path: it merges Ctx.State.Spaces with the pending local changes held in _ov, orders the
 * result, stores it in _current and syncs the keyed rows. Refresh runs on construction, on OnShown
 * and on every session navigation change. Each action sends its HTTP request, records an _ov entry
 * on success (or before the requests, for moves) and refreshes, so the change shows before the
 * server state catches up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Postern.Core.Json;
using Postern.Core.Models;
using Postern.Core.Settings;

namespace Postern.App.Views.Settings;

/// <summary>Settings, Spaces: group mailboxes. Each space has its own inbox and counts (see
/// <see cref="Postern.Core.Models.Space"/>).</summary>
public sealed class SpacesPage : SettingsPage
{
    private readonly ContentControl _body = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, IsTabStop = false };
    private readonly StackPanel _list = new() { Spacing = 4 };
    private readonly KeyedRows _rows;
    /// <summary>
    /// Pending local changes keyed by space id; Refresh merges them over the server's list.
    /// </summary>
    private readonly Optimistic<Space> _ov = new(s => s.Id);
    /// <summary>
    /// The merged, ordered list last shown; Cur and MoveAsync look spaces up here so they match the
    /// visible rows.
    /// </summary>
    private List<Space> _current = [];
    /// <summary>
    /// Set while a reorder's requests are in flight; further move clicks are ignored until it
    /// clears.
    /// </summary>
    private bool _moving;

    public SpacesPage(SettingsContext ctx) : base(ctx)
    {
        var page = NewPage("Spaces", "Group mailboxes, like Work and Life. Each space has its own Inbox and counts; switch between them in the sidebar.");
        page.Actions.Children.Add(SettingsUi.Button("New space", () => _ = EditAsync(null), ButtonKind.Accent, Glyphs.Add, "spaces-new"));
        AutomationProperties.SetAutomationId(_list, "spaces-list");
        _rows = new KeyedRows(_list);
        page.Body.Children.Add(_body);
        // Pairs the subscription with its removal.
        Hook(() => Ctx.Session.NavigationChanged += Refresh, () => Ctx.Session.NavigationChanged -= Refresh);
        Refresh();
    }

    public override void OnShown() => Refresh();

    /// <summary>
    /// Sorts by SortOrder, then by name regardless of case: sort orders 1 "work", 1 "Life", 0
    /// "Home" give Home, Life, work.
    /// </summary>
    private static IEnumerable<Space> Order(IEnumerable<Space> s) =>
        s.OrderBy(x => x.SortOrder).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase);

    private Space? Cur(string id) => _current.FirstOrDefault(s => s.Id == id);

    private void Refresh()
    {
        // No signed-in user yet, so nothing is listed.
        if (Ctx.State.User is null)
        {
            _body.Content = SettingsUi.Spinner();
            return;
        }
        _current = _ov.Merge(Ctx.State.Spaces, Order);
        if (_current.Count == 0)
        {
            _body.Content = SettingsUi.Empty("No spaces yet. All your mailboxes show together.", Glyphs.Folder);
            return;
        }
        // Only swaps the panel back in after the spinner or empty view, so the existing rows are
        // kept.
        if (!ReferenceEquals(_body.Content, _list))
        {
            _body.Content = _list;
        }
        var mailboxes = Ctx.State.Mailboxes;
        var c = _current.Count;
        // The key string holds index and count as well as the shown text, so a row is rebuilt
        // whenever its position or the list length changes, which its move buttons depend on.
        _rows.Sync(_current.Select((s, i) =>
        {
            // Mailbox ids with no matching mailbox give null emails, which OfType<string> drops.
            string emails = string.Join(", ", s.MailboxIds.Select(id => mailboxes.FirstOrDefault(m => m.Id == id)?.Email).OfType<string>());
            return (s.Id, $"{s.Name}|{s.Color}|{emails}|{i}|{c}", (Func<FrameworkElement>)(() => Row(s, emails, i, c)));
        }));
    }

    private FrameworkElement Row(Space s, string emails, int index, int count)
    {
        // Clicks resolve the space by id through Cur at click time, not through the captured s, so
        // they act on the newest merged copy.
        string id = s.Id;
        var info = SettingsUi.HStack(10, SettingsUi.Dot(s.Color, 12), SettingsUi.Text(s.Name));
        var up = SettingsUi.IconButton(Glyphs.ChevronUp, "Move " + s.Name + " up", () => _ = MoveAsync(id, -1), "spaces-move-up-" + id);
        up.IsEnabled = index > 0;
        ToolTipService.SetToolTip(up, "Move up");
        var down = SettingsUi.IconButton(Glyphs.ChevronDown, "Move " + s.Name + " down", () => _ = MoveAsync(id, 1), "spaces-move-down-" + id);
        // With 3 spaces, index 2 gets down disabled and index 0 gets up disabled.
        down.IsEnabled = index < count - 1;
        ToolTipService.SetToolTip(down, "Move down");
        var edit = SettingsUi.Button("Edit", () => _ = EditAsync(Cur(id)), ButtonKind.Subtle, id: "spaces-edit-" + id);
        var delete = SettingsUi.IconButton(Glyphs.Delete, "Delete the space " + s.Name, () => _ = DeleteAsync(id), "spaces-delete-" + id);
        ToolTipService.SetToolTip(delete, "Delete space");
        // With a single space both move buttons are passed as null, leaving Edit and Delete.
        var actions = SettingsUi.HStack(2, count > 1 ? up : null, count > 1 ? down : null, edit, delete);
        var row = SettingsUi.Card(info, string.IsNullOrEmpty(emails) ? "No mailboxes in this space yet" : emails, actions, id: "spaces-row-" + id);
        AutomationProperties.SetName(row, s.Name);
        return row;
    }

    private async Task DeleteAsync(string id)
    {
        // The space may have left the list since the row was built.
        if (Cur(id) is not { } s)
        {
            return;
        }
        await SettingsKit.ConfirmRunAsync(Ctx, "Delete the space “" + s.Name + "”?",
            "Only the grouping is deleted. Its mailboxes and their mail stay.",
            "Delete space", true,
            "The space “" + s.Name + "” was deleted.",
            async () =>
            {
                await Ctx.Api.SendJsonAsync(HttpMethod.Delete, "/api/v1/spaces/" + Uri.EscapeDataString(id));
                // After the delete succeeds, the entry shows the space as gone, and its condition
                // holds once the server list has no copy either.
                _ov.Settled(_ov.Add(id, _ => null, x => x is null));
                Refresh();
            });
    }

    private async Task EditAsync(Space? space)
    {
        bool editing = space is not null;
        // New spaces default to the fourth swatch.
        string color = space?.Color ?? SettingsUi.ColorSwatches[3];
        // A copy, so toggling checkboxes leaves the space's own list alone until the save
        // succeeds.
        var picked = new List<string>(space?.MailboxIds ?? []);
        var err = SettingsUi.Info(null, "", id: "spaces-dialog-error");
        err.IsOpen = false;
        var name = new TextBox { Text = space?.Name ?? "", MaxLength = 60 };
        AutomationProperties.SetName(name, "Name");
        AutomationProperties.SetAutomationId(name, "spaces-dialog-name");
        var colorPick = SettingsUi.ColorPicker(color, c => color = c, "Color", "spaces-dialog-color");
        var mailboxes = new StackPanel { Spacing = 0 };
        var accounts = Ctx.State.Mailboxes;
        if (accounts.Count == 0)
        {
            mailboxes.Children.Add(SettingsUi.Hint("Add a mailbox first."));
        }
        foreach (var m in accounts)
        {
            string mid = m.Id;
            var check = new CheckBox
            {
                IsChecked = picked.Contains(mid),
                Content = SettingsUi.HStack(8, SettingsUi.Dot(m.Color, 10), new TextBlock { Text = m.Email })
            };
            AutomationProperties.SetName(check, m.Email);
            AutomationProperties.SetAutomationId(check, "spaces-dialog-mailbox-" + mid);
            // Guards against adding the same id twice.
            check.Checked += (_, _) => { if (!picked.Contains(mid)) { picked.Add(mid); } };
            check.Unchecked += (_, _) => picked.Remove(mid);
            mailboxes.Children.Add(check);
        }
        var content = SettingsUi.VStack(16, err, SettingsKit.Field("Name", name), SettingsKit.Field("Color", colorPick), SettingsKit.Field("Mailboxes", mailboxes));
        var dlg = SettingsUi.Dialog(editing ? "Edit space" : "New space", content, "Save", "Cancel", null);
        AutomationProperties.SetAutomationId(dlg, "spaces-dialog");
        // Save stays disabled while the name is empty or whitespace; the handler checks again.
        dlg.IsPrimaryButtonEnabled = name.Text.Trim().Length > 0;
        name.TextChanged += (_, _) => dlg.IsPrimaryButtonEnabled = name.Text.Trim().Length > 0;
        name.Loaded += (_, _) => name.Focus(FocusState.Programmatic);
        SettingsUi.OnPrimary(dlg, async () =>
        {
            string n = name.Text.Trim();
            if (n.Length == 0)
            {
                return false;
            }
            err.IsOpen = false;
            // The same body serves create and edit; mailboxIds follows the order the boxes were
            // checked in.
            var body = new JsonObject { ["name"] = n, ["color"] = color, ["mailboxIds"] = new JsonArray(picked.Select(x => (JsonNode)JsonValue.Create(x)!).ToArray()) };
            try
            {
                JsonNode? created;
                if (editing)
                {
                    created = await Ctx.Api.SendJsonAsync(HttpMethod.Patch, "/api/v1/spaces/" + Uri.EscapeDataString(space!.Id), body);
                }
                else
                {
                    // Only a new space gets a client-made id.
                    body["id"] = ClientIds.New("space");
                    created = await Ctx.Api.SendJsonAsync(HttpMethod.Post, "/api/v1/spaces", body);
                }
                // A reply that isn't a JSON object records no entry; Refresh then shows whatever
                // state holds.
                if (created is JsonObject o)
                {
                    var saved = JsonSerializer.Deserialize(o, PosternJsonContext.Default.Space);
                    if (saved is not null)
                    {
                        // The condition holds once the server copy has the same name, color and
                        // mailbox ids in the same order.
                        _ov.Settled(_ov.Add(saved.Id, _ => saved, x => x is not null && x.Name == saved.Name && x.Color == saved.Color && x.MailboxIds.SequenceEqual(saved.MailboxIds)));
                    }
                }
                Refresh();
                Ctx.Saved(editing ? "Space saved" : "Space added");
                return true;
            }
            catch (Exception ex)
            {
                // The error banner opens inside the dialog and false is returned.
                err.Message = "The space wasn't saved. " + SettingsText.ErrorText(ex);
                err.IsOpen = true;
                return false;
            }
        });
        await Ctx.ShowDialogAsync(dlg);
    }

    private async Task MoveAsync(string id, int by)
    {
        if (_moving)
        {
            return;
        }
        int i = _current.FindIndex(s => s.Id == id);
        // An empty result means no move is possible, so nothing is sent.
        var swapped = SettingsKit.Reorder(_current, i, by, s => s.SortOrder);
        if (swapped.Count == 0)
        {
            return;
        }
        _moving = true;
        // Each swapped space gets an entry that shows its new SortOrder; the condition holds once
        // the server copy has that order or is gone. Refresh runs before the requests, so the new
        // order shows at once.
        var entries = swapped.Select(c => _ov.Add(c.Item.Id, s => s is null ? null : s with { SortOrder = c.Sort }, s => s is null || s.SortOrder == c.Sort)).ToList();
        Refresh();
        try
        {
            // The PATCHes run in parallel and send only sortOrder.
            await Task.WhenAll(swapped.Select(c => Ctx.Api.SendJsonAsync(HttpMethod.Patch, "/api/v1/spaces/" + Uri.EscapeDataString(c.Item.Id), new JsonObject { ["sortOrder"] = c.Sort })));
            foreach (var e in entries)
            {
                _ov.Settled(e);
            }
        }
        catch (Exception ex)
        {
            // If any request fails, every entry is dropped, so the old order returns on the next
            // refresh.
            foreach (var e in entries)
            {
                _ov.Drop(e);
            }
            Ctx.Toast("The order wasn't changed. " + SettingsText.ErrorText(ex));
        }
        finally
        {
            // Clears the flag and re-renders whether the move succeeded or not.
            _moving = false;
            Refresh();
        }
    }
}

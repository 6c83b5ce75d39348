/*
 * Builds the split inbox settings page: a master on/off switch, a list of tabs loaded from the
 * server, and a row for adding a new tab. The loader fetches and sorts the tabs, then renders one
 * card per tab. Adding and deleting edit the loader's list in place instead of fetching it again.
 * Each row edits its own JsonObject through PatchAsync, which copies the server's reply back into
 * that same object so the row's later handlers see the saved values. The _busy flag ties AddAsync
 * to the Add button's enabled state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Postern.Core.Settings;

namespace Postern.App.Views.Settings;

/// <summary>
/// Split inbox: the master switch, then the list of tabs (built-in and user's)
/// with each one's show toggle and, for the user's own, name and query.
/// </summary>
public sealed class SplitsPage : SettingsPage
{
    private readonly ToggleSwitch _master;
    /// <summary>
    /// Kept so SyncMaster can reach into the card and rewrite its description line.
    /// </summary>
    private readonly Border _masterCard;
    private readonly Loader<List<JsonObject>> _loader;

    private readonly TextBox _newName;
    private readonly TextBox _newQuery;
    private readonly Button _add;

    /// <summary>
    /// True while a new tab is being posted; it disables Add and makes AddAsync return at once, so
    /// pressing Enter in either box cannot start a second request.
    /// </summary>
    private bool _busy;

    public SplitsPage(SettingsContext ctx) : base(ctx)
    {
        var page = NewPage("Split inbox",
            "Shows your Inbox as tabs, so people don't drown in newsletters and notifications.");

        var masterSection = SettingsUi.Section(page.Body);
        _master = SettingsUi.Toggle(Ctx.ABool("splitInbox"),
            o => Ctx.SetAccountAsync("splitInbox", o), "Split inbox", "splits-enabled");
        _masterCard = SettingsUi.Card("Split inbox", MasterDescription(), _master,
            Glyphs.Of(0xE8A9), "splits-enabled-card");
        masterSection.Children.Add(_masterCard);
        // The subscribe and unsubscribe actions are passed as a pair so the page can detach the
        // handler again.
        Hook(() => Ctx.SettingsChanged += SyncMaster, () => Ctx.SettingsChanged -= SyncMaster);

        var listSection = SettingsUi.Section(page.Body, "Tabs", id: "splits-list");
        // The loader calls FetchAsync, hands the result to RenderTabs, and keeps the list that
        // Update later rewrites.
        _loader = new Loader<List<JsonObject>>(Ctx, "your tabs", FetchAsync, RenderTabs, "the split inbox");
        listSection.Children.Add(_loader.View);

        _newName = new TextBox
        {
            PlaceholderText = "Tab name",
            MaxLength = 40,
            Width = 180
        };
        SettingsUi.WithId(_newName, "splits-new-name", "Tab name");
        _newQuery = new TextBox
        {
            PlaceholderText = "from:@client.com",
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            IsSpellCheckEnabled = false,
            MinWidth = 240
        };
        SettingsUi.WithId(_newQuery, "splits-new-query", "What goes into the tab, written like a search");
        _add = SettingsUi.Button("Add tab", () => _ = AddAsync(),
            ButtonKind.Standard, Glyphs.Add, "splits-add");
        _newName.TextChanged += (_, _) => SyncAdd();
        _newQuery.TextChanged += (_, _) => SyncAdd();
        SettingsUi.OnEnter(_newName, () => _ = AddAsync());
        SettingsUi.OnEnter(_newQuery, () => _ = AddAsync());
        // Both boxes start empty, so Add starts disabled.
        SyncAdd();

        // The name and button columns size to their content, and the query box takes all the
        // remaining width.
        var addRow = new Grid { ColumnSpacing = 8 };
        addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        addRow.Children.Add(_newName);
        Grid.SetColumn(_newQuery, 1);
        addRow.Children.Add(_newQuery);
        Grid.SetColumn(_add, 2);
        addRow.Children.Add(_add);
        listSection.Children.Add(SettingsUi.CardBorder(addRow));

        // The first fetch starts only after the whole page, add row included, has been built.
        _loader.Reload();
    }

    // The description under the master switch, matching its current state.
    private string MasterDescription() => Ctx.ABool("splitInbox")
        ? "On. Your Inbox shows the tabs below."
        : "Off. Your Inbox is one list.";

    /// <summary>The master switch applied elsewhere: put the toggle and the description back in step.</summary>
    private void SyncMaster()
    {
        // The toggle is re-read from the setting rather than from the toggle's own state.
        SettingsUi.SetQuietly(_master, Ctx.ABool("splitInbox"));
        // The description is the second line of the card's structured header.
        if (_masterCard.Child is Grid g
            && g.Children.OfType<StackPanel>().FirstOrDefault() is { } stack
            && stack.Children.Count > 1
            && stack.Children[1] is TextBlock t)
        {
            t.Text = MasterDescription();
        }
    }

    /// <summary>
    /// Trimmed lengths are checked, so a name of only spaces keeps Add disabled just as an empty
    /// one does.
    /// </summary>
    private void SyncAdd() => _add.IsEnabled = !_busy
        && _newName.Text.Trim().Length > 0
        && _newQuery.Text.Trim().Length > 0;

    /// <summary>Fetches the tabs in their sort order.</summary>
    private async Task<List<JsonObject>> FetchAsync()
    {
        var json = await Ctx.Api.GetJsonAsync("/api/v1/splits");
        // A null reply or a missing "splits" field goes through the null-conditional access
        // instead of throwing here.
        return Sorted(RuleModel.ObjList(json?["splits"]));
    }

    private static List<JsonObject> Sorted(IEnumerable<JsonObject> list)
        => list.OrderBy(s => RuleModel.Num(s["sortOrder"]) ?? 0).ToList();

    private UIElement RenderTabs(List<JsonObject> splits)
    {
        var rows = new StackPanel { Spacing = 4 };
        foreach (var s in splits)
        {
            rows.Children.Add(Row(s));
        }

        return rows;
    }

    /// <summary>
    /// Saves a change and copies the fields the server returns into the local object.
    /// </summary>
    private async Task<JsonObject> PatchAsync(JsonObject s, JsonObject change)
    {
        var id = RuleModel.Str(s, "id");
        // The id is escaped so any reserved characters in it stay inside one path segment.
        var saved = await Ctx.Api.SendJsonAsync(HttpMethod.Patch, $"/api/v1/splits/{Uri.EscapeDataString(id)}", change) as JsonObject;
        if (saved != null)
        {
            // Each returned field overwrites the local one. DeepClone is needed because a JsonNode
            // can belong to only one parent. If the reply is not an object, s is left unchanged.
            foreach (var (k, v) in saved)
            {
                s[k] = v?.DeepClone();
            }
        }

        return s;
    }

    /// <summary>One row: the show switch, then name and query for the ones the user owns.</summary>
    private UIElement Row(JsonObject s)
    {
        var id = RuleModel.Str(s, "id");
        var name = RuleModel.Str(s, "name");
        var builtin = RuleModel.Bool(s, "builtin");
        var enabled = RuleModel.Bool(s, "enabled");

        object head, detail;
        // Built-in tabs show their name as plain text with a fixed detail line. The user's own
        // tabs get text boxes that save through PatchAsync on their own.
        if (builtin)
        {
            head = name;
            detail = "Sorted automatically";
        }
        else
        {
            var nameBox = SettingsUi.SavedTextBox(Ctx, name,
                v => PatchAsync(s, new JsonObject { ["name"] = v }),
                "Tab name", null, true, $"splits-name-{id}", 220);
            nameBox.MaxLength = 40;
            nameBox.HorizontalAlignment = HorizontalAlignment.Left;
            head = nameBox;
            var queryBox = SettingsUi.SavedTextBox(Ctx, RuleModel.Str(s, "query"),
                v => PatchAsync(s, new JsonObject { ["query"] = v }),
                "What goes into " + name, null, true, $"splits-query-{id}", 360);
            queryBox.FontFamily = new FontFamily("Cascadia Mono, Consolas");
            queryBox.IsSpellCheckEnabled = false;
            queryBox.HorizontalAlignment = HorizontalAlignment.Left;
            queryBox.Margin = new Thickness(0, 4, 0, 0);
            detail = queryBox;
        }

        // Declared before it is assigned so the handler below can refer to the toggle when it has
        // to set it back.
        ToggleSwitch? toggle = null;
        toggle = SettingsUi.Toggle(enabled, async o =>
            {
                var before = RuleModel.Bool(s, "enabled");
                // The local object is changed before the request is sent, and the old value is
                // kept so it can be restored if the save fails.
                s["enabled"] = o;
                try
                {
                    await PatchAsync(s, new JsonObject { ["enabled"] = o });
                }
                catch (Exception ex)
                {
                    // The toggle already shows the new state, so it has to go back as well.
                    s["enabled"] = before;
                    SettingsUi.SetQuietly(toggle!, before);
                    Ctx.Toast("That wasn't saved. " + SettingsText.ErrorText(ex), null, null, true);
                }
            }, "Show the tab " + RuleModel.Str(s, "name"), $"splits-show-{id}");
        var actions = SettingsUi.HStack(4, toggle);
        // Only the user's own tabs can be deleted; built-in ones get just the show switch.
        if (!builtin)
        {
            actions.Children.Add(SettingsUi.IconButton(Glyphs.Delete,
                "Delete the tab " + name,
                () => _ = DeleteAsync(s), $"splits-delete-{id}"));
        }

        return SettingsUi.Card(head, detail, actions, null, $"splits-row-{id}");
    }

    private async Task DeleteAsync(JsonObject s)
    {
        var id = RuleModel.Str(s, "id");
        var name = RuleModel.Str(s, "name");
        await ConfirmRunAsync(
            "Delete the tab “" + name + "”?", "Only the tab is deleted. Its mail stays in your Inbox.",
            "Delete tab", "The tab “" + name + "” was deleted.",
            async () =>
            {
                await Ctx.Api.SendJsonAsync(HttpMethod.Delete, $"/api/v1/splits/{Uri.EscapeDataString(id)}", null);
                // Runs only after the DELETE succeeds, and removes the tab from the list by id.
                _loader.Update(list => list.Where(x => RuleModel.Str(x, "id") != id).ToList());
            });
    }

    private async Task AddAsync()
    {
        var name = _newName.Text.Trim();
        var query = _newQuery.Text.Trim();
        // Enter can call this even while the button is disabled, so the same checks as SyncAdd are
        // repeated here.
        if (name.Length == 0 || query.Length == 0 || _busy)
        {
            return;
        }

        _busy = true;
        SyncAdd();
        try
        {
            var body = new JsonObject
            {
                ["id"] = ClientIds.New("split"),
                ["name"] = name,
                ["query"] = query,
                ["enabled"] = true
            };
            if (await Ctx.Api.SendJsonAsync(HttpMethod.Post, "/api/v1/splits", body) is JsonObject created)
            {
                var cid = RuleModel.Str(created, "id");
                // Any entry that already has the returned id is removed before the new one is
                // added, so the tab never appears twice; the list is then sorted again.
                _loader.Update(list => Sorted(list.Where(x => RuleModel.Str(x, "id") != cid)
                    .Append(created)));
            }

            // The boxes are cleared only when the POST doesn't throw, so after a failure the
            // user's text stays for a retry.
            _newName.Text = "";
            _newQuery.Text = "";
        }
        catch (Exception ex)
        {
            Ctx.Toast("The tab wasn't added. " + SettingsText.ErrorText(ex), null, null, true);
        }
        finally
        {
            // Runs on success and failure alike, so Add is enabled again according to the current
            // text.
            _busy = false;
            SyncAdd();
        }
    }

    private async Task<bool> ConfirmRunAsync(string title, string? body, string confirm,
        string? done, Func<Task> run, bool danger = true)
    {
        // The error bar sits hidden inside the dialog and opens only when run throws.
        var error = SettingsUi.Info(null, "", InfoBarSeverity.Error, false, "splits-confirm-error");
        error.IsOpen = false;
        var dlg = SettingsUi.Dialog(title, SettingsUi.VStack(12, SettingsUi.Text(body, "BodyTextBlockStyle", true), error),
            confirm, "Cancel", null, danger, 400);
        var ok = false;
        // The handler returns true after a successful run and false after a failure, with the
        // error shown in the dialog.
        SettingsUi.OnPrimary(dlg, async () =>
        {
            try
            {
                await run();
                ok = true;
                if (done != null)
                {
                    Ctx.Toast(done);
                }

                return true;
            }
            catch (Exception ex)
            {
                error.Message = SettingsText.ErrorText(ex);
                error.IsOpen = true;
                return false;
            }
        });
        await Ctx.ShowDialogAsync(dlg);
        // False if the user cancelled or no run succeeded before the dialog closed.
        return ok;
    }
}

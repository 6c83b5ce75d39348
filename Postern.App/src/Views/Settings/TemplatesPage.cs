/*
 * Lists the user's text templates from the server, sorted by sortOrder, and lets the user create,
 * edit and delete them. A Loader owns the fetched list: FetchAsync supplies it and Render turns it
 * into one card per template. Saves from TemplateEditorDialog are merged into the loaded list
 * instead of refetching it. Deletes go through a confirm dialog that calls the API and then drops
 * the row locally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Postern.Core.Settings;

namespace Postern.App.Views.Settings;

/// <summary>
/// Settings → Templates: the text the user sends often, used with a shortcut in the composer.
/// </summary>
public sealed partial class TemplatesPage : SettingsPage, ISettingsTarget
{
    /// <summary>
    /// Holds the last fetched list in Data. A null Data is treated as "never loaded"; Update and
    /// Reload on it redraw the view through Render.
    /// </summary>
    private readonly Loader<List<JsonObject>> _loader;

    public TemplatesPage(SettingsContext ctx) : base(ctx)
    {
        var page = NewPage("Templates", "Text you send often. Type ; and the template's shortcut while writing to insert it.");
        page.Actions.Children.Add(SettingsUi.Button("New template", () => _ = EditAsync(null), ButtonKind.Accent, Glyphs.Add, "templates-new"));

        var stack = SettingsUi.Section(page.Body, id: "templates-list");
        // FetchAsync is the loader's source and Render its view; the Reload below starts the first
        // fetch.
        _loader = new Loader<List<JsonObject>>(Ctx, "your templates", FetchAsync, Render, "templates");
        stack.Children.Add(_loader.View);
        _loader.Reload();
    }

    /// <summary>A template name clicked in Search opens its editor; "new" opens a blank one.</summary>
    public void OpenTarget(string target)
    {
        if (target == "new") { _ = EditAsync(null); return; }
        // The target is matched against each template's id. If the list isn't loaded yet or no id
        // matches, nothing opens.
        if (_loader.Data?.FirstOrDefault(t => RuleModel.Str(t, "id") == target) is { } match) _ = EditAsync(match);
    }

    private async Task<List<JsonObject>> FetchAsync()
    {
        var response = await Ctx.Api.GetJsonAsync("/api/v1/templates");
        // The response's "templates" array is sorted before the loader keeps it, so Render gets it
        // in display order.
        return Sorted(RuleModel.ObjList(response?["templates"]));
    }

    /// <summary>
    /// Templates without a numeric sortOrder sort as 0. OrderBy is stable, so ties keep server
    /// order. Example: sortOrders 2, missing, 1 come out as missing, 1, 2.
    /// </summary>
    private static List<JsonObject> Sorted(IEnumerable<JsonObject> list) => list.OrderBy(t => RuleModel.Num(t["sortOrder"]) ?? 0).ToList();

    // ---------------------------------------------------------------------------------------------------------------------
    // List
    // ---------------------------------------------------------------------------------------------------------------------

    [GeneratedRegex("<(script|style)[^>]*>.*?</\\1>", RegexOptions.IgnoreCase | RegexOptions.Singleline)] private static partial Regex Hidden();
    /// <summary>
    /// The backreference in Hidden makes a script or style block end at a closing tag of the same
    /// name.
    /// </summary>
    [GeneratedRegex("<[^>]+>")]
    private static partial Regex Markup();
    [GeneratedRegex(@"\s+")]
    private static partial Regex Space();

    /// <summary>The template body flattened to one line of text, for showing under its name.</summary>
    private static string Preview(string html)
    {
        // Order matters here. Script and style blocks go first, with their contents, so their code
        // never shows in the preview. Every other tag then becomes a space, so words on either
        // side stay apart.
        var flat = Markup().Replace(Hidden().Replace(html, " "), " ");
        // Entities are decoded only after tags are gone, so an encoded "&lt;b&gt;" shows as text
        // instead of being stripped. Runs of whitespace collapse to one space, so "Hi\n\n  there"
        // becomes "Hi there".
        flat = Space().Replace(WebUtility.HtmlDecode(flat), " ").Trim();
        // Longer text is cut at 120 characters with no ellipsis.
        return flat.Length <= 120 ? flat : flat[..120];
    }

    private UIElement Render(List<JsonObject> templates)
    {
        var stack = new StackPanel { Spacing = 4 };
        if (templates.Count == 0)
        {
            stack.Children.Add(SettingsUi.Empty("No templates yet.", Glyphs.Of(0xE8A5)));
            return stack;
        }

        foreach (var t in templates)
            stack.Children.Add(Row(t));
        return stack;
    }

    private UIElement Row(JsonObject tp)
    {
        var id = RuleModel.Str(tp, "id");
        var name = RuleModel.Str(tp, "name");
        var shortcut = RuleModel.Str(tp, "shortcut");

        UIElement header = SettingsUi.Text(name, "BodyTextBlockStyle", true);
        // The chip shows the shortcut with the ";" the user types in the composer. Without a
        // shortcut, the header is just the name.
        if (shortcut.Length > 0)
        {
            var chip = new Border
            {
                Background = SettingsUi.Res("ControlFillColorSecondaryBrush"),
                BorderBrush = SettingsUi.Res("CardStrokeColorDefaultBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 0, 6, 1),
                VerticalAlignment = VerticalAlignment.Center,
                Child = SettingsUi.Mono(";" + shortcut, 12),
            };
            header = SettingsUi.HStack(8, header, chip);
        }

        var actions = SettingsUi.HStack(
            4,
            SettingsUi.Button("Edit", () => _ = EditAsync(tp), ButtonKind.Subtle, null, $"templates-edit-{id}"),
            SettingsUi.IconButton(Glyphs.Delete, "Delete the template " + name, () => _ = DeleteAsync(tp), $"templates-delete-{id}"));

        var row = SettingsUi.Card(header, Preview(RuleModel.Str(tp, "html")), actions, Glyphs.Of(0xE8A5), $"templates-row-{id}");
        // Screen readers announce the card by the template's name instead of its combined
        // contents.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(row, name);
        return row;
    }

    // ---------------------------------------------------------------------------------------------------------------------
    // Create and update
    // ---------------------------------------------------------------------------------------------------------------------

    private async Task EditAsync(JsonObject? tpl)
    {
        var saved = await TemplateEditorDialog.ShowAsync(Ctx, tpl);
        // A null result means the dialog closed without saving.
        if (saved is null) return;

        // Update only the row that changed, unless the list has never been loaded.
        var sid = RuleModel.Str(saved, "id");
        // The saved template replaces any entry with the same id, and the list is re-sorted. A new
        // id is simply appended and then sorted into place.
        if (_loader.Data is null) _loader.Reload();
        else _loader.Update(list => Sorted(list.Where(x => RuleModel.Str(x, "id") != sid).Append(saved)));
    }

    private async Task DeleteAsync(JsonObject tp)
    {
        var id = RuleModel.Str(tp, "id");
        var name = RuleModel.Str(tp, "name");
        await ConfirmRunAsync(
            $"Delete the template “{name}”?",
            "Its text is gone for good. Messages you already wrote with it stay as they are.",
            "Delete template",
            "The template “" + name + "” was deleted.",
            async () =>
            {
                // The id is escaped so that characters such as "/" stay inside one path segment.
                await Ctx.Api.SendJsonAsync(HttpMethod.Delete, $"/api/v1/templates/{Uri.EscapeDataString(id)}");
                // This runs only if the delete call didn't throw, so a failed delete leaves the
                // row in place and the error shows inside the dialog.
                _loader.Update(list => list.Where(x => RuleModel.Str(x, "id") != id).ToList());
            });
    }

    /// <summary>A confirm-and-run dialog. A failure keeps the dialog open and shows its message inside; returns whether
    /// the run finished.</summary>
    private async Task<bool> ConfirmRunAsync(string title, string body, string confirm, string? done, Func<Task> run, bool danger = true)
    {
        // The error bar exists from the start but stays hidden until a run fails.
        var error = SettingsUi.Info(null, "", InfoBarSeverity.Error, false, "templates-confirm-error");
        error.IsOpen = false;

        var dialog = SettingsUi.Dialog(title, SettingsUi.VStack(12, SettingsUi.Text(body), error), confirm, danger: danger);
        var ok = false;
        // Returning false from this handler keeps the dialog open for a retry. ok and the toast
        // are set only after run completes.
        SettingsUi.OnPrimary(dialog, async () =>
        {
            try
            {
                await run();
                ok = true;
                if (done is not null) Ctx.Toast(done);
                return true;
            }
            catch (Exception ex)
            {
                error.Message = SettingsText.ErrorText(ex);
                error.IsOpen = true;
                return false;
            }
        });
        await Ctx.ShowDialogAsync(dialog);
        // Cancelling the dialog, or closing it after a failure, leaves ok false.
        return ok;
    }
}

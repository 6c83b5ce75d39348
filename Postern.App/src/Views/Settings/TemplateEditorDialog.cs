/*
 * Shows a modal form for a new or existing template and saves it before the dialog closes. On
 * Save, a deferral keeps the dialog open while the code reads the editor's HTML. It then sends
 * either a POST with an id made on the client or a PATCH to the template's id. A failure shows its
 * message in the error bar and cancels the close so the user can retry. The result is the server's
 * reply, or the sent fields if the reply is not an object, or null when the dialog closed without
 * saving.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Postern.Core.Settings;

namespace Postern.App.Views.Settings;

/// <summary>
/// Creating or editing a template: the name and shortcut beside each other, the
/// subject, and the rich text. Save returns what the server kept (or what was
/// sent), or null when cancelled.
/// </summary>
public static class TemplateEditorDialog
{
    public static async Task<JsonObject?> ShowAsync(SettingsContext ctx, JsonObject? tpl)
    {
        var name = new TextBox { Header = "Name", Text = RuleModel.Str(tpl, "name") };
        SettingsUi.WithId(name, "templates-editor-name", "Name");
        var shortcut = new TextBox
        {
            Header = new TextBlock { Text = "Shortcut", FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI") },
            Text = RuleModel.Str(tpl, "shortcut"),
            PlaceholderText = ";thanks",
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            IsSpellCheckEnabled = false,
        };
        SettingsUi.WithId(shortcut, "templates-editor-shortcut", "Shortcut");
        shortcut.TextChanged += (_, _) =>
        {
            // Whitespace is stripped as it is typed.
            var t = new string(shortcut.Text.Where(c => !char.IsWhiteSpace(c)).ToArray());
            if (t != shortcut.Text)
            {
                // The caret moves back by one to stay where the removed character was. For
                // example, a space typed at the end of ";thx" leaves the caret at 5, the stripped
                // text ";thx" has length 4, and the caret goes to 4.
                var i = shortcut.SelectionStart;
                shortcut.Text = t;
                shortcut.SelectionStart = Math.Min(t.Length, Math.Max(0, i - 1));
            }
        };
        var subject = new TextBox { Header = "Subject (optional)", Text = RuleModel.Str(tpl, "subject") };
        SettingsUi.WithId(subject, "templates-editor-subject", "Subject (optional)");
        // A new template starts with empty HTML.
        var editor = new HtmlEditor(ctx, tpl is null ? "" : RuleModel.Str(tpl, "html"), "", 260, "templates-editor-text");
        AutomationProperties.SetName(editor, "Text");
        var error = SettingsUi.Info(null, "", InfoBarSeverity.Error, false, "templates-editor-error");
        // Stays hidden until a save fails.
        error.IsOpen = false;

        // The name takes two thirds of the row and the shortcut takes one third.
        var head = new Grid { ColumnSpacing = 12 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.Children.Add(name);
        Grid.SetColumn(shortcut, 1);
        head.Children.Add(shortcut);
        var body = SettingsUi.VStack(14, error, head, subject, SettingsUi.VStack(6, SettingsUi.Text("Text", "BodyTextBlockStyle", secondary: true), editor));
        var d = SettingsUi.Dialog(tpl is null ? "New template" : "Edit template", body, "Save", "Cancel", width: 640);
        SettingsUi.WithId(d, "templates-editor");
        // Save is allowed only with a non-blank name. This runs when the dialog opens, on every
        // name change and after each save attempt.
        void Validate() => d.IsPrimaryButtonEnabled = name.Text.Trim().Length > 0;
        name.TextChanged += (_, _) => Validate();
        d.Opened += (_, _) => { Validate(); name.Focus(FocusState.Programmatic); };
        JsonObject? saved = null;
        d.PrimaryButtonClick += async (s, args) =>
        {
            // A blank name keeps the dialog open and sends nothing.
            if (name.Text.Trim().Length == 0) { args.Cancel = true; return; }
            // The deferral holds off the close until the request finishes, and disabling the
            // button blocks a second click in the meantime.
            var def = args.GetDeferral();
            s.IsPrimaryButtonEnabled = false;
            try
            {
                var input = new JsonObject { ["name"] = name.Text.Trim() };
                var shortcutTyped = SettingsValidation.TemplateShortcut(shortcut.Text);
                var subjectTyped = subject.Text;
                // For a new template, empty fields are left out. An edit always sends them, so a
                // cleared shortcut or subject is stored as empty.
                if (shortcutTyped.Length > 0 || tpl is not null) input["shortcut"] = shortcutTyped;
                if (subjectTyped.Length > 0 || tpl is not null) input["subject"] = subjectTyped;
                input["html"] = await editor.GetHtmlAsync();
                JsonNode? resp;
                if (tpl is null)
                {
                    input["id"] = ClientIds.New("template");
                    resp = await ctx.Api.SendJsonAsync(System.Net.Http.HttpMethod.Post, "/api/v1/templates", input);
                }
                else
                {
                    resp = await ctx.Api.SendJsonAsync(System.Net.Http.HttpMethod.Patch, "/api/v1/templates/" + Uri.EscapeDataString(RuleModel.Str(tpl, "id")), input);
                }
                // If the reply is not a JSON object, the fields that were sent are returned
                // instead.
                saved = resp as JsonObject ?? input;
            }
            catch (Exception ex)
            {
                error.Message = "The template wasn't saved. " + SettingsText.ErrorText(ex);
                error.IsOpen = true;
                // Cancelling the close keeps the dialog open with the error shown.
                args.Cancel = true;
            }
            finally { Validate(); def.Complete(); }
        };
        await ctx.ShowDialogAsync(d);
        // The confirmation appears only after a successful save, not after Cancel.
        if (saved is not null) ctx.Saved("Template saved");
        return saved;
    }
}

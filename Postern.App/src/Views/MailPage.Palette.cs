/*
 * Two in-code dialogs on the mail page: a time picker that reads a typed phrase or a preset, and a
 * command palette that gathers shortcut, compose, navigation and settings commands into one
 * filterable list. Each method builds its controls, wires handlers that write to local variables
 * (result, parsed, chosen), awaits ShowAsync and then reads those variables. The palette only
 * records the picked command while open and runs it after the dialog has closed, since WinUI
 * allows one ContentDialog open at a time and a command may open its own.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Postern.App.Services;
using Postern.Core.Api;
using Postern.Core.Commands;
using Postern.Core.Rendering;
using Postern.Core.Settings;
using System.Diagnostics;
using System.Text.Json.Nodes;
using Windows.Foundation;
using Postern.App.Views.Settings;

namespace Postern.App.Views;

public sealed partial class MailPage : UserControl, ICommandContext
{
    /// <summary>Pick a time for a remind-me or snooze. Type a phrase or choose a preset;
    /// arrow keys move through the list. Returns the instant, or null for cancel.</summary>
    private async Task<DateTime?> ChooseWhenAsync(string title, IReadOnlyList<TimePreset> presets, string primary)
    {
        // Captured once so the preset descriptions and every parse share one reference instant;
        // "tomorrow" resolves against when the dialog opened, not when the user finished typing.
        var now = DateTime.Now;

        var input = new TextBox { PlaceholderText = "Try “tomorrow 9am” or “next monday”",
            HorizontalAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetName(input, "When");
        AutomationProperties.SetAutomationId(input, "WhenText");
        var parsedText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        AutomationProperties.SetAutomationId(parsedText, "WhenParsed");
        var parsedRow = new Border
        {
            Padding = new Thickness(12, 8, 12, 8),
            CornerRadius = new CornerRadius(6),
            Background = SettingsUi.Res("SubtleFillColorSecondaryBrush"),
            Child = parsedText,
            Visibility = Visibility.Collapsed,
        };

        var list = new ListView
        {
            SelectionMode = ListViewSelectionMode.Single,
            IsItemClickEnabled = true,
            MaxHeight = 280,
        };
        AutomationProperties.SetName(list, title);
        AutomationProperties.SetAutomationId(list, "WhenPresets");

        foreach (var p in presets)
        {
            // The preset sits in the Tag of both the Grid and the ListViewItem, so the click
            // handler's pattern finds it whichever of the two arrives as ClickedItem.
            var row = new Grid { ColumnSpacing = 16, Tag = p };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new TextBlock { Text = p.Label });
            var moment = new TextBlock
            {
                Text = Presets.Describe(p.Local, now),
                Foreground = SettingsUi.Res("TextFillColorSecondaryBrush"),
            };
            Grid.SetColumn(moment, 1);
            row.Children.Add(moment);
            var item = new ListViewItem { Content = row, Tag = p, HorizontalContentAlignment = HorizontalAlignment.Stretch };
            AutomationProperties.SetName(item, p.Label);
            list.Items.Add(item);
        }
        // Preselecting the first preset means pressing the primary button with empty text still
        // returns that preset.
        if (list.Items.Count > 0) list.SelectedIndex = 0;

        var d = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = new StackPanel { Spacing = 10, Width = 340, Children = { input, parsedRow, list } },
            PrimaryButtonText = primary,
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            RequestedTheme = ActualTheme,
        };

        // parsed holds the latest reading of the text box; result is what the method returns and
        // stays null on Cancel or when the dialog is dismissed.
        DateTime? parsed = null;
        DateTime? result = null;
        input.TextChanged += (_, _) =>
        {
            var hit = Presets.Parse(input.Text, now);
            parsed = hit?.Local;
            parsedText.Text = hit is null ? "Couldn’t read that — try a phrase like “tomorrow 9am”"
                : $"{hit.Label} — {hit.Local:ddd d MMM, h:mm tt}";
            // The row hides only when nothing parsed and the box is blank; non-blank text that
            // fails to parse shows the hint instead.
            parsedRow.Visibility = hit is null && string.IsNullOrWhiteSpace(input.Text) ? Visibility.Collapsed : Visibility.Visible;
        };
        input.KeyDown += (s, e) =>
        {
            // Indexes are clamped at both ends: with three presets, Down at index 2 stays at 2 and
            // Up at 0 stays at 0; Handled stops the key from also moving the caret.
            if (e.Key == Windows.System.VirtualKey.Down) { list.SelectedIndex = Math.Min(list.Items.Count - 1, list.SelectedIndex + 1); e.Handled = true; }
            else if (e.Key == Windows.System.VirtualKey.Up) { list.SelectedIndex = Math.Max(0, list.SelectedIndex - 1); e.Handled = true; }
        };
        // A click takes the preset immediately and hides the dialog, so ShowAsync returns with
        // result already set.
        list.ItemClick += (_, e) => { if (e.ClickedItem is FrameworkElement { Tag: TimePreset p }) { result = p.Local; d.Hide(); } };
        d.PrimaryButtonClick += (_, _) =>
        {
            // Typed text wins over the highlighted preset; the selection is the fallback only when
            // the text is empty or unreadable.
            result = parsed;
            if (result is null && (list.SelectedItem as ListViewItem)?.Tag is TimePreset p) result = p.Local;
        };

        // Focus drops onto the input.
        d.Opened += (_, _) => input.Focus(FocusState.Programmatic);
        Roomy(d);

        await d.ShowAsync();
        if (result is { } when) Log.Info($"when: picked {when:yyyy-MM-dd HH:mm}");
        return result;
    }

    /// <summary>The palette: every command in one list, filtered as you type. Click or
    /// Shift+Enter runs; Escape closes.</summary>
    private async Task OpenPaletteAsync()
    {
        // A thread counts as present if any thread is selected, one is shown in the reader, or
        // focus sits inside a thread row.
        var hasThread = SelectedThreads.Count > 0 || _shownThreadId != null || FocusedThread(FocusManager.GetFocusedElement(XamlRoot)) != null;
        var commands = new List<(string Label, string Section, string Key, Func<Task> Do)>();

        void Add(string label, string section, Func<Task> run, string key) => commands.Add((label, section, key, run));

        foreach (var shortcut in ShortcutModel.All)
        {
            // The palette does not list itself, and send is left out.
            if (shortcut.Id is "app.palette" or "compose.send") continue;
            if (shortcut.Group == "Conversation" && shortcut.Id != "app.undo" && !hasThread) continue;
            // The pattern binds before &&, so this skips reply, reply-all and forward only when no
            // thread is open in the reader.
            if (shortcut.Id is "thread.reply" or "thread.replyAll" or "thread.forward" && _shownThreadId is null) continue;
            var id = shortcut.Id;
            Add(shortcut.Label, shortcut.Group == "Conversation" && id == "app.undo" ? "App" : shortcut.Group, () => RunShortcutAsync(id), KeyHint(id));
            // Clear selection is slotted right after select-all so the two sort together within
            // Navigation.
            if (id == "select.all") Add("Clear selection", "Navigation", Action(ClearSelection), "");
        }

        try
        {
            if (_s.Api is { } api)
            {
                // A missing identities array or non-object entries yield nothing; entries lacking
                // an id or with an empty email are skipped.
                var identities = await api.GetJsonAsync("/api/v1/identities");
                var addresses = (identities?["identities"] as JsonArray ?? new JsonArray()).OfType<JsonObject>();
                foreach (var identity in addresses)
                {
                    var iid = (string?)identity["id"];
                    if (iid is null) continue;
                    var email = (string?)identity["email"];
                    if (email is not { Length: > 0 }) continue;
                    Add("New message from " + email, "Compose", Action(() => OpenCompose(iid)), "");
                }
            }
        }
        catch (PosternApiException)
        {
            // The palette still opens with the commands it knows.
        }

        // Go to — one pick per place in the rail.
        foreach (var destination in _nav.Where(n => n.Query is not null))
        {
            var key = destination.Key;
            // Mailboxes, folders, tags and spaces each get their own section; other kinds fall
            // into "Go to" with their title.
            var (label, section) = destination.Kind switch
            {
                NavKind.Mailbox => ("Inbox of " + destination.Label, "Go to"),
                NavKind.Folder => (destination.Title ?? "", "Folders"),
                NavKind.Tag => (destination.Label ?? "", "Tags"),
                NavKind.Space => ("Switch to " + destination.Label, "Spaces"),
                _ => ("Go to " + destination.Title, "Go to"),
            };
            // A destination whose label matches an existing command is dropped, so the first entry
            // with that wording wins.
            if (commands.Any(c => c.Label == label)) continue;
            Add(label, section, Action(() => Go(key)), "");
        }
        // Go(null) leaves any space filter, offered only when spaces exist.
        if (_nav.Any(n => n.Kind == NavKind.Space))
            Add("Show all mailboxes", "Spaces", Action(() => Go(null)), "");

        // App — settings, one-off commands, and the settings you flip by hand.
        foreach (var section in SettingsSections.Visible(_s.State.User?.Role == "admin"))
        {
            Add("Settings: " + section.Label, "App", Action(() => OpenSettingsSection(section.Id)), "");
        }

        Add("Add a mailbox…", "App", Action(() => _ = AddPersonalMailboxAsync()), "");
        Add("Connect a device…", "App", Action(() => _ = ConnectDeviceAsync()), "");
        foreach (var (label, value) in new[] { ("Theme: dark", "dark"), ("Theme: light", "light"), ("Theme: match system", "system") })
        {
            // The current theme is left out, so only the two other choices appear.
            if (_s.Setting("theme", "system") == value) continue;
            Add(label, "App", async () =>
            {
                if (Application.Current is App app) app.ApplyTheme(value);
                await SetAccountSettingAsync("theme", value);
            }, "");
        }
        // The label offers the opposite of the current density; the closure flips the captured
        // flag before applying and saving it.
        var compact = _s.Setting("density", "comfortable") == "compact";
        Add(compact ? "Density: comfortable" : "Density: compact", "App", async () =>
        {
            compact = !compact;
            ApplyDensity();
            await SetAccountSettingAsync("density", compact ? "compact" : "comfortable");
        }, "");
        foreach (var (label, value) in new[] { ("Reading pane: right", "right"), ("Reading pane: bottom", "bottom"), ("Reading pane: off", "off") })
        {
            // As with theme, the current reading-pane position is not offered.
            if (_s.Setting("readingPane", "right") == value) continue;
            Add(label, "App", async () =>
            {
                // The field is set before CollapseReader so the reader layout follows the new
                // position.
                _readingPane = value;
                CollapseReader();
                await SetAccountSettingAsync("readingPane", value);
            }, "");
        }
        // Unlike the other App entries, this runs the async check directly and shows F5 as its key
        // hint.
        Add("Check for new mail", "App", CheckMailAsync, "F5");
        Add("Open the Hub in your browser", "App", Action(OpenHub), "");
        Add("Sign out", "App", Action(ConfirmSignOut), "");

        // Sorting is by section position, then by original insertion index, keeping the order
        // commands were added within a section; a section missing from this array gets index -1
        // and sorts ahead of all others.
        var order = new[] { "Conversation", "Compose", "Navigation", "Go to", "Folders", "Tags", "Spaces", "App" };
        commands = commands.Select((c, i) => (c, i))
            .OrderBy(x => Array.IndexOf(order, x.c.Section))
            .ThenBy(x => x.i)
            .Select(x => x.c).ToList();

        var box = new AutoSuggestBox
        {
            PlaceholderText = "Type a command or search…",
            QueryIcon = new SymbolIcon(Symbol.Find),
        };
        AutomationProperties.SetAutomationId(box, "PaletteBox");

        var list = new ListView { Height = 360, SelectionMode = ListViewSelectionMode.Single, IsItemClickEnabled = true };
        AutomationProperties.SetAutomationId(list, "PaletteList");
        ContentDialog? dialog = null;
        Func<Task>? chosen = null;

        // The commands whose words the typed words begin, in their sections; the first is highlighted.
        void FillPalette(string text)
        {
            // Section words are appended to the label, so typing "tags" also matches every command
            // in Tags.
            var items = commands.Where(c => WordPrefixMatch(text, c.Label + " " + c.Section))
                .Select(c => new ChoiceItem(c.Label, c.Section, c.Key, c.Do)).ToList();
            list.ItemsSource = items;
            // With no matches the selection is cleared to -1, so Shift+Enter then runs nothing.
            list.SelectedIndex = items.Count > 0 ? 0 : -1;
        }

        // Keeps the command and closes the palette; the command runs once the dialog has closed.
        void RunSelected(ChoiceItem? item)
        {
            // A null item means nothing was chosen, and the palette stays open.
            if (item is null) return;
            chosen = item.Run;
            dialog?.Hide();
        }

        // The list is filled before the dialog opens so it already shows entries on first display.
        FillPalette("");

        box.TextChanged += (_, e) => FillPalette(box.Text);
        // Shift+Enter runs whatever the list highlights.
        box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Windows.System.VirtualKey.Enter) return;
            // Plain Enter is not handled here and goes on to QuerySubmitted, which runs a command
            // only when a suggestion was chosen.
            if (Settings.ShortcutRecorderDialog.Down(Windows.System.VirtualKey.Shift)) RunSelected(list.SelectedItem as ChoiceItem);
        };
        box.QuerySubmitted += (_, e) =>
        {
            if (e.ChosenSuggestion is ChoiceItem chosenItem) RunSelected(chosenItem);
        };
        list.ItemClick += (_, e) => RunSelected(e.ClickedItem as ChoiceItem);

        // RunSelected closes over this variable and uses dialog?.Hide because the dialog is only
        // assigned here, after the handlers were wired.
        dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Content = new StackPanel { Spacing = 8, Width = 520, Children = { box, list } },
            CloseButtonText = "Close",
            RequestedTheme = ActualTheme,
        };
        Roomy(dialog);
        dialog.Opened += (_, _) => box.Focus(FocusState.Programmatic);

        // Run the chosen command once the dialog has closed.
        await dialog.ShowAsync();
        // Pressing Close leaves chosen null, so nothing runs; otherwise the command is awaited
        // after the dialog is gone.
        if (chosen is not null) await chosen();
    }
}

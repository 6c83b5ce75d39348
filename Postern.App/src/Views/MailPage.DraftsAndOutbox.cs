/*
 * Adds the calendar invite card, the drafts and outbox views, helpers for the command palette, and
 * list setup to the mail page. ShowInvite rebuilds the invite card from a message's invite each
 * time it is called. The drafts and outbox rows come from the server. Their menus lead to draft
 * deletion with an undo delay, or to outbox send-now and cancel calls. After these actions,
 * LoadDraftCountsAsync refreshes the counters, the navigation and the failed-send banner. The
 * palette helpers match queries by word prefix, apply account settings and roll them back if
 * saving fails, and draw shortcut keycaps. InitList starts a one-minute rule-attention timer and a
 * connection listener, and the page's Unloaded event stops both.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Postern.App.Services;
using Postern.App.Views.Settings;
using Postern.Core.Api;
using Postern.Core.Commands;
using Postern.Core.Models;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;

namespace Postern.App.Views;

public sealed partial class MailPage : UserControl, ICommandContext
{
    // --- Calendar invite bar (above the conversation) ---
    private void ShowInvite(Message m)
    {
        // A message without an invite collapses the card. Otherwise the card's Child is replaced
        // below, so nothing from an earlier invite remains.
        var inv = m.Invite;
        if (inv is null) { InviteCard.Visibility = Visibility.Collapsed; return; }
        // Method is compared case-insensitively. The cancel flag adds the Canceled badge and also
        // blocks the RSVP buttons further down.
        bool cancel = inv.Method.Equals("CANCEL", StringComparison.OrdinalIgnoreCase);

        // Times use local time. An all-day invite shows only the long date and ignores End. A
        // timed invite whose end falls on the same local date appends only the end time ("t"). One
        // that ends on a later date appends the full end date and time.
        var start = inv.Start.ToLocalTime();
        string when = inv.AllDay
            ? start.ToString("D", CultureInfo.CurrentCulture)
            : start.ToString("f", CultureInfo.CurrentCulture)
              + (inv.End is { } en ? " – " + en.ToLocalTime().ToString(en.ToLocalTime().Date == start.Date ? "t" : "f", CultureInfo.CurrentCulture) : "");

        // Date badge like a calendar widget.
        var badge = new Border
        {
            Width = 52, Height = 56, CornerRadius = new CornerRadius(6),
            Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["PosternAccentBrush"],
            Child = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock { Text = start.ToString("MMM", CultureInfo.CurrentCulture).ToUpper(CultureInfo.CurrentCulture),
                        FontSize = 11, Foreground = Ui.Brush("#ffffff"), HorizontalAlignment = HorizontalAlignment.Center },
                    new TextBlock { Text = "" + start.Day, FontSize = 22, FontWeight = FontWeights.SemiBold,
                        Foreground = Ui.Brush("#ffffff"), HorizontalAlignment = HorizontalAlignment.Center },
                },
            },
        };

        // The right-hand column stacks the title row, the time, an optional location, a people
        // summary and the RSVP buttons, in that order.
        var info = new StackPanel { Spacing = 2 };
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // A null or empty Summary falls back to the title "Invitation".
        titleRow.Children.Add(new TextBlock
        {
            Text = string.IsNullOrEmpty(inv.Summary) ? "Invitation" : inv.Summary,
            Style = (Microsoft.UI.Xaml.Style)Application.Current.Resources["BodyStrongTextBlockStyle"],
            TextWrapping = TextWrapping.Wrap,
        });
        if (cancel)
        {
            titleRow.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 1, 6, 2),
                Background = Ui.Brush("#c42b1c"),
                Child = new TextBlock { Text = "Canceled", FontSize = 11, Foreground = Ui.Brush("#ffffff") },
            });
        }
        info.Children.Add(titleRow);
        info.Children.Add(new TextBlock { Text = when, Style = (Microsoft.UI.Xaml.Style)Application.Current.Resources["CaptionTextBlockStyle"] });
        if (!string.IsNullOrEmpty(inv.Location))
            info.Children.Add(new TextBlock { Text = inv.Location, Style = (Microsoft.UI.Xaml.Style)Application.Current.Resources["CaptionTextBlockStyle"], TextWrapping = TextWrapping.Wrap });

        // Only the exact lowercase status "accepted" counts as going. For example, 5 attendees
        // with 2 accepted and an organizer without a name give "5 invited · 2 going · organized
        // by" followed by the organizer's email. Each part is dropped when it is zero or absent,
        // and the whole line is skipped when no parts remain.
        int going = inv.Attendees.Count(a => a.Status == "accepted");
        var people = new List<string>();
        if (inv.Attendees.Count > 0) people.Add($"{inv.Attendees.Count} invited");
        if (going > 0) people.Add($"{going} going");
        if (inv.Organizer is { } org) people.Add("organized by " + (string.IsNullOrEmpty(org.Name) ? org.Email : org.Name));
        if (people.Count > 0)
            info.Children.Add(new TextBlock { Text = string.Join(" · ", people),
                Style = (Microsoft.UI.Xaml.Style)Application.Current.Resources["CaptionTextBlockStyle"],
                Foreground = SettingsUi.Res("TextFillColorSecondaryBrush") });

        // RSVP buttons, only for a request that isn't canceled.
        if (inv.Method.Equals("REQUEST", StringComparison.OrdinalIgnoreCase) && !cancel)
        {
            var rsvp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 8, 0, 0) };
            // Each button starts checked when MyStatus equals its status value. Clicking it passes
            // the message and that status to RespondToInvite. The automation id takes the status,
            // for example Rsvp-declined.
            foreach (var (label, status) in new[] { ("Going", "accepted"), ("Maybe", "tentative"), ("Can't go", "declined") })
            {
                var b = new ToggleButton { Content = label, IsChecked = inv.MyStatus == status };
                AutomationProperties.SetAutomationId(b, "Rsvp-" + status);
                b.Click += async (_, _) => await RespondToInvite(m, status);
                rsvp.Children.Add(b);
            }
            info.Children.Add(rsvp);
        }

        // The first column is sized to the badge. The star column gives the info stack the
        // remaining width.
        var grid = new Grid { ColumnSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(badge);
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);
        InviteCard.Child = grid;
        PinTheme(InviteCard);
        InviteCard.Visibility = Visibility.Visible;
    }

    // --- Drafts and the send queue ---
    // Two special views list the drafts and the outbox; rows come from
    // `GET /drafts` and `GET /outbox`.

    private bool IsSpecialView => _query.View is "drafts" or "scheduled";

    /// <summary>
    /// Joins an address array into a comma-separated line, using a non-empty name where there is
    /// one, else the email, else an empty string. Elements that are not objects are skipped. Null
    /// or non-array input yields an empty string.
    /// </summary>
    private static string Addresses(JsonNode? list) =>
        string.Join(", ", (list as JsonArray ?? new JsonArray()).OfType<JsonObject>()
            .Select(a => (string?)a["name"] is { Length: > 0 } nm ? nm : (string?)a["email"] ?? ""));

    /// <summary>
    /// Clicking a draft opens it for editing. Clicking an outbox row shows the row menu, anchored
    /// to the row's container, or to the whole list when no container is found for the item.
    /// </summary>
    private void OnSpecialItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not SpecialRow row) return;
        if (row.Kind == "draft")
            ComposeWindow.Open(_s, new ComposeRequest("draft", null, row.Id));
        else
            SpecialMenu(row).ShowAt(SpecialList.ContainerFromItem(row) as FrameworkElement ?? SpecialList);
    }

    /// <summary>
    /// The row is taken from the DataContext of the element that raised the event. Handled stops
    /// other context menus. Without a pointer position, as with a keyboard-invoked menu, the flyout
    /// anchors to the list.
    /// </summary>
    private void OnSpecialContextRequested(UIElement sender, ContextRequestedEventArgs e)
    {
        var row = (e.OriginalSource as FrameworkElement)?.DataContext as SpecialRow;
        if (row is null) return;
        e.Handled = true;
        var flyout = SpecialMenu(row);
        if (e.TryGetPosition(SpecialList, out var p))
            flyout.ShowAt(SpecialList, new FlyoutShowOptions { Position = p });
        else
            flyout.ShowAt(SpecialList);
    }

    /// <summary>
    /// Outbox labels change for failed rows, but both kinds of row map to the same two actions. The
    /// action strings "send-now" and "cancel" become the final segment of the outbox URL.
    /// </summary>
    private MenuFlyout SpecialMenu(SpecialRow row)
    {
        var flyout = new MenuFlyout();
        if (row.Kind == "draft")
        {
            // Opening the compose window involves no awaited work, so the handler returns a
            // completed task.
            flyout.Items.Add(Item("Open", "\uE932", () =>
            { ComposeWindow.Open(_s, new ComposeRequest("draft", null, row.Id)); return Task.CompletedTask; }, auto: "DraftOpen"));
            flyout.Items.Add(Item("Delete draft", "\uE74D", () => DeleteDraftAsync(row), auto: "DraftDelete"));
        }
        else
        {
            flyout.Items.Add(Item(row.Failed ? "Try again" : "Send now", "\uE724", () => OutboxAsync(row, "send-now"),
                auto: "OutboxSendNow"));
            flyout.Items.Add(Item(row.Failed ? "Edit" : "Stop and edit", "\uE70F", () => OutboxAsync(row, "cancel"),
                auto: "OutboxEdit"));
        }
        return flyout;
    }

    /// Delete a draft, with a few seconds' undo toast before the request -- a stray
    /// click on a menu item shouldn't be irreversible.
    private async Task DeleteDraftAsync(SpecialRow row)
    {
        // This works only when the list is bound to a List of SpecialRow; any other source leaves
        // the action doing nothing.
        if (SpecialList.ItemsSource is not List<SpecialRow> rows) return;
        // The row is removed at once by reference, and a fresh list is assigned so the view
        // rebinds. The empty-state text tracks the new count.
        var kept = rows.Where(r => r != row).ToList();
        SpecialList.ItemsSource = kept;
        ListEmpty.Visibility = kept.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        var undone = false;
        // Undo only sets a flag and reloads from the server. Since no delete request has gone out
        // yet, the reload brings the row back.
        ShowNote("Draft deleted", actionLabel: "Undo", action: () => { undone = true; LoadSpecialAsync(); return Task.CompletedTask; });
        // The DELETE request is sent only after UndoMs passes without an undo.
        await Task.Delay(UndoMs);
        if (undone) return;
        try
        {
            // The id is escaped into the path. On success the counts are refreshed. On failure the
            // list is reloaded so the removed row reappears.
            await _s.Api.SendJsonAsync(HttpMethod.Delete, "/api/v1/drafts/" + Uri.EscapeDataString(row.Id), null);
            await LoadDraftCountsAsync();
        }
        catch (PosternApiException ex)
        {
            ShowNote("Couldn't delete the draft. " + ex.Message, true);
            LoadSpecialAsync();
        }
    }

    /// Send-now flushes now; Stop-and-edit pulls the message back into a draft and
    /// opens it.
    private async Task OutboxAsync(SpecialRow row, string action)
    {
        // Confirmation is asked only before stopping a pending send. A failed row goes straight
        // back to editing, and send-now never asks.
        if (action == "cancel" && !row.Failed && !await ConfirmAsync(
                "Stop sending this message?",
                "It goes back to your drafts, where you can change it and send it again.",
                "Stop and edit")) return;
        try
        {
            // When a cancel response carries a string id, that new draft opens in the compose
            // window.
            var resp = await _s.Api.SendJsonAsync(HttpMethod.Post, "/api/v1/outbox/" + Uri.EscapeDataString(row.Id) + "/" + action, null);
            if (action == "cancel" && (string?)resp?["id"] is { } draftId)
                ComposeWindow.Open(_s, new ComposeRequest("draft", null, draftId));
            else
                ShowNote(row.Failed ? "Trying again" : "Sending now");
        }
        catch (PosternApiException ex)
        {
            ShowNote((action == "cancel" ? "Couldn't stop it. " : "Couldn't send it. ") + ex.Message, true);
        }
        // Counts and the list refresh after both success and failure, so the rows reflect the
        // server either way.
        await LoadDraftCountsAsync();
        await LoadSpecialAsync();
    }

    /// Counts from GET /drafts and GET /outbox. Scheduled rows still in their undo
    /// window don't count; failed sends open the banner.
    private async Task LoadDraftCountsAsync()
    {
        // Without an API connection, nothing is loaded and the old counts stay.
        var api = _s.Api;
        if (api is null) return;
        try
        {
            var drafts = await api.GetJsonAsync("/api/v1/drafts");
            // A missing or non-array drafts field counts as zero.
            _draftCount = (drafts?["drafts"] as JsonArray)?.Count ?? 0;
            var obox = await api.GetJsonAsync("/api/v1/outbox");
            var items = (obox?["items"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
            _outboxFailed = items.Count(i => (string?)i["status"] == "failed");
            // A missing isUndoWindow counts as outside the window. For example, the items
            // scheduled (in undo window), scheduled and failed give a count of 1 and 1 failed.
            _outboxCount = items.Count(i => (string?)i["status"] == "scheduled"
                && i["isUndoWindow"]?.GetValue<bool>() != true);
            // Counts are stored before BuildNav so that the navigation shows the new values.
            SetDraftsAndOutbox(drafts?["drafts"] as JsonArray, items);
            BuildNav();
            // Failed sends show a banner, except while the queue view is open.
            FailedBanner.IsOpen = _outboxFailed > 0 && _query.View != "scheduled";
            // The title uses the singular wording for exactly one failure and the number
            // otherwise.
            FailedBanner.Title = _outboxFailed == 1
                ? "1 message couldn't be sent."
                : $"{_outboxFailed} messages couldn't be sent.";
        }
        catch (PosternApiException ex) { Log.Info("drafts/outbox: " + ex.Message); }
    }

    /// <summary>
    /// Opens the queue view. The banner then stays closed on the next count load because the view
    /// is "scheduled".
    /// </summary>
    private void OnReviewFailed(object sender, RoutedEventArgs e) => SelectNav("view:scheduled");

    // --- Command palette ---

    /// Word-prefix matching: every whitespace-separated query token must be a
    /// prefix of some word of the target. Words split on whitespace, ':', '·',
    /// brackets, quotes, hyphens, '@' and '.'.
    private static bool WordPrefixMatch(string query, string text)
    {
        // Plus signs don't split words, so "Ctrl+R" stays one word. For example, the query "ma re"
        // matches "Mark as read", since each token prefixes some word. Several tokens may match
        // the same word. An empty query matches every target, because All over no tokens is true.
        var words = text.Split([' ', ':', '·', '(', ')', '…', '“', '”', '-', '@', '.'],
            StringSplitOptions.RemoveEmptyEntries);
        return query.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(q =>
            words.Any(w => w.StartsWith(q, StringComparison.CurrentCultureIgnoreCase)));
    }

    /// Applies an account setting: updates the in-memory settings so the normal
    /// Changed paths fire, then persists the value server-side -- reverting on failure.
    private async Task SetAccountSettingAsync(string key, string value)
    {
        // Two separate clones are needed: one kept for rollback, and one that gets the new value
        // and becomes the live settings.
        var before = _s.AccountSettings.DeepClone().AsObject();
        var after = _s.AccountSettings.DeepClone().AsObject();
        after[key] = value;
        _s.SetSettings(after, _s.DeviceSettings);
        // Unless the theme is forced, the theme is applied right away rather than after the server
        // answers.
        if (key == "theme" && !AppSession.ThemeForced) AppTheme.Set(AppTheme.Parse(value), remember: true);
        try
        {
            // A missing connection is raised as the same exception type, so it takes the same
            // rollback path.
            if (_s.Api is null) throw new PosternApiException(null, "network", "Not connected.");
            await _s.Api.SendJsonAsync(HttpMethod.Patch, "/api/v1/settings",
                new JsonObject { ["account"] = new JsonObject { [key] = value } });
        }
        catch (PosternApiException ex)
        {
            // Rollback restores the earlier settings object. The theme is then derived again from
            // the restored settings, with "system" as the fallback.
            _s.SetSettings(before, _s.DeviceSettings);
            if (key == "theme" && !AppSession.ThemeForced)
                AppTheme.Set(AppTheme.Parse(_s.Setting("theme", "system")), remember: true);
            ShowNote("That setting wasn't saved. " + ex.Message, true);
        }
    }

    /// One key, or a delayed chord with its steps separated by the word "then".
    private static FrameworkElement Keycaps(string keys)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        // An empty key string is drawn as a tertiary-coloured dash instead of keycaps.
        if (keys.Length == 0)
        {
            // A dash for rows without a shortcut.
            panel.Children.Add(new TextBlock
            {
                Text = "—",
                Foreground = SettingsUi.Res("TextFillColorTertiaryBrush"),
            });
            return panel;
        }
        // For example, "G then I" gives two steps with a "then" label between them.
        var steps = keys.Split(" then ", StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < steps.Length; i++)
        {
            if (i > 0)
                panel.Children.Add(new TextBlock
                {
                    Text = "then",
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = SettingsUi.Res("TextFillColorSecondaryBrush"),
                });
            // Each step is split on '+' and empty parts are dropped. A plain split of "Ctrl++"
            // would leave "Ctrl" plus two empties and lose the plus key. The special case yields
            // "Ctrl" and "+" instead, while "Ctrl+Shift+N" yields three caps.
            var step = steps[i];
            // A trailing "++" is the plus key itself.
            foreach (var part in (step.EndsWith("++", StringComparison.Ordinal)
                         ? [..step[..^2].Split('+'), "+"]
                         : step.Split('+')).Where(p => p.Length > 0))
                panel.Children.Add(new Border
                {
                    MinWidth = 22,
                    Padding = new Thickness(6, 1, 6, 2),
                    CornerRadius = new CornerRadius(4),
                    BorderThickness = new Thickness(1, 1, 1, 2), // chunky bottom edge = keycap
                    Background = SettingsUi.Res("ControlFillColorDefaultBrush"),
                    BorderBrush = SettingsUi.Res("ControlStrokeColorDefaultBrush"),
                    Child = new TextBlock
                    {
                        Text = part,
                        FontSize = 12,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Foreground = SettingsUi.Res("TextFillColorSecondaryBrush"),
                    },
                });
        }
        return panel;
    }

    /// Widens a content dialog.
    private static void Roomy(ContentDialog dialog) => dialog.Resources["ContentDialogMaxWidth"] = 640.0;

    public Microsoft.UI.Xaml.Window? HostWindow { get; set; }

    /// <summary>
    /// Scroll hooking waits for the list's Loaded event.
    /// </summary>
    private void InitList()
    {
        ThreadList.Loaded += (_, _) => HookListScroll();
        // Rule attention is refreshed every minute while the page is loaded.
        _ruleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        // Each tick awaits a fresh rule-attention load.
        _ruleTimer.Tick += async (_, _) => await LoadRuleAttentionAsync();
        _ruleTimer.Start();
        Unloaded += (_, _) => _ruleTimer?.Stop();
        _s.ConnectionChanged += OnListConnectionChanged;
        // Unloaded removes the handler, so the session no longer calls into this page once it is
        // gone.
        Unloaded += (_, _) => _s.ConnectionChanged -= OnListConnectionChanged;
        // The first load starts at once and is not awaited, instead of waiting for the first tick
        // a minute later.
        _ = LoadRuleAttentionAsync();
    }

    /// <summary>
    /// ConnectionChanged carries no data. Both the list chrome and the empty state are recomputed
    /// through OnUi.
    /// </summary>
    private void OnListConnectionChanged() => OnUi(() => { UpdateListChrome(); UpdateEmpty(); });
}

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Postern.App.Services;
using Postern.App.Views.Settings;
using Postern.Core;
using Postern.Core.Api;
using Postern.Core.Commands;
using Postern.Core.Compose;
using Postern.Core.Models;
using Postern.Core.State;
using System.Globalization;
using System.Text.Json.Nodes;
using Windows.System;

namespace Postern.App.Views;

public sealed partial class MailPage : UserControl, ICommandContext
{
    // Threads the user removed from their view. Kept so an undo can put one back exactly as it
    // was, without asking the Hub again — what they saw did not change while this was mid-flight.
    private readonly Dictionary<string, ThreadSummary> _removed = [];
    private readonly ShortcutMatcher _keys = new();
    // Buttons told apart by their look, so the markup and the code that moves a button between
    // bars cannot drift apart.
    private readonly HashSet<AppBarButton> _iconOnly = [];
    // The ids the open thread's next or previous stands on.
    private List<string> _lastListIds = [];
    /// <summary>
    /// The search terms the current list was built for. Empty means the list is not a search.
    /// </summary>
    private IReadOnlyList<string> _terms = [];
    // Threads about to be opened, with the time each was fetched. A click picks one of these up
    // instead of asking the Hub again, and an old one is thrown away rather than shown.
    private readonly Dictionary<string, (DateTime FetchedAt, Task<ThreadDetail> Task)> _prefetched = [];
    // What the theme and the named colour were set to the last time paint ran, so a change to
    // either one can be told from a list rebuild that did not touch the colours.
    private string _spectrumKey = "";
    // The values the last rebuild used, so a rebuild that changed how a row is drawn is told
    // apart from one that only refreshed the counts.
    private string _paneMode = "";
    /// <summary>
    /// The swipe actions the last rebuild drew rows with. A change to either one means every row
    /// has to be drawn again, not only the counts.
    /// </summary>
    private string _swipeLeft = "";
    private string _swipeRight = "";
    // The split buckets keyed once per rebuild rather than once per row, and the attachments a
    // thread showed, kept so attachment.save can put a real file in a save-file dialog.
    private List<(string Id, string Name)> _splits = [];
    private List<Attachment> _shownAttachments = [];
    // The quoted earlier messages the thread shows expanded.
    private HashSet<string> _foldOpen = [];
    /// <summary>
    /// Rebuilt with each thread shown, in the same order as its messages.
    /// </summary>
    private List<MessageItem> _messageItems = [];
    // The name each draft's thread goes by, read with its id, so a reply being written in its own
    // window is still placed among the others.
    private List<(string DraftId, string ThreadId, string Subject, string To)> _draftList = [];
    /// <summary>
    /// Outbox entries read as raw JSON. UpdateSending checks only "status", "isUndoWindow",
    /// "draftId", "subject" and "to", and treats a missing field as absent rather than as an error.
    /// </summary>
    private List<JsonObject> _outboxItems = [];
    /// <summary>
    /// Nav groups the user folded shut, keyed so BuildNav keeps them shut across rebuilds.
    /// </summary>
    private readonly HashSet<string> _collapsed = [];
    private readonly List<NavItem> _nav = [];
    /// <summary>
    /// The list starts on the inbox. SelectNav("view:inbox") in the constructor has to agree with
    /// this, or the first list and the highlighted nav item would differ.
    /// </summary>
    private ThreadListQuery _query = new() { View = "inbox" };
    private string _listTitle = "Inbox";
    private string _lastBodyResult = "none";
    // Asked for by App when its menu does. The page only announces it.
    public event Action? SignOutRequested;
    // A place was opened or left: its id, or "" for the mailbox.
    public event Action<string>? PlaceChanged;

    /// <summary>
    /// windowHandle is a function rather than a handle, so the inline reply reads the handle at the
    /// moment it opens.
    /// </summary>
    public MailPage(AppSession session, AutoSuggestBox search, Func<nint> windowHandle)
    {
        _s = session;
        _search = search;
        _windowHandle = windowHandle;
        InitializeComponent();
        // Until the Hub has been asked, the state already on disk says who this is.
        UpdateAccountLine();
        // Every handler hooked here is unhooked in Unloaded. Each event source here outlives the
        // page, so a handler left hooked would keep a dead page alive and painting.
        _s.NavigationChanged += BuildNav;
        _s.MailChanged += OnMailChanged;
        _s.ConnectionChanged += UpdateConnectionBar;
        _search.QuerySubmitted += OnSearchSubmitted;
        _search.TextChanged += OnSearchTextChanged;
        _search.GettingFocus += OnSearchGettingFocus;
        ComposeWindow.Notice += OnComposeNotice;
        // Updater.Current is shared by the whole app, which makes it the one most likely to hold
        // on to a closed page.
        Postern.App.Services.Updates.Updater.Current.Changed += UpdateUpdateLink;
        UpdateUpdateLink();
        Unloaded += (_, _) =>
        {
            Postern.App.Services.Updates.Updater.Current.Changed -= UpdateUpdateLink;
            ComposeWindow.Notice -= OnComposeNotice;
            _s.NavigationChanged -= BuildNav;
            _s.MailChanged -= OnMailChanged;
            _s.ConnectionChanged -= UpdateConnectionBar;
            _search.QuerySubmitted -= OnSearchSubmitted;
            _search.TextChanged -= OnSearchTextChanged;
            _search.GettingFocus -= OnSearchGettingFocus;
            // GotFocus is never hooked in the constructor, so OnSearchFocus is hooked somewhere
            // else. Removing a handler that was never added does nothing, so this line is harmless
            // either way.
            _search.GotFocus -= OnSearchFocus;
        };
        // The body is set up on Loaded and not in the constructor, because the reading pane needs
        // the control to be in the visual tree first.
        Loaded += async (_, _) => await InitBodyAsync();
        // The key is Ctrl plus virtual key 188, the comma key, which opens Settings.
        var settings = new KeyboardAccelerator { Key = (VirtualKey)188, Modifiers = VirtualKeyModifiers.Control };
        settings.Invoked += (_, e) => { e.Handled = true;  SettingsWindow.Open(_s); };
        KeyboardAccelerators.Add(settings);
        // The Init calls run before BuildNav and SelectNav, because selecting a nav item loads the
        // list, and the list and thread views have to exist first.
        InitActions();
        InitReading();
        InitList();
        InitThread();
        BuildNav();
        SelectNav("view:inbox");
        // Both loads are left running on their own. The page shows at once, and the counts fill in
        // when they arrive.
        _ = LoadCountsAsync();
        _ = LoadDraftCountsAsync();
        UpdateConnectionBar();
    }

    // The window stops and restarts the mail service while the Hub is being pointed somewhere else.
    public void SetRestarting(bool restarting)
    {
        _restarting = restarting;
        UpdateConnectionBar();
        // The list is reloaded only once restarting is over. While the service is down, a fetch
        // would fail.
        if (!restarting) _ = ReloadListAsync(keepSelection: true);
    }

    private void UpdateConnectionBar()
    {
        var authError = _s.State.Mailboxes.FirstOrDefault(m => m.Status == "auth_error");
        // Restarting is checked first. While the service restarts the Hub looks offline too, and
        // the bar should say why.
        if (_restarting)
            ShowBar(InfoBarSeverity.Warning, "Reconnecting to your mail…",
                "Postern's mail service stopped and is starting again.", null);
        else if (!_s.HubOnline)
            ShowBar(InfoBarSeverity.Informational, "Your Hub can't be reached",
                "Mail still arrives on this computer. Changes are saved and sync when the Hub is back.", null);
        else if (authError is not null)
            ShowBar(InfoBarSeverity.Warning, $"{authError.Email} needs you to sign in again",
                authError.StatusMessage ?? "Its mail provider stopped accepting the saved sign-in. Fix it in your Hub's settings.",
                ("Open the Hub", OpenHub));
        else
            ConnectionBar.IsOpen = false;
        UpdateSyncStatus();
    }

    // A mailbox still connecting or downloading its history shows a quiet progress line.
    private void UpdateSyncStatus()
    {
        var syncing = _s.State.Mailboxes.Where(m => m.Status is "connecting" or "backfilling").ToList();
        // The bar is hidden while offline, because progress reported by a Hub that cannot be
        // reached would be stale.
        if (syncing.Count == 0 || !_s.HubOnline) { SyncStatus.Visibility = Visibility.Collapsed; return; }
        var percent = ListModel.SyncPercent(_s.State.Mailboxes);
        // The bar is indeterminate only when every syncing mailbox is still connecting. As soon as
        // one is downloading, the bar shows the overall percent.
        var connecting = syncing.All(m => m.Status == "connecting");
        SyncStatusText.Text = connecting ? "Connecting to your mail"
            : syncing.Count == 1 ? $"Downloading {syncing[0].Email}" : $"Downloading {syncing.Count} mailboxes";
        SyncStatusPercent.Text = connecting ? "" : $"{percent}%";
        SyncStatusBar.IsIndeterminate = connecting;
        SyncStatusBar.Value = percent;
        var tip = string.Join("\n", syncing.Select(m =>
            $"{m.Email}: {(m.Status == "connecting" ? "connecting" : $"{Math.Round(m.Backfill.Progress * 100)}%")}"));
        ToolTipService.SetToolTip(SyncStatus, tip);
        AutomationProperties.SetName(SyncStatus, connecting ? "Connecting to your mail" : $"Downloading mail, {percent}% done");
        SyncStatus.Visibility = Visibility.Visible;
    }

    private void UpdateAccountLine()
    {
        var user = _s.State.User;
        // Shows the name if there is one, otherwise the email, otherwise an empty line.
        AccountName.Text = user?.Name is { Length: > 0 } name ? name : user?.Email ?? "";
        // The Hub's own name from state wins over the name saved with the account. If neither is
        // set, the host stands in for it.
        var hubName = _s.State.Hub?.Name is { Length: > 0 } stateHub ? stateHub : _s.Account.HubName;
        var host = _s.Account.Hub.Host;
        AccountHub.Text = string.IsNullOrEmpty(hubName) ? host : hubName;
        var tip = string.Join("\n", new[] { user?.Email, string.IsNullOrEmpty(hubName) ? host : $"{hubName} · {host}" }
            .Where(t => !string.IsNullOrEmpty(t)));
        ToolTipService.SetToolTip(AccountButton, tip);
        // The screen reader name puts the tooltip lines on one line, split by commas.
        AutomationProperties.SetName(AccountButton, $"Account: {AccountName.Text}, {tip.Replace("\n", ", ")}");
    }

    private void ShowBar(InfoBarSeverity severity, string title, string message, (string Label, Action Run)? action)
    {
        ConnectionBar.Severity = severity;
        ConnectionBar.Title = title;
        ConnectionBar.Message = message;
        // The action button is replaced or cleared every time. A button left over from an earlier
        // bar would run the wrong action.
        if (action is { } a)
        {
            var button = new Button { Content = a.Label };
            button.Click += (_, _) => a.Run();
            ConnectionBar.ActionButton = button;
        }
        else
        {
            ConnectionBar.ActionButton = null;
        }
        ConnectionBar.IsOpen = true;
    }

    /// <summary>
    /// Segoe Fluent icon glyphs by folder role. Any unknown role gets the generic folder icon.
    /// </summary>
    private static string FolderGlyph(string role) => role switch
    {
        "inbox" => "\uE715",
        "sent" => "\uE724",
        "drafts" => "\uE70F",
        "archive" => "\uE7B8",
        "trash" => "\uE74D",
        "spam" => "\uE7BA",
        "starred" => "\uE734",
        "important" => "\uE8C9",
        "all" => "\uE8F1",
        _ => "\uE8B7",
    };

    /// <summary>
    /// Zero and negative counts show nothing. Anything over 999 is capped, so 1204 shows as "999+".
    /// </summary>
    private string UnreadText(int n) =>
        n <= 0 ? "" : n <= 999 ? n.ToString(CultureInfo.CurrentCulture) : "999+";
}

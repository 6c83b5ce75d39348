using System.Net.Http;
using System.Text.Json.Nodes;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Postern.App.Services;
using Postern.App.Views.Compose;
using Postern.Core.Api;
using Postern.Core.Compose;
using Postern.Core.Models;
using WinRT.Interop;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;

namespace Postern.App.Views;

/// <summary>
/// The compose window's host: what it is (a window of its own, or the reply inside the mail
/// page's reading pane), how it opens, shows, hides and closes, the controls and the state the
/// other parts share, and the small helpers they call.
/// </summary>
public sealed partial class ComposeWindow
{
    /// <summary>How long the window waits after the last change before it saves.</summary>
    private const int AutosaveMs = 1500;

    /// <summary>A save that didn't reach the mail service is tried again after this long.</summary>
    private const int RetryMs = 10_000;

    /// <summary>The largest file that can be attached: 25 MB, as the editor says.</summary>
    private const long MaxAttachmentBytes = 25L * 1024 * 1024;

    // ---------------------------------------------------------------- host

    private readonly Window? _window;
    private readonly Panel? _host;
    private readonly Func<nint>? _hwnd;
    private readonly ComposeRequest _req;
    private string _title = "New message · Postern";

    /// <summary>Any window's word for the mail page, raised by <see cref="Notify"/>.</summary>
    public static event Action<AppSession, ComposeNotice>? Notice;

    /// <summary>The window closed (or the inline reply left the reading pane).</summary>
    public event EventHandler? Closed;

    /// <summary>The reply sits inside the mail page rather than in a window of its own.</summary>
    public bool IsInline => _window is null;

    /// <summary>The conversation the message belongs to, once known.</summary>
    public string? ThreadId => _threadId;

    public string Title
    {
        get => _title;
        set
        {
            _title = value;
            if (_window is not null) _window.Title = value;
        }
    }

    /// <summary>The window the file dialogs belong to: this one, or the mail page's.</summary>
    public nint Hwnd => _window is not null ? WindowNative.GetWindowHandle(_window) : _hwnd?.Invoke() ?? 0;

    private Microsoft.UI.Dispatching.DispatcherQueue DispatcherQueue => _root.DispatcherQueue;

    /// <summary>Opens a message in a window of its own. A draft already open is brought forward
    /// instead. Null when nothing opened.</summary>
    public static ComposeWindow? Open(AppSession session, ComposeRequest request)
    {
        Log.Info($"compose: open {request.Mode}");
        // Without the mail service there is nothing to load or save.
        if (session.Api is null) return null;
        if (request.DraftId is { } draftId && BringForward(session, draftId)) return null;
        var window = new ComposeWindow(session, request, null, null);
        window.Activate();
        return window;
    }

    /// <summary>Opens a reply inside <paramref name="host"/>, a panel of the mail page;
    /// <paramref name="hwnd"/> is the page's window, for the file dialogs.</summary>
    public static ComposeWindow? OpenInline(AppSession session, ComposeRequest request, Panel host, Func<nint> hwnd)
    {
        Log.Info($"compose: open {request.Mode} inline");
        if (session.Api is null) return null;
        return new ComposeWindow(session, request, host, hwnd);
    }

    /// <summary>Raises <see cref="Notice"/> for the pages of <paramref name="session"/>.</summary>
    public static void Notify(AppSession session, ComposeNotice notice) => Notice?.Invoke(session, notice);

    /// <summary>Brings forward the window that already edits this draft. False when none does.</summary>
    public static bool BringForward(AppSession session, string draftId)
    {
        var open = OpenWindows.FirstOrDefault(w => ReferenceEquals(w._session, session) && w._draftId == draftId && !w._forceClose);
        open?.Activate();
        return open is not null;
    }

    /// <summary>Reopens the messages still being written when Postern last closed: each copy kept
    /// on this computer for the signed-in user opens in a window of its own.</summary>
    public static void RestoreKept(AppSession session)
    {
        if (session.State.User?.Id is not { Length: > 0 } owner) return;
        foreach (var copy in Local.List(owner))
            Open(session, new ComposeRequest("restore", Thread: (string?)copy["threadId"], Restored: copy));
    }

    private ComposeWindow(AppSession session, ComposeRequest request, Panel? host, Func<nint>? hwnd)
    {
        _session = session;
        _req = request;
        _host = host;
        _hwnd = hwnd;
        _editor = new ComposeEditor(LoadUploadAsync);
        _showCc.Click += (_, _) => ShowCc(true, true);
        _showBcc.Click += (_, _) => ShowBcc(true, true);
        _to = new RecipientField("To", "ComposeTo", _brushes, _showCc, _showBcc);
        _cc = new RecipientField("Cc", "ComposeCc", _brushes);
        _bcc = new RecipientField("Bcc", "ComposeBcc", _brushes);
        _attachScroll.Content = _attachList;
        Id(_templatesButton, "ComposeTemplates", "Templates");
        ToolTipService.SetToolTip(_templatesButton, "Insert a template");
        Id(_aiButton, "ComposeAi", "Draft a reply with AI");
        ToolTipService.SetToolTip(_aiButton, "Draft a reply with AI");

        if (host is null)
        {
            _window = new Window { Title = _title, SystemBackdrop = new MicaBackdrop() };
            // The window's own title bar, drawn by BuildLayout like the settings window's.
            _window.ExtendsContentIntoTitleBar = true;
            _window.AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Tall;
            try { _window.AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Postern.ico")); } catch { }
            _window.AppWindow.Resize(new Windows.Graphics.SizeInt32(860, 760));
        }

        BuildLayout();
        WireEvents();
        _root.ActualThemeChanged += OnThemeChanged;
        Closed += OnContentClosed;
        Closed += (_, _) => OpenWindows.Remove(this);
        OpenWindows.Add(this);

        if (_window is not null)
        {
            _window.Content = _root;
            _window.SetTitleBar(_titleBar);
            AppTheme.Register(_window);
            _window.Closed += OnClosed;
            _window.AppWindow.Closing += OnClosing;
        }
        else
        {
            _host!.Children.Add(_root);
        }
        _ = LoadAsync();
    }

    /// <summary>Brings the window to the front, or the inline reply into view.</summary>
    public void Activate()
    {
        if (_window is not null)
        {
            _window.Activate();
            return;
        }
        _root.StartBringIntoView();
        if (_loaded) _editor.FocusText(true);
    }

    /// <summary>Closes the message, saved as a draft when anything was written.</summary>
    public Task CloseAndKeepDraftAsync() => CloseAndKeepAsync();

    /// <summary>
    /// Ctrl+W, Escape, X and the mail page's close all come here: what was written is saved as a
    /// draft before the window goes; a failed save keeps it open with the reason.
    /// </summary>
    private async Task CloseAndKeepAsync()
    {
        if (_sending || _closing) return;
        _closing = true;
        try
        {
            // A message that never loaded has nothing of the user's in it to keep.
            if (_loaded)
            {
                CommitRecipients();
                await SaveAsync(_conflict != null);
            }
            DropLocal();
            ForceClose();
        }
        catch (Exception ex) when (ex is PosternApiException or InvalidOperationException)
        {
            _closing = false;
            ShowInfo(ex.Message, title: "Not saved yet.");
        }
    }

    /// <summary>Shows the host again after a send that didn't go.</summary>
    private void ShowHost()
    {
        if (_window is not null) _window.AppWindow.Show();
        else _host!.Visibility = Visibility.Visible;
    }

    /// <summary>Hides the host while a send is on its way.</summary>
    private void HideHost()
    {
        if (_window is not null) _window.AppWindow.Hide();
        else _host!.Visibility = Visibility.Collapsed;
    }

    /// <summary>Closes the window for good (or takes the reply out of the reading pane).</summary>
    private void CloseHost()
    {
        _editor.Close();
        if (_window is not null)
        {
            _window.Close();
            return;
        }
        _host!.Children.Remove(_root);
        Closed?.Invoke(this, EventArgs.Empty);
    }

    // ----------------------------------------------------------- controls

    private readonly Grid _root = new();
    private readonly Grid _titleBar = new() { Height = 48 };
    private readonly TextBlock _titleText = new() { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 16, 0) };
    private readonly TextBlock _status = new() { VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
    private readonly ThemeBrushes _brushes = new();
    private readonly ComposeEditor _editor;
    private readonly RecipientField _to;
    private readonly RecipientField _cc;
    private readonly RecipientField _bcc;
    private readonly Button _showCc = ShowRowButton("Cc", "ComposeShowCc", "Add Cc recipients");
    private readonly Button _showBcc = ShowRowButton("Bcc", "ComposeShowBcc", "Add Bcc recipients");
    private readonly ComboBox _from = new();
    private readonly TextBox _subject = new() { PlaceholderText = "Subject", BorderThickness = new Thickness(0) };
    private readonly Button _send = new();
    private readonly Button _sendLater = new();
    private readonly Button _remind = new();
    private readonly Button _templatesButton = new() { Content = IconText("\uE8A5", "Templates"), Background = Ui.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(10, 6, 10, 6), Visibility = Visibility.Collapsed };
    private readonly Button _aiButton = new() { Content = IconText("\uE945", "Draft with AI"), Background = Ui.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(10, 6, 10, 6), Visibility = Visibility.Collapsed };
    private readonly InfoBar _info = new() { IsOpen = false, IsClosable = true, Margin = new Thickness(12, 0, 12, 8) };
    private readonly InfoBar _restoredBar = new() { IsOpen = false, IsClosable = true, Severity = InfoBarSeverity.Informational, Margin = new Thickness(12, 0, 12, 8) };
    private readonly Grid _ccRow = new();
    private readonly Grid _bccRow = new();
    private readonly Grid _subjectRow = new();
    private Border? _subjectDivider;
    private readonly Grid _attachRow = new() { Visibility = Visibility.Collapsed };
    private readonly ScrollViewer _attachScroll = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, HorizontalScrollMode = ScrollMode.Enabled, VerticalScrollMode = ScrollMode.Disabled };
    private readonly StackPanel _attachList = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
    private readonly Border _originalHint = new() { Padding = new Thickness(16, 4, 16, 4), Visibility = Visibility.Collapsed };
    private readonly Grid _loading = new();
    private readonly StackPanel _bar = new() { Orientation = Orientation.Horizontal, Spacing = 2 };
    private readonly Dictionary<string, ToggleButton> _format = [];
    private bool _syncingFormat;

    // --------------------------------------------------------------- state

    private bool _loaded, _applying, _sending, _closing, _forceClose;
    private Task? _editorInit;
    private string _owner = "";
    private string _localId = Guid.NewGuid().ToString("N");
    private string? _draftId, _base, _threadId, _identityId, _replyMode;
    private List<Identity> _identities = [];
    private string? _smartFrom, _smartFor;
    private bool _userPickedFrom;
    private string? _signature;
    private bool _signatureRemoved;
    private string _quote = "";
    private string _quoteState = "none";
    private bool _showQuote;
    private string? _inReplyToMessageId, _forwardOfMessageId, _inReplyToHeader;
    private List<string>? _references;
    private bool _includeOriginalAttachments;
    private readonly List<Upload> _attachments = [];
    private readonly List<(string Key, string Name)> _uploading = [];
    private readonly List<Task<bool>> _uploadTasks = [];
    private int _pendingUploads;
    private readonly HashSet<string> _touched = [];
    private List<ComposeTemplate> _templates = [];
    private (DateTime At, string Label)? _followUp;
    private bool _aiBusy;

    // The saving: revisions, the last payload the service has, what a save is doing.
    private int _rev, _savedRev;
    private string? _lastPayload;
    private Task<string?>? _inflight;
    private JsonObject? _conflict;
    private bool _conflictShown;
    private string _save = "idle";
    private string? _saveError;
    private DispatcherQueueTimer? _saveTimer, _localTimer, _retryTimer;

    // --------------------------------------------------------------- saving

    /// <summary>
    /// The save itself: a new draft is created, a saved one updated against the revision this
    /// window last had (<c>baseUpdatedAt</c>), so a change made on another device is caught rather
    /// than overwritten; <paramref name="force"/> ("Keep mine") overwrites it.
    /// </summary>
    private async Task<string?> RequestAsync(JsonObject input, string payload, int rev, bool force)
    {
        _retryTimer?.Stop();
        SetSave("saving");
        try
        {
            if (_draftId is not null && _base is not null && !force) input["baseUpdatedAt"] = _base;
            JsonNode? answer = _draftId is null
                ? await Api.SendJsonAsync(HttpMethod.Post, "/api/v1/drafts", input)
                : await Api.SendJsonAsync(HttpMethod.Put, "/api/v1/drafts/" + Uri.EscapeDataString(_draftId), input);
            // The saved draft, wrapped in "draft" or at the top level.
            var draft = (answer?["draft"] ?? answer) as JsonObject ?? throw Unexpected();
            var wasNew = _draftId is null;
            _draftId = (string?)draft["id"] ?? _draftId ?? throw Unexpected();
            // The copy kept under the local id goes once the message has its server id; later
            // copies are kept under that.
            if (wasNew) Local.Remove(_localId);
            _base = (string?)draft["updatedAt"] ?? _base;
            _lastPayload = payload;
            ConfirmSaved(rev);
            return _draftId;
        }
        catch (PosternApiException e) when (e.Code == "conflict" && ConflictDraft(e) is { } theirs)
        {
            // The other device saved the same words: its revision becomes this window's.
            if (SameContent(theirs, input))
            {
                _base = (string?)theirs["updatedAt"] ?? _base;
                _lastPayload = payload;
                ConfirmSaved(rev);
                return _draftId;
            }
            _conflict = theirs;
            SetSave("error", e.Message);
            _ = ResolveConflictAsync();
            throw;
        }
        catch (PosternApiException e)
        {
            Log.Info("compose: save failed: " + e.Code + " " + e.Message);
            SetSave("error", e.Message);
            // The mail service didn't answer: the save is tried again on its own.
            if (e.Code == "network") ScheduleRetry();
            throw;
        }
    }

    private void ScheduleRetry()
    {
        _retryTimer ??= DispatcherQueue.CreateTimer();
        _retryTimer.Interval = TimeSpan.FromMilliseconds(RetryMs);
        _retryTimer.IsRepeating = false;
        _retryTimer.Tick -= OnSaveTimer;
        _retryTimer.Tick += OnSaveTimer;
        _retryTimer.Start();
    }

    // -------------------------------------------------------------- helpers

    /// <summary>The automation id, and the accessible name when given.</summary>
    private static void Id(DependencyObject element, string id, string? name = null)
    {
        AutomationProperties.SetAutomationId(element, id);
        if (name is not null) AutomationProperties.SetName(element, name);
    }

    private static FontIcon Icon(string glyph, double size = 14) => new()
    {
        Glyph = glyph,
        FontSize = size,
        FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
    };

    /// <summary>An icon and its label, side by side, as button content.</summary>
    private static StackPanel IconText(string glyph, string text) => new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 8,
        Children = { Icon(glyph, 14), new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center } },
    };

    private static Button ShowRowButton(string text, string id, string name)
    {
        var b = new Button { Content = text, Background = Ui.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(8, 4, 8, 4) };
        Id(b, id, name);
        return b;
    }

    /// <summary>A hairline between two rows of the edit card.</summary>
    private Border Divider()
    {
        var line = new Border { Height = 1, Margin = new Thickness(16, 0, 0, 0) };
        _brushes.Set(line, Border.BackgroundProperty, "DividerStrokeColorDefaultBrush");
        return line;
    }

    /// <summary>A toggle of the format bar, kept by key so the editor's state can check it.</summary>
    private ToggleButton FormatButton(string key, string glyph, string label, string keys, Action act, double IconSize)
    {
        // AddFormatButton builds and keeps it; FormatBar places it on its own bar.
        var button = AddFormatButton(key, glyph, label, keys, act);
        _bar.Children.Remove(button);
        if (button.Content is FontIcon icon) icon.FontSize = IconSize;
        return button;
    }

    /// <summary>The AI button's menu: what the Hub's AI can do for this message.</summary>
    private void ShowAiMenu(FrameworkElement anchor)
    {
        var flyout = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft };
        var draft = new MenuFlyoutItem { Text = "Draft a reply", Icon = new FontIcon { Glyph = "\uE945" }, IsEnabled = !_aiBusy };
        Id(draft, "ComposeAiDraft");
        draft.Click += (_, _) => _ = AiDraftAsync();
        flyout.Items.Add(draft);
        flyout.ShowAt(anchor);
    }

    /// <summary>The content type of a dropped file, by its name.</summary>
    private static string Mime(string name) => MimeTypes.GetMimeType(name);
}

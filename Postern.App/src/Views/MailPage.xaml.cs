/*
 * This part of the mail page holds the page's state and answers the command layer's lookups. Ids
 * are resolved against the loaded thread list, the thread open in the reader, a map of removed
 * threads and the session's folder state. A helper switches an app bar button between an icon-only
 * layout and a labeled layout.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.Web.WebView2.Core;
using Postern.App.Services;
using Postern.Core.Commands;
using Postern.Core.Models;

namespace Postern.App.Views;

public sealed partial class MailPage : UserControl, ICommandContext
{
    /// <summary>
    /// Six seconds, in milliseconds.
    /// </summary>
    private const int UndoMs = 6000;

    private readonly AppSession _s;
    private readonly AutoSuggestBox _search;
    /// <summary>
    /// Called when the native window handle is needed, not read once, so it reflects the window at
    /// the time of the call.
    /// </summary>
    private readonly Func<nint> _windowHandle;

    private CommandRunner? _runner;
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _undoTimer;
    private UndoEntry? _undoShown;
    private Func<Task>? _noteAction;

    /// <summary>
    /// Looks in three places in order: the loaded list's summary first, then the open detail's
    /// thread if its id matches, then the removed-thread map. It returns null when none has the id,
    /// including when no list or detail is loaded.
    /// </summary>
    ThreadSummary? ICommandContext.Thread(string id) =>
        _threads?.FirstOrDefault(t => t.Id == id)?.Summary
        ?? (_detail?.Thread.Id == id ? _detail.Thread : _removed.GetValueOrDefault(id));
    /// <summary>
    /// Only the messages of the thread open in the reader are searched, so any other id, or no open
    /// thread, gives null.
    /// </summary>
    Message? ICommandContext.Message(string id) => _detail?.Messages.FirstOrDefault(m => m.Id == id);
    Folder? ICommandContext.Folder(string id) => _s.State.Folder(id);
    IEnumerable<Folder> ICommandContext.Folders => _s.State.AllFolders;
    /// <summary>
    /// Explicit interface members are only reachable through the interface, so this cast lets the
    /// page call its own lookups.
    /// </summary>
    private ICommandContext Ctx => this;

    private NavItem? _currentNav;
    private ThreadCollection? _threads;
    private System.Threading.CancellationTokenSource? _listCts;
    private System.Threading.CancellationTokenSource? _readerCts;
    private System.Threading.CancellationTokenSource? _refreshDebounce;
    // The change summaries that arrived since the last debounced reload.
    private readonly List<Postern.Core.State.ChangeSummary> _burst = new();
    private Counts? _counts;
    private bool _suppressNav;
    private bool _suppressThread;
    private bool _restarting;
    private string? _shownThreadId;
    private ThreadDetail? _detail;
    private Message? _shownMessage;
    private DateTimeOffset _openedAt;
    private bool _bodyReady;
    private string? _leftThreadId;
    private string? _readerBarKey;
    private bool _internalNavigation;
    private bool? _compact;
    private string? _anchorId;
    private Microsoft.UI.Xaml.Controls.ScrollViewer? _listScroll;
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _hoverTimer;
    private Microsoft.UI.Xaml.FrameworkElement? _hoverRow;
    private string? _hoverId;
    private Microsoft.UI.Xaml.DispatcherTimer? _ruleTimer;
    private Action? _emptyAction;
    private Microsoft.UI.Xaml.Controls.SwipeItems? _leftItems;
    private Microsoft.UI.Xaml.Controls.SwipeItems? _rightItems;
    private bool _splitsLoaded;
    private bool _suppressSplit;
    private string? _searchText;
    private int _draftCount;
    private int _outboxCount;
    private int _outboxFailed;
    private System.Threading.CancellationTokenSource? _suggestCts;
    private bool _readingInit;
    private bool _loadingOlder;
    private string? _failedThreadId;
    private bool _listFocused;
    private bool _searchFocusRequested;
    private Microsoft.UI.Xaml.Media.Animation.Storyboard? _skeletonPulse;
    private Microsoft.UI.Xaml.DispatcherTimer? _fitTimer;
    private Microsoft.UI.Xaml.DispatcherTimer? _sendingTimer;
    private string? _foldThreadId;
    private bool _foldShowAll;
    private ComposeWindow? _inline;
    private string? _inlineThreadId;
    private string? _aiThreadId;
    private int _aiRun;
    private bool _suppressMessage;
    private Task? _bodyInit;
    /// <summary>
    /// Static, so one environment task is shared by every MailPage instance; callers await the same
    /// task instead of each creating an environment.
    /// </summary>
    private static Task<CoreWebView2Environment>? _bodyEnvironment;

    /// <summary>
    /// For icon-only, the label is collapsed and the width is pinned to 44 with MinWidth 0, so a
    /// style minimum cannot widen it.
    /// </summary>
    private static void IconOnly(AppBarButton c, bool iconOnly)
    {
        if (iconOnly)
        {
            c.LabelPosition = CommandBarLabelPosition.Collapsed;
            c.Width = 44;
            c.MinWidth = 0;
            return;
        }
        c.LabelPosition = CommandBarLabelPosition.Default;
        // ClearValue removes the local width values set by the icon-only branch, so the style or
        // default sizing applies again instead of a fixed number.
        c.ClearValue(Microsoft.UI.Xaml.FrameworkElement.WidthProperty);
        c.ClearValue(Microsoft.UI.Xaml.FrameworkElement.MinWidthProperty);
    }
}

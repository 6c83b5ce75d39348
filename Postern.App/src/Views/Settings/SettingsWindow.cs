using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Postern.App.Services;
using Postern.Core.Settings;
using Windows.System;

namespace Postern.App.Views.Settings;

/// <summary>
/// Settings (SETTINGS-PAGES.md): one window for the whole account — mailboxes, AI, rules, notifications,
/// updates and your device. Left rail grouped Account/Mail/Rules/App (that list is the single source — the
/// search reads it too). Sub-pages open with a Back chevron and breadcrumbs; the rail stays put. One per app
/// (focused if already open).
/// </summary>
public sealed class SettingsWindow : Window
{
    private static SettingsWindow? _open;

    private readonly AppSession _session;
    private readonly SettingsContext _ctx;
    private readonly NavigationView _nav;
    private readonly ContentControl _host;
    private readonly BreadcrumbBar _crumbs;
    private readonly Dictionary<string, SettingsPage> _pages = [];                 // top level, built once
    private readonly List<(string Title, UIElement Root)> _stack = [];             // sub-pages, newest last
    private readonly InfoBar _toast = new()
    {
        IsOpen = false, IsClosable = true, MaxWidth = 640, Margin = new Thickness(24),
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom
    };
    private readonly DispatcherTimer _toastTimer = new();
    private readonly InfoBadge _queueBadge = new() { Visibility = Visibility.Collapsed };
    private readonly Grid _titleBar;
    private readonly AutoSuggestBox _search;
    private string? _current;
    private bool _selecting;
    private string? _builtTheme;

    /// <summary>Opens the window (focusing the existing one if it's already open), optionally to a section.</summary>
    public static void Open(AppSession session, string? section = null)
    {
        Log.Info("settings: open " + (section ?? "(last)"));
        // A different session, for example after signing out and back in, must not reuse pages
        // built against the old session's context. The old window is closed and a new one is
        // built.
        if (_open is not null && !ReferenceEquals(_open._session, session))
        {
            _open.Close();
            _open = null;
        }
        if (_open is null)
        {
            _open = new SettingsWindow(session);
            // The static slot is cleared on close, so the next Open builds a fresh window instead
            // of activating a closed one.
            _open.Closed += (_, _) => _open = null;
        }
        _open.Activate();
        // With no section given, the window reopens where it was last. A brand-new window has no
        // _current, so it starts on account.
        _open.Navigate(section ?? _open._current ?? "account");
        Log.Info("settings: window shown");
    }

    private SettingsWindow(AppSession session)
    {
        _session = session;
        _ctx = new SettingsContext(session, this);
        Title = "Settings · Postern";
        SystemBackdrop = new MicaBackdrop();
        ExtendsContentIntoTitleBar = true;
        AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Tall;
        // A missing icon file is not fatal. The window keeps the default icon.
        try { AppWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Postern.ico")); } catch { }
        AppWindow.Resize(new Windows.Graphics.SizeInt32(1180, 820));
        if (AppWindow.Presenter is OverlappedPresenter p)
        {
            p.PreferredMinimumWidth = 720;
            p.PreferredMinimumHeight = 520;
        }

        // Title bar: the app icon + "Settings" where the caption buttons aren't (see the main window).
        _titleBar = new Grid { Height = 48, Padding = new Thickness(16, 0, 0, 0) };
        _titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var icon = new Image { Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center };
        try { icon.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri("ms-appx:///Assets/Postern-256.png")); } catch { }
        _titleBar.Children.Add(icon);
        var titleText = new TextBlock
        {
            Text = "Settings", Style = SettingsUi.StyleRes("CaptionTextBlockStyle"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0)
        };
        Grid.SetColumn(titleText, 1);
        _titleBar.Children.Add(titleText);

        // The search box on the rail (suggest-as-you-type, Enter jumps to the first).
        _search = new AutoSuggestBox { PlaceholderText = "Find a setting", QueryIcon = new SymbolIcon(Symbol.Find) };
        AutomationProperties.SetAutomationId(_search, "settings-search");
        AutomationProperties.SetName(_search, "Find a setting");
        _search.TextChanged += (s, e) =>
        {
            // Only typing triggers a search. Text set in code, such as clearing after a jump,
            // leaves the suggestions alone.
            if (e.Reason != AutoSuggestionBoxTextChangeReason.UserInput)
            {
                return;
            }
            var hits = SettingsSections.Search(s.Text, _ctx.IsAdmin);
            // When nothing matches, typed text shows a "No results" row and blank text clears the
            // list. Choosing "No results" does nothing, because no section has that label.
            s.ItemsSource = hits.Count > 0
                ? hits.Select(h => h.Label).ToList()
                : s.Text.Trim().Length > 0 ? new List<string> { "No results" } : null;
        };
        _search.QuerySubmitted += (s, e) =>
        {
            var label = (e.ChosenSuggestion as string)
                ?? SettingsSections.Search(s.Text, _ctx.IsAdmin).FirstOrDefault()?.Label;
            var hit = SettingsSections.All.FirstOrDefault(x => x.Label == label);
            if (hit is null)
            {
                return;
            }
            s.Text = "";
            Navigate(hit.Id);
        };

        // The rail: grouped items. Content is a Grid holding the breadcrumb bar above the swap host.
        _nav = new NavigationView
        {
            PaneDisplayMode = NavigationViewPaneDisplayMode.Left,
            IsSettingsVisible = false,
            IsBackButtonVisible = NavigationViewBackButtonVisible.Visible,
            IsBackEnabled = false,
            IsPaneToggleButtonVisible = true,      // the rail collapses like the main window's side nav when narrow
            OpenPaneLength = 300,
            AutoSuggestBox = _search,
            IsTitleBarAutoPaddingEnabled = false,
            CompactModeThresholdWidth = 640,
            ExpandedModeThresholdWidth = 900
        };
        AutomationProperties.SetAutomationId(_nav, "settings-nav");
        BuildMenu();
        _nav.SelectionChanged += (nv, e) =>
        {
            // Selections made through Select are skipped here, because the caller already shows
            // the page itself.
            if (_selecting)
            {
                return;
            }
            if (e.SelectedItemContainer?.Tag is string section)
            {
                _ = ShowSectionAsync(section);
            }
        };
        _nav.BackRequested += (_, _) => _ = PopAsync();

        _host = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch, IsTabStop = false };

        var content = new Grid();
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _crumbs = new BreadcrumbBar { Margin = new Thickness(40, 20, 40, 0), Visibility = Visibility.Collapsed };
        content.Children.Add(_crumbs);
        Grid.SetRow(_host, 1);
        content.Children.Add(_host);
        _crumbs.ItemClicked += async (_, e) =>
        {
            // Pops one level at a time until the stack depth equals the clicked index. Index 0 is
            // the section root, so clicking it with two sub-pages open pops twice and leaves none.
            // A declined confirmation makes PopAsync return false, which stops the loop where it
            // is.
            while (_stack.Count > e.Index && await PopAsync()) { }
        };
        _host.ContentTransitions = [ new ContentThemeTransition { VerticalOffset = 16 } ];
        _nav.Content = content;

        // Content below the full-width title strip: just the rail and the page.
        var main = new Grid();
        main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        main.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        main.Children.Add(_titleBar);
        Grid.SetRow(_nav, 1);
        main.Children.Add(_nav);

        // The toast floats over the page, bottom-centred. It's reused; each ShowToast redrives it and the
        // timer retires it.
        AutomationProperties.SetAutomationId(_toast, "settings-toast");
        Grid.SetRow(_toast, 1);
        main.Children.Add(_toast);

        // Ctrl+F focuses the rail search, Ctrl+W closes the window, Alt+Left goes back (like the in-window
        // back chevron — consumed so a detail page can confirm first).
        main.KeyboardAccelerators.Add(Accel(VirtualKey.F, VirtualKeyModifiers.Control, () => _search.Focus(FocusState.Keyboard)));
        main.KeyboardAccelerators.Add(Accel(VirtualKey.W, VirtualKeyModifiers.Control, Close));
        main.KeyboardAccelerators.Add(Accel(VirtualKey.Left, VirtualKeyModifiers.Menu, () => _ = PopAsync()));

        Content = main;
        SetTitleBar(_titleBar);
        AppTheme.Register(this);
        _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); _toast.IsOpen = false; };
        _builtTheme = SettingsUi.ThemeKey;
        AppTheme.Changed += OnThemeChanged;
        main.ActualThemeChanged += (_, _) => OnThemeChanged();    // theme follows the OS
        Closed += (_, _) => AppTheme.Changed -= OnThemeChanged;
        _session.NavigationChanged += OnNavigationChanged;
        _session.ConnectionChanged += OnConnectionChanged;
        Closed += (_, _) =>
        {
            _session.NavigationChanged -= OnNavigationChanged;
            _session.ConnectionChanged -= OnConnectionChanged;
        };
        _ = LoadAsync();
    }

    /// <summary>An always-live keyboard accelerator (fires even when no control has focus).</summary>
    private static KeyboardAccelerator Accel(VirtualKey key, VirtualKeyModifiers mods, Action a)
    {
        var acc = new KeyboardAccelerator { Key = key, Modifiers = mods };
        // Marking the key Handled stops Alt+Left from also reaching a focused control. Going back
        // goes through PopAsync, so a dirty page can still refuse.
        acc.Invoked += (_, e) => { e.Handled = true; a(); };
        return acc;
    }

    private async Task LoadAsync()
    {
        try
        {
            await _ctx.LoadSettingsAsync();
        }
        catch (Exception ex)
        {
            Log.Info("settings: couldn't load settings: " + ex.Message);
            // The retry reloads everything, including the badge refresh at the end of LoadAsync.
            ShowToast("Couldn't load your settings. " + SettingsText.ErrorText(ex), "Try again", () => LoadAsync(), error: true, 10000);
        }
        // The badge refreshes even when loading failed. RefreshQueueBadgeAsync hides the badge on
        // any error and never throws.
        await RefreshQueueBadgeAsync();
    }

    private void BuildMenu()
    {
        foreach (var old in _nav.MenuItems.OfType<NavigationViewItem>())
        {
            old.InfoBadge = null;
        }
        _nav.MenuItems.Clear();
        string? lastGroup = null;
        foreach (var section in SettingsSections.Visible(_ctx.IsAdmin))
        {
            if (section.Group != lastGroup)
            {
                lastGroup = section.Group;
                _nav.MenuItems.Add(new NavigationViewItemHeader { Content = lastGroup });
            }
            var item = new NavigationViewItem
            {
                Content = section.Label,
                Tag = section.Id,
                Icon = new FontIcon { Glyph = section.Glyph }
            };
            AutomationProperties.SetAutomationId(item, "nav-" + section.Id);
            // The shared badge instance is attached again on every rebuild, so its count survives
            // menu rebuilds.
            if (section.Id == "rule-queue")
            {
                item.InfoBadge = _queueBadge;
            }
            _nav.MenuItems.Add(item);
        }
        // HubIndicator reads HubOnline once when it is built. OnConnectionChanged rebuilds the
        // footer so the dot and text stay current.
        _nav.PaneFooter = _ctx.IsEngine ? HubIndicator() : null;  // only the engine session has a hub
    }

    /// <summary>"● Your Hub: host · Connected" — a coloured dot (live/down), the current hub host (opens it)
    /// and the state, with a tooltip.</summary>
    private UIElement HubIndicator()
    {
        var online = _session.HubOnline;
        var dot = new Microsoft.UI.Xaml.Shapes.Ellipse
        {
            Width = 8, Height = 8,
            Fill = SettingsUi.Res(online ? "SystemFillColorSuccessBrush" : "SystemFillColorCautionBrush"),
            VerticalAlignment = VerticalAlignment.Center
        };
        var host = _ctx.HubHost ?? "";
        var link = new HyperlinkButton { Content = host, Padding = new Thickness(0), FontSize = 12 };
        ToolTipService.SetToolTip(link, "Open the web app at " + host);
        link.Click += (_, _) =>
        {
            var url = _ctx.HubUrl;
            if (url is not null)
            {
                _ctx.OpenUrl(url);
            }
        };
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(16, 8, 12, 12),
            Children =
            {
                dot,
                new TextBlock
                {
                    Text = "Your Hub:", FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                    Foreground = SettingsUi.Res("TextFillColorSecondaryBrush")
                },
                link,
                new TextBlock
                {
                    Text = "· " + (online ? "Connected" : "Can't be reached"), FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = SettingsUi.Res("TextFillColorSecondaryBrush")
                }
            }
        };
        ToolTipService.SetToolTip(panel, "Your Hub keeps your account, mailbox sign-ins and settings in sync and delivers instant notifications.");
        AutomationProperties.SetAutomationId(panel, "settings-hub-indicator");
        return panel;
    }

    /// <summary>Rebuilds the menu when the feature-gated top-level pages appear/disappear, keeping the
    /// current selection.</summary>
    private void OnNavigationChanged()
    {
        var visible = SettingsSections.Visible(_ctx.IsAdmin).Count;
        // Feature gates only add or remove whole sections, so a change in the item count is the
        // signal for a rebuild. Headers are excluded from the count because they are not
        // NavigationViewItems.
        if (_nav.MenuItems.OfType<NavigationViewItem>().Count() != visible)
        {
            BuildMenu();
            if (_current is not null)
            {
                Select(_current);
            }
        }
    }

    /// <summary>Re-skin on a theme change: rebuild the page and any open subpages.</summary>
    private void OnThemeChanged()
    {
        var key = SettingsUi.ThemeKey;
        // Both AppTheme.Changed and the OS ActualThemeChanged route here. The key comparison makes
        // the duplicate or no-op notifications cost nothing.
        if (key == _builtTheme)
        {
            return;
        }
        _builtTheme = key;
        // Every cached page and sub-page is thrown away, so any pending leave check is moot. A
        // dirty sub-page is discarded without asking.
        _ctx.CanLeave = null;
        // _stack must be emptied before _current is reshown. Otherwise ShowSectionAsync would find
        // the same section with a stack still open and display stale roots.
        _stack.Clear();
        _pages.Clear();
        BuildMenu();
        var current = _current;
        if (current is not null)
        {
            Select(current);
            _ = ShowSectionAsync(current);
        }
    }

    private void OnConnectionChanged()
    {
        if (_ctx.IsEngine)
        {
            _nav.PaneFooter = HubIndicator();
        }
    }

    // ---- navigation + breadcrumbs ----

    /// <summary>Opens a section, optionally to a sub-page: "admin/users", "help/mailboxes", "account/domains".</summary>
    public void Navigate(string target)
    {
        // With a limit of 2, only the first slash splits. "help/a/b" gives the section "help" and
        // the target "a/b".
        var parts = target.Split('/', 2);
        // An unknown or empty section id falls back to account, and so does an admin-only section
        // for a non-admin. The ! assumes "account" is always in SettingsSections.
        var section = SettingsSections.Find(parts[0]) ?? SettingsSections.Find("account")!;
        if (section.AdminOnly && !_ctx.IsAdmin)
        {
            section = SettingsSections.Find("account")!;
        }
        Select(section.Id);
        _ = ShowSectionAsync(section.Id, parts.Length > 1 ? parts[1] : null);
    }

    private void Select(string id)
    {
        // The flag stops SelectionChanged from treating this programmatic selection as a user
        // click. Without it, every Navigate, menu rebuild or refused leave would start a second
        // ShowSectionAsync.
        _selecting = true;
        _nav.SelectedItem = _nav.MenuItems.OfType<NavigationViewItem>().FirstOrDefault(i => (string?)i.Tag == id);
        _selecting = false;
    }

    private async Task ShowSectionAsync(string id, string? sub = null)
    {
        // The section changed: drop the open sub-pages, asking a dirty one to confirm first.
        if (_current != id && _stack.Count > 0)
        {
            // The user declined to leave the dirty sub-page. Putting the rail selection back on
            // the old section keeps the rail and the page in agreement. It goes through Select so
            // the SelectionChanged handler doesn't reopen the new section.
            if (_ctx.CanLeave is { } ask && !await ask())
            {
                Select(_current!);
                return;
            }
            _ctx.CanLeave = null;
            _stack.Clear();
        }
        _current = id;
        if (!_pages.TryGetValue(id, out var page))
        {
            try
            {
                page = Create(id, _ctx);
            }
            catch (Exception ex)
            {
                Log.Info($"settings: {id} failed to open: {ex}");
                _host.Content = SettingsUi.State(Glyphs.Error, "This page couldn't open",
                    SettingsText.ErrorText(ex), null, null);
                return;
            }
            _pages[id] = page;
        }
        ShowTop();
        page.OnShown();
        if (sub is not null && page is ISettingsTarget targetPage)
        {
            // A just-built page loads asynchronously; navigate once it has rendered, otherwise right away.
            Microsoft.UI.Dispatching.DispatcherQueueHandler go = () => targetPage.OpenTarget(sub);
            if (page.IsLoaded && page.XamlRoot is not null)
            {
                targetPage.OpenTarget(sub);
            }
            else
            {
                RoutedEventHandler? h = null;
                // Unsubscribing first matters because the page is cached in _pages. A later
                // Loaded, when the page is re-hosted, must not reopen this sub target.
                h = (_, _) => { page.Loaded -= h; DispatcherQueue.TryEnqueue(go); };
                page.Loaded += h;
            }
        }
    }

    private static SettingsPage Create(string id, SettingsContext ctx) => id switch
    {
        "account" => new AccountPage(ctx),
        "security" => new SecurityPage(ctx),
        "devices" => new DevicesPage(ctx),
        "mailboxes" => new MailboxesPage(ctx),
        "identities" => new IdentitiesPage(ctx),
        "spaces" => new SpacesPage(ctx),
        "tags" => new TagsPage(ctx),
        "senders" => new SendersPage(ctx),
        "splits" => new SplitsPage(ctx),
        "templates" => new TemplatesPage(ctx),
        "rules" => new RulesPage(ctx),
        "rule-activity" => new RuleActivityPage(ctx),
        "captured" => new CapturedPage(ctx),
        "rule-queue" => new RuleQueuePage(ctx),
        "notifications" => new NotificationsPage(ctx),
        "appearance" => new AppearancePage(ctx),
        "reading" => new ReadingPage(ctx),
        "shortcuts" => new ShortcutsPage(ctx),
        "ai" => new AiPage(ctx),
        "updates" => new UpdatesPage(ctx),
        "admin" => new AdminPage(ctx),
        _ => new AccountPage(ctx)
    };

    /// <summary>Shows the top page at the head of the stack (the swap host) and refreshes the breadcrumbs/back.</summary>
    private void ShowTop()
    {
        if (_stack.Count == 0)
        {
            _host.Content = _current is not null && _pages.TryGetValue(_current, out var page) ? page : null;
            _crumbs.Visibility = Visibility.Collapsed;
            _nav.IsBackEnabled = false;
            // Back at the section root, there is no sub-page left that could veto leaving.
            _ctx.CanLeave = null;
            return;
        }
        _host.Content = _stack[^1].Root;
        var rootLabel = SettingsSections.Find(_current)?.Label ?? "Settings";
        // The section label comes first, then each sub-page title, so each crumb's index equals
        // the stack depth it returns to. The popping loop in the breadcrumb handler relies on
        // this.
        _crumbs.ItemsSource = new[] { rootLabel }.Concat(_stack.Select(s => s.Title)).ToList();
        _crumbs.Visibility = Visibility.Visible;
        _nav.IsBackEnabled = true;
    }

    /// <summary>Drill into a sub-page (its root is the host content until the next Push/Pop).</summary>
    internal void Push(string title, UIElement page)
    {
        _stack.Add((title, page));
        ShowTop();
    }

    /// <summary>Back on the rail or a breadcrumb.</summary>
    internal void Pop() => _ = PopAsync();

    /// <summary>Goes up one level, confirming first if the sub-page being left has unsaved changes
    /// (SETTINGS-NAV.md); returns false when it stays.</summary>
    private async Task<bool> PopAsync()
    {
        if (_stack.Count == 0)
        {
            return false;
        }
        // The check belongs to the sub-page currently on top. It is cleared after a successful
        // pop, so the page underneath has to register its own check again if it needs one.
        if (_ctx.CanLeave is { } ask && !await ask())
        {
            return false;
        }
        _ctx.CanLeave = null;
        _stack.RemoveAt(_stack.Count - 1);
        ShowTop();
        // The section root becomes visible again, so it gets the same OnShown it gets when
        // selected from the rail, for example to refresh data changed inside a sub-page.
        if (_stack.Count == 0 && _current is not null && _pages.TryGetValue(_current, out var page))
        {
            page.OnShown();
        }
        return true;
    }

    /// <summary>Ribbon notification presented above the settings window, coexisting with the page.</summary>
    internal void ShowToast(string message, string? actionLabel, Func<Task>? action, bool error, int milliseconds)
    {
        // The toast is reused. The timer is stopped and the toast closed first, so a new message
        // gets its full duration and an older timer tick can't hide it early.
        _toastTimer.Stop();
        _toast.IsOpen = false;
        _toast.Title = "";
        _toast.Message = message;
        _toast.Severity = error ? InfoBarSeverity.Error : InfoBarSeverity.Informational;
        _toast.IsIconVisible = error;
        _toast.Background = SettingsUi.Res(error ? "SystemFillColorCriticalBackgroundBrush" : "SolidBackgroundFillColorTertiaryBrush");
        if (actionLabel is not null && action is not null)
        {
            var button = new Button { Content = actionLabel };
            AutomationProperties.SetAutomationId(button, "settings-toast-action");
            button.Click += async (_, _) =>
            {
                // The toast closes before the action runs. If the action fails, the error toast
                // replaces it rather than stacking on top.
                _toast.IsOpen = false;
                try { await action(); }
                catch (Exception ex) { ShowToast(SettingsText.ErrorText(ex), null, null, error: true, 7000); }
            };
            _toast.ActionButton = button;
        }
        else
        {
            _toast.ActionButton = null;
        }
        _toast.IsOpen = true;
        _toastTimer.Interval = TimeSpan.FromMilliseconds(milliseconds);
        _toastTimer.Start();
    }

    /// <summary>The badge on the rule-queue rail item: how many held messages need attention. Hidden at zero.</summary>
    private async Task RefreshQueueBadgeAsync()
    {
        try
        {
            var count = await RuleQueuePage.AttentionCountAsync(_ctx);
            _queueBadge.Value = count;
            _queueBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The accessible name is set even at zero, but the badge is collapsed then, so it is
            // not announced.
            AutomationProperties.SetName(_queueBadge, SettingsText.Plural(count, "{n} message needs you", "{n} messages need you"));
        }
        catch
        {
            _queueBadge.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>The queue changed elsewhere: refresh the rail badge.</summary>
    internal void QueueChanged() => _ = RefreshQueueBadgeAsync();

    /// <summary>The open window's context, for a dialog raised elsewhere that shows over this
    /// window (the main window's pairing approval); null while no settings window is open.</summary>
    public static SettingsContext? OpenContext => _open?._ctx;
}

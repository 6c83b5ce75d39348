/*
 * Runs the compose window's keyboard shortcuts and editor commands, its info bar and confirm
 * dialogs, the overflow menu, the link dialog, closing, the move from inline to full screen, and
 * the first load. LoadAsync starts the editor, loads the sender identities, then fills the form by
 * request mode: a restored copy, a draft kept on this PC, a reply or forward prefill, a server
 * draft, a mailto link, or a blank message. Each of these paths awaits the editor start before
 * writing to it. ApplyNew and BuildFromList pick the sender and rebuild the From list while
 * _applying is held. A close from the window frame is cancelled and sent to CloseAndKeepAsync, and
 * ForceClose sets _forceClose so that a later close is let through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Postern.App.Services;
using Postern.App.Views.Compose;
using Postern.App.Views.Settings;
using Postern.Core.Api;
using Postern.Core.Compose;
using Postern.Core.Models;
using Windows.System;

namespace Postern.App.Views;

public sealed partial class ComposeWindow
{
    // ------------------------------------------------- keyboard and close

    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Ctrl+Enter sends, Ctrl+Shift+A attaches, Ctrl+W closes and keeps the draft,
        // Ctrl+S saves; Escape closes the standalone window when no popup is open.
        var ctrl = Down(VirtualKey.Control);
        // Shift is read once so Ctrl+Shift+A can be told apart from plain Ctrl+W and Ctrl+S.
        var shift = Down(VirtualKey.Shift);

        // Shift is not checked here, so Ctrl+Shift+Enter also sends.
        if (ctrl && e.Key == VirtualKey.Enter)
        {
            e.Handled = true;
            // The handler is synchronous, so the task is started and not awaited. The key is
            // already marked handled when the handler returns.
            _ = SendAsync();
        }
        else if (ctrl && shift && e.Key == VirtualKey.A)
        {
            e.Handled = true;
            _ = PickAttachmentsAsync();
        }
        else if (ctrl && !shift && e.Key == VirtualKey.W)
        {
            e.Handled = true;
            _ = CloseAndKeepAsync();
        }
        else if (ctrl && !shift && e.Key == VirtualKey.S)
        {
            e.Handled = true;
            _ = SaveNowAsync();
        }
        else if (e.Key == VirtualKey.Escape && !e.Handled && !AnyPopupOpen() && !IsInline)
        {
            e.Handled = true;
            _ = CloseAndKeepAsync();
        }
    }

    /// <summary>True while any popup (a flyout or menu) is open on this window's XamlRoot,
    /// so Escape is left to close that first.</summary>
    private bool AnyPopupOpen()
    {
        var root = _root.XamlRoot;
        // A null XamlRoot, meaning the element is not in a live tree, counts as no open popups.
        return root != null && VisualTreeHelper.GetOpenPopupsForXamlRoot(root).Count > 0;
    }

    private async Task OnEditorCommandAsync(string c)
    {
        // An unknown command string matches no case and does nothing.
        switch (c)
        {
            case "send": await SendAsync(); break;
            // Escape closes the standalone window; inline it does nothing.
            case "escape": if (!IsInline) await CloseAndKeepAsync(); break;
            case "close": await CloseAndKeepAsync(); break;
            case "attach": await PickAttachmentsAsync(); break;
            case "link": await AddLinkAsync(); break;
            case "save": await SaveNowAsync(); break;
            case "sigEdit": EditSignature(); break;
            case "sigRemove": RemoveSignature(); break;
            // The flag is flipped first and PushQuote then shows the new state.
            case "quoteToggle": _showQuote = !_showQuote; PushQuote(); break;
            case "quoteEdit": EditQuote(); break;
            case "quoteRemove": RemoveQuote(); break;
        }
    }

    private void UpdateTitle()
    {
        // The window title repeats the visible title with the app name added after it.
        string t = ComposeRules.Title(_subject.Text, _replyMode, IsReply);
        _titleText.Text = t;
        Title = t + " · Postern";
    }

    // -------------------------------------------------- presentation bits

    private void ShowInfo(string text, InfoBarSeverity severity = InfoBarSeverity.Error,
                          string? title = null, string? actionLabel = null, Action? action = null)
    {
        _info.Title = title ?? "";
        _info.Message = text;
        _info.Severity = severity;
        // A button is added only when both a label and an action are given. Otherwise the button
        // is cleared, so one from an earlier message does not linger.
        if (actionLabel != null && action != null)
        {
            var btn = new Button { Content = actionLabel };
            Id(btn, "ComposeInfoAction", actionLabel);
            // The bar closes before the action runs, so an action that calls ShowInfo again leaves
            // its own bar open.
            btn.Click += (_, _) => { _info.IsOpen = false; action(); };
            _info.ActionButton = btn;
        }
        else _info.ActionButton = null;
        _info.IsOpen = true;

        // Errors and warnings close the restored-draft bar. Informational messages leave it as it
        // is.
        if (severity == InfoBarSeverity.Error || severity == InfoBarSeverity.Warning)
            _restoredBar.IsOpen = false;
    }

    private void HideInfo() => _info.IsOpen = false;

    private async Task<bool> ConfirmAsync(string title, string text, string primary, string close = "Go back", bool danger = false)
    {
        var d = new ContentDialog
        {
            Title = title,
            Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = primary,
            CloseButtonText = close,
            // A destructive action defaults to the safe button.
            DefaultButton = danger ? ContentDialogButton.Close : ContentDialogButton.Primary,
        };
        if (danger) d.PrimaryButtonStyle = SettingsUi.DangerButtonStyle;
        // Only the primary button counts as a yes. The close button or Escape returns false.
        return await DialogAsync(d) == ContentDialogResult.Primary;
    }

    private void ShowMoreMenu(FrameworkElement anchor)
    {
        var flyout = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };

        // A local helper that builds one menu item with its automation id and click action, then
        // appends it.
        void Item(string text, string glyph, string id, Action action, bool enabled = true)
        {
            var item = new MenuFlyoutItem { Text = text, Icon = new FontIcon { Glyph = glyph }, IsEnabled = enabled };
            Id(item, id);
            item.Click += (_, _) => action();
            flyout.Items.Add(item);
        }

        // Only the inline reply gets the full-screen and close entries, since the standalone
        // window already has them.
        if (IsInline)
        {
            Item("Open full screen", "\uE740", "ComposeOpenFull", () => { _ = OpenFullAsync(); });
            Item("Close and keep as draft", "\uE711", "ComposeCloseKeep", () => { _ = CloseAndKeepAsync(); });
            flyout.Items.Add(new MenuFlyoutSeparator());
        }
        // This is enabled only after the signature was removed and there is text to restore. That
        // text is _signature, or the current identity's signature HTML when _signature is null.
        var has = _signatureRemoved && !string.IsNullOrEmpty(_signature ?? CurrentIdentity?.SignatureHtml);
        Item("Add my signature", "\uEE56", "ComposeAddSignature", RestoreSignature, enabled: has);
        // Each label reflects the row's visibility when the menu is built. The menu is built fresh
        // on every call, so the label stays current.
        Item(_ccRow.Visibility == Visibility.Visible ? "Hide Cc" : "Show Cc", "\uE716", "ComposeToggleCc",
             () => ShowCc(_ccRow.Visibility != Visibility.Visible, true));
        Item(_bccRow.Visibility == Visibility.Visible ? "Hide Bcc" : "Show Bcc", "\uE716", "ComposeToggleBcc",
             () => ShowBcc(_bccRow.Visibility != Visibility.Visible, true));
        flyout.Items.Add(new MenuFlyoutSeparator());
        Item("Save now", "\uE74E", "ComposeSaveNow", () => { _ = SaveNowAsync(); });
        Item("Discard draft", "\uE74D", "ComposeDiscardMenu", () => { _ = DiscardAsync(); });

        flyout.ShowAt(anchor);
    }

    // -------------------------------------------------------------- link

    /// <summary>
    /// Asks for a link's address and the text to show. An existing link can be edited or
    /// removed. The address must pass ComposeRules.NormalizeLink before the link goes in.
    /// </summary>
    private async Task AddLinkAsync()
    {
        // The label is the selected text and current is the existing link's address. An empty
        // current means a new link is being added.
        var (label, current) = await _editor.LinkInfoAsync();
        var url = new TextBox { Header = "Web address", PlaceholderText = "https://", Text = current };
        Id(url, "ComposeLinkUrl");
        var text = new TextBox { Header = "Text to show", Text = label,
            Visibility = label.Length == 0 && current.Length == 0 ? Visibility.Visible : Visibility.Collapsed };
        Id(text, "ComposeLinkText");
        var error = new TextBlock { Visibility = Visibility.Collapsed, TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        _brushes.Set(error, TextBlock.ForegroundProperty, "SystemFillColorCriticalBrush");

        var panel = new StackPanel { Spacing = 12, Width = 380 };
        panel.Children.Add(url);
        panel.Children.Add(text);
        panel.Children.Add(error);

        var d = new ContentDialog
        {
            Title = current.Length > 0 ? "Edit link" : "Add a link",
            Content = panel,
            PrimaryButtonText = current.Length > 0 ? "Save" : "Add link",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Remove is offered only when editing an existing link.
        if (current.Length > 0) d.SecondaryButtonText = "Remove link";

        string? normalized = null;
        // Validation runs inside the click handler. Setting args.Cancel keeps the dialog open with
        // the error shown. The normalized address is captured here for use after the dialog
        // returns.
        d.PrimaryButtonClick += (_, args) =>
        {
            normalized = ComposeRules.NormalizeLink(url.Text);
            if (normalized == null)
            {
                error.Text = "That isn't a web or email address a message can link to.";
                error.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
        };
        // Focus is requested once the box is loaded, because it cannot take focus before it is in
        // the dialog's tree.
        url.Loaded += (_, _) => url.Focus(FocusState.Programmatic);
        var r = await DialogAsync(d);
        if (r == ContentDialogResult.Primary && normalized != null)
        {
            // Blank or whitespace text is passed as null.
            _editor.SetLink(normalized, text.Text.Trim().Length > 0 ? text.Text.Trim() : null);
        }
        else if (r == ContentDialogResult.Secondary) _editor.RemoveLink();
        else _editor.FocusText(false);
    }

    // ---------------------------------------------------------- closing

    /// <summary>
    /// X, Alt+F4 and taskbar-close all come through here: the close is cancelled and
    /// CloseAndKeepAsync keeps the draft before the window goes.
    /// </summary>
    private void OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        // Once ForceClose has run, the close goes ahead normally.
        if (_forceClose) return;
        // The close is cancelled for now. CloseAndKeepAsync keeps the draft and then closes the
        // window.
        args.Cancel = true;
        _ = CloseAndKeepAsync();
    }

    private void ForceClose()
    {
        // Repeated calls do nothing, so timers are stopped and the host closed only once.
        if (_forceClose) return;
        // This is set before CloseHost, so any close that then reaches OnClosing is not cancelled
        // again.
        _forceClose = true;
        StopTimers();
        CloseHost();
    }

    // -------------------------- switching between inline and full screen

    /// <summary>
    /// Moves the inline reply to its own window: the draft is saved, the local copy dropped,
    /// this presentation closes and the saved draft opens full screen.
    /// </summary>
    private async Task OpenFullAsync()
    {
        // This stops a second switch while a send or close is already in progress.
        if (_sending || _closing) return;
        _closing = true;
        try
        {
            CommitRecipients();
            // A null id means the draft was not saved. _closing is then reset so the user can try
            // again.
            string? id = await SaveAsync(_conflict != null, true);
            if (id == null)
            {
                _closing = false;
                return;
            }
            // The local copy is dropped before reopening. The new window's draft path checks Local
            // first, so this makes it open the server copy.
            DropLocal();
            ForceClose();
            // The new window opens the saved draft by id and carries the thread id over.
            Open(_session, new ComposeRequest("draft", null, id, null, null, ThreadId, null, true));
        }
        catch (Exception ex) when (ex is PosternApiException or InvalidOperationException)
        {
            // Only API and invalid-operation errors are caught here. Other exceptions propagate
            // with _closing left set.
            _closing = false;
            ShowInfo(ex.Message, title: "Not saved yet.");
        }
    }

    // --------------------------------------------------- loading a message

    private PosternApiClient Api => _session.Api
        ?? throw new PosternApiException(null, "network", "Postern's mail service isn't running.", null);

    /// <summary>
    /// _replyMode is set in the reply, replyAll and forward branch of LoadAsync.
    /// </summary>
    private bool IsReply => _replyMode is not null;

    /// <summary>
    /// This is null when no identity is chosen or the id matches no loaded identity.
    /// </summary>
    private Identity? CurrentIdentity => _identities.FirstOrDefault(i => i.Id == _identityId);

    private async Task LoadAsync()
    {
        // The loading view stays visible on failure, because ShowLoadFailed turns it on again.
        _loading.Visibility = Visibility.Visible;
        HideInfo();

        try
        {
            // The editor boots while identities load; each path awaits it before filling it.
            bool dark = _root.ActualTheme == ElementTheme.Dark;
            // Enter sends only when the setting is exactly "enter". The default "mod+enter" and
            // any other value leave Enter alone.
            bool enterSends = _session.Setting("sendShortcut", "mod+enter") == "enter";
            // Started once per window but not awaited, so editor start-up overlaps the identity
            // and prefill requests; a Try again awaits the same start. Each branch awaits it
            // before touching the editor.
            var editorInit = _editorInit ??= _editor.InitAsync("<p></p>", dark, enterSends);

            // An empty owner, meaning no signed-in user, turns off the lookup of drafts kept on
            // this PC.
            _owner = _session.State.User?.Id ?? "";
            // An existing thread id is kept across a Try again.
            _threadId ??= _req.ThreadId;

            // Identities are awaited first because ApplyNew and DefaultIdentity read them.
            // Templates load in the background and are awaited at the end.
            await LoadIdentitiesAsync();
            var templatesTask = LoadTemplatesAsync();

            bool restoreSave = false;
            switch (_req.Mode)
            {
                // A restored copy is written back, so it is marked for a save.
                case "restore" when _req.Restored is { } copy:
                    await editorInit;
                    await ApplyCopyAsync(copy);
                    restoreSave = true;
                    break;

                // This branch applies only with a known owner and a locally kept copy of this
                // draft. Otherwise the server-draft case below handles the request.
                case "draft" when _req.DraftId is { } did && _owner.Length > 0 &&
                                  Local.Get(did, _owner) is { } kept:
                    // A copy kept on this PC is applied instead of the server's and saved again.
                    await editorInit;
                    await ApplyCopyAsync(kept);
                    restoreSave = true;
                    break;

                // The reply mode and loading quote state are set before the request, so the title
                // shows the reply while it waits.
                case "reply" or "replyAll" or "forward" when _req.MessageId is { } mid:
                {
                    _replyMode = _req.Mode;
                    _quoteState = "loading";
                    UpdateTitle();
                    // The prefill is requested before the editor is awaited, so the request and
                    // the editor start-up overlap. A reply that is not a JSON object is treated as
                    // empty.
                    var answer = await Api.SendJsonAsync(HttpMethod.Post, "/api/v1/compose/prefill",
                        new JsonObject { ["mode"] = _req.Mode, ["messageId"] = mid });
                    await editorInit;
                    await ApplyPrefillAsync(answer as JsonObject ?? new JsonObject());
                    break;
                }

                case "draft" when _req.DraftId is { } draftId:
                {
                    // The whole draft list is fetched and searched by id.
                    var drafts = await Api.GetJsonAsync("/api/v1/drafts");
                    var draft = drafts?["drafts"] is JsonArray arr
                        ? arr.OfType<JsonObject>().FirstOrDefault(d => (string?)d["id"] == draftId)
                        : null;
                    await editorInit;
                    if (draft == null)
                    {
                        // Returning here skips setting _loaded, so the window stays in its loading
                        // state with Try again on offer.
                        ShowLoadFailed("This draft is gone. It may have been sent or deleted on another device.");
                        return;
                    }
                    ApplyDraft(draft);
                    break;
                }

                case "mailto" when _req.Mailto is { } m:
                {
                    // A mailto: link: the fields are seeded from its parts.
                    await editorInit;
                    // A plain-text body is converted to HTML. An empty body becomes an empty
                    // paragraph.
                    ApplyNew(m.To, m.Cc, m.Bcc, m.Subject,
                             m.Body.Length > 0 ? DraftHtml.FromText(m.Body) : "<p></p>");
                    // Spaces are trimmed and then angle brackets, so " <a@b> " becomes "a@b".
                    if (m.InReplyTo is { Length: > 0 } irt) _inReplyToHeader = irt.Trim().Trim('<', '>');
                    break;
                }

                default:
                    await editorInit;
                    ApplyNew([], [], [], "", "<p></p>");
                    break;
            }

            _loaded = true;
            _loading.Visibility = Visibility.Collapsed;
            // An inline reply hides the subject row. A forward keeps it so its subject can be
            // edited.
            if (IsInline && IsReply && _replyMode != "forward")
            {
                _subjectRow.Visibility = Visibility.Collapsed;
                if (_subjectDivider != null) _subjectDivider.Visibility = Visibility.Collapsed;
            }
            // A restored or locally kept copy is saved again shortly after load.
            if (restoreSave) ScheduleSave(10);
            // Restored requests leave focus where it is.
            if (_req.Restored == null) FocusFirst();
            await templatesTask;
            // Templates are awaited only after the form is ready, then UpdateAiAsync runs.
            await UpdateAiAsync();
        }
        catch (PosternApiException e)
        {
            Log.Info("compose: load failed: " + e.Message);
            // The message prefix depends on what was being opened: a draft, a message being
            // answered, or neither.
            ShowLoadFailed(_req.Mode == "draft"
                ? "Couldn't open the draft. " + e.Message
                : _req.MessageId != null
                    ? "Couldn't load the message you are answering. " + e.Message
                    : e.Message);
        }
        catch (Exception e)
        {
            // Other exceptions log their full text but show only the message.
            Log.Info("compose: load failed: " + e);
            ShowLoadFailed("Couldn't open the message. " + e.Message);
        }
    }

    private void ShowLoadFailed(string text)
    {
        // The loading view is turned back on while the error bar offers a retry.
        _loading.Visibility = Visibility.Visible;
        // Try again reruns LoadAsync, which reuses the editor start already in _editorInit.
        ShowInfo(text, title: "Couldn't open this message",
            actionLabel: "Try again", action: () => _ = LoadAsync());
    }

    private void FocusFirst()
    {
        // With no recipients yet on a new message or a forward, the caret goes to To; otherwise
        // it goes to the editor. Low priority so the caret lands after layout.
        bool toFirst = _to.Value.Count == 0 && _cc.Value.Count == 0 && (!IsReply || _replyMode == "forward");
        // Low priority lets layout finish before the caret moves.
        DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
        {
            if (toFirst) _to.FocusInput();
            else _editor.FocusText(false);
        });
    }

    // ------------------------------------------------------- identities

    private async Task LoadIdentitiesAsync()
    {
        var list = await Api.GetJsonAsync("/api/v1/identities");
        // Missing fields get defaults, and entries with an empty id are dropped. Identities are
        // sorted by their mailbox's position, then by sortOrder.
        _identities = (list?["identities"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(i => new Identity(
            (string?)i["id"] ?? "", (string?)i["mailboxId"] ?? "", (string?)i["email"] ?? "",
            (string?)i["name"] ?? "", (string?)i["signatureHtml"] ?? "", (bool?)i["isDefault"] ?? false,
            (int?)i["sortOrder"] ?? 0))
            .Where(i => i.Id.Length > 0)
            .OrderBy(i => MailboxOrder(i.MailboxId))
            .ThenBy(i => i.SortOrder)
            .ToList();
        // The From list is rebuilt from the new identities.
        BuildFromList();
    }

    /// <summary>The mailbox's position in the user's order — an identity without a known mailbox sorts last.</summary>
    private int MailboxOrder(string mailboxId)
    {
        var all = _session.State.Mailboxes;
        // A linear search over the session's mailbox list, returning its index.
        for (int i = 0; i < all.Count; i++) if (all[i].Id == mailboxId) return i;
        // int.MaxValue puts an identity with an unknown mailbox last, and SortOrder then breaks
        // ties among them.
        return int.MaxValue;
    }

    private void BuildFromList()
    {
        // Clearing and reselecting changes the ComboBox selection, so _applying is held true
        // across the rebuild and dropped at the end.
        _applying = true;
        _from.Items.Clear();
        foreach (var id in _identities)
        {
            var dot = new Ellipse { Width = 8, Height = 8, Fill = Ui.Brush(_session.State.Mailbox(id.MailboxId)?.Color), VerticalAlignment = VerticalAlignment.Center };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(dot);
            row.Children.Add(new TextBlock { Text = id.Label, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });

            // The "suggested" hint appears only on the suggested identity, and only when it is not
            // already the one selected.
            if (id.Id == _smartFrom && id.Id != _identityId)
            {
                var hint = new TextBlock { Text = "suggested", FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
                _brushes.Set(hint, TextBlock.ForegroundProperty, "TextFillColorTertiaryBrush");
                row.Children.Add(hint);
            }

            // The tag holds the identity id, which the selection lookup below matches on.
            var item = new ComboBoxItem { Content = row, Tag = id.Id };
            AutomationProperties.SetName(item, id.Label);
            _from.Items.Add(item);
        }

        // This leaves no selection when _identityId matches no item.
        _from.SelectedItem = _from.Items.OfType<ComboBoxItem>().FirstOrDefault(c => (string?)c.Tag == _identityId);
        // The From box is disabled when no identities loaded.
        _from.IsEnabled = _identities.Count > 0;
        _applying = false;
    }

    private Identity? DefaultIdentity()
    {
        // An identity named in the request wins if it exists. Otherwise the flagged default is
        // used, then the first identity, or null when there are none.
        if (_req.IdentityId is { } want && _identities.FirstOrDefault(i => i.Id == want) is { } asked)
            return asked;
        return _identities.FirstOrDefault(i => i.IsDefault) ?? _identities.FirstOrDefault();
    }

    // --------------------------------------------------- placing a new fill

    private void ApplyNew(List<Address> to, List<Address> cc, List<Address> bcc, string subject, string body)
    {
        _applying = true;
        var ident = DefaultIdentity();
        _identityId = ident?.Id;
        // A requested identity that was found counts as the user's own pick.
        if (_req.IdentityId != null && ident?.Id == _req.IdentityId) _userPickedFrom = true;
        // A blank or whitespace signature is stored as null.
        _signature = string.IsNullOrWhiteSpace(ident?.SignatureHtml) ? null : ident!.SignatureHtml;

        _to.SetValue(to);
        _cc.SetValue(cc);
        _bcc.SetValue(bcc);
        // Cc and Bcc rows open only when they have prefilled addresses.
        ShowCc(cc.Count > 0, false);
        ShowBcc(bcc.Count > 0, false);
        _subject.Text = subject;
        _editor.SetBody(body);

        // _applying is dropped here because BuildFromList sets and clears it itself.
        _applying = false;
        BuildFromList();
        PushSignature();
        PushQuote();
        UpdateTitle();
        SetSave("idle", null);

        // Prefilled content counts as unsaved work.
        if (to.Count > 0 || subject.Length > 0 || ComposeRules.BodyHasContent(body))
        {
            _touched.Add("to");
            Bump();
        }
        // SmartFromAsync runs last and is not awaited, after the form is filled.
        _ = SmartFromAsync();
    }
}

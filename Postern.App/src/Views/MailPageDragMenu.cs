/*
 * Builds the conversation context menu, lets conversations be dragged onto navigation items, and
 * drives the multi-selection header and bulk command bar. A drag stores the dragged ids as one
 * comma-joined string under a custom data property. Drag-over and drop read that property and
 * check the navigation item under the pointer, and the drop handler sends the ids to a move, tag,
 * star, spam or trash action. Selection changes end in UpdateSelectionUi, which swaps the headers
 * and, when more than one row is selected, blanks the reader. The bulk menus are rebuilt from
 * Targets() every time they open.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Postern.Core.Commands;
using Postern.Core.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;

namespace Postern.App.Views;

// The conversation menu, dragging conversations onto the navigation pane, and
// the multi-selection header with its bulk command bar.
public sealed partial class MailPage
{
  /// <summary>
  /// With includeQuick true this builds the right-click menu. With it false it builds the bulk
  /// "More" menu, which skips the actions the bulk bar already shows. Either way the tag menu
  /// appears once, and "Delete forever…" appears once when in trash or spam.
  /// </summary>
  private MenuFlyout ThreadMenu(IReadOnlyList<string> ids, bool includeQuick)
  {
    var menu = new MenuFlyout();
    // Reply, forward, new window and print are offered only when exactly one id is given and it
    // resolves to a summary.
    var single = ids.Count == 1 ? Summary(ids[0]) : null;
    // Ids that Summary cannot resolve are dropped, so the toggles below depend only on known
    // conversations.
    var summaries = ids.Select(Summary).Where(t => t != null).Select(t => t!).ToList();

    if (includeQuick)
    {
      if (single != null)
      {
        menu.Items.Add(Item("Reply", "\uE8CA", () => ComposeFromThreadAsync(ids[0], "reply"), "thread.reply", "MenuReply"));
        menu.Items.Add(Item("Reply all", "\uE8C2", () => ComposeFromThreadAsync(ids[0], "replyAll"), "thread.replyAll", "MenuReplyAll"));
        menu.Items.Add(Item("Forward", "\uE89C", () => ComposeFromThreadAsync(ids[0], "forward"), "thread.forward", "MenuForward"));
        menu.Items.Add(new MenuFlyoutSeparator());
      }
      menu.Items.Add(InTrashOrSpam
        ? Item("Move to Inbox", "\uE715", () => MoveToInbox(ids), "thread.archive", "MenuArchive")
        : Item("Archive", "\uE7B8", () => Archive(ids), "thread.archive", "MenuArchive"));
      menu.Items.Add(InTrashOrSpam
        ? Item("Delete forever…", "\uE74D", () => DeleteForever(ids), null, "MenuDeleteForever")
        : Item("Move to Trash", "\uE74D", () => Trash(ids), "thread.trash", "MenuTrash"));
      // With a mixed selection, for example one unread and one read, "Mark as read" is offered,
      // since one unread conversation is enough.
      var anyUnread = summaries.Any(t => t.UnreadCount > 0);
      menu.Items.Add(anyUnread
        ? Item("Mark as read", "\uE8C3", () => MarkRead(ids, true), "thread.read", "MenuRead")
        : Item("Mark as unread", "\uE715", () => MarkRead(ids, false), "thread.unread", "MenuUnread"));
      // "Remove star" appears only when every resolved conversation is flagged. An empty or mixed
      // list offers "Star", which then stars all ids.
      var starred = summaries.Count > 0 && summaries.All(t => t.Flagged);
      menu.Items.Add(Item(starred ? "Remove star" : "Star", starred ? "\uE735" : "\uE734", () => Star(ids, !starred), "thread.star", "MenuStar"));
      menu.Items.Add(SnoozeMenu(ids));
      menu.Items.Add(MoveMenu(ids));
      menu.Items.Add(TagMenu(ids));
      menu.Items.Add(new MenuFlyoutSeparator());
    }

    // Pin and mute follow the same all-or-nothing rule as the star toggle.
    var pinned = summaries.Count > 0 && summaries.All(t => t.Pinned);
    menu.Items.Add(Item(pinned ? "Unpin" : "Pin to the top", "\uE718", () => Pin(ids, !pinned), "thread.pin", "MenuPin"));
    var muted = summaries.Count > 0 && summaries.All(t => t.Muted);
    menu.Items.Add(Item(muted ? "Unmute" : "Mute", "\uE74F", () => Mute(ids, !muted), "thread.mute", "MenuMute"));
    menu.Items.Add(FollowUpMenu(ids));
    // The quick branch has already added the tag menu, so it is added here only for the bulk menu.
    if (!includeQuick)
      menu.Items.Add(TagMenu(ids));

    // Only the spam view offers "Not spam". Trash still offers "Report spam".
    var inSpam = _query.View == "spam";
    menu.Items.Add(inSpam
      ? Item("Not spam", "\uE715", () => Spam(ids, false), null, "MenuNotSpam")
      : Item("Report spam", "\uE7BA", () => Spam(ids, true), "thread.spam", "MenuSpam"));
    // In the quick menu, "Delete forever…" has already taken the place of "Move to Trash".
    if (InTrashOrSpam && !includeQuick)
      menu.Items.Add(Item("Delete forever…", "\uE74D", () => DeleteForever(ids), null, "MenuDeleteForever"));

    if (single != null)
    {
      menu.Items.Add(new MenuFlyoutSeparator());
      menu.Items.Add(Item("Open in a new window", "\uE8A7", () => OpenConversationWindowAsync(ids[0], false), null, "MenuNewWindow"));
      menu.Items.Add(Item("Print…", "\uE749", () => OpenConversationWindowAsync(ids[0], true), null, "MenuPrint"));
    }
    return menu;
  }

  // A right click on a row outside the selection acts on that row alone.
  private void OnThreadContextRequested(UIElement sender, ContextRequestedEventArgs e)
  {
    // Returns without marking the event handled when the clicked element carries no ThreadItem.
    if ((e.OriginalSource as FrameworkElement)?.DataContext is not ThreadItem item) return;
    e.Handled = true;
    var selected = SelectedThreads;
    // Right-clicking a row that is part of the selection acts on the whole selection.
    IReadOnlyList<string> ids = selected.Any(t => t.Id == item.Id)
      ? selected.Select(t => t.Id).ToList()
      : [item.Id];
    var menu = ThreadMenu(ids, true);
    // A pointer position places the menu at the cursor. Without one, as with a keyboard request,
    // the menu is anchored to the source element.
    if (e.TryGetPosition(ThreadList, out var point))
    {
      menu.ShowAt(ThreadList, new FlyoutShowOptions { Position = point });
      return;
    }
    menu.ShowAt(e.OriginalSource as FrameworkElement ?? ThreadList);
  }

  private void OnThreadDragStarting(object sender, DragItemsStartingEventArgs e)
  {
    // Nothing is dragged when no ThreadItem is among the items, so the drag is cancelled.
    var ids = e.Items.OfType<ThreadItem>().Select(t => t.Id).ToList();
    if (ids.Count == 0)
    {
      e.Cancel = true;
      return;
    }
    // OnNavDrop splits this comma-joined list back into ids. OnNavDragOver rejects any drag that
    // lacks this property.
    e.Data.Properties["postern/threads"] = string.Join(",", ids);
    // Subjects go in one per line as plain text for targets outside the app.
    e.Data.SetText(string.Join("\n", e.Items.OfType<ThreadItem>().Select(t => t.Subject)));
    e.Data.RequestedOperation = DataPackageOperation.Move;
  }

  /// <summary>
  /// Walks up the visual tree from the element under the pointer and returns the first data context
  /// that is a NavItem, or null if it reaches the root.
  /// </summary>
  private static NavItem? NavTarget(object? source)
  {
    for (var o = source as DependencyObject; o != null; o = VisualTreeHelper.GetParent(o))
      if (o is FrameworkElement { DataContext: NavItem item })
        return item;
    return null;
  }

  /// <summary>
  /// Accepted targets are folders and favorites that have a query, the five fixed views named here,
  /// and any tag.
  /// </summary>
  private static bool CanDropOn(NavItem? n) =>
    n != null &&
    ((n.Kind is NavKind.Folder or NavKind.Favorite && n.Query != null)
     || n.Key is "view:inbox" or "view:archive" or "view:trash" or "view:spam" or "view:starred"
     || n.Kind == NavKind.Tag);

  private void OnNavDragOver(object sender, DragEventArgs e)
  {
    var target = NavTarget(e.OriginalSource);
    if (!e.DataView.Properties.ContainsKey("postern/threads") || !CanDropOn(target))
    {
      e.AcceptedOperation = DataPackageOperation.None;
      return;
    }
    e.AcceptedOperation = DataPackageOperation.Move;
    // For example, a tag labelled Work reads "Tag Work", the starred view reads "Star", and a
    // folder labelled Receipts reads "Move to Receipts".
    e.DragUIOverride.Caption = target!.Kind == NavKind.Tag ? "Tag " + target.Label
      : target.Key == "view:starred" ? "Star"
      : "Move to " + target.Label;
    e.DragUIOverride.IsCaptionVisible = true;
  }

  private async void OnNavDrop(object sender, DragEventArgs e)
  {
    var target = NavTarget(e.OriginalSource);
    // The target and the payload are checked again here because the drop can land on a different
    // item than the last drag-over. Any failed check ends the drop without action.
    if (!CanDropOn(target) || !e.DataView.Properties.TryGetValue("postern/threads", out var value) || value is not string joined)
      return;
    await DropOnAsync(target!, joined.Split(',', StringSplitOptions.RemoveEmptyEntries));
  }

  private async Task DropOnAsync(NavItem target, string[] ids)
  {
    // The fixed views are matched by key before tags and folders are looked up.
    switch (target.Key)
    {
      case "view:inbox":
        await MoveToInbox(ids);
        return;
      case "view:archive":
        await RunAsync(Count(ids.Length, "Archived", "Archived {n} conversations"), [MailCommand.Archive(ids)], true);
        return;
      case "view:trash":
        await Trash(ids);
        return;
      case "view:spam":
        await Spam(ids, true);
        return;
      case "view:starred":
        await Star(ids, true);
        return;
    }
    // The tag is looked up again by id. A tag that is no longer in state makes the drop do
    // nothing.
    if (target.Kind == NavKind.Tag && target.TagId is { } tagId && _s.State.Tag(tagId) is { } tag)
    {
      await TagThreads(ids, tag, true);
      return;
    }
    // The folder id is whatever follows the prefix, so "folder:abc" looks up "abc".
    if (target.Kind == NavKind.Folder && target.Key.StartsWith("folder:", StringComparison.Ordinal)
        && _s.State.Folder(target.Key["folder:".Length..]) is { } folder)
    {
      await Move(ids, folder);
      return;
    }
    // Favorites carry their folder id directly. If no branch matches, the drop has no effect.
    if (target.Kind == NavKind.Favorite && target.FolderId is { } folderId && _s.State.Folder(folderId) is { } favorite)
      await Move(ids, favorite);
  }

  private void OnSelectMode(object sender, RoutedEventArgs e)
  {
    // Switches between checkbox-style Multiple mode and the default Extended mode.
    ThreadList.SelectionMode = ThreadList.SelectionMode == ListViewSelectionMode.Multiple
      ? ListViewSelectionMode.Extended
      : ListViewSelectionMode.Multiple;
    UpdateSelectionUi();
  }

  private void OnClearSelection(object sender, RoutedEventArgs e) => ClearSelection();

  // Leaves selection mode, keeping the conversation the reader shows selected.
  private void ClearSelection()
  {
    // The shown id is read before the list is cleared, so it can be restored afterwards.
    var keep = _shownThreadId;
    ThreadList.SelectedItems.Clear();
    ThreadList.SelectionMode = ListViewSelectionMode.Extended;
    if (keep != null)
    {
      var shown = _threads?.FirstOrDefault(t => t.Id == keep);
      // Restores the shown conversation only if clearing really left nothing selected.
      if (shown != null && SelectedThreads.Count == 0)
      {
        // The flag is raised only during this assignment, so handlers that check it can tell this
        // restore apart from a user selection.
        _suppressThread = true;
        ThreadList.SelectedItem = shown;
        _suppressThread = false;
      }
    }
    UpdateSelectionUi();
  }

  private void UpdateSelectionUi()
  {
    var count = SelectedThreads.Count;
    // Multiple mode shows the bulk header even when nothing is selected yet.
    var bulk = count > 1 || ThreadList.SelectionMode == ListViewSelectionMode.Multiple;
    BulkHeader.Visibility = bulk ? Visibility.Visible : Visibility.Collapsed;
    ListHeader.Visibility = bulk ? Visibility.Collapsed : Visibility.Visible;
    BulkCount.Text = count == 0 ? "Select conversations" : $"{count} selected";
    var rows = _threads?.RowCount ?? 0;
    // For example, with 3 of 50 loaded rows selected and the list not complete, the button reads
    // "Select all 50 loaded". It is hidden once every row is selected.
    BulkSelectAll.Visibility = bulk && count < rows ? Visibility.Visible : Visibility.Collapsed;
    var all = "Select all " + rows.ToString("N0", CultureInfo.CurrentCulture);
    BulkSelectAll.Content = _threads?.Complete ?? false ? all : all + " loaded";
    // Bulk actions are disabled while nothing is selected.
    foreach (var button in BulkBar.PrimaryCommands.OfType<AppBarButton>())
      button.IsEnabled = count > 0;
    // A single selected row keeps the reader. Only two or more replace it with a count.
    if (count > 1)
      ShowReaderSelection(count);
  }

  private void ShowReaderSelection(int n)
  {
    // Cancels any pending reader load and clears the shown state, so a later single selection
    // loads its conversation again.
    _readerCts?.Cancel();
    _shownThreadId = null;
    _detail = null;
    _shownMessage = null;
    Reader.Visibility = Visibility.Collapsed;
    ReaderEmpty.Visibility = Visibility.Visible;
    ReaderEmptyText.Text = $"{n} conversations selected";
  }

  /// <summary>
  /// When a flyout is given, act is ignored. Without a shortcut, or when KeyHint returns an empty
  /// hint, the tooltip is just the label.
  /// </summary>
  private AppBarButton Bar(string label, string glyph, Func<Task>? act, string auto, string? shortcut = null, FlyoutBase? flyout = null)
  {
    var button = new AppBarButton { Label = label, Icon = Icon(glyph) };
    AutomationProperties.SetAutomationId(button, auto);
    var hint = shortcut == null ? "" : KeyHint(shortcut);
    ToolTipService.SetToolTip(button, hint.Length > 0 ? label + " (" + hint + ")" : label);
    if (flyout != null)
      button.Flyout = flyout;
    else if (act != null)
      button.Click += async (_, _) => await act();
    return button;
  }

  // A bar button whose menu is built from the current targets each time it opens.
  private AppBarButton LazyMenu(string label, string glyph, string auto, Func<IReadOnlyList<string>, MenuFlyoutSubItem> sub, Func<List<string>>? targets = null)
  {
    var flyout = new MenuFlyout();
    flyout.Opening += (_, _) =>
    {
      // Each entry is removed from the built sub-item before it is added, because a XAML element
      // can have only one parent.
      flyout.Items.Clear();
      var built = sub((targets ?? Targets)());
      foreach (var entry in built.Items.ToList())
      {
        built.Items.Remove(entry);
        flyout.Items.Add(entry);
      }
    };
    return Bar(label, glyph, null, auto, null, flyout);
  }

  private void BuildBulkBar()
  {
    // Each action calls Targets() when clicked, not when the bar is built.
    BulkBar.PrimaryCommands.Add(Bar("Archive", "\uE7B8", () => Archive(Targets()), "BulkArchive", "thread.archive"));
    BulkBar.PrimaryCommands.Add(Bar("Delete", "\uE74D", () => Trash(Targets()), "BulkTrash", "thread.trash"));
    BulkBar.PrimaryCommands.Add(Bar("Mark as read", "\uE8C3", () => MarkRead(Targets(), true), "BulkRead", "thread.read"));
    BulkBar.PrimaryCommands.Add(Bar("Mark as unread", "\uE715", () => MarkRead(Targets(), false), "BulkUnread", "thread.unread"));
    BulkBar.PrimaryCommands.Add(LazyMenu("Snooze", "\uE823", "BulkSnooze", SnoozeMenu, () => Targets()));
    // "More" rebuilds the bulk-mode ThreadMenu on each opening, so its star, pin and mute toggles
    // match the current selection.
    var more = new MenuFlyout();
    more.Opening += (_, _) =>
    {
      more.Items.Clear();
      var built = ThreadMenu(Targets(), false);
      foreach (var entry in built.Items.ToList())
      {
        built.Items.Remove(entry);
        more.Items.Add(entry);
      }
    };
    BulkBar.PrimaryCommands.Add(Bar("More", "\uE712", null, "BulkMore", null, more));
  }
}

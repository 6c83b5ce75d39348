/*
 * Holds the compose window's shared static state and small handlers: a process-wide list of
 * windows, one draft-copy store and a set of picture MIME types. Theme changes repaint the window,
 * closing raises Closed, and content closing stops timers. A dialog asks for a future send time,
 * and two private records describe sender identities and uploaded files.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Postern.App.Services;
using Postern.App.Views.Compose;
using Postern.Core.Compose;

namespace Postern.App.Views;

/// <summary>
/// The compose window. Several can be open at once.
/// </summary>
public sealed partial class ComposeWindow
{
  /// <summary>
  /// Static, so one list is shared by every compose window in the process.
  /// </summary>
  private static readonly List<ComposeWindow> OpenWindows = [];

  // One on-disk store of local draft copies, shared by every window.
  private static readonly LocalDrafts Local = new(new FolderDraftCopyStore(AppPaths.ComposeDrafts));

  /// <summary>
  /// Exact, case-sensitive MIME strings; any type not listed here is not in the set.
  /// </summary>
  private static readonly HashSet<string> PictureTypes = new()
  {
    "image/png", "image/jpeg", "image/gif", "image/webp", "image/bmp",
  };

  /// <summary>Repaint on a theme change.</summary>
  private void OnThemeChanged(FrameworkElement sender, object args)
  {
    _brushes.Refresh();
    _to.RefreshTheme();
    _cc.RefreshTheme();
    _bcc.RefreshTheme();
    // Attachments are rebuilt rather than refreshed, so their visuals pick up the refreshed
    // brushes.
    RebuildAttachments();
    // Uses the root's actual theme, so the editor follows the resolved light or dark mode.
    _editor.SetDark(_root.ActualTheme == ElementTheme.Dark);
  }

  private void OnClosed(object sender, WindowEventArgs args) => Closed?.Invoke(this, EventArgs.Empty);

  private void OnContentClosed(object sender, EventArgs args) => StopTimers();

  private void OnTitleBarBackClicked()
  {
    // The task is discarded so the click handler returns at once while closing carries on
    // asynchronously.
    _ = CloseAndKeepAsync();
  }

  private async Task<DateTime?> PickWhenAsync(string title, string primary)
  {
    // Default is tomorrow at 08:00; on 10 March it offers 11 March 08:00.
    var tomorrow = DateTime.Today.AddDays(1).AddHours(8);
    var date = new CalendarDatePicker
    {
      Header = "Date",
      Date = tomorrow.Date,
      MinDate = DateTime.Today,
      HorizontalAlignment = HorizontalAlignment.Stretch,
    };
    AutomationProperties.SetAutomationId(date, "ComposeWhenDate");
    var time = new TimePicker
    {
      Header = "Time",
      Time = tomorrow.TimeOfDay,
      MinuteIncrement = 5,
      HorizontalAlignment = HorizontalAlignment.Stretch,
    };
    AutomationProperties.SetAutomationId(time, "ComposeWhenTime");
    var error = new TextBlock
    {
      Visibility = Visibility.Collapsed,
      FontSize = 12,
      TextWrapping = TextWrapping.Wrap,
    };
    _brushes.Set(error, TextBlock.ForegroundProperty, "SystemFillColorCriticalBrush");

    var panel = new StackPanel { Spacing = 12, Width = 320 };
    panel.Children.Add(date);
    panel.Children.Add(time);
    panel.Children.Add(error);

    DateTime? picked = null;
    var dialog = new ContentDialog
    {
      Title = title,
      Content = panel,
      PrimaryButtonText = primary,
      CloseButtonText = "Cancel",
      DefaultButton = ContentDialogButton.Primary,
    };
    dialog.PrimaryButtonClick += (_, args) =>
    {
      // A cleared date falls back to today, so the picked time is then today at that time.
      var when = (date.Date?.Date ?? DateTime.Today) + time.Time;
      // The time must be more than a minute ahead: at 14:00:30, picking 14:01 is rejected.
      if (when <= DateTime.Now.AddMinutes(1))
      {
        error.Text = "Pick a time in the future.";
        error.Visibility = Visibility.Visible;
        // Cancelling keeps the dialog open so the user can correct the choice.
        args.Cancel = true;
        return;
      }
      picked = when;
    };

    // Any close other than the primary button gives null; picked is set only after validation
    // passed.
    return await DialogAsync(dialog) != ContentDialogResult.Primary ? null : picked;
  }

  private sealed record Identity(
    string Id,
    string MailboxId,
    string Email,
    string? Name,
    string? SignatureHtml,
    bool IsDefault,
    int SortOrder)
  {
    /// <summary>"Name &lt;address&gt;", or the bare address when there is no display name.</summary>
    public string Label =>
      string.IsNullOrWhiteSpace(Name) ? Email : $"{Name} <{Email}>";
  }

  private sealed record Upload(string Id, string Filename, string ContentType, long Size, string? ContentId);
}

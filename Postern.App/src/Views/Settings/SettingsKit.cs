using System.Net.Http;
using Postern.Core.Api;
using Postern.Core.Settings;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Postern.App.Views.Settings;

/// <summary>
/// Small behaviors two pages need, plus the save-and-confirm dialog
/// pattern both Security and Storage use.
/// </summary>
internal static class SettingsKit
{
    /// <summary>Whether keyboard focus is inside the element. Applying a
    /// sync while it is would strand a focused, soon-detached control.</summary>
    public static bool FocusWithin(DependencyObject root)
    {
        // An element not yet in a visual tree has no XamlRoot and cannot hold focus.
        if (root is not UIElement ui || ui.XamlRoot is null)
            return false;
        var f = FocusManager.GetFocusedElement(ui.XamlRoot) as DependencyObject;
        while (f is not null)
        {
            if (ReferenceEquals(f, root))
                return true;
            // Walks up the visual tree; a focused popup outside this tree is not counted as
            // within.
            f = VisualTreeHelper.GetParent(f);
        }
        return false;
    }

    /// <summary>Show a destructive-action dialog whose confirm runs a
    /// server write and reports into an InfoBar; the dialog closes on
    /// success and names the failure otherwise.</summary>
    public static async Task<bool> ConfirmRunAsync(
        SettingsContext ctx, string title, string body, string primary, bool danger, string? done,
        Func<Task> run)
    {
        var err = SettingsUi.Info(null, "", InfoBarSeverity.Error, false, "settings-confirm-error");
        // Starts hidden; it opens only after a failed confirm.
        err.IsOpen = false;
        var host = SettingsUi.VStack(12, SettingsUi.Text(body, "BodyTextBlockStyle", wrap: true), err);
        var dlg = SettingsUi.Dialog(title, host, primary, "Cancel", danger: danger, width: 420);
        // Close is the default, so pressing Enter cancels rather than running the destructive
        // action.
        dlg.DefaultButton = ContentDialogButton.Close;

        var ok = false;
        SettingsUi.OnPrimary(dlg, async () =>
        {
            try
            {
                await run();
                ok = true;
                // Returning false keeps the dialog open so the error stays visible and the user
                // can retry or cancel.
                return true;
            }
            catch (Exception ex)
            {
                err.Message = SettingsText.ErrorText(ex);
                err.IsOpen = true;
                return false;
            }
        });
        await ctx.ShowDialogAsync(dlg);
        // The toast waits until the dialog has closed, and only after a successful run.
        if (ok && done is not null)
            ctx.Toast(done);
        return ok;
    }

    /// <summary>A labeled form control with an optional hint below it.</summary>
    public static StackPanel Field(string label, UIElement control, TextBlock? hint = null) =>
        SettingsUi.VStack(6,
            SettingsUi.Text(label, "BodyStrongTextBlockStyle"),
            control,
            hint);

    /// <summary>The heading of a group of cards inside a section (the mailbox an address
    /// belongs to).</summary>
    public static TextBlock GroupHeader(string text) =>
        SettingsUi.Text(text, "BodyStrongTextBlockStyle", wrap: false);

    /// <summary>A card's secondary control group, pushed to the right.</summary>
    public static StackPanel RightRow(double spacing, params UIElement[] items)
    {
        var p = SettingsUi.HStack(spacing, items);
        p.HorizontalAlignment = HorizontalAlignment.Right;
        return p;
    }

    /// <summary>The new order produced by moving items[index] one place:
    /// the two swapped elements plus a renumbering of exactly the entries
    /// whose recorded order no longer matches their position (pre-rebadge
    /// ties and retained gaps). Empty when the move isn't possible.</summary>
    public static List<(T Item, int Sort)> Reorder<T>(
        IReadOnlyList<T> items, int index, int by, Func<T, int> sortOrder)
    {
        var list = items.ToList();
        var to = index + by;
        // Any out-of-range source or target, at either end, returns an empty list so callers can
        // treat the move as a no-op.
        if (index < 0 || to < 0 || index >= list.Count || to >= list.Count)
            return [];
        (list[index], list[to]) = (list[to], list[index]);
        // Example: sorts 0,0,2 moving index 2 up by -1 gives [a,c,b]; a keeps 0, c gets 1 and b
        // gets 2, so only c and b are returned.
        return list.Select((r, i) => (r, i)).Where(x => sortOrder(x.r) != x.i).ToList();
    }

    /// <summary>A request that may have reached the server: a transport
    /// failure, or a deadline cut short, before a response arrived.</summary>
    public static bool IsTimeout(Exception e) =>
        e is PosternApiException { Code: "network" or "timeout" } ap &&
        (ap.InnerException is TaskCanceledException or TimeoutException || ap.Code == "timeout");
}

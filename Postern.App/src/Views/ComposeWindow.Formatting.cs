/*
 * Runs the compose window's formatting toolbar, attachment loading and dialog and menu helpers.
 * Toolbar toggles are stored in _format by key, and their clicks run editor commands.
 * ApplyFormatState copies the editor's current formatting back onto those toggles, with
 * _syncingFormat set so the Click handlers don't run the commands again. Dropped files go to
 * AttachFilesAsync, while FilesAsync and ReadAsync turn paths into files and files into bytes,
 * reporting failures through ShowInfo rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Postern.App.Views.Compose;
using Postern.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace Postern.App.Views;

public sealed partial class ComposeWindow
{
    /// <summary>
    /// Gives the dialog this window's XamlRoot and theme before showing it. If ShowAsync throws an
    /// InvalidOperationException or COMException, for example because another dialog is already
    /// open, the result is None, so callers treat the failure as a cancel.
    /// </summary>
    private async Task<ContentDialogResult> DialogAsync(ContentDialog dialog)
    {
        dialog.XamlRoot = _root.XamlRoot;
        dialog.RequestedTheme = _root.ActualTheme;
        try
        {
            return await dialog.ShowAsync();
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException)
        {
            return ContentDialogResult.None;
        }
    }

    /// <summary>Drag-and-drop attachments.</summary>
    private async void OnHostDrop(object sender, DragEventArgs e)
    {
        // Drops that carry no storage items, such as plain text, are ignored. OfType then drops
        // folders, so only files reach AttachFilesAsync.
        if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
        var items = await e.DataView.GetStorageItemsAsync();
        await AttachFilesAsync(items.OfType<StorageFile>().ToList());
    }

    /// <summary>Load as many of the paths as are readable, naming the ones that couldn't be.</summary>
    private async Task<List<StorageFile>> FilesAsync(IEnumerable<string> paths)
    {
        var files = new List<StorageFile>();
        // Each path is tried on its own, so an unreadable one is reported and skipped without
        // stopping the rest. The order of the readable files is kept, and an empty input gives an
        // empty list.
        foreach (var path in paths)
        {
            try
            {
                files.Add(await StorageFile.GetFileFromPathAsync(path));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ShowInfo($"Couldn't read {System.IO.Path.GetFileName(path)}. {ex.Message}", InfoBarSeverity.Error);
            }
        }
        return files;
    }

    /// <summary>The file's bytes, or null (and a notice) when it can't be read or is too large.</summary>
    private async Task<byte[]?> ReadAsync(StorageFile f)
    {
        try
        {
            var props = await f.GetBasicPropertiesAsync();
            // The size comes from file metadata before the file is opened, so an oversized file is
            // never read into memory.
            if ((long)props.Size > MaxAttachmentBytes)
            {
                ShowInfo($"{f.Name} is too large to attach ({Ui.Size((long)props.Size)}; 25 MB at most).", InfoBarSeverity.Warning);
                return null;
            }
            // The whole file is buffered and returned as one array.
            await using var stream = await f.OpenStreamForReadAsync();
            using var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer);
            return buffer.ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowInfo($"Couldn't read {f.Name}. {ex.Message}", InfoBarSeverity.Error);
            return null;
        }
    }

    private ToggleButton AddFormatButton(string key, string glyph, string label, string keys, Action act)
    {
        // An empty glyph means a text label "1." is used in place of an icon.
        FrameworkElement content = glyph.Length == 0
            ? new TextBlock { Text = "1.", FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(1, -1, 1, 0) }
            : Icon(glyph, 14);
        var button = new ToggleButton
        {
            Content = content,
            Padding = new Thickness(8, 5, 8, 5),
            Background = Ui.Transparent,
            BorderThickness = new Thickness(0),
            IsTabStop = true,
        };
        Id(button, "ComposeFormat" + key, label);
        // For example, label "Bold" with keys "Ctrl+B" gives "Bold (Ctrl+B)". Empty keys give just
        // the label.
        ToolTipService.SetToolTip(button, keys.Length > 0 ? $"{label} ({keys})" : label);
        button.Click += (_, _) =>
        {
            // This click came from ApplyFormatState setting IsChecked, not from the user, so the
            // command is skipped.
            if (_syncingFormat) return;
            act();
        };
        // A repeated key replaces the earlier entry. ApplyFormatState reads eight fixed keys, so
        // each must be registered before it runs.
        _format[key] = button;
        _bar.Children.Add(button);
        return button;
    }

    /// <summary>
    /// A plain button with no checked state. It isn't stored in _format, so ApplyFormatState never
    /// touches it and its click isn't guarded.
    /// </summary>
    private Button AddFormatAction(string key, string glyph, string label, string keys, Action act)
    {
        var action = new Button { Content = Icon(glyph, 14), Padding = new Thickness(8, 5, 8, 5), Background = Ui.Transparent, BorderThickness = new Thickness(0) };
        Id(action, "ComposeFormat" + key, label);
        ToolTipService.SetToolTip(action, keys.Length > 0 ? label + " (" + keys + ")" : label);
        action.Click += (_, _) => act();
        _bar.Children.Add(action);
        return action;
    }

    private void AddFormatDivider()
    {
        var divider = new Border { Width = 1, Margin = new Thickness(4, 6, 4, 6) };
        _brushes.Set(divider, Border.BackgroundProperty, "DividerStrokeColorDefaultBrush");
        _bar.Children.Add(divider);
    }

    private void OnToggleStyles() => _editor.Exec("bold");
    private void OnToggleItalic() => _editor.Exec("italic");
    private void OnToggleUnderline() => _editor.Exec("underline");
    private void OnToggleStrike() => _editor.Exec("strikeThrough");
    private void OnToggleBullets() => _editor.Exec("insertUnorderedList");
    private void OnToggleNumbers() => _editor.Exec("insertOrderedList");
    /// <summary>
    /// The returned task isn't awaited, so this handler returns before the link work finishes.
    /// </summary>
    private void OnLink() => AddLinkAsync();

    private void ApplyFormatState(FormatState s)
    {
        // The flag stays set while the eight IsChecked assignments run, so any Click raised by
        // them returns early.
        _syncingFormat = true;
        _format["Bold"].IsChecked = s.Bold;
        _format["Italic"].IsChecked = s.Italic;
        _format["Underline"].IsChecked = s.Underline;
        _format["Strike"].IsChecked = s.Strike;
        _format["Bullets"].IsChecked = s.Bullets;
        _format["Numbers"].IsChecked = s.Numbers;
        _format["Quote"].IsChecked = s.Quote;
        _format["Link"].IsChecked = s.Link;
        _syncingFormat = false;
    }

    private MenuFlyoutItem MenuItem(MenuFlyout f, string text, string glyph, string id, Action a, bool enabled = true)
    {
        var item = new MenuFlyoutItem { Text = text, Icon = new FontIcon { Glyph = glyph }, IsEnabled = enabled };
        Id(item, id, null);
        item.Click += (_, _) => a();
        f.Items.Add(item);
        return item;
    }

    private void OnOpenFull() => OpenFullAsync();
    private void OnCloseKeepDraft() => CloseAndKeepAsync();
    /// <summary>
    /// Flips the current visibility of the Cc row: visible becomes hidden, hidden becomes shown.
    /// </summary>
    private void OnAddCc() => ShowCc(!(_ccRow.Visibility == Visibility.Visible), true);
    private void OnAddBcc() => ShowBcc(!(_bccRow.Visibility == Visibility.Visible), true);
    private void OnSaveDraft() => SaveNowAsync();
    private void OnDiscard() => DiscardAsync();
}

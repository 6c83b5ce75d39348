using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.Windows.Storage.Pickers;

namespace Postern.App.Services.Desktop;

/// <summary>The native file/folder pickers the desktop window owns. Each returns null (or an
/// empty list) when the user cancels — callers treat that as silence, not an error — and
/// anchors its dialog to the given window.
/// </summary>
public static class Pickers
{
    /// <summary>
    /// Each picker takes the WinUI window id of the owning HWND, which anchors the dialog to that
    /// window.
    /// </summary>
    static WindowId Id(nint hwnd) => Win32Interop.GetWindowIdFromWindow(hwnd);

    /// <summary>A folder pick, or null on cancel.</summary>
    public static async Task<string> FolderAsync(nint hwnd)
    {
        var r = await new FolderPicker(Id(hwnd)) { SuggestedStartLocation = PickerLocationId.Downloads }
            .PickSingleFolderAsync();
        // A cancelled pick yields null; an empty path is treated the same way, so callers only
        // ever see a usable path or null.
        return string.IsNullOrEmpty(r?.Path) ? null : r.Path;
    }

    /// <summary>A save-file pick, or null on cancel.</summary>
    public static async Task<string> SaveAsync(nint hwnd, string suggestedName, string typeLabel, string ext)
    {
        var picker = new FileSavePicker(Id(hwnd))
        {
            SuggestedFileName = suggestedName,
            DefaultFileExtension = ext,
            SuggestedStartLocation = PickerLocationId.Downloads,
            FileTypeChoices = { { typeLabel, new List<string> { ext } } },
        };
        var r = await picker.PickSaveFileAsync();
        return string.IsNullOrEmpty(r?.Path) ? null : r.Path;
    }

    /// <summary>An open pick (pictures or generic documents). Empty on cancel.</summary>
    public static async Task<IReadOnlyList<string>> OpenAsync(
        nint hwnd, bool multiple, IEnumerable<string> types = null, bool pictures = false)
    {
        var picker = new FileOpenPicker(Id(hwnd))
        {
            ViewMode = pictures ? PickerViewMode.Thumbnail : PickerViewMode.List,
            SuggestedStartLocation = pictures ? PickerLocationId.PicturesLibrary : PickerLocationId.DocumentsLibrary,
        };
        // With no filter given, "*" is added so every file is shown; a picker with an empty filter
        // list is not usable.
        foreach (var t in types ?? ["*"])
            picker.FileTypeFilter.Add(t);
        if (multiple)
        {
            var files = await picker.PickMultipleFilesAsync();
            // Entries without a file-system path are dropped, so the result may be shorter than
            // the selection.
            return files is null ? [] : files.Select(f => f.Path).Where(x => !string.IsNullOrEmpty(x)).ToList();
        }
        var one = await picker.PickSingleFileAsync();
        return string.IsNullOrEmpty(one?.Path) ? [] : [one.Path];
    }
}

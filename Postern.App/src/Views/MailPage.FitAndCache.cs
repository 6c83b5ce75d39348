/*
 * Caches attachments on disk, waits for the thread list's first row, and fits a message body to
 * the reading pane by running a script in the web view. The script clears any earlier zoom,
 * measures, shrinks the body if needed and reports its numbers, which are logged only when a zoom
 * was applied.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Postern.App.Services;
using Postern.Core.Commands;
using Postern.Core.Models;
using Windows.Storage;

namespace Postern.App.Views;

public sealed partial class MailPage : UserControl, ICommandContext
{
    /// <summary>
    /// The zoom never drops below 0.4. For example, room 600 and need 1200 give 0.50, while a need
    /// within one pixel of room keeps zoom at 1.
    /// </summary>
    private const string FitScript =
        "(function () {\n" +
        "  var b = document.body; if (!b) return '';\n" +
        "  b.style.removeProperty('zoom');\n" +
        "  var room = document.documentElement.clientWidth;\n" +
        "  var need = Math.max(b.scrollWidth, document.documentElement.scrollWidth);\n" +
        "  var z = room > 0 && need > room + 1 ? Math.max(0.4, room / need) : 1;\n" +
        "  if (z < 1) b.style.setProperty('zoom', String(z));\n" +
        "  return room + ' ' + need + ' ' + z.toFixed(2);\n" +
        "})()";

    // Downloads into a ".part" file first so a broken download never
    // leaves a half-written file at the cache path.
    private async Task<StorageFile> CacheAttachmentAsync(Attachment a)
    {
        var path = CachePath(a);
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var part = path + ".part";
            await using (var stream = File.Create(part))
                await _s.Api!.DownloadAttachmentAsync(a.Id, stream, CancellationToken.None);
            // Overwrites any file already at the path.
            File.Move(part, path, true);
        }
        return await StorageFile.GetFileFromPathAsync(path);
    }

    // Waits up to 20 seconds for the list to show its first row.
    private async Task<string?> FirstRowIdAsync()
    {
        for (var i = 0; i < 80 && (_threads is null || _threads.RowCount == 0); i++)
            await Task.Delay(250);
        // Yields null if no row appeared in time.
        return _threads?.Rows.FirstOrDefault()?.Id;
    }

    // Zooms a message body out until it fits the pane's width.
    private async Task FitOnceAsync()
    {
        if (!_bodyReady || Body.CoreWebView2 is not { } core || Body.Visibility != Visibility.Visible) return;
        try
        {
            // The result comes back JSON-encoded, so its surrounding quotes are trimmed before
            // splitting. An empty result (no body) yields one part and is not logged.
            var parts = (await core.ExecuteScriptAsync(FitScript)).Trim('"').Split(' ');
            if (parts.Length == 3 && parts[2] != "1.00")
                Log.Info($"reading pane: fit room={parts[0]} need={parts[1]} zoom={parts[2]}");
        }
        catch (Exception ex)
        {
            Log.Info("reading pane: fit: " + ex.Message);
        }
    }
}

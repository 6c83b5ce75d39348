using System.IO;
using System.IO.Compression;

namespace Postern.App.Views;

/// <summary>Reading an attachment's content that comes packed in an archive.</summary>
public static class AttachmentStore
{
    /// <summary>
    /// The content of the archive's entry with the given file name (matched on the entry's own
    /// name, whatever folder it sits in), copied out in memory; null when there is none.
    /// </summary>
    public static MemoryStream? EntryStream(ZipArchive zip, string name)
    {
        var entry = zip.Entries.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
        if (entry is null) return null;
        var copy = new MemoryStream();
        using (var source = entry.Open()) source.CopyTo(copy);
        copy.Position = 0;
        return copy;
    }
}

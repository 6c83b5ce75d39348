namespace Postern.Core.Updates;

/// <summary>One platform's download, as the feed describes it.</summary>
public sealed record UpdateFile(string File, long Size, string Sha512, string Sig)
{
    /// <summary>The file's own name, without the channel path, for where it lands on disk.</summary>
    public string Name => File[(File.LastIndexOf('/') + 1)..];
}

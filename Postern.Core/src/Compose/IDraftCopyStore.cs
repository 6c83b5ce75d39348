using System.Text.Json;
using System.Text.Json.Nodes;

namespace Postern.Core.Compose;

/// <summary>
/// The draft-copy map's persisted backing, read and written by key.
/// </summary>
public interface IDraftCopyStore
{
    public IReadOnlyList<string> Keys();

    /// <summary>
    /// Returns null when the key has no stored value.
    /// </summary>
    public string? Get(string key);

    public void Set(string key, string value);

    public void Remove(string key);
}

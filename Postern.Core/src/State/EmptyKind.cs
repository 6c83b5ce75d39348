using Postern.Core.Models;

namespace Postern.Core.State;

/// <summary>
/// Which empty-state variant to show.
/// </summary>
public enum EmptyKind
{
    /// <summary>
    /// The variant picks what the empty list shows, from first load through to a filtered-out
    /// result.
    /// </summary>
    Loading,
    NoMailboxes,
    Syncing,
    Reconnect,
    Filtered,
    Zero,
    Split,
    Plain,
}

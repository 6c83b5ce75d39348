using Postern.Core.Models;

namespace Postern.Core.Commands;

/// <summary>Pure: who belongs in which lens, derived from the folder roles on the row.</summary>
public static class ViewMembership
{
    /// <summary>
    /// A thread counts as having a role if any of its folders carries it; folders the context can't
    /// resolve count as none.
    /// </summary>
    private static bool HasRole(ThreadSummary t, string role, ICommandContext c)
        => t.FolderIds.Any(id => c.Folder(id)?.Role == role);
}

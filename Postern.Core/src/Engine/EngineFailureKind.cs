namespace Postern.Core.Engine;

/// <summary>
/// Why the engine subprocess could not serve.
/// </summary>
public enum EngineFailureKind
{
    /// <summary>
    /// Each value names a distinct reason the engine could not be used.
    /// </summary>
    Unavailable,
    Spawn,
    Timeout,
    Exited,
    GaveUp,
    /// <summary>The engine ran but the client could not load the mail from it.</summary>
    CouldntStart,
    /// <summary>The engine program is not where the app expects it.</summary>
    BinaryMissing,
}

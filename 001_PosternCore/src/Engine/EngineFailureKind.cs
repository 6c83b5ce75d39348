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
}

namespace Postern.Core.Engine;

/// <summary>
/// The subprocess seam, so a fake process can stand in for a real one.
/// </summary>
public interface IEngineProcess : IDisposable
{
    public int Id { get; }

    /// <summary>
    /// Exited is raised only after this becomes true.
    /// </summary>
    public bool HasExited { get; }

    /// <summary>Raised once per stdout line.</summary>
    public event Action<string>? StdoutLine;

    /// <summary>Raised once per stderr line.</summary>
    public event Action<string>? StderrLine;

    /// <summary>Raised after the process has exited.</summary>
    public event Action<int>? Exited;

    /// <summary>
    /// Output events should be subscribed before Start so no early lines are missed.
    /// </summary>
    public void Start();

    /// <summary>Closes stdin.</summary>
    public void CloseStdin();

    /// <summary>
    /// Kill ends the process outright, while CloseStdin lets it finish on its own.
    /// </summary>
    public void Kill();
}

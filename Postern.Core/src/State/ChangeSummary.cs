using System.Collections.Generic;

namespace Postern.Core.State;

/// <summary>What a batch of events asks the shell to redraw.</summary>
public sealed record ChangeSummary
{
    public bool Navigation { get; init; }
    public bool Threads { get; init; }
    public bool Counts { get; init; }
    /// <summary>
    /// Each instance starts with its own empty set; a batch with no thread changes leaves it empty.
    /// </summary>
    public IReadOnlySet<string> ThreadIds { get; init; } = new HashSet<string>();
    public bool SignedOut { get; init; }
    public bool Splits { get; init; }
    public bool Settings { get; init; }
}

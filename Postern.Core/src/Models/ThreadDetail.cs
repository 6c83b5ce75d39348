using System.Collections.Generic;

namespace Postern.Core.Models;

// One conversation, fully loaded: every message oldest-first plus the
// newest message's body. Reading views want the latter so they can
// render the reading pane without a round trip.
public sealed record ThreadDetail
{
    public ThreadSummary Thread { get; init; } = new();
    public List<Message> Messages { get; init; } = [];
    /// <summary>
    /// Per the ordering above, this body belongs to the last entry of Messages. It may be null.
    /// </summary>
    public MessageBody? NewestBody { get; init; }
}

// Thread list page. Plain fixed-size pages, caller owns iteration.
public sealed record ThreadPage
{
    public List<ThreadSummary> Threads { get; init; } = [];
    /// <summary>
    /// Pass a non-empty cursor back to fetch the next page. Stop when it is "".
    /// </summary>
    public string NextCursor { get; init; } = ""; // "" = done

    /// <summary>This page for a reader that stops at a null cursor: NextCursor is null once this is
    /// the last page.</summary>
    public ThreadPage EndingInNull() => NextCursor.Length > 0 ? this : this with { NextCursor = null! };
}

namespace Postern.App.Views.Settings;

/// <summary>
/// An optimistic overlay over server state. The caller's toggle invokes
/// this preview immediately; the server settles to canonical truth in
/// between. Owns place (keyed), order (stable on toggle), lifetime
/// (server-acknowledged-gone bounded by the linger window), and suppress
/// (no bounce: the closure is the sole apply source for in-flight entries).
/// </summary>
internal sealed class Optimistic<T> where T : class
{
    /// <summary>
    /// Settled entries older than this are dropped even if the server never reflects the edit, so a
    /// lost acknowledgement cannot pin an overlay forever.
    /// </summary>
    private static readonly TimeSpan Linger = TimeSpan.FromSeconds(20);
    private readonly Func<T, string> _id;
    private readonly List<Entry> _entries = [];

    public Optimistic(Func<T, string> id) => _id = id;

    internal sealed class Entry
    {
        public required string Id { get; init; }
        /// <summary>Mutate the matching server object: optimistic and
        /// canonical confirmation are the same operation.</summary>
        public required Func<T, T> Apply { get; init; }
        /// <summary>
        /// Receives null when the server list has no object with this id, so it must tolerate a
        /// missing item.
        /// </summary>
        public required Func<T, bool> CaughtUp { get; init; }
        public bool Pending { get; set; } = true;
        public DateTime At { get; set; } = DateTime.UtcNow;
    }

    public Entry Add(string id, Func<T, T> apply, Func<T, bool> caughtUp)
    {
        var e = new Entry { Id = id, Apply = apply, CaughtUp = caughtUp };
        _entries.Add(e);
        return e;
    }

    /// <summary>The save confirmed: the entry may leave when the server
    /// catches up or the linger window passes, and stays overlaid until then.</summary>
    public void Settled(Entry e) { e.Pending = false; e.At = DateTime.UtcNow; }

    /// <summary>The save failed: remove the overlay regardless of timing.</summary>
    public void Drop(Entry e) => _entries.Remove(e);

    /// <param name="order">The list's own row order applied to the overlaid
    /// objects, so a pending entry keeps the place the server intends and a
    /// caught-up one moves when it does.</param>
    public List<T> Merge(IReadOnlyList<T> state, Func<IEnumerable<T>, IEnumerable<T>> order)
    {
        var byId = new Dictionary<string, T>();
        var sequence = new List<string>();
        foreach (var d in state)
        {
            var id = _id(d);
            // A duplicate id in server state keeps its first object and first position; later
            // copies are ignored.
            if (byId.TryAdd(id, d))
                sequence.Add(id);
        }

        var now = DateTime.UtcNow;
        // Pending entries are never pruned here; only Settled or Drop ends a pending overlay.
        _entries.RemoveAll(e =>
            !e.Pending && (e.CaughtUp(byId.GetValueOrDefault(e.Id)) || now - e.At > Linger));

        foreach (var e in _entries)
        {
            // An entry for an id the server lacks is appended after all server items, before
            // ordering.
            if (!byId.ContainsKey(e.Id))
                sequence.Add(e.Id);
            // Apply may receive null for a new id; returning null hides the row, since OfType
            // filters it out.
            byId[e.Id] = e.Apply(byId.GetValueOrDefault(e.Id));
        }

        // Distinct guards against an id being appended twice when two entries share it.
        return order(sequence.Distinct().Select(i => byId.GetValueOrDefault(i)).OfType<T>()).ToList();
    }
}

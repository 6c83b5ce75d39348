using System.Security.Cryptography;
using System.Threading;

namespace Postern.Core.Settings;

/// <summary>The `kind_` prefix each kind of client-minted id carries, followed by a ULID.</summary>
public static class ClientIds
{
    public static readonly IReadOnlyDictionary<string, string> Prefix = new Dictionary<string, string>
    {
        ["identity"] = "idn", ["space"] = "spc", ["tag"] = "tag",
        ["rule"] = "rul", ["split"] = "spl", ["template"] = "tpl", ["draft"] = "drf",
    };

    /// <summary>
    /// A kind not in Prefix is used as its own prefix, so New("note") gives "note_" followed by a
    /// ULID.
    /// </summary>
    public static string New(string kind, DateTimeOffset? now = null) =>
        (Prefix.TryGetValue(kind, out var p) ? p : kind) + "_" + Ulid(now);

    /// <summary>
    /// Crockford base-32 alphabet with i, l, o and u left out. Its ASCII order matches digit value,
    /// so ordinal string order matches time order.
    /// </summary>
    private const string B32 = "0123456789abcdefghjkmnpqrstvwxyz";
    private static readonly Lock Gate = new();
    private static long _lastTime = -1;
    private static int[] _lastRandom = [];

    /// <summary>26 characters, millisecond-prefixed, so ids sort by creation — and monotonic within a millisecond.</summary>
    public static string Ulid(DateTimeOffset? now = null)
    {
        using var _ = Gate.EnterScope();
        // A time before the Unix epoch is clamped to zero, so the time digits are never negative.
        var time = Math.Max(0L, (now ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds());
        int[] random;
        if (time <= _lastTime && _lastRandom.Length == 16)
        {
            // Same millisecond as the last one (or an earlier one): step the previous 80-bit value up by one rather than drawing
            // again, which could come out lower and make two ids minted in the same tick sort the wrong way round.
            time = _lastTime;
            random = [.. _lastRandom];
            // Carries like an odometer across 16 five-bit digits. If all are 31, they all wrap to
            // zero, and the id then repeats the first one drawn at that time.
            var i = 15; while (i >= 0 && random[i] == 31) random[i--] = 0;
            if (i >= 0) random[i]++;
        }
        else random = [.. RandomNumberGenerator.GetBytes(16).Select(b => b & 31)];
        _lastTime = time; _lastRandom = random;

        var head = new char[10];
        // Ten base-32 digits hold 50 bits, enough for any 48-bit millisecond time. Zero gives
        // "0000000000".
        for (int i = 9; i >= 0; i--) { head[i] = B32[(int)(time % 32)]; time /= 32; }
        return new string(head) + string.Concat(random.Select(v => B32[v]));
    }
}

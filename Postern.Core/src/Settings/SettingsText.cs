using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using Postern.Core.Api;

namespace Postern.Core.Settings;

/// <summary>How a mailbox is doing, as the line under it in the list and the
/// status a test of one ends on. Shared so a mailbox reads the same on every
/// screen that shows one, rather than each screen keeping its own reading of
/// the same status strings.</summary>
public sealed record MailboxStatusText(string Text, string Tone, string? Details = null);

/// <summary>Words the settings screens show, kept with their logic so they
/// can drift from neither the screens (which bind to these) nor the Hub.
/// UI-agnostic and pure: unit-tested directly, no toolkit, no client.
/// </summary>
public static partial class SettingsText
{
    /// <summary>How times read: "system" (the default), "12h" or "24h".</summary>
    public static string TimeFormat { get; set; } = "system";

    /// <summary>The Hub couldn't be reached at all (provider_error with a 503
    /// status), which is "the Hub is unreachable" and not a failure with the
    /// underlying provider.</summary>
    public static bool IsHubUnreachable(Exception e)
        => e is PosternApiException a && a.Status == HttpStatusCode.ServiceUnavailable
           && a.Code == "provider_error";

    /// <summary>The Hub answered "that doesn't exist" (a 501 error).
    /// Checked before the generic message path so a screen can write its own
    /// context-specific sentence; otherwise ErrorText falls through to the
    /// Hub's message, which says the right thing only for the one caller it
    /// was written for.</summary>
    public static bool IsNotImplemented(Exception e)
        => e is PosternApiException a
           && (a.Code == "not_implemented" || a.Status == HttpStatusCode.NotImplemented);

    /// <summary>Turns an exception into something to show a person without
    /// mentioning the wire. A PosternApiException is written for the person
    /// already; anything else falls back to <paramref name="fallback"/>
    /// rather than showing a stack trace or an enum name.</summary>
    public static string ErrorText(Exception e, string? fallback = null)
    {
        // Used only when neither a known code nor a readable message gives a sentence.
        var fb = fallback ?? "Something went wrong. Try again.";
        // Checked before the code switch because an unreachable Hub arrives as "provider_error",
        // which would otherwise fall to the 5xx sentence below.
        if (IsHubUnreachable(e))
            return "Your Hub can't be reached right now. Try again once it's back.";
        switch (e)
        {
            case PosternApiException a:
                switch (a.Code)
                {
                    case "network":
                        return "Can't connect right now. Check your connection and try again.";
                    // Client-side code for a request that exceeded its
                    // timeout; a Hub that's slow but up reads as
                    // "provider_error" instead, with that text below.
                    case "timeout":
                        return "That took too long. Check your connection and try again.";
                    // Cloudflare Access's sign-in page, not the Hub's JSON.
                    case "gateway":
                        return "The access check in front of your Hub turned this request away. Sign in again.";
                    // Only used client-side.
                    case "aborted":
                        return "That was canceled.";
                }
                // The checks after the switch run in order, so a code-based sentence wins over the
                // status-based 5xx catch-all further down.
                if (a.Code == "unauthorized")
                    return "You've been signed out. Sign in again to continue.";
                // A 429 status counts even when the code says something else.
                if (a.Code == "rate_limited" || (int?)a.Status == 429)
                    return "Too many tries. Wait a minute, then try again.";
                if (a.Code == "too_large")
                    return "That's too large to send. Try something smaller.";
                if (a.Code == "gone")
                    return "This page is out of date. Open it again and try again.";
                // Any 5xx not already handled reads as a Hub failure, and the Hub's own message
                // for it is never shown.
                if ((int?)a.Status >= 500 || a.Code == "internal")
                    return "Something went wrong on your Hub. Try again in a moment.";
                // Only a 4xx or statusless error with an unknown code gets this far; its message
                // is shown when it passes Readable.
                return Readable(a.Message) ?? fb;
            // TaskCanceledException derives from OperationCanceledException, so both cases return
            // the timeout wording. That means cancellation outside the API client reads as "took
            // too long", not "canceled".
            case TaskCanceledException:
            case OperationCanceledException:
                return "That took too long. Check your connection and try again.";
            case HttpRequestException:
                return "Can't connect right now. Check your connection and try again.";
        }
        // Any other exception type still has its message screened by Readable, so a technical
        // message falls back to fb.
        return Readable(e.Message) ?? fb;
    }

    // Wording that can only come from the code, the SDK or the transport,
    // rather than anything the Hub sends a person. Checking a denylist rather
    // than trusting that the Hub ever sends a clean message.
    [GeneratedRegex("failed to fetch|load failed|networkerror|request failed|" +
        @"^http \d|^\w*error\b|^typeerror|unexpected token|is not a function|undefined|null\b|" +
        @"[{}<>]|\b[45]\d\d\b|^\w+_\w+$|i/o timeout|econn|dial tcp|^imap:|^smtp:",
        RegexOptions.IgnoreCase)]
    private static partial Regex Technical();

    /// <summary>The message as shown to a person, or null when it's a
    /// transport failure rather than something the Hub meant.</summary>
    public static string? Readable(string? message)
    {
        var m = (message ?? "").Trim();
        // A message longer than 220 characters is treated as not meant for a person and dropped.
        if (m.Length == 0 || m.Length > 220 || Technical().IsMatch(m)) return null;
        // Only the first character is uppercased, and a final full stop is added unless the text
        // already ends in . ! ? or …, so "bad domain" becomes "Bad domain.".
        var text = char.ToUpperInvariant(m[0]) + m[1..];
        return text.EndsWith('.') || text.EndsWith('!') || text.EndsWith('?') || text.EndsWith('…')
            ? text : text + ".";
    }

    /// <summary>Which field a 400 is about, and what's wrong with it, when the
    /// message carries that shape: "alias.domain: must be a whole domain
    /// name". Anything else returns null and falls back to
    /// <see cref="ErrorText"/>.
    /// </summary>
    public static (string Field, string Message)? ParseFieldError(Exception e)
    {
        // Only a 400 is parsed; other statuses never yield a field error even when their message
        // has the "field: text" shape.
        if (e is not PosternApiException { Status: HttpStatusCode.BadRequest } a) return null;
        var m = FieldError().Match(a.Message.Trim());
        if (!m.Success) return null;
        // When the text after the colon is technical, the field is still reported but paired with
        // a generic message.
        return (m.Groups[1].Value, Readable(m.Groups[2].Value) ?? "Check this field.");
    }

    /// <summary>
    /// The field must start with a letter and may continue with dotted segments, as in
    /// "alias.domain". Singleline lets the message part span several lines.
    /// </summary>
    [GeneratedRegex(@"^([a-zA-Z]+(?:\.[a-zA-Z0-9_]+)*):\s*(.+)$", RegexOptions.Singleline)]
    private static partial Regex FieldError();

    /// <summary>Turns a failed POST /v1/undo/{activity_id} into words and a
    /// reload, mirroring what each status means on that route so the two
    /// can't drift: 409 not_undoable (something in the activity log may
    /// actually have been undone, so reload); 502 provider_error (the
    /// mailbox store refused, may be transient, don't reload); 404 unknown
    /// id (reload); 501 not_implemented (a Hub too old to undo anything);
    /// any other status below 500 shows the Hub's own message when it's
    /// readable.</summary>
    public static (string Message, bool Reload) UndoFailure(Exception e)
    {
        // The order matters: specific statuses come first, then 501 through IsNotImplemented. A
        // 501 can't reach the below-500 branch, and other 5xx statuses always get the generic
        // sentence.
        if (e is PosternApiException a)
        {
            if (a.Status == HttpStatusCode.Conflict)
                return ("This can't be undone any more. The message was probably moved or deleted since.", true);
            if (a.Status == HttpStatusCode.BadGateway)
                return ("Your mail provider refused the change, so nothing was undone. Try again in a few minutes.", false);
            if (a.Status == HttpStatusCode.NotFound)
                return ("This entry isn't in the activity log any more.", true);
            if (IsNotImplemented(a))
                return ("Your Hub can't undo this yet.", true);
            // Only statuses below 500 show the Hub's message, and only when it passes Readable; an
            // unreadable one falls through to the generic sentence.
            if ((int?)a.Status is { } s and < 500)
            {
                var readable = Readable(a.Message);
                if (readable != null) return (readable, false);
            }
        }
        return ("That wasn't undone. Try again.", false);
    }

    /// <summary>A count, grouped the way the current culture writes them.</summary>
    public static string Count(long n) => n.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>"one thing" when it's one and <paramref name="many"/> otherwise,
    /// with {n} standing for the count: plural("every thing", "{n} things", 1)
    /// is "every thing", plural(..., 5) is "5 things".</summary>
    public static string Plural(long n, string one, string many)
        => (n == 1 ? one : many).Replace("{n}", Count(n), StringComparison.Ordinal);

    /// <summary>Bytes as B, KB, MB, GB or TB, with one decimal below ten.</summary>
    public static string Bytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double b = bytes;
        var i = 0;
        // The loop stops at TB, so larger sizes stay in TB with a large number. For example, 1536
        // bytes becomes 1.5 KB, and 10,485,760 becomes 10 MB.
        for (; b >= 1024 && i < units.Length - 1; b /= 1024, i++) { }
        // Plain bytes skip the decimal format, so 1023 shows as "1023 B". Negative input stays in
        // B.
        return i == 0 ? $"{bytes} B" : b.ToString(b < 10 ? "0.#" : "0", CultureInfo.CurrentCulture) + " " + units[i];
    }

    /// <summary>Seconds as words: under a minute, then minutes, hours,
    /// days.</summary>
    public static string Lag(double seconds)
    {
        if (seconds < 60) return "under a minute";
        // Rounding can reach the next unit's threshold, for example 3599 seconds reads as "60
        // minutes" rather than "1 hour".
        if (seconds < 3600) return Plural((long)Math.Round(seconds / 60), "{n} minute", "{n} minutes");
        if (seconds < 86400) return Plural((long)Math.Round(seconds / 3600), "{n} hour", "{n} hours");
        // Negative seconds count as under a minute.
        return Plural((long)Math.Round(seconds / 86400), "{n} day", "{n} days");
    }

    /// <summary>Whole seconds as days and hours.</summary>
    public static string Uptime(long seconds)
    {
        // For example, 90061 seconds gives d = 1 and h = 1, read as "1 day, 1 hour". The leftover
        // minutes are dropped, so under an hour reads "0 hours".
        var d = seconds / 86400;
        var h = seconds % 86400 / 3600;
        return d > 0
            ? Plural(d, "{n} day", "{n} days") + ", " + Plural(h, "{n} hour", "{n} hours")
            : Plural(h, "{n} hour", "{n} hours");
    }

    /// <summary>What a mailbox's status reads as, the colour tone saying how
    /// worried to be, and any status_message said underneath when there is
    /// one. The Hub's state names, from most to least healthy.</summary>
    public static MailboxStatusText MailboxStatus(string? status, string? statusMessage, double progress)
    {
        // Only degraded and auth_error carry the Hub's status_message as details. An unknown or
        // null status reads as "Checking…". Progress is a fraction, so 0.42 shows as 42%.
        return status switch
        {
            "live" => new("Up to date", "ok"),
            "backfilling" => new($"Downloading mail, {Math.Round(progress * 100)}% done", "muted"),
            "connecting" => new("Connecting…", "muted"),
            "degraded" => new("Having trouble getting new mail. Trying again automatically.", "warn",
                Details: NullIfEmpty(statusMessage)),
            "auth_error" => new("The sign-in no longer works. Reconnect to keep getting mail.", "error",
                Details: NullIfEmpty(statusMessage)),
            "paused" => new("Paused. No new mail is fetched.", "muted"),
            _ => new("Checking…", "muted"),
        };
    }

    private static string? NullIfEmpty(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>
    /// With "system" or any unrecognised value, the culture decides: a short time pattern without
    /// the AM/PM designator 't' means a 24-hour clock.
    /// </summary>
    private static bool Use24h(CultureInfo c) => TimeFormat switch
    {
        "12h" => false,
        "24h" => true,
        _ => !c.DateTimeFormat.ShortTimePattern.Contains('t', StringComparison.Ordinal),
    };

    /// <summary>A time of day alone, per the "Time format" preference.</summary>
    public static string Time(DateTimeOffset at, CultureInfo? culture = null)
    {
        var c = culture ?? CultureInfo.CurrentCulture;
        // Converts to the machine's local zone, not the culture's; the culture only chooses the
        // text.
        var local = at.ToLocalTime();
        return Use24h(c) ? local.ToString("HH:mm", c) : local.ToString("h:mm tt", c);
    }

    /// <summary>When a message landed: a clock time when today, the word
    /// "Yesterday" when that, the date otherwise.</summary>
    public static string ListDate(DateTimeOffset at, DateTimeOffset? now = null, CultureInfo? culture = null)
    {
        var c = culture ?? CultureInfo.CurrentCulture;
        var (n, local) = ((now ?? DateTimeOffset.Now).ToLocalTime(), at.ToLocalTime());
        // Both sides are compared as local calendar dates, so "today" follows the local midnight,
        // not UTC.
        if (local.Date == n.ToLocalTime().Date) return Time(at, c);
        if (local.Date == n.ToLocalTime().Date.AddDays(-1)) return "Yesterday";
        // Year is compared from local times, so a message from late last year shows its year.
        return local.Year == n.Year ? local.ToString("MMM d", c) : local.ToString("MMM d, yyyy", c);
    }

    /// <summary>The weekday, date and time in full.</summary>
    public static string FullDate(DateTimeOffset at, CultureInfo? culture = null)
    {
        var c = culture ?? CultureInfo.CurrentCulture;
        return at.ToLocalTime().ToString("ddd, MMM d, yyyy", c) + ", " + Time(at, c);
    }

    /// <summary>When something ahead will happen: "now", minutes away, today
    /// or tomorrow at a time, or the date at a time.</summary>
    public static string FutureDate(DateTimeOffset at, DateTimeOffset? now = null, CultureInfo? culture = null)
    {
        var c = culture ?? CultureInfo.CurrentCulture;
        var (n, local) = ((now ?? DateTimeOffset.Now).ToLocalTime(), at.ToLocalTime());
        // Anything already past, or under a minute away, reads as "now".
        var minutes = (local - n).TotalMinutes;
        if (minutes < 1) return "now";
        // Rounding means 59.6 minutes reads as "in 60 minutes", not "1 hour".
        if (minutes < 60) return Plural((long)Math.Round(minutes), "in {n} minute", "in {n} minutes");
        if (local.Date == n.Date) return "today at " + Time(at, c);
        if (local.Date == n.Date.AddDays(1)) return "tomorrow at " + Time(at, c);
        return (local.Year == n.Year ? local.ToString("MMM d", c) : local.ToString("MMM d, yyyy", c))
            + " at " + Time(at, c);
    }

    /// <summary>"yesterday" after "at", otherwise the string unchanged. Built
    /// by hand rather than from the string's first letter, which would also
    /// lowercase a date like "May 3, 2026" that only starts with the
    /// month "MMM" writes.</summary>
    public static string InSentence(string s) => s is "Yesterday" ? "yesterday" : s;

    /// <summary>A JSON string field as a time, or null. The fields this is
    /// used on are plain Go timestamps, so they're the RFC 3339 the Go side
    /// wrote.</summary>
    public static DateTimeOffset? Date(System.Text.Json.Nodes.JsonNode? n)
        => n is System.Text.Json.Nodes.JsonValue v
           && v.TryGetValue<string>(out var s)
           && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
               DateTimeStyles.RoundtripKind, out var t)
            ? t : null;

    /// <summary>What a security activity entry is called, in the words the
    /// account page uses.</summary>
    public static string SecurityEventLabel(string? kind) =>
        kind switch
        {
            "login" => "Signed in",
            "login_failed" => "Failed sign-in attempt",
            "logout" => "Signed out",
            "device_paired" => "Device connected",
            "device_revoked" => "Device signed out",
            "password_changed" => "Password changed",
            "totp_enabled" => "Two-step verification turned on",
            "totp_disabled" => "Two-step verification turned off",
            "passkey_added" => "Passkey added",
            "passkey_removed" => "Passkey removed",
            "mailbox_added" => "Mailbox added",
            "mailbox_removed" => "Mailbox removed",
            "export" => "Settings exported",
            "vault_access" => "Mailbox sign-ins sent to one of your devices",
            _ => "Account activity",
        };

    /// <summary>The secret in readable chunks, as the authenticator apps
    /// type one out.</summary>
    public static string GroupSecret(string secret) =>
        string.Join(' ', Enumerable.Range(0, (secret.Length + 3) / 4)
            .Select(i => secret.Substring(i * 4, Math.Min(4, secret.Length - i * 4))));

    /// <summary>
    /// Path separators, wildcards, quotes, angle brackets, pipes and line breaks are runs of
    /// characters collapsed to a single space each.
    /// </summary>
    [GeneratedRegex(@"[\\/:*?""<>|\r\n]+")]
    private static partial Regex EmlBad();

    /// <summary>A file name for a message's raw form: the subject (a file
    /// manager can't be trusted with ':' or '/' in one, and a subject can
    /// carry anything an attacker sent), trimmed to something tidy, or the
    /// id as a fallback when there's no usable subject.</summary>
    public static string EmlName(string? subject, string id)
    {
        var name = EmlBad().Replace(subject ?? "", " ").Trim();
        // Trimmed again after cutting so a space left at the cut point doesn't end the name.
        if (name.Length > 60) name = name[..60].Trim();
        // When the subject is empty or only replaced characters, the id names the file, so the id
        // has to be usable as a file name itself.
        return (name.Length == 0 ? id : name) + ".eml";
    }
}

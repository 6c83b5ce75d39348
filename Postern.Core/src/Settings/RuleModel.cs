/*
 * Converts mail rules between their stored JSON and an editable RuleDraft, checks drafts, and
 * builds the text the settings page shows. FromRule turns the `actions` flags and the `steps`
 * array into one list of ThenItems. AddAction and CannotAdd govern edits to that list.
 * InputFromDraft and TestRequestFromDraft split the list back apart through ActionsFromDraft and
 * StepsFromDraft, and clean each condition and step on the way. Problems files its messages under
 * keys such as "conditions.k7.value", built from the item keys NewKey hands out.
 * TestRequestFromDraft, Testable, ErrorAt and FieldKeyForPath all depend on that key shape. The
 * only shared mutable state is the static key counter.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace Postern.Core.Settings;


/// <summary>
/// Reads and writes mail rules in the form the settings page edits them in.
/// Works on <see cref="JsonObject"/> only, with no I/O.
///
/// A rule holds an older <c>actions</c> object and a list of newer <c>steps</c>.
/// On the form both show as one list of steps. When the rule is written back,
/// the older kinds go into <c>actions</c> and the newer ones into <c>steps</c>.
/// </summary>
public static class RuleModel {
    /// <summary>
    /// DefaultAction uses this as the starting subject prefix for a new redirect step.
    /// </summary>
    public const string DefaultRedirectPrefix = "[REDIR]";

    // Each step and condition on the form gets its own key, so that deleting one
    // in the middle of the list can't hand its error messages to the one below it.
    private static int _keySeq;
    /// <summary>
    /// Interlocked.Increment keeps keys distinct even when drafts are built on several threads,
    /// giving "k1", "k2" and so on. Keys last only for the process, so every FromRule call gives
    /// the same stored rule fresh keys. After int.MaxValue calls the counter wraps to negative
    /// numbers.
    /// </summary>
    public static string NewKey() => "k" + Interlocked.Increment(ref _keySeq);

    // Kinds stored in the older "actions" object. Of these, "archive", "trash",
    // "spam" and "move" take the message out of its folder.
    private static readonly string[] LegacyTypes =
        ["archive", "markRead", "flag", "trash", "spam", "addTag", "move", "category", "notify"];
    /// <summary>
    /// IsTerminal uses this list for the older kinds, and TerminalSteps for the newer ones.
    /// </summary>
    private static readonly string[] LegacyLocation = ["archive", "trash", "spam", "move"];

    // Kinds a rule may hold more than once.
    private static readonly string[] Repeatable = ["addTag", "copy", "forward", "webhook"];
    /// <summary>
    /// DefaultCondition gives five of these kinds their own shape. The other three
    /// (has_attachments, is_reply, is_automated) fall to its boolean `value` default.
    /// </summary>
    public static readonly string[] ConditionKinds =
        ["address", "text", "header", "has_attachments", "size", "received_time", "is_reply", "is_automated"];

    // Step kinds, grouped for the list the user picks a new step from.
    public static readonly (string Title, string[] Types)[] AddGroups = [
        ("Move or remove", ["archive", "move", "copy", "spam", "delete", "capture"]),
        ("Mark", ["markRead", "markUnread", "flag", "unflag", "addTag", "category"]),
        ("Tell me or another service", ["notify", "notifyMessage", "webhook"]),
        ("Send mail", ["redirect", "forward", "reply"])
    ];

    /// <summary>
    /// IsSending accepts these kinds only on non-legacy items. HasSendingStep and AddAction's
    /// switch to test mode build on IsSending.
    /// </summary>
    public static readonly string[] SendingSteps = ["redirect", "forward", "reply"];

    // Newer steps that take the message out of its folder.
    public static readonly string[] TerminalSteps = ["redirect", "capture", "delete"];

    // Steps that're only possible on the server.
    public static readonly string[] HubOnly = ["redirect", "forward", "reply", "capture", "webhook", "notifyMessage"];

    // Options and words used by the form.
    public static readonly (string Value, string Text)[] AddressParts = [
        ("from", "From"), ("to", "To"), ("cc", "Cc"), ("reply_to", "Reply-To"), ("any_recipient", "To or Cc")
    ];

    /// <summary>
    /// These (value, text) pairs feed Label in ConditionText. A stored op missing from the list
    /// shows as its raw value.
    /// </summary>
    public static readonly (string Value, string Text)[] AddressOps = [
        ("contains", "contains"), ("not_contains", "doesn't contain"), ("equals", "is"),
        ("domain", "is at domain"), ("regex", "matches pattern")
    ];

    public static readonly (string Value, string Text)[] TextParts = [
        ("subject", "Subject"), ("body", "Message text"), ("attachment_name", "Attachment name")
    ];

    public static readonly (string Value, string Text)[] TextOps = [
        ("contains", "contains"), ("not_contains", "doesn't contain"), ("equals", "is"),
        ("starts_with", "starts with"), ("ends_with", "ends with"), ("regex", "matches pattern")
    ];

    public static readonly (string Value, string Text)[] HeaderOps = [
        ("exists", "is present"), ("not_exists", "is missing"), ("contains", "contains"),
        ("equals", "is"), ("regex", "matches pattern")
    ];

    /// <summary>
    /// Indexed by the integers in a received_time condition's `days`, with 0 as Sun. The default
    /// days 1 to 5 therefore read "Mon, Tue, Wed, Thu, Fri".
    /// </summary>
    public static readonly string[] Weekdays = ["Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat"];

    public static readonly string[] HeaderSuggestions = [
        "List-Id", "List-Unsubscribe", "Auto-Submitted", "Precedence",
        "X-Spam-Flag", "X-Mailer", "Authentication-Results"
    ];

    /// <summary>
    /// Checks the HH:MM shape only, as in "18:00", for received_time `from` and `to`.
    /// </summary>
    private static readonly Regex TimeRe = new("^\\d\\d:\\d\\d$");
    private static readonly Regex UrlRe = new(@"^https?://\S+$", RegexOptions.IgnoreCase);

    // ── Kinds of step

    public static bool IsLegacy(JsonObject a) => LegacyTypes.Contains(Str(a, "type"));

    /// <summary>
    /// Anything not listed as legacy counts as a newer step, including unknown kinds and a missing
    /// type (Str yields ""). Such items are saved into `steps`.
    /// </summary>
    public static bool IsStep(JsonObject a) => !IsLegacy(a);

    /// <summary>
    /// A copy step is not terminal, because only TerminalSteps and LegacyLocation are consulted.
    /// </summary>
    public static bool IsTerminal(JsonObject a)
        => IsLegacy(a) ? LegacyLocation.Contains(Str(a, "type")) : TerminalSteps.Contains(Str(a, "type"));

    /// <summary>
    /// IsStep is checked first, so a legacy item never counts as sending.
    /// </summary>
    public static bool IsSending(JsonObject a) => IsStep(a) && SendingSteps.Contains(Str(a, "type"));

    // ── Rule JSON → form

    public static RuleDraft FromRule(JsonObject? rule) {
        // With no rule, the draft starts with a single empty "From contains" condition. The other
        // fields are left as RuleDraft sets them.
        if (rule is null)
            return new RuleDraft { Conditions = [new ConditionItem(NewKey(), DefaultCondition("address"))] };

        // Match and Mode are narrowed to two values each: anything but "any" becomes "all", and
        // anything but "test" becomes "live". ModeTouched is true, so AddAction never changes a
        // loaded rule's mode. ObjList deep-clones, so edits to the draft leave the source rule
        // untouched.
        var d = new RuleDraft {
            Name = Str(rule, "name"),
            Enabled = Bool(rule, "enabled", true),
            Query = Str(rule, "query"),
            MailboxIds = StrList(rule["mailboxIds"]),
            Conditions = ObjList(rule["conditions"]).Select(c => new ConditionItem(NewKey(), c)).ToList(),
            Exceptions = ObjList(rule["exceptions"]).Select(c => new ConditionItem(NewKey(), c)).ToList(),
            Match = Str(rule, "match") == "any" ? "any" : "all",
            Mode = Str(rule, "mode") == "test" ? "test" : "live",
            ModeTouched = true,
            StopProcessing = Bool(rule, "stopProcessing", false)
        };
        // Legacy items always come first and steps after, whatever the stored order. On save they
        // split back apart, so their relative order on the form is not kept.
        d.Then.AddRange(LegacyItems(rule["actions"] as JsonObject));
        d.Then.AddRange(ObjList(rule["steps"]).Select(s => new ThenItem(NewKey(), s)));
        return d;
    }

    /// <summary>
    /// Yields one item per set flag, in a fixed order. For example,
    /// {"archive":true,"addTagIds":["a","b"]} gives archive, addTag a, addTag b. False or missing
    /// booleans and empty strings yield nothing. Keys are drawn as AddRange enumerates the items.
    /// </summary>
    private static IEnumerable<ThenItem> LegacyItems(JsonObject? a) {
        if (a is null) yield break;
        if (Bool(a, "archive", false)) yield return Item(new JsonObject { ["type"] = "archive" });
        var folderId = Str(a, "moveToFolderId");
        if (folderId.Length > 0) yield return Item(new JsonObject { ["type"] = "move", ["folderId"] = folderId });
        if (Bool(a, "trash", false)) yield return Item(new JsonObject { ["type"] = "trash" });
        if (Bool(a, "spam", false)) yield return Item(new JsonObject { ["type"] = "spam" });
        if (Bool(a, "markRead", false)) yield return Item(new JsonObject { ["type"] = "markRead" });
        if (Bool(a, "flag", false)) yield return Item(new JsonObject { ["type"] = "flag" });
        foreach (var tagId in StrList(a["addTagIds"]))
            yield return Item(new JsonObject { ["type"] = "addTag", ["tagId"] = tagId });
        var category = Str(a, "category");
        if (category.Length > 0) yield return Item(new JsonObject { ["type"] = "category", ["category"] = category });
        var notify = Str(a, "notify");
        if (notify.Length > 0) yield return Item(new JsonObject { ["type"] = "notify", ["notify"] = notify });
    }

    /// <summary>
    /// Gives a legacy item built by LegacyItems its own form key.
    /// </summary>
    private static ThenItem Item(JsonObject a) => new(NewKey(), a);

    // ── Form → rule JSON

    public static JsonObject ActionsFromDraft(RuleDraft d) {
        var actions = new JsonObject();
        var tagIds = new List<string>();
        foreach (var item in d.Then) {
            if (!IsLegacy(item.A)) continue;
            switch (item.Type) {
                case "addTag": {
                    var tagId = Str(item.A, "tagId");
                    // Empty tag ids are dropped, and a repeated tag keeps its first position.
                    if (tagId.Length > 0 && !tagIds.Contains(tagId)) tagIds.Add(tagId);
                    break;
                }
                case "move": {
                    var folderId = Str(item.A, "folderId");
                    // An empty folder is skipped. With several move items, the last non-empty
                    // folder wins.
                    if (folderId.Length > 0) actions["moveToFolderId"] = folderId;
                    break;
                }
                // Category and notify are copied even when empty, unlike move. With repeats, the
                // last one wins.
                case "category":
                    actions["category"] = Str(item.A, "category");
                    break;
                case "notify":
                    actions["notify"] = Str(item.A, "notify");
                    break;
                default:
                    // archive, trash, spam, markRead and flag become boolean flags named after
                    // their kind, as in "trash": true.
                    actions[item.Type] = true;
                    break;
            }
        }
        // When no tag is set the key is left out entirely, so a draft with no legacy items saves
        // `actions` as {}.
        if (tagIds.Count > 0)
            actions["addTagIds"] = new JsonArray(tagIds.Select(x => (JsonNode?)x).ToArray());
        return actions;
    }

    /// <summary>
    /// Keeps form order among the non-legacy items. Problems also calls this to count the newer
    /// steps.
    /// </summary>
    public static JsonArray StepsFromDraft(RuleDraft d)
        => new(d.Then.Where(i => IsStep(i.A)).Select(i => (JsonNode?)CleanStep(i.A)).ToArray());

    public static JsonObject CleanStep(JsonObject s) {
        switch (Str(s, "type")) {
            case "redirect": {
                var step = new JsonObject { ["type"] = "redirect", ["to"] = CleanList(s["to"]) };
                // The prefix is kept whenever the key exists, even as an empty string. Str turns a
                // non-string value into "".
                if (s["subjectPrefix"] is not null) step["subjectPrefix"] = Str(s, "subjectPrefix");
                return step;
            }
            case "forward": {
                var step = new JsonObject { ["type"] = "forward", ["to"] = CleanList(s["to"]) };
                var comment = Str(s, "comment").Trim();
                if (comment.Length > 0) step["comment"] = comment;
                if (Bool(s, "asAttachment", false)) step["asAttachment"] = true;
                // A missing keepSentCopy reads as true, so only an explicit false is written.
                if (!Bool(s, "keepSentCopy", true)) step["keepSentCopy"] = false;
                return step;
            }
            case "reply": {
                var step = new JsonObject { ["type"] = "reply", ["text"] = Str(s, "text").Trim() };
                if (!Bool(s, "keepSentCopy", true)) step["keepSentCopy"] = false;
                return step;
            }
            case "webhook":
                return new JsonObject { ["type"] = "webhook", ["url"] = Str(s, "url").Trim() };
            case "notifyMessage": {
                var step = new JsonObject { ["type"] = "notifyMessage" };
                var message = Str(s, "message").Trim();
                if (message.Length > 0) step["message"] = message;
                if (Bool(s, "alertChannels", false)) step["alertChannels"] = true;
                return step;
            }
            case "delete":
                // The permanent key is written only when it is true.
                return Bool(s, "permanent", false)
                    ? new JsonObject { ["type"] = "delete", ["permanent"] = true }
                    : new JsonObject { ["type"] = "delete" };
            default:
                // Kinds such as copy, capture, markUnread and unflag pass through unchanged. They
                // are cloned because a JsonNode can have only one parent, and the draft still owns
                // the original.
                return (JsonObject)s.DeepClone();
        }
    }

    /// <summary>
    /// Trims each address, drops empty and non-string entries, and keeps order.
    /// </summary>
    private static JsonArray CleanList(JsonNode? to)
        => new(StrList(to).Select(x => x.Trim()).Where(x => x.Length > 0).Select(x => (JsonNode?)x).ToArray());

    /// <summary>
    /// Starts from a deep clone, so the draft's object is never changed. Kinds with no case here,
    /// such as size, are returned as that clone.
    /// </summary>
    public static JsonObject CleanCondition(JsonObject c) {
        var result = (JsonObject)c.DeepClone();
        switch (Str(c, "kind")) {
            case "address":
            case "text":
                result["value"] = Str(c, "value").Trim();
                break;
            case "header": {
                var op = Str(c, "op");
                // A header condition is rebuilt from name, op and (for ops that compare) value, so
                // any other keys are dropped. For exists and not_exists, no value is written.
                result = new JsonObject { ["kind"] = "header", ["name"] = Str(c, "name").Trim(), ["op"] = op };
                if (op is not ("exists" or "not_exists")) result["value"] = Str(c, "value").Trim();
                break;
            }
            case "received_time":
                // Days are sorted ascending and duplicates kept: [5,1,3] becomes [1,3,5]. IntList
                // truncates fractions and skips non-numbers.
                result["days"] = new JsonArray(IntList(c["days"]).Order().Select(x => (JsonNode?)x).ToArray());
                break;
        }
        return result;
    }

    /// <summary>
    /// Builds the complete save body. Name and query are trimmed. Mailbox ids are copied as they
    /// are.
    /// </summary>
    public static JsonObject InputFromDraft(RuleDraft d) => new() {
        ["name"] = d.Name.Trim(),
        ["enabled"] = d.Enabled,
        ["query"] = d.Query.Trim(),
        ["mailboxIds"] = new JsonArray(d.MailboxIds.Select(x => (JsonNode?)x).ToArray()),
        ["conditions"] = new JsonArray(d.Conditions.Select(x => (JsonNode?)CleanCondition(x.C)).ToArray()),
        ["exceptions"] = new JsonArray(d.Exceptions.Select(x => (JsonNode?)CleanCondition(x.C)).ToArray()),
        ["match"] = d.Match,
        ["mode"] = d.Mode,
        ["actions"] = ActionsFromDraft(d),
        ["steps"] = StepsFromDraft(d),
        ["stopProcessing"] = d.StopProcessing
    };

    // A test runs the rule without the steps that still have errors.
    public static JsonObject TestRequestFromDraft(RuleDraft d) {
        // Only errors under an item's own key remove that item. Rule-level "then" messages and
        // condition errors remove nothing.
        var problems = Problems(d).Keys.ToList();
        var copy = Clone(d);
        // The key must match exactly or be followed by ".", so problems for k5 do not drop k50.
        copy.Then = d.Then.Where(i => !problems.Any(k =>
            k == "then." + i.Key || k.StartsWith("then." + i.Key + ".", StringComparison.Ordinal))).ToList();
        // Working on a copy leaves the user's draft with all its steps.
        var request = InputFromDraft(copy);
        request.Remove("name");
        request.Remove("enabled");
        return request;
    }

    /// <summary>
    /// Each list is new, but the ConditionItem and ThenItem objects are shared. Replacing copy.Then
    /// is therefore isolated from d. InputFromDraft does not alter the shared JSON, because the
    /// Clean methods build new objects.
    /// </summary>
    private static RuleDraft Clone(RuleDraft d) => new() {
        Name = d.Name,
        Enabled = d.Enabled,
        Query = d.Query,
        MailboxIds = d.MailboxIds.ToList(),
        Conditions = d.Conditions.ToList(),
        Exceptions = d.Exceptions.ToList(),
        Match = d.Match,
        Mode = d.Mode,
        ModeTouched = d.ModeTouched,
        Then = d.Then.ToList(),
        StopProcessing = d.StopProcessing
    };

    // ── New conditions and steps

    public static JsonObject DefaultCondition(string kind) => kind switch {
        "address" => new JsonObject { ["kind"] = kind, ["part"] = "from", ["op"] = "contains", ["value"] = "" },
        "text" => new JsonObject { ["kind"] = kind, ["part"] = "subject", ["op"] = "contains", ["value"] = "" },
        "header" => new JsonObject { ["kind"] = kind, ["name"] = "", ["op"] = "contains", ["value"] = "" },
        "size" => new JsonObject { ["kind"] = kind, ["op"] = "gt", ["kb"] = 1024 },
        "received_time" => new JsonObject {
            ["kind"] = kind,
            ["days"] = new JsonArray(1, 2, 3, 4, 5),
            ["from"] = "18:00",
            ["to"] = "08:00"
        },
        _ => new JsonObject { ["kind"] = kind, ["value"] = true }
    };

    /// <summary>
    /// tagId and folderId are used only for addTag, move and copy. Redirect and forward start with
    /// one empty address so the form shows one input. CannotAdd calls this to learn whether a kind
    /// is terminal.
    /// </summary>
    public static JsonObject DefaultAction(string type, string? tagId = null, string? folderId = null) => type switch {
        "addTag" => new JsonObject { ["type"] = type, ["tagId"] = tagId ?? "" },
        "move" or "copy" => new JsonObject { ["type"] = type, ["folderId"] = folderId ?? "" },
        "category" => new JsonObject { ["type"] = type, ["category"] = "notifications" },
        "notify" => new JsonObject { ["type"] = type, ["notify"] = "always" },
        "redirect" => new JsonObject {
            ["type"] = type,
            ["to"] = new JsonArray(""),
            ["subjectPrefix"] = DefaultRedirectPrefix
        },
        "forward" => new JsonObject { ["type"] = type, ["to"] = new JsonArray("") },
        "reply" => new JsonObject { ["type"] = type, ["text"] = "" },
        "webhook" => new JsonObject { ["type"] = type, ["url"] = "" },
        _ => new JsonObject { ["type"] = type }
    };

    // Null when a step of this kind can be added; otherwise why not.
    public static string? CannotAdd(RuleDraft d, string type) {
        // Checks run in order, so a repeated non-repeatable kind reports "already" even if it is
        // also terminal.
        var types = d.Then.Select(i => i.Type).ToList();
        if (!Repeatable.Contains(type) && types.Contains(type)) return "already";
        // Any existing terminal item blocks another, whether legacy or not. This is stricter than
        // Problems, which counts the legacy ones together, so trash then archive is refused here.
        if (IsTerminal(DefaultAction(type)) && d.Then.Any(i => IsTerminal(i.A))) return "terminal";
        if ((type == "markRead" && types.Contains("markUnread")) || (type == "markUnread" && types.Contains("markRead")))
            return "conflict";
        if ((type == "flag" && types.Contains("unflag")) || (type == "unflag" && types.Contains("flag")))
            return "conflict";
        return null;
    }

    public static ThenItem? TerminalItem(RuleDraft d) => d.Then.FirstOrDefault(i => IsTerminal(i.A));

    public static bool HasSendingStep(RuleDraft d) => d.Then.Any(i => IsSending(i.A));

    // The first step that sends mail puts a rule the user hasn't set a mode for into test mode.
    public static void AddAction(RuleDraft d, JsonObject a) {
        // This is worked out before the Add, because afterwards the new item would itself satisfy
        // the Any.
        var firstSending = IsSending(a) && !d.Then.Any(i => IsSending(i.A));
        d.Then.Add(new ThenItem(NewKey(), a));
        if (firstSending && !d.ModeTouched) d.Mode = "test";
    }

    // ── Checks

    public static Dictionary<string, string> Problems(RuleDraft d) {
        var o = new Dictionary<string, string>();
        if (d.Name.Trim().Length == 0) o["name"] = "Give the rule a name.";
        if (d.Query.Trim().Length == 0 && d.Conditions.Count == 0)
            o["conditions"] = "Add a condition, or a search under Advanced.";
        if (d.Conditions.Count > 20) o["conditions"] = "Use at most 20 conditions.";
        if (d.Exceptions.Count > 20) o["exceptions"] = "Use at most 20 exceptions.";
        foreach (var c in d.Conditions) ConditionProblems("conditions", c, o);
        foreach (var c in d.Exceptions) ConditionProblems("exceptions", c, o);

        if (d.Then.Count == 0) o["then"] = "Add at least one step.";
        else if (StepsFromDraft(d).Count > 10) o["then"] = "Use at most 10 of the newer steps.";
        foreach (var item in d.Then) ActionProblems(item, o);

        // All older kinds are stored together, so they count as one.
        var terminal = d.Then.Where(i => IsTerminal(i.A)).ToList();
        // Example: trash, spam and redirect count as 1 step plus 1 for the legacy group, which
        // makes 2 and is an error. Trash and spam alone count as 1 and pass. The message lists
        // every terminal item.
        if (terminal.Count(i => IsStep(i.A)) + (terminal.Any(i => IsLegacy(i.A)) ? 1 : 0) > 1)
            o["then"] = "Only one step can take the message out of its folder. Keep one of: "
                + string.Join(", ", terminal.Select(i => ThenLabel(i.Type))) + ".";

        var types = d.Then.Select(i => i.Type).ToList();
        if (types.Contains("markRead") && types.Contains("markUnread"))
            o["then"] = "“Mark as read” and “Mark as unread” can't be used together.";
        if (types.Contains("flag") && types.Contains("unflag"))
            o["then"] = "“Star” and “Remove star” can't be used together.";
        return o;
    }

    /// <summary>
    /// Only constructs the pattern, so only its syntax is tested. An invalid pattern throws
    /// ArgumentException.
    /// </summary>
    private static bool RegexOk(string v) {
        try {
            _ = new Regex(v, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100));
            return true;
        } catch (ArgumentException) {
            return false;
        }
    }

    /// <summary>
    /// Each field gets at most one message, because of the else-if chains. The 500-character limit
    /// counts the untrimmed value.
    /// </summary>
    private static void ConditionProblems(string list, ConditionItem item, Dictionary<string, string> o) {
        var key = list + "." + item.Key;
        var c = item.C;
        switch (Str(c, "kind")) {
            case "address":
            case "text": {
                var value = Str(c, "value");
                if (value.Trim().Length == 0) o[key + ".value"] = "Enter something to look for.";
                else if (value.Length > 500) o[key + ".value"] = "Use at most 500 characters.";
                else if (Str(c, "op") == "regex" && !RegexOk(value)) o[key + ".value"] = "This pattern isn't valid.";
                break;
            }
            case "header": {
                if (Str(c, "name").Trim().Length == 0) o[key + ".name"] = "Enter a header name.";
                var op = Str(c, "op");
                // Exists and not_exists have no value, so only the name is checked.
                if (op is "exists" or "not_exists") break;
                var value = Str(c, "value");
                if (value.Trim().Length == 0) o[key + ".value"] = "Enter something to look for.";
                else if (op == "regex" && !RegexOk(value)) o[key + ".value"] = "This pattern isn't valid.";
                break;
            }
            case "size": {
                // A missing or non-numeric kb becomes NaN. NaN fails both comparisons, so the
                // negated range test reports it. For example, 0.5 fails and 1 passes.
                var kb = Num(c["kb"]) ?? double.NaN;
                if (!(kb >= 1 && kb <= 1_000_000)) o[key + ".kb"] = "Enter a size between 1 and 1,000,000 KB.";
                break;
            }
            // A bad received_time can get up to three messages at once, for days, from and to.
            case "received_time":
                if (IntList(c["days"]).Count == 0) o[key + ".days"] = "Pick at least one day.";
                if (!TimeRe.IsMatch(Str(c, "from"))) o[key + ".from"] = "Enter a time.";
                if (!TimeRe.IsMatch(Str(c, "to"))) o[key + ".to"] = "Enter a time.";
                break;
        }
    }

    /// <summary>
    /// Kinds with no case, such as archive or capture, have nothing to check.
    /// </summary>
    private static void ActionProblems(ThenItem item, Dictionary<string, string> o) {
        var key = "then." + item.Key;
        var a = item.A;
        switch (item.Type) {
            case "redirect":
            case "forward": {
                var to = StrList(a["to"]).Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                // Addresses are trimmed and empty ones dropped before counting. Each failure
                // breaks out, so only one message is set for "to".
                if (to.Count == 0) { o[key + ".to"] = "Add at least one address."; break; }
                if (to.Count > 5) { o[key + ".to"] = "Use at most 5 addresses."; break; }
                // Only the first address that fails is named in the message.
                var bad = to.FirstOrDefault(x => !SettingsValidation.IsValidEmail(x));
                if (bad is not null) o[key + ".to"] = "“" + bad + "” isn't an email address.";
                break;
            }
            case "reply": {
                var text = Str(a, "text");
                if (text.Trim().Length == 0) o[key + ".text"] = "Write the reply.";
                else if (text.Length > 10000) o[key + ".text"] = "Use at most 10,000 characters.";
                break;
            }
            case "webhook":
                if (!UrlRe.IsMatch(Str(a, "url").Trim()))
                    o[key + ".url"] = "Enter a web address that starts with https://";
                break;
            case "copy":
            case "move":
                if (Str(a, "folderId").Length == 0) o[key + ".folderId"] = "Pick a folder.";
                break;
            case "addTag":
                if (Str(a, "tagId").Length == 0) o[key + ".tagId"] = "Pick a tag.";
                break;
        }
    }

    // A rule can be tested once it has something to match on and its conditions are sound.
    public static bool Testable(RuleDraft d) {
        // Only per-condition and per-exception keys block a test. Name and step problems don't,
        // because TestRequestFromDraft drops the broken steps.
        if (d.Query.Trim().Length == 0 && d.Conditions.Count == 0) return false;
        return !Problems(d).Keys.Any(k =>
            k.StartsWith("conditions.", StringComparison.Ordinal) || k.StartsWith("exceptions.", StringComparison.Ordinal));
    }

    /// <summary>
    /// Maps a path in an error from the server — "conditions.1.value", "steps.0.to" —
    /// to the key of the field on the form. An index that no longer exists maps to the
    /// list itself, so the message still lands somewhere visible; an unknown path maps to "form".
    /// </summary>
    public static string FieldKeyForPath(RuleDraft d, string path) {
        // Example: with conditions keyed [k3,k4], "conditions.1.value" maps to
        // "conditions.k4.value". A missing index makes TryParse fail, so the list name is
        // returned. An empty path gives head "", which maps to "form".
        var parts = path.Split('.');
        var head = parts[0];
        var index = parts.Length > 1 ? parts[1] : null;
        var rest = parts.Length > 2 ? "." + string.Join('.', parts[2..]) : "";

        if (head is "conditions" or "exceptions") {
            var list = head == "conditions" ? d.Conditions : d.Exceptions;
            if (!int.TryParse(index, out var i) || i < 0 || i >= list.Count) return head;
            return head + "." + list[i].Key + rest;
        }
        if (head == "steps") {
            // Server step indexes count only the newer steps. With Then [archive k1, redirect k2],
            // "steps.0.to" maps to "then.k2.to".
            var steps = d.Then.Where(i => IsStep(i.A)).ToList();
            if (!int.TryParse(index, out var i) || i < 0 || i >= steps.Count) return "then";
            return "then." + steps[i].Key + rest;
        }
        // Legacy kinds are merged into one object, so an error there cannot be pinned on a single
        // item.
        if (head == "actions") return "then";
        if (head is "name" or "query" or "mailboxIds" or "match" or "mode") return head;
        return "form";
    }

    /// <summary>
    /// The message for a field. A key with no message of its own gets the first
    /// message stored under <c>key + "."</c>.
    /// </summary>
    public static string? ErrorAt(IReadOnlyDictionary<string, string> errors, string key) {
        // Example: with no "then.k2" entry but one at "then.k2.to", asking for "then.k2" returns
        // that message. When several nested keys exist, the first one found by enumeration wins.
        if (errors.TryGetValue(key, out var message)) return message;
        var nested = errors.Keys.FirstOrDefault(x => x.StartsWith(key + ".", StringComparison.Ordinal));
        return nested is not null ? errors[nested] : null;
    }

    // ── Words

    public static string ConditionLabel(string kind) => kind switch {
        "address" => "Address", "text" => "Text", "header" => "Header",
        "has_attachments" => "Attachments", "size" => "Size",
        "received_time" => "Time received", "is_reply" => "Is a reply",
        "is_automated" => "Sent automatically", _ => kind
    };

    /// <summary>
    /// Any kind not listed, including is_automated, gets the automatic-sending wording.
    /// </summary>
    public static (string Yes, string No) YesNoWords(string kind) => kind switch {
        "has_attachments" => ("Has attachments", "Has no attachments"),
        "is_reply" => ("Is a reply", "Is not a reply"),
        _ => ("Sent automatically (newsletters, notifications)", "Sent by a person")
    };

    public static string ThenLabel(string type) => type switch {
        "archive" => "Archive", "move" => "Move to folder", "copy" => "Copy to folder",
        "trash" => "Move to Trash", "spam" => "Move to Spam", "delete" => "Delete",
        "capture" => "Capture",
        "markRead" => "Mark as read", "markUnread" => "Mark as unread",
        "flag" => "Star", "unflag" => "Remove star", "addTag" => "Tag",
        "category" => "Inbox tab", "notify" => "Notify me",
        "notifyMessage" => "Send a notification",
        "redirect" => "Redirect", "forward" => "Forward", "reply" => "Reply automatically",
        "webhook" => "Call a web address",
        _ => type
    };

    /// <summary>
    /// Kinds whose label says enough return null.
    /// </summary>
    public static string? ThenHint(string type) => type switch {
        "archive" => "Skip the Inbox.",
        "capture" => "Keep a copy on your Hub and take it out of the mailbox.",
        "delete" => "Move to Trash, or delete for good.",
        "redirect" => "Send it on unchanged, then take it out of the mailbox.",
        "forward" => "Send a copy to someone else.",
        "reply" => "Answer the sender with a fixed text.",
        "webhook" => "Tell another service that mail arrived.",
        "notifyMessage" => "A notification with your own text.",
        "notify" => "Always or never notify for this mail.",
        "category" => "Put it in an Inbox tab.",
        _ => null
    };

    /// <summary>
    /// When nothing matches, FirstOrDefault returns a default tuple whose text is null, so the raw
    /// value is shown.
    /// </summary>
    private static string Label((string v, string l)[] list, string v)
        => list.FirstOrDefault(x => x.v == v).l ?? v;

    // ── Preview text

    public static string ConditionText(JsonObject c) {
        // Wraps a value in curly quotes so blanks and spaces stay visible.
        static string Q(string v) => "“" + v + "”";

        switch (Str(c, "kind")) {
            case "address":
                return $"{Label(AddressParts, Str(c, "part"))} {Label(AddressOps, Str(c, "op"))} {Q(Str(c, "value"))}";
            case "text":
                return $"{Label(TextParts, Str(c, "part"))} {Label(TextOps, Str(c, "op"))} {Q(Str(c, "value"))}";
            case "header": {
                var op = Str(c, "op");
                return op is "exists" or "not_exists"
                    ? Str(c, "name") + " " + Label(HeaderOps, op)
                    : $"{Str(c, "name")} {Label(HeaderOps, op)} {Q(Str(c, "value"))}";
            }
            case "has_attachments":
                return Bool(c, "value", true) ? "Has attachments" : "Has no attachments";
            case "size": {
                // Shows kb as its raw JSON text, so 1024 reads "Larger than 1024 KB". Any op other
                // than "gt" reads as smaller.
                var kb = c["kb"]?.ToString() ?? "";
                return Str(c, "op") == "gt" ? "Larger than " + kb + " KB" : "Smaller than " + kb + " KB";
            }
            case "received_time": {
                var days = IntList(c["days"]);
                // Seven entries read "any day". Otherwise days outside 0 to 6 are dropped, so
                // [1,2,3,4,5] with the defaults reads "Received Mon, Tue, Wed, Thu, Fri, 18:00 to
                // 08:00".
                var when = days.Count == 7
                    ? "any day"
                    : string.Join(", ", days.Where(x => x >= 0 && x <= 6).Select(x => Weekdays[x]));
                return $"Received {when}, {Str(c, "from")} to {Str(c, "to")}";
            }
            case "is_reply":
                return Bool(c, "value", true) ? "Is a reply" : "Is not a reply";
            case "is_automated":
                return Bool(c, "value", true) ? "Sent automatically" : "Not sent automatically";
            default:
                return Str(c, "kind");
        }
    }

    // The same text, lower-cased at the start so it reads inside a sentence.
    // Header names keep their case.
    private static string InPhrase(JsonObject c) {
        // Lower-cases only the first character, and only when there is one.
        var text = ConditionText(c);
        return Str(c, "kind") != "header" && text.Length != 0
            ? char.ToLowerInvariant(text[0]) + text.Substring(1)
            : text;
    }

    /// <summary>
    /// Example: two conditions From contains “a” and Subject contains “b”, match all, and query "x"
    /// read "From contains “a” and subject contains “b” and search x". Exceptions are joined with
    /// "or" after ", except".
    /// </summary>
    public static string MatchText(JsonObject rule) {
        var conditions = ObjList(rule["conditions"]);
        var query = Str(rule, "query").Trim();
        var parts = new List<string>();
        if (conditions.Count > 0)
            parts.Add(string.Join(Str(rule, "match") == "any" ? " or " : " and ",
                conditions.Select((c, i) => i == 0 ? ConditionText(c) : InPhrase(c))));
        if (query.Length > 0)
            parts.Add(conditions.Count > 0 ? "search " + query : query);
        var text = string.Join(" and ", parts);
        var exceptions = ObjList(rule["exceptions"]);
        if (exceptions.Count > 0)
            text += ", except " + string.Join(" or ", exceptions.Select(InPhrase));
        return text;
    }

    /// <summary>
    /// Unknown outcomes are shown as they are.
    /// </summary>
    public static string OutcomeLabel(string outcome) => outcome switch {
        "done" => "Done", "simulated" => "Simulated", "skipped" => "Skipped",
        "failed" => "Failed", _ => outcome
    };

    /// <summary>
    /// True for text conditions on any part but subject. For header conditions it is true when the
    /// name does not start with one of the listed prefixes, compared without regard to case. Other
    /// kinds give false.
    /// </summary>
    public static bool NeedsBody(JsonObject c) {
        var kind = Str(c, "kind");
        if (kind == "text") return Str(c, "part") != "subject";
        if (kind != "header") return false;
        var name = Str(c, "name").Trim();
        // An empty header name is treated as "list-", which is listed, so it gives false.
        if (name.Length == 0) name = "list-";
        return !Regex.IsMatch(name, @"^(list-|auto-submitted|precedence|x-auto-response-suppress|authentication-results|from|to|cc|reply-to|subject|message-id)", RegexOptions.IgnoreCase);
    }

    // ── JSON readers

    public static string Str(JsonNode? o, string key)
        => o is JsonObject obj && obj[key] is JsonValue v && v.TryGetValue(out string? s) ? s : "";

    /// <summary>
    /// Only a real JSON boolean is read, so the string "true" yields the fallback. Like Str, any
    /// non-object input also yields the fallback.
    /// </summary>
    public static bool Bool(JsonNode? o, string key, bool fallback = false)
        => o is JsonObject obj && obj[key] is JsonValue v && v.TryGetValue(out bool b) ? b : fallback;

    /// <summary>
    /// A non-array gives an empty list, and non-string entries are skipped.
    /// </summary>
    public static List<string> StrList(JsonNode? n)
        => n is JsonArray a
            ? a.Select(x => x is JsonValue v && v.TryGetValue(out string? s) ? s : null).OfType<string>().ToList()
            : [];

    /// <summary>
    /// Values pass through Num and are cast to int, which truncates 2.9 to 2. Non-numeric entries
    /// are skipped.
    /// </summary>
    public static List<int> IntList(JsonNode? n)
        => n is JsonArray a
            ? a.Select(Num).Where(x => x is not null).Select(x => (int)x!.Value).ToList()
            : [];

    // Reads a JSON number whichever numeric type it was stored as.
    public static double? Num(JsonNode? n) {
        // Values built from C# numbers, such as the 1024 in DefaultCondition, keep their own type,
        // so each numeric type is tried in turn. The last try parses the JSON text using the
        // invariant culture.
        if (n is not JsonValue v) return null;
        if (v.TryGetValue<double>(out var d)) return d;
        if (v.TryGetValue<int>(out var i)) return i;
        if (v.TryGetValue<long>(out var l)) return l;
        if (v.TryGetValue<float>(out var f)) return f;
        if (v.TryGetValue<decimal>(out var m)) return (double)m;
        return double.TryParse(v.ToJsonString(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out d) ? d : null;
    }

    /// <summary>
    /// Only object entries are kept, each deep-cloned. Edits to them therefore leave the source
    /// untouched, and they can be placed into new parents.
    /// </summary>
    public static List<JsonObject> ObjList(JsonNode? n)
        => n is JsonArray a ? a.OfType<JsonObject>().Select(x => (JsonObject)x.DeepClone()).ToList() : [];
}

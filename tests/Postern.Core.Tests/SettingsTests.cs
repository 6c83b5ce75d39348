/*
 * Checks the settings helpers: section lookup and search, the wording of API errors, sizes,
 * durations and dates, value checks, the rule editor's draft model, the senders list, and alert
 * channel input. Most are static calls compared with expected output. Rules are loaded from
 * JsonObject literals built by O, edited as a RuleDraft, and turned back into request JSON.
 * SettingsText.TimeFormat and the current culture are static state, so the tests that change them
 * set them back.
 */
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;
using Postern.Core.Api;
using Postern.Core.Settings;

namespace Postern.Core.Tests;

public class SettingsTests
{
    [Fact]
    public void Sections_are_found_by_old_names_and_searched_by_every_word()
    {
        // Lookup trims and ignores case, and the old name profile finds the account section.
        Assert.Equal("account", SettingsSections.Find(" PROFILE ")!.Id);
        Assert.Null(SettingsSections.Find("nowhere"));
        // For "mail", these three sections rank first, in this order.
        Assert.Equal(["mailboxes", "captured", "identities"], SettingsSections.Search("mail", isAdmin: false).Take(3).Select(s => s.Id));
        // Both words of "sign out" must match, which leaves only the account section.
        Assert.Equal(["account"], SettingsSections.Search("sign out", isAdmin: false).Select(s => s.Id));
        // Invites belong to the admin section, which is hidden from non-admins.
        Assert.Empty(SettingsSections.Search("invites", isAdmin: false));
        Assert.Equal("admin", SettingsSections.Search("invites", isAdmin: true).Single().Id);
        Assert.Empty(SettingsSections.Search("  ", isAdmin: true));
    }

    /// <summary>
    /// Status and code pick the sentence for 503, network and 429. A 502 gets a generic Hub
    /// sentence instead of its raw message. A 400 message is capitalized and given a period, unless
    /// it reads like transport detail, in which case the fallback is used.
    /// </summary>
    [Theory]
    [InlineData(503, "provider_error", "x", "Your Hub can't be reached right now. Try again once it's back.")]
    [InlineData(null, "network", "x", "Can't connect right now. Check your connection and try again.")]
    [InlineData(429, "slow_down", "x", "Too many tries. Wait a minute, then try again.")]
    [InlineData(502, "provider_error", "imap: bad", "Something went wrong on your Hub. Try again in a moment.")]
    [InlineData(400, "invalid", "domain is taken", "Domain is taken.")]
    [InlineData(400, "invalid", "dial tcp 10.0.0.1: i/o timeout", "Fallback")]
    public void Errors_read_as_sentences_without_the_wire(int? status, string code, string message, string text)
    {
        var e = new PosternApiException((HttpStatusCode?)status, code, message);
        Assert.Equal(text, SettingsText.ErrorText(e, "Fallback"));
    }

    [Fact]
    public void Field_errors_and_undo_failures_say_what_to_do()
    {
        Assert.Equal("That took too long. Check your connection and try again.", SettingsText.ErrorText(new TaskCanceledException()));
        // The path before the colon becomes the field key, and the rest becomes a sentence.
        Assert.Equal(("alias.domain", "Must be a whole domain name."),
            SettingsText.ParseFieldError(new PosternApiException(HttpStatusCode.BadRequest, "invalid", "alias.domain: must be a whole domain name")));
        // The same message under 409 Conflict is not read as a field error.
        Assert.Null(SettingsText.ParseFieldError(new PosternApiException(HttpStatusCode.Conflict, "invalid", "alias.domain: taken")));
        // not_undoable asks for a reload. not_implemented says the Hub can't undo and also
        // reloads. Another code uses the message as a sentence, without a reload.
        Assert.True(SettingsText.UndoFailure(new PosternApiException(HttpStatusCode.Conflict, "not_undoable", "x")).Reload);
        Assert.Equal(("Your Hub can't undo this yet.", true), SettingsText.UndoFailure(new PosternApiException(null, "not_implemented", "x")));
        Assert.Equal(("Message moved.", false), SettingsText.UndoFailure(new PosternApiException(HttpStatusCode.UnprocessableEntity, "x", "message moved")));
        Assert.Null(SettingsText.Readable(new string('a', 221)));
    }

    [Fact]
    public void Sizes_spans_and_names_read_plainly()
    {
        var culture = CultureInfo.CurrentCulture;
        // Invariant culture makes the decimal point in "1.5 KB" a period; the caller's culture is
        // put back afterwards.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // Units step by 1024: 1536 bytes is 1.5 KB, and 10,485,760 bytes is 10 MB.
        Assert.Equal(("1023 B", "1 KB", "1.5 KB", "10 MB"), (SettingsText.Bytes(1023), SettingsText.Bytes(1024), SettingsText.Bytes(1536), SettingsText.Bytes(10_485_760)));
        // 80 seconds rounds down to 1 minute, and 200,000 seconds, about 2.3 days, reads as 2
        // days.
        Assert.Equal(("under a minute", "1 minute", "2 days"), (SettingsText.Lag(59), SettingsText.Lag(80), SettingsText.Lag(200_000)));
        CultureInfo.CurrentCulture = culture;
        // 90,061 seconds is 1 day, 1 hour, 1 minute and 1 second; the minute and second are not
        // shown.
        Assert.Equal("1 day, 1 hour", SettingsText.Uptime(90061));
        // Characters not allowed in a file name are replaced or dropped and the ends trimmed. A
        // subject with nothing left falls back to the message id.
        Assert.Equal(("Re a b.eml", "m1.eml"), (SettingsText.EmlName("Re:a/b?*", "m1"), SettingsText.EmlName(" :: ", "m1")));
        // The secret is split into groups of four, and the last group keeps the remainder.
        Assert.Equal("ABCD EFGH IJ", SettingsText.GroupSecret("ABCDEFGHIJ"));
        // A fraction of 0.42 reads as 42% done, and for auth_error the second argument becomes
        // Details.
        Assert.Equal(new MailboxStatusText("Downloading mail, 42% done", "muted"), SettingsText.MailboxStatus("backfilling", "x", 0.42));
        Assert.Equal("expired", SettingsText.MailboxStatus("auth_error", "expired", 0).Details);
    }

    [Fact]
    public void Dates_read_relative_to_now_in_the_chosen_clock()
    {
        var local = new DateTime(2025, 6, 11, 10, 30, 0);
        // Pairs the fixed time with the local offset, so now is 10:30 in the machine's local time.
        var now = new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local));
        var inv = CultureInfo.InvariantCulture;
        // TimeFormat is static, so the finally block sets it back to system for other tests.
        SettingsText.TimeFormat = "24h";
        try
        {
            Assert.Equal("now", SettingsText.FutureDate(now.AddSeconds(-5), now, inv));
            Assert.Equal("in 30 minutes", SettingsText.FutureDate(now.AddMinutes(30), now, inv));
            Assert.Equal("today at 12:30", SettingsText.FutureDate(now.AddHours(2), now, inv));
            // 22.5 hours after 10:30 is 09:00 on the next day.
            Assert.Equal("tomorrow at 09:00", SettingsText.FutureDate(now.AddHours(22.5), now, inv));
            Assert.Equal("Yesterday", SettingsText.ListDate(now.AddDays(-1), now, inv));
            // One year and ten days back from 11 June 2025 is 1 June 2024, which is shown with its
            // year.
            Assert.Equal("Jun 1, 2024", SettingsText.ListDate(now.AddYears(-1).AddDays(-10), now, inv));
        }
        finally { SettingsText.TimeFormat = "system"; }
    }

    [Fact]
    public void Typed_values_are_checked_and_normalized()
    {
        // The hour needs two digits, and 24:00 is out of range.
        Assert.Equal((true, false, false), (SettingsValidation.IsTime("23:59"), SettingsValidation.IsTime("9:30"), SettingsValidation.IsTime("24:00")));
        // #F0a is trimmed, expanded to six digits and lowercased; g is not a hex digit.
        Assert.Equal(("#ff00aa", null), (SettingsValidation.HexColor(" #F0a"), SettingsValidation.HexColor("12345g")));
        // Whitespace inside the code is removed, and a letter makes the code invalid.
        Assert.Equal(("123456", null), (SettingsValidation.TotpCode(" 123 456\n"), SettingsValidation.TotpCode("12345a")));
        Assert.Equal("followup", SettingsValidation.TemplateShortcut(";follow up"));
        // The first bad address is named in curly quotes, and an empty list asks for one address.
        Assert.Equal("“bad” isn't an email address.", SettingsValidation.RecipientsProblem(["a@x.co", "bad"]));
        Assert.Equal("Add at least one address.", SettingsValidation.RecipientsProblem([]));
    }

    static JsonObject O(string json) => JsonNode.Parse(json)!.AsObject();

    [Fact]
    public void A_rule_loads_into_one_step_list_and_saves_back_split_and_cleaned()
    {
        var draft = RuleModel.FromRule(O("""
            {"name":" Lists ","enabled":false,"match":"any","mailboxIds":["m1"],
             "conditions":[{"kind":"received_time","days":[5,1,3.0],"from":"18:00","to":"08:00"},
                           {"kind":"header","name":" List-Id ","op":"exists","value":"junk"}],
             "actions":{"archive":true,"addTagIds":["t1","t1"],"moveToFolderId":""},
             "steps":[{"type":"forward","to":[" a@x.com ",""],"comment":" ","keepSentCopy":false}]}
            """));

        // Actions and steps load into one Then list: archive, one addTag item per listed id
        // including the duplicate, then forward. The empty moveToFolderId adds nothing.
        Assert.Equal(["archive", "addTag", "addTag", "forward"], draft.Then.Select(i => i.Type));
        var input = RuleModel.InputFromDraft(draft);
        // Saving splits the list back apart, and the duplicate tag id collapses to one.
        Assert.Equal("""{"archive":true,"addTagIds":["t1"]}""", input["actions"]!.ToJsonString());
        // The address is trimmed, and the blank recipient and the blank comment are dropped.
        Assert.Equal("""[{"type":"forward","to":["a@x.com"],"keepSentCopy":false}]""", input["steps"]!.ToJsonString());
        // Days are sorted, and 3.0 is written as 3.
        Assert.Equal("""[1,3,5]""", input["conditions"]![0]!["days"]!.ToJsonString());
        // The header name is trimmed, and the value is dropped for the exists operator.
        Assert.Equal("""{"kind":"header","name":"List-Id","op":"exists"}""", input["conditions"]![1]!.ToJsonString());
        Assert.Equal(("Lists", false, "any"), ((string?)input["name"], (bool?)input["enabled"], (string?)input["match"]));
    }

    [Fact]
    public void Problems_are_keyed_per_item_and_a_test_run_leaves_out_broken_steps()
    {
        // The draft has no name, an invalid regex, a forward to a non-address, and webhook,
        // archive and capture steps. The key k12 starts with k1, which lets the checks below show
        // that ErrorAt does not match one key on another's prefix.
        var d = new RuleDraft
        {
            Conditions = [new("c1", O("""{"kind":"text","part":"subject","op":"regex","value":"(["}"""))],
            Then = [new("k1", O("""{"type":"webhook","url":"https://hook.example/x"}""")),
                    new("k12", O("""{"type":"forward","to":["bad"]}""")),
                    new("k2", O("""{"type":"archive"}""")), new("k3", O("""{"type":"capture"}"""))],
        };

        var problems = RuleModel.Problems(d);

        Assert.Equal("Give the rule a name.", problems["name"]);
        Assert.Equal("This pattern isn't valid.", problems["conditions.c1.value"]);
        Assert.Equal("“bad” isn't an email address.", problems["then.k12.to"]);
        // More than one of these steps takes the message out of its folder, which is reported
        // against the whole then list.
        Assert.StartsWith("Only one step can take the message out of its folder.", problems["then"]);
        Assert.False(RuleModel.Testable(d));
        var test = RuleModel.TestRequestFromDraft(d);
        // The test request keeps webhook and capture and leaves out the forward with the bad
        // address, as well as the archive.
        Assert.Equal(["webhook", "capture"], test["steps"]!.AsArray().Select(s => (string?)s!["type"]));
        Assert.Null(test["name"]);
        // ErrorAt finds the message under a key that extends the given item key, and then.k12.to
        // does not count for then.k1.
        Assert.Equal("“bad” isn't an email address.", RuleModel.ErrorAt(problems, "then.k12"));
        Assert.Null(RuleModel.ErrorAt(problems, "then.k1"));
    }

    [Fact]
    public void Server_error_paths_map_to_the_fields_on_the_form()
    {
        var d = new RuleDraft
        {
            Conditions = [new("c1", O("{}")), new("c2", O("{}"))],
            Then = [new("k1", O("""{"type":"archive"}""")), new("k2", O("""{"type":"webhook"}"""))],
        };
        // Server paths use positions, so conditions.1 is the second condition, c2.
        Assert.Equal("conditions.c2.value", RuleModel.FieldKeyForPath(d, "conditions.1.value"));
        // Steps are numbered without the actions, so steps.0 is the webhook k2, not the archive
        // k1.
        Assert.Equal("then.k2.url", RuleModel.FieldKeyForPath(d, "steps.0.url"));
        // An index with no condition maps to the whole conditions list. Action paths map to then,
        // and unknown paths map to form.
        Assert.Equal("conditions", RuleModel.FieldKeyForPath(d, "conditions.9"));
        Assert.Equal("then", RuleModel.FieldKeyForPath(d, "actions.archive"));
        Assert.Equal("form", RuleModel.FieldKeyForPath(d, "owner"));
    }

    [Fact]
    public void Steps_are_refused_when_they_repeat_clash_or_remove_twice()
    {
        var d = RuleModel.FromRule(null);
        RuleModel.AddAction(d, RuleModel.DefaultAction("archive"));
        RuleModel.AddAction(d, RuleModel.DefaultAction("markRead"));
        // A second archive gives already, redirect gives terminal, markUnread conflicts with
        // markRead, and addTag is allowed.
        Assert.Equal(("already", "terminal", "conflict", null),
            (RuleModel.CannotAdd(d, "archive"), RuleModel.CannotAdd(d, "redirect"), RuleModel.CannotAdd(d, "markUnread"), RuleModel.CannotAdd(d, "addTag")));

        Assert.Equal("live", d.Mode);
        RuleModel.AddAction(d, RuleModel.DefaultAction("reply"));
        // Adding reply switches a new rule to test mode, while a rule loaded from JSON stays live.
        Assert.Equal("test", d.Mode);
        var loaded = RuleModel.FromRule(O("{}"));
        RuleModel.AddAction(loaded, RuleModel.DefaultAction("reply"));
        Assert.Equal("live", loaded.Mode);
    }

    [Fact]
    public void A_rule_reads_as_a_sentence()
    {
        var rule = O("""
            {"match":"any","query":"is:unread","conditions":[{"kind":"address","part":"from","op":"domain","value":"x.com"},
             {"kind":"text","part":"subject","op":"contains","value":"Sale"}],
             "exceptions":[{"kind":"received_time","days":[0,6],"from":"09:00","to":"17:00"}]}
            """);
        // Under match any the conditions join with "or" and the query joins with "and". The
        // exception's days 0 and 6 read as Sun and Sat.
        Assert.Equal("From is at domain “x.com” or subject contains “Sale” and search is:unread, except received Sun, Sat, 09:00 to 17:00",
            RuleModel.MatchText(rule));
        // A header condition doesn't need the body, even with a blank name; a body text condition
        // does.
        Assert.Equal((false, false, true), (RuleModel.NeedsBody(O("""{"kind":"header","name":"List-Id"}""")),
            RuleModel.NeedsBody(O("""{"kind":"header","name":" "}""")), RuleModel.NeedsBody(O("""{"kind":"text","part":"body"}"""))));
    }

    [Fact]
    public void The_senders_list_shows_who_has_a_setting_and_undo_restores_the_old_one()
    {
        var all = new[]
        {
            O("""{"id":"1","email":"zed@shop.com","vip":true}"""), O("""{"id":"2","email":"amy@shop.com","screening":"blocked"}"""),
            O("""{"id":"3","email":"bob@news.com"}"""), O("""{"id":"4","email":"cy@shop.com","allowImages":true,"blocked":true}"""),
        };
        // The filter ignores case on the email, and results are ordered by address: amy, cy, zed.
        Assert.Equal(["2", "4", "1"], SenderModel.Visible(all, "SHOP").Select(s => RuleModel.Str(s, "id")));
        Assert.Equal(["3"], SenderModel.Visible(all, "news", keep: new HashSet<string> { "3" }).Select(s => RuleModel.Str(s, "id")));
        // The blocked filter reads the blocked flag, so cy is shown and amy, screened as blocked,
        // is not.
        Assert.Equal(["4"], SenderModel.Visible(all, filter: "blocked").Select(s => RuleModel.Str(s, "id")));
        // all counts three senders, leaving out bob, who has no setting; screened counts amy
        // alone.
        Assert.Equal((3, 1), (SenderModel.Counts(all)["all"], SenderModel.Counts(all)["screened"]));

        // The inverse of a screen change restores amy's earlier block decision, whichever decision
        // the change made.
        Assert.Equal(new SenderModel.Change("screen", false, "block"), SenderModel.Inverse(new("screen", Decision: "allow"), all[1]));
        Assert.Equal(new SenderModel.Change("screen", false, "block"), SenderModel.Inverse(new("screen", Decision: "block"), all[1]));
        Assert.Equal(new SenderModel.Change("vip", true), SenderModel.Inverse(new("vip", false), all[0]));
        // Apply edits the JsonObject in place, so ScreenDecision reads the new decision.
        SenderModel.Apply(all[2], new SenderModel.Change("screen", Decision: "allow"));
        Assert.Equal("allow", SenderModel.ScreenDecision(all[2]));
        Assert.Equal("Blocked bob@news.com. Their mail goes to Spam from now on.", SenderModel.Message(new("blocked", true), "bob@news.com"));
    }

    [Fact]
    public void An_alert_channel_sends_its_secret_only_when_typed_or_cleared()
    {
        var channels = O("""{"discord":{"enabled":true,"server":"ignored","webhookConfigured":true},"ntfy":{"server":"https://ntfy.sh","topic":"t"}}""");
        var discord = AlertChannelModel.Draft(channels, "discord");
        // The discord draft takes enabled but not the server field, and its secret starts empty.
        Assert.Equal(new ChannelDraft(true, "", "", "", false), discord);
        Assert.True(AlertChannelModel.SecretConfigured(channels, "discord"));

        // A blank secret sends no webhookUrl, while ClearSecret sends an empty one.
        Assert.Equal("""{"discord":{"enabled":true}}""", AlertChannelModel.Input("discord", discord with { Secret = "  " }).ToJsonString());
        Assert.Equal("""{"discord":{"enabled":true,"webhookUrl":""}}""", AlertChannelModel.Input("discord", discord with { ClearSecret = true }).ToJsonString());
        // ntfy's missing enabled becomes false, server and topic are kept, and the typed secret is
        // trimmed into token.
        Assert.Equal("""{"ntfy":{"enabled":false,"server":"https://ntfy.sh","topic":"t","token":"tk"}}""",
            AlertChannelModel.Input("ntfy", AlertChannelModel.Draft(channels, "ntfy") with { Secret = " tk " }).ToJsonString());
        // A typed secret marks the draft as changed, and an identical draft does not.
        Assert.True(AlertChannelModel.Dirty(discord with { Secret = "x" }, discord));
        Assert.False(AlertChannelModel.Dirty(discord, discord));
    }
}

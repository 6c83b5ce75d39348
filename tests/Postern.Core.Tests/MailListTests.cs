/*
 * Feeds fixed inputs to the static helpers behind the mail list, the search box, avatars and
 * client ids, and compares each result.
 */
using Postern.Core.Display;
using Postern.Core.Models;
using Postern.Core.Search;
using Postern.Core.Settings;
using Postern.Core.State;

namespace Postern.Core.Tests;

public class MailListTests
{
    [Fact]
    public void The_list_selects_ranges_counts_positions_and_folds_long_runs()
    {
        // Extending from anchor d to b adds the range b..d to the kept selection. An anchor
        // missing from the list adds only the target.
        Assert.Equal(["b", "c", "d", "z"], ListModel.ExtendSelection(["a", "b", "c", "d"], ["z"], "d", "b").Order());
        Assert.Equal(["q", "z"], ListModel.ExtendSelection(["a"], ["z"], "gone", "q").Order());
        // Index 2 of 10 loaded reads as 3 of 40. When the reported total of 5 is below the 10
        // loaded, the loaded count is used and the result is marked complete.
        Assert.Equal((3, 40, false), ListModel.PositionOf(2, 10, 40, complete: false));
        Assert.Equal((3, 10, true), ListModel.PositionOf(2, 10, 5, complete: false));
        // A run of four true entries keeps index 0 and folds the next three into one (-1, 3)
        // placeholder. In the second call, a run of three is not folded.
        Assert.Equal([(0, 0), (-1, 3), (4, 0), (5, 0)],
            ListModel.Fold([true, true, true, true, false, true], showAll: false).Select(f => (f.Index, f.More)));
        Assert.Equal([0, 1, 2, 3], ListModel.Fold([false, true, true, true], showAll: false).Select(f => f.Index));
        Assert.Equal(EmptyKind.Reconnect, ListModel.EmptyKindFor("inbox", null, true, ["auth_error"], filtered: false));
        Assert.Equal(EmptyKind.Syncing, ListModel.EmptyKindFor("inbox", "people", true, ["auth_error", "backfilling"], filtered: true));
        // The Re: and FWD: prefixes and letter case are ignored when the subject is matched to
        // "lunch".
        Assert.True(ListModel.ReplyBelongsTo("Re: FWD: Lunch", false, null, "t1", "lunch"));
        Assert.Equal((128, 1024), (ListModel.ThumbSize(40, 2), ListModel.ThumbSize(4000)));
    }

    [Fact]
    public void Search_highlights_the_words_a_reader_sees_and_completes_the_token_at_the_caret()
    {
        // Terms are the quoted phrase, the from: address without its @ and lowercased, and the
        // parenthesised word. The negated word, is:unread, "or" and the lone x are not terms.
        var terms = SearchModel.SearchTerms("from:@Ann \"quarterly report\" -spam is:unread or x (re)");
        Assert.Equal(["quarterly report", "ann", "re"], terms);
        // Ranges are start and length: "Ann" at 0 for 3, and "Quarterly Report" at 11 for 16,
        // matched regardless of case.
        Assert.Equal([(0, 3), (11, 16)], SearchModel.HighlightRanges("Ann's Q3 - Quarterly Report", terms));
        Assert.Equal("is:unread from:", SearchModel.ReplaceCurrentToken("is:unread fro", "from:"));
        Assert.Equal("\"a b", SearchModel.CurrentToken("x \"a b").Text);
        Assert.Equal(("in:sent invoice", "in:inbox invoice"), (SearchModel.ScopedQuery(" invoice ", "sent"), SearchModel.ScopedQuery("in:inbox invoice", "sent")));
        Assert.Equal(["has:attachment", "has:invite", "has:link"], SearchModel.LocalSuggestions("x HAS").Select(s => s.Insert));
        Assert.Equal("\"say \\\"hi\\\"\"", SearchModel.Quote("say \"hi\""));
    }

    [Fact]
    public void Avatars_take_initials_from_the_name_then_the_address()
    {
        // Parenthesised text is skipped, a one-word name gives its first two letters, a name with
        // no letters falls back to the address, and null gives "?".
        Assert.Equal(("AK", "AD", "Z", "?"), (Avatar.Initials(new Address("a@x", "Ada (Byron) King")), Avatar.Initials(new Address("a@x", "ada")),
            Avatar.Initials(new Address("zed@x", "(( ))")), Avatar.Initials(null)));
        Assert.Equal(new Rgb(255, 0, 0), Avatar.Hsl(0, 1, 0.5));
        Assert.Equal(Avatar.Colors(new Address("a@x"), dark: true), Avatar.Colors(new Address("a@x", "Other"), dark: true));
    }

    [Fact]
    public void Client_ids_carry_their_kind_and_sort_in_minting_order()
    {
        var now = DateTimeOffset.UtcNow.AddYears(1);
        var first = ClientIds.New("rule", now);
        var second = ClientIds.New("rule", now);
        Assert.Matches("^rul_[0-9a-hjkmnp-tv-z]{26}$", first);
        Assert.True(string.CompareOrdinal(first, second) < 0);
        Assert.StartsWith("note_", ClientIds.New("note"));
    }
}

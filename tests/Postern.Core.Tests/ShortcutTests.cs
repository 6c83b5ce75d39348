/*
 * Tests the keyboard shortcut layer. ShortcutMatcher turns timestamped key combos into action ids,
 * and ShortcutModel's static helpers build combos from key presses, record one- or two-step
 * bindings, find conflicts and format bindings for display. Each matcher test builds a new matcher
 * because a pending chord prefix is state kept between Feed calls.
 */
using Postern.Core.Commands;
using Postern.Core.Settings;

namespace Postern.Core.Tests;

public class ShortcutTests
{
    /// <summary>
    /// A fixed base instant, so chord timing is tested by offsetting from it rather than by reading
    /// the clock.
    /// </summary>
    static readonly DateTimeOffset T0 = DateTimeOffset.UnixEpoch;

    [Fact]
    public void Keys_fire_their_action_but_only_global_ones_while_typing()
    {
        var m = new ShortcutMatcher();
        Assert.Equal("thread.archive", m.Feed("e", T0));
        // With typing set, a plain letter gives null, while the modifier combo on the next line
        // still fires.
        Assert.Null(m.Feed("e", T0, typing: true));
        Assert.Equal("compose.send", m.Feed("mod+enter", T0, typing: true));
        Assert.Equal("app.undo", m.Feed("mod+z", T0));
    }

    [Fact]
    public void A_chord_completes_inside_its_window_and_otherwise_falls_through()
    {
        var m = new ShortcutMatcher();
        // An empty string, unlike null, means the key was taken as the start of a chord and the
        // matcher is waiting for the next step.
        Assert.Equal("", m.Feed("g", T0));
        Assert.Equal("go.inbox", m.Feed("i", T0.AddMilliseconds(500)));
        Assert.Equal("", m.Feed("g", T0));
        // Two seconds after g the chord has lapsed, so e matches on its own. Offsets of 500 and
        // 100 ms fall inside the window.
        Assert.Equal("thread.archive", m.Feed("e", T0.AddSeconds(2)));
        Assert.Equal("", m.Feed("g", T0));
        // j does not complete a chord after g, yet it still returns its own action, so an
        // unmatched second key falls through.
        Assert.Equal("nav.next", m.Feed("j", T0.AddMilliseconds(100)));
    }

    [Fact]
    public void With_single_keys_off_only_modified_keys_fire_and_no_chord_starts()
    {
        var m = new ShortcutMatcher { SingleKeysOff = true };
        Assert.Null(m.Feed("e", T0));
        Assert.Null(m.Feed("g", T0));
        Assert.Equal("select.all", m.Feed("mod+a", T0));
    }

    [Fact]
    public void Custom_bindings_replace_the_default_and_its_alternates()
    {
        var m = new ShortcutMatcher();
        // An empty string unbinds undo, and the custom y for archive also removes the default e.
        m.SetBindings(new Dictionary<string, string> { ["thread.archive"] = "y", ["app.undo"] = "" });
        Assert.Equal(("thread.archive", null, null), (m.Feed("y", T0), m.Feed("e", T0), m.Feed("mod+z", T0)));
        Assert.Equal("y", m.KeysFor("thread.archive"));
    }

    [Fact]
    public void Conflicts_name_the_action_already_holding_the_keys()
    {
        var custom = new Dictionary<string, string?> { ["app.undo"] = "q" };
        // The result names the action already using the keys, including fixed ones. Passing custom
        // settings that move undo to q frees mod+z.
        Assert.Equal("fixed.enter", ShortcutModel.FindConflict("nav.open", "enter", null));
        Assert.Equal("go.inbox", ShortcutModel.FindConflict("thread.archive", "g", null));
        Assert.Equal("app.undo", ShortcutModel.FindConflict("thread.archive", "mod+z", null));
        Assert.Null(ShortcutModel.FindConflict("thread.archive", "mod+z", custom));
        Assert.Null(ShortcutModel.FindConflict("thread.archive", "e", null));
        Assert.False(ShortcutModel.Collide("g i", "g x"));
    }

    [Theory]
    [InlineData("#", false, false, true, false, "#")]
    [InlineData("I", false, false, true, false, "shift+i")]
    [InlineData("Enter", true, false, true, false, "mod+shift+enter")]
    [InlineData("Escape", false, false, false, false, "esc")]
    [InlineData("@", true, true, false, true, "@")]
    [InlineData("a", false, true, false, false, "alt+a")]
    public void A_key_press_records_as_one_step(string key, bool ctrl, bool alt, bool shift, bool altGr, string combo)
    {
        // A shifted symbol keeps no shift prefix but a shifted letter does, and an AltGr press
        // yields the bare character even with ctrl and alt set.
        Assert.Equal(combo, ShortcutModel.Combo(key, ctrl, alt, shift, altGr));
    }

    [Fact]
    public void Recording_waits_for_a_second_step_unless_the_first_is_complete()
    {
        Assert.Equal(new RecordResult("wait", First: "g"), ShortcutModel.Record(null, "g"));
        Assert.Equal(new RecordResult("done", Keys: "g i"), ShortcutModel.Record("g", "i"));
        Assert.Equal(new RecordResult("done", Keys: "mod+k"), ShortcutModel.Record(null, "mod+k"));
        Assert.Equal(new RecordResult("cancel"), ShortcutModel.Record("g", "esc"));
    }

    [Fact]
    public void Bindings_display_as_keys()
    {
        Assert.Equal("Ctrl+Shift+Z", ShortcutModel.Display("mod+shift+z"));
        Assert.Equal("G then I", ShortcutModel.Display("g i"));
        Assert.Equal("Ctrl++", ShortcutModel.Display("mod++"));
        Assert.Equal("Go to Inbox", ShortcutModel.Label("go.inbox"));
    }
}

/*
 * Tests the desktop rules: where a new-mail notice goes, the window title, badge and tray texts,
 * launch argument parsing, Windows-style command-line splitting and quoting, and the
 * single-instance key for each data folder.
 */
using Postern.Core.Desktop;

namespace Postern.Core.Tests;

public class DesktopTests
{
    [Theory]
    [InlineData(false, true, true, NotifyChannel.System)]
    [InlineData(false, false, false, NotifyChannel.None)]
    [InlineData(true, true, true, NotifyChannel.InApp)]
    public void New_mail_is_announced_where_the_person_will_see_it(bool focused, bool visible, bool enabled, NotifyChannel channel)
    {
        // An unfocused but visible window with notices enabled gets a system notice, everything
        // off gives none, and a focused window gets an in-app notice.
        Assert.Equal(channel, DesktopRules.Channel(focused, visible, enabled));
    }

    [Fact]
    public void Title_badge_and_tray_show_the_unread_count_capped()
    {
        // The title caps the count at 999+ and the badge at 99+, and a negative count gives an
        // empty badge.
        Assert.Equal("Postern", DesktopRules.WindowTitle(0, null));
        Assert.Equal("(5) Inbox · Postern", DesktopRules.WindowTitle(5, "Inbox"));
        Assert.Equal("(999+) Postern", DesktopRules.WindowTitle(1000, ""));
        Assert.Equal(("", "99+", "7"), (DesktopRules.BadgeText(-1), DesktopRules.BadgeText(100), DesktopRules.BadgeText(7)));
        Assert.Equal(("Postern", "Postern · 3 unread"), (DesktopRules.TrayTooltip(0), DesktopRules.TrayTooltip(3)));
    }

    [Fact]
    public void Launch_arguments_carry_the_first_mailto_and_the_flags()
    {
        // Only the first mailto is kept. Outer quotes, flag case and padding are ignored, and
        // unknown flags are skipped.
        var launch = DesktopRules.ParseLaunch(["\"mailto:a@x.com\"", "MAILTO:b@x.com", "--COMPOSE", " --background ", "--other"]);
        Assert.Equal(new DesktopRules.LaunchRequest("mailto:a@x.com", true, false, true), launch);
        Assert.True(DesktopRules.ParseLaunch([]).IsEmpty);
    }

    [Fact]
    public void A_command_line_splits_the_way_windows_does()
    {
        // A backslash is literal unless it comes before a quote. \" yields a quote, and a doubled
        // backslash before a closing quote yields one backslash.
        Assert.Equal(["app.exe", "a b", "c\"d", "", "e\\f", "g\\"], DesktopRules.SplitCommandLine("""app.exe  "a b" c\"d "" e\f "g\\" """));
        Assert.Empty(DesktopRules.SplitCommandLine(null));
        Assert.Equal("\"C:\\P\\postern.exe\" --background", DesktopRules.Command("C:\\P\\postern.exe", "--background"));
    }

    [Fact]
    public void A_dev_data_folder_gets_its_own_single_instance()
    {
        Assert.Equal("main", DesktopRules.InstanceKey(null));
        // The key is 'main-' plus 12 hex characters derived from the folder. Case, a trailing
        // backslash and padding do not change it.
        Assert.Matches("^main-[0-9a-f]{12}$", DesktopRules.InstanceKey("C:\\Dev\\"));
        Assert.Equal(DesktopRules.InstanceKey("C:\\Dev\\"), DesktopRules.InstanceKey(" c:\\dev"));
        Assert.NotEqual(DesktopRules.InstanceKey("C:\\Dev"), DesktopRules.InstanceKey("C:\\Dev2"));
    }
}

/*
 * Builds the reading and sending settings page, whose controls read and write per-account values
 * through the shared SettingsContext. The constructor shows a spinner until settings are loaded,
 * and Build then replaces it with sections of cards. OnSettings, attached through Hook, builds the
 * page the first time settings are loaded; after that it only asks LiveSettings to refresh the
 * controls already on the page. Each control is registered with _live as a getter, which reads Ctx
 * with a default, and a setter, which writes the chosen value back.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Postern.Core.Settings;

namespace Postern.App.Views.Settings;

/// <summary>
/// Reading & sending: how the mail window behaves when you read and send.
/// </summary>
public sealed class ReadingPage : SettingsPage
{
    public ReadingPage(SettingsContext ctx) : base(ctx)
    {
        _page = NewPage("Reading & sending", "Synced to all your devices.");
        // Hook is given both the subscription and its removal, so the SettingsChanged handler is
        // paired with the code that detaches it.
        Hook(() => Ctx.SettingsChanged += OnSettings, () => Ctx.SettingsChanged -= OnSettings);
        // If settings have already arrived, the page is built now; otherwise the spinner waits
        // until OnSettings sees SettingsLoaded become true.
        if (Ctx.SettingsLoaded) Build();
        else _page.Body.Children.Add(SettingsUi.Spinner());
    }

    private readonly PageBuilder _page;
    private bool _built;
    private readonly LiveSettings _live = new();

    private void OnSettings()
    {
        // Before the first build, change events that arrive before settings are loaded are
        // ignored. Once built, the cards are not rebuilt; _live re-runs their getters so they show
        // the new values.
        if (!_built) { if (Ctx.SettingsLoaded) Build(); return; }
        _live.Refresh();
    }

    /// <summary>
    /// Used by the choice cards, which store plain strings. The switches call SetAccountAsync with
    /// a bool and Undo send with an int.
    /// </summary>
    private void Set(string key, string value) => Ctx.SetAccountAsync(key, value);

    /// <summary>
    /// Each pair is the stored value followed by its visible label. Both swipe directions share
    /// this list but have different defaults: archive for left, read for right.
    /// </summary>
    private static readonly (string, string)[] Swipes =
    [
        ("archive", "Archive"), ("trash", "Move to Trash"), ("read", "Mark as read or unread"),
        ("flag", "Star"), ("snooze", "Snooze"), ("none", "Nothing"),
    ];

    private void Build()
    {
        // _built is set first and the body cleared so the spinner is removed and a later event
        // only refreshes.
        _built = true;
        _page.Body.Children.Clear();

        var reading = SettingsUi.Section(_page.Body, "Reading", null, false, "reading-section-reading");
        reading.Children.Add(SettingsUi.Card("Mark as read", null,
            _live.Choice(
            [
                ("immediately", "When opened"), ("delay", "After 2 seconds"), ("never", "Only when I say so"),
            ], () => Ctx.A("markReadOnOpen", "immediately"), v => Set("markReadOnOpen", v), "Mark as read", "reading-mark-read"),
            glyph: Glyphs.Of(0xE8C3), id: "reading-mark-read-card"));

        reading.Children.Add(SettingsUi.Card("Pictures in messages", "A picture loaded from the internet can tell the sender that you opened the message. Blocked pictures can be loaded with one click.",
            _live.Choice(
            [
                ("block", "Ask every time"), ("known", "Load from people I know"), ("allow", "Always load"),
            ], () => Ctx.A("remoteImages", "known"), v => Set("remoteImages", v), "Pictures in messages", "reading-remote-images"),
            glyph: Glyphs.Picture,
            id: "reading-remote-images-card"));

        reading.Children.Add(SettingsUi.Card("After archiving or deleting", null,
            _live.Choice(
            [
                ("next", "Open the next (older) conversation"), ("previous", "Open the previous (newer) conversation"), ("list", "Go back to the list"),
            ], () => Ctx.A("afterArchive", "next"), v => Set("afterArchive", v), "After archiving or deleting", "reading-after-archive", minWidth: 260),
            glyph: Glyphs.Archive, id: "reading-after-archive-card"));

        reading.Children.Add(SettingsUi.Card("Split inbox",
            GeneralUi.CaptionWithLink("Shows your Inbox as tabs, such as People, Notifications and Newsletters.",
                "Choose the tabs", () => Ctx.Navigate("splits"), "reading-split-inbox-tabs"),
            _live.Switch(() => Ctx.ABool("splitInbox"), v => Ctx.SetAccountAsync("splitInbox", v), "Split inbox", "reading-split-inbox"),
            glyph: Glyphs.Of(0xE8A9), id: "reading-split-inbox-card"));

        reading.Children.Add(SettingsUi.Card("Screener", "Holds mail from first-time senders until you let them in.",
            _live.Switch(() => Ctx.ABool("screener"), v => Ctx.SetAccountAsync("screener", v), "Screener", "reading-screener"),
            glyph: Glyphs.Filter, id: "reading-screener-card"));

        var swipe = SettingsUi.Section(_page.Body, "Swiping", "On touch screens and in the phone app. Swiping does nothing with a mouse.", false, "reading-section-swiping");
        swipe.Children.Add(SettingsUi.Card("Swipe left", null,
            _live.Choice(Swipes, () => Ctx.A("swipeLeft", "archive"), v => Set("swipeLeft", v), "Swipe left", "reading-swipe-left"),
            glyph: Glyphs.Back, id: "reading-swipe-left-card"));
        swipe.Children.Add(SettingsUi.Card("Swipe right", null,
            _live.Choice(Swipes, () => Ctx.A("swipeRight", "read"), v => Set("swipeRight", v), "Swipe right", "reading-swipe-right"),
            glyph: Glyphs.Forward, id: "reading-swipe-right-card"));

        var send = SettingsUi.Section(_page.Body, "Sending", null, false, "reading-section-sending");
        // Each number becomes a value and label pair, so 0 gives ("0", "Off") and 5 gives ("5", "5
        // seconds").
        var undoOptions = new[] { 0, 5, 10, 20, 30 }
            .Select(n => (n.ToString(), n == 0 ? "Off" : $"{n} seconds")).ToArray();
        // The setting is stored as an int, so the getter turns the stored number (default 10) into
        // text to match an option, and the setter parses the picked option back. Every option
        // comes from the numbers above, so parsing succeeds.
        send.Children.Add(SettingsUi.Card("Undo send", "How long you have to take a message back.",
            _live.Choice(undoOptions,
                () => GeneralUi.Int(Ctx.Account, "undoSendSeconds", 10).ToString(),
                v => Ctx.SetAccountAsync("undoSendSeconds", int.Parse(v)), "Undo send", "reading-undo-send"),
            glyph: Glyphs.Undo, id: "reading-undo-send-card"));
        send.Children.Add(SettingsUi.Card("Default reply", "What the reply box under a conversation starts.",
            _live.Choice(
            [
                ("reply", "Reply"), ("replyAll", "Reply all"),
            ], () => Ctx.A("defaultReply", "reply"), v => Set("defaultReply", v), "Default reply", "reading-default-reply"),
            glyph: Glyphs.Reply, id: "reading-default-reply-card"));
        // The caption is recomputed on refresh, so choosing "enter" switches the text to the
        // Shift+Enter explanation.
        send.Children.Add(SettingsUi.Card("Send with", _live.Caption(() =>
                Ctx.A("sendShortcut", "mod+enter") == "enter"
                    ? "Enter sends; Shift+Enter starts a new line."
                    : "Enter starts a new line."),
            _live.Choice(
            [
                ("mod+enter", ShortcutModel.Display("mod+enter")),
                ("enter", ShortcutModel.Display("enter")),
            ], () => Ctx.A("sendShortcut", "mod+enter"), v => Set("sendShortcut", v), "Send with", "reading-send-with"),
            glyph: Glyphs.Send, id: "reading-send-with-card"));

        var kept = SettingsUi.Section(_page.Body, "Where your mail is kept", null, false, "reading-section-kept");
        // Any stored value other than "always", including the default "auto", shows the switch as
        // off, and turning it off writes "auto" back.
        kept.Children.Add(SettingsUi.Card("Keep a full copy of my mail on my Hub",
            "The apps on your devices get mail straight from your mail providers. Your Hub keeps your account, mailbox sign-ins and settings in sync and delivers instant notifications; it only fetches mail itself while you use the web app. Turn this on to have it keep a complete copy as well.",
            _live.Switch(() => Ctx.A("hubMailCopy", "auto") == "always",
                v => Set("hubMailCopy", v ? "always" : "auto"), "Keep a full copy of my mail on my Hub", "reading-hub-mail-copy"),
            glyph: Glyphs.Cloud, id: "reading-hub-mail-copy-card"));
    }
}

/*
 * Feeds bootstrap and change pages, deserialized through PosternJsonContext, into MailState, then
 * checks the mirror and the returned change summary. ApplyBootstrap comes first: it sets cursor 5
 * and the mailboxes and folders that later Apply calls update, and calling it again replaces that
 * state.
 */
using System.Text.Json;
using Postern.Core.Json;
using Postern.Core.State;

namespace Postern.Core.Tests;

public class MailStateTests
{
    [Fact]
    public void Bootstrap_then_changes_keep_the_mirror_in_step()
    {
        var ctx = PosternJsonContext.Default;
        var state = new MailState();
        state.ApplyBootstrap(JsonSerializer.Deserialize("""
            {"cursor":5,"hub":{},"user":{},"device":{"id":"d1"},"mailboxes":[{"id":"m1","email":"a@x"}],
             "folders":[{"id":"f1","mailboxId":"m1","role":"inbox"}],"spaces":[],"tags":[]}
            """, ctx.Bootstrap)!);

        // Deleting the folder removes it, and the message upsert records its thread t7. Deleting
        // this device's id, d1, flags sign-out.
        var summary = state.Apply(JsonSerializer.Deserialize("""
            {"cursor":9,"hasMore":false,"changes":[
              {"entity":"folder","op":"delete","id":"f1"},
              {"entity":"message","op":"upsert","id":"msg","data":{"id":"msg","threadId":"t7"}},
              {"entity":"device","op":"delete","id":"d1"}]}
            """, ctx.ChangesPage)!);

        Assert.Equal(9, state.Cursor);
        Assert.Null(state.Folder("f1"));
        Assert.Contains("t7", summary.ThreadIds);
        Assert.True(summary.SignedOut);
    }

    static MailState Booted(string folders) => Boot(new MailState(), folders);

    static MailState Boot(MailState state, string folders)
    {
        // In a $$ raw string, double braces interpolate folders and single braces stay literal
        // JSON. Both mailboxes share sortOrder 0, with m2 listed first.
        state.ApplyBootstrap(JsonSerializer.Deserialize($$"""
            {"cursor":5,"device":{"id":"d1"},"mailboxes":[{"id":"m2","email":"b@x","sortOrder":0},{"id":"m1","email":"A@x","sortOrder":0}],
             "folders":[{{folders}}],"spaces":[],"tags":[]}
            """, PosternJsonContext.Default.Bootstrap)!);
        return state;
    }

    [Fact]
    public void Unreadable_or_stale_changes_leave_the_mirror_alone()
    {
        var state = Booted("""{"id":"f1","mailboxId":"m1","name":"Inbox","role":"inbox"}""");

        // Cursor 3 is behind the mirror's 5, the folder data is not an object, d2 is not this
        // device, and robot is not a known entity.
        var summary = state.Apply(JsonSerializer.Deserialize("""
            {"cursor":3,"hasMore":false,"changes":[
              {"entity":"folder","op":"upsert","id":"f1","data":"garbled"},
              {"entity":"device","op":"delete","id":"d2"},
              {"entity":"invalidate","op":"upsert","id":"threads"},
              {"entity":"settings","op":"upsert","id":"account"},
              {"entity":"split","op":"upsert","id":"s1"},
              {"entity":"robot","op":"upsert","id":"r1"}]}
            """, PosternJsonContext.Default.ChangesPage)!);

        Assert.Equal(5, state.Cursor);
        Assert.Equal("Inbox", state.Folder("f1")!.Name);
        Assert.False(summary.SignedOut || summary.Navigation);
        // The invalidate, settings and split entries appear as refresh flags in the summary.
        Assert.True(summary.Threads && summary.Counts && summary.Settings && summary.Splits);
    }

    [Fact]
    public void The_sidebar_order_puts_system_folders_first_and_a_new_bootstrap_replaces_all()
    {
        var state = Booted("""
            {"id":"u2","mailboxId":"m1","name":"Zed","path":"Zed","sortOrder":0},
            {"id":"u1","mailboxId":"m1","name":"Alpha","path":"Alpha","sortOrder":0},
            {"id":"tr","mailboxId":"m1","role":"trash"},
            {"id":"in","mailboxId":"m1","role":"inbox"},
            {"id":"hid","mailboxId":"m1","role":"sent","hidden":true},
            {"id":"other","mailboxId":"m2","role":"inbox"}
            """);

        // Role folders come first (inbox before trash), then user folders by name. The hidden sent
        // folder and m2's inbox are left out.
        Assert.Equal(["in", "tr", "u1", "u2"], state.FoldersOf("m1").Select(f => f.Id));
        // m1 comes first despite the bootstrap order and the equal sortOrder.
        Assert.Equal(["m1", "m2"], state.Mailboxes.Select(m => m.Id));

        // A second bootstrap replaces the folder set, so u1 is gone.
        Boot(state, """{"id":"in","mailboxId":"m1","role":"inbox"}""");
        Assert.Null(state.Folder("u1"));
    }
}

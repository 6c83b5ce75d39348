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
}

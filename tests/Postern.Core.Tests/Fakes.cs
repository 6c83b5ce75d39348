using System.Net;

namespace Postern.Core.Tests;

/// <summary>An HttpMessageHandler that answers from a function and keeps each request with its body.</summary>
sealed class FakeHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string Body)> Seen { get; } = [];

    public static FakeHandler Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(_ => new HttpResponseMessage(status) { Content = new StringContent(json) });

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Seen.Add((request, request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct)));
        return answer(request);
    }
}

static class Wait
{
    /// <summary>The task's result, failing the test when it takes longer than five seconds.</summary>
    public static async Task<T> For<T>(Task<T> task)
    {
        Assert.Same(task, await Task.WhenAny(task, Task.Delay(5000)));
        return await task;
    }

    /// <summary>Polls until the condition holds, failing the test after five seconds.</summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 500 && !condition(); i++) await Task.Delay(10);
        Assert.True(condition());
    }
}

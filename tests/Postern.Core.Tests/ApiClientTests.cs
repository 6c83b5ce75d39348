/*
 * Checks the mail engine's HTTP client against a fake message handler that records each request
 * with its body and answers from canned JSON or a scripted function. Each test builds a client
 * from that handler, calls one typed or raw method, and then inspects the recorded request and the
 * parsed result or the PosternApiException raised. Together the tests pin down the URL layout,
 * headers, query escaping, the command wire form, the error mapping and the multipart upload
 * shape.
 */
using System.Net;
using System.Text.Json.Nodes;
using Postern.Core.Api;
using Postern.Core.Models;

namespace Postern.Core.Tests;

public class ApiClientTests
{
    /// <summary>
    /// The base URI carries a path and a query on purpose. The first test expects requests and the
    /// WebSocket URL to be built from the host root alone, so the '/ignored?x=1' part must not leak
    /// into request paths.
    /// </summary>
    static (PosternApiClient Api, FakeHandler Handler) Client(FakeHandler handler) =>
        (new PosternApiClient(new HttpClient(handler), new Uri("http://127.0.0.1:4100/ignored?x=1"), "tk"), handler);

    /// <summary>
    /// Shorthand for a handler that answers every request with the same JSON text and status, which
    /// defaults to 200.
    /// </summary>
    static (PosternApiClient Api, FakeHandler Handler) Client(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        Client(FakeHandler.Json(json, status));

    [Fact]
    public async Task Typed_reads_go_to_the_engine_root_with_the_token_and_client_kind()
    {
        var (api, h) = Client("""{"cursor":42,"mailboxes":[],"folders":[],"spaces":[],"tags":[]}""");

        var boot = await api.GetBootstrapAsync();

        // Seen holds the requests the fake handler recorded, in call order.
        var req = h.Seen[0].Request;
        Assert.Equal("http://127.0.0.1:4100/api/v1/sync/bootstrap", req.RequestUri!.ToString());
        Assert.Equal("Bearer tk", req.Headers.Authorization!.ToString());
        Assert.Equal("desktop", req.Headers.GetValues("X-MC-Client").Single());
        Assert.Equal("application/json", req.Headers.Accept.Single().MediaType);
        Assert.Equal(42, boot.Cursor);
        Assert.Equal("ws://127.0.0.1:4100/api/v1/ws", api.WebSocketUrl.ToString());
    }

    /// <summary>
    /// Each row gives a status, a body, the expected code and the expected message. A JSON error
    /// object supplies its code and message, and the message falls back to the code. A 401 with no
    /// body becomes 'unauthorized', other non-JSON failures become 'http_&lt;status&gt;', and a 200
    /// whose body is null or cut short becomes 'invalid_response'.
    /// </summary>
    [Theory]
    [InlineData(404, """{"error":{"code":"not_found","message":"No such thread"}}""", "not_found", "No such thread")]
    [InlineData(400, """{"error":{"code":"bad_cursor"}}""", "bad_cursor", "bad_cursor")]
    [InlineData(401, "", "unauthorized", "HTTP 401")]
    [InlineData(503, "<html>busy</html>", "http_503", "HTTP 503")]
    [InlineData(200, "null", "invalid_response", "Empty answer from the mail service.")]
    [InlineData(200, "{\"threads\":", "invalid_response", "Unexpected answer from the mail service.")]
    public async Task Failed_answers_become_named_errors(int status, string body, string code, string message)
    {
        var (api, _) = Client(body, (HttpStatusCode)status);
        var e = await Assert.ThrowsAsync<PosternApiException>(() => api.GetThreadAsync("t1"));
        Assert.Equal((code, message), (e.Code, e.Message));
        // Only the 401 row should mark the exception as unauthorized.
        Assert.Equal(status == 401, e.IsUnauthorized);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task An_engine_that_does_not_answer_is_a_network_error(bool timeout)
    {
        // A cancelled request and a refused connection must both map to code 'network' with a null
        // status, because no HTTP answer arrived.
        var (api, _) = Client(new FakeHandler(_ => throw (timeout ? new TaskCanceledException() : new HttpRequestException("refused"))));
        var e = await Assert.ThrowsAsync<PosternApiException>(() => api.GetCountsAsync());
        Assert.Equal(("network", null), (e.Code, e.Status));
    }

    [Fact]
    public async Task Commands_go_in_one_batch_in_their_wire_form()
    {
        var (api, h) = Client("""{"results":[{"id":"a","ok":true}],"events_cursor":12}""");

        // Ids are set with 'with' so the serialized batch is predictable. The expected JSON shows
        // the command order is kept, each kind adds only its own fields, and a null snooze time is
        // written as "when":null.
        var result = await api.SendCommandsAsync([
            MailCommand.Move(["t1"], "f9") with { Id = "a" },
            MailCommand.Snooze(["t2"], null) with { Id = "b" },
            MailCommand.Tag(["t3"], "g1", false) with { Id = "c" },
        ]);

        Assert.Equal("http://127.0.0.1:4100/api/v1/commands", h.Seen[0].Request.RequestUri!.ToString());
        Assert.Equal("""{"commands":[{"id":"a","type":"thread.move","threadIds":["t1"],"folderId":"f9"},""" +
                     """{"id":"b","type":"thread.snooze","threadIds":["t2"],"when":null},""" +
                     """{"id":"c","type":"thread.tag","threadIds":["t3"],"value":false,"tagId":"g1"}]}""", h.Seen[0].Body);
        // The answer's events_cursor surfaces as Cursor.
        Assert.Equal(12, result.Cursor);
        Assert.True(result.Results[0].Ok);
    }

    [Fact]
    public async Task Query_strings_leave_out_empty_filters_and_escape_the_rest()
    {
        var (api, h) = Client("""{"threads":[],"nextCursor":""}""");

        // Space is empty and Split and Mailbox are unset. The expected path shows that empty and
        // null filters are dropped, while ':', '&', '/' and the space are percent-escaped.
        await api.GetThreadsAsync(new ThreadListQuery { View = "inbox", Q = "from:a&b", Space = "", Cursor = "c/1", Limit = 50 });
        await api.GetCountsAsync(space: null, mailbox: "m 1");

        Assert.Equal("/api/v1/threads?view=inbox&q=from%3Aa%26b&cursor=c%2F1&limit=50", h.Seen[0].Request.RequestUri!.PathAndQuery);
        Assert.Equal("/api/v1/counts?mailbox=m%201", h.Seen[1].Request.RequestUri!.PathAndQuery);
    }

    [Fact]
    public async Task The_last_page_of_conversations_ends_the_list_with_no_cursor()
    {
        var (api, _) = Client("""{"threads":[],"nextCursor":""}""");

        // EndingInNull turns an empty nextCursor from the server into null, so a caller can stop
        // paging on null. A real cursor such as 'c2' passes through unchanged.
        Assert.Null((await api.GetThreadsAsync(new ThreadListQuery { View = "inbox" })).EndingInNull().NextCursor);
        Assert.Equal("c2", new ThreadPage { NextCursor = "c2" }.EndingInNull().NextCursor);
    }

    [Fact]
    public async Task A_missing_attachment_reads_as_null_and_a_present_one_as_its_bytes()
    {
        // Routes by path: a request ending in '/gone' gets a 404 with no content, and every other
        // request gets three bytes.
        var (api, _) = Client(new FakeHandler(r => r.RequestUri!.AbsolutePath.EndsWith("/gone")
            ? new HttpResponseMessage(HttpStatusCode.NotFound)
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent([1, 2, 3]) }));

        // Here a 404 yields null instead of the exception the typed reads raise.
        Assert.Null(await api.GetAttachmentAsync("m", "gone"));
        Assert.Equal([1, 2, 3], await api.GetAttachmentAsync("m", "a1"));
    }

    [Fact]
    public async Task A_notification_thread_resolves_by_its_normalized_message_id()
    {
        var (api, h) = Client("""{"thread_id":"t-real","message_id":"m"}""");

        // The expected query shows the header value trimmed, stripped of its angle brackets and
        // lower-cased before escaping, so '  <AbC@x>  ' is sent as abc%40x.
        var id = await api.ResolveNotificationThreadAsync("t-old", "  <AbC@x>  ", TimeSpan.Zero);

        Assert.Equal("t-real", id);
        Assert.Equal("/api/v1/threads/lookup?messageIdHeader=abc%40x", h.Seen[0].Request.RequestUri!.PathAndQuery);
    }

    [Fact]
    public async Task A_refused_lookup_falls_back_to_the_notifications_own_thread_at_once()
    {
        // Even with a 30-second TimeSpan argument, a 403 gives the fallback id straight away and
        // only one request is recorded.
        var (api, h) = Client("""{"error":{"code":"forbidden"}}""", HttpStatusCode.Forbidden);
        Assert.Equal("t-old", await api.ResolveNotificationThreadAsync("t-old", "<a@x>", TimeSpan.FromSeconds(30)));
        Assert.Single(h.Seen);
    }

    [Fact]
    public async Task Raw_json_calls_pass_bodies_through_and_read_an_empty_answer_as_null()
    {
        // The canned answer is only whitespace, and the raw call reads it as null.
        var (api, h) = Client("  ");
        Assert.Null(await api.SendJsonAsync(HttpMethod.Put, "/api/v1/settings", new JsonObject { ["theme"] = "dark" }));
        Assert.Equal(HttpMethod.Put, h.Seen[0].Request.Method);
        Assert.Equal("""{"theme":"dark"}""", h.Seen[0].Body);
    }

    [Fact]
    public async Task Suggestions_without_an_insert_are_dropped()
    {
        // The list mixes a valid entry, an entry with no insert and a bare number. Only the first
        // survives, and its label defaults to the insert text.
        var (api, _) = Client("""{"suggestions":[{"kind":"from","insert":"from:ann"},{"kind":"x","label":"No insert"},7]}""");
        var list = await api.SuggestAsync("ann");
        Assert.Equal([new("from", "from:ann", "from:ann")], list);
    }

    [Fact]
    public async Task Uploads_are_multipart_with_the_inline_flag_only_when_set()
    {
        var (api, h) = Client("""{"id":"u1"}""");
        // The given content type is not a valid media type, so the part falls back to
        // application/octet-stream. The inline flag adds its own form field here because it is
        // true.
        var answer = await api.UploadAsync(new MemoryStream([65]), "a.png", "not a type", inline: true);

        Assert.Equal("u1", (string?)answer!["id"]);
        var body = h.Seen[0].Body;
        Assert.Contains("name=file; filename=a.png", body);
        Assert.Contains("Content-Type: application/octet-stream", body);
        Assert.Contains("name=inline", body);
    }
}

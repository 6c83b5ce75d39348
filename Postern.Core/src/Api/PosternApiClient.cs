/*
 * Wraps an injected HttpClient in one method per call to the local mail hub's `/api/v1` routes.
 * Every request is built by NewRequest, which adds the bearer token, a JSON Accept and the
 * client-kind header. It is then sent through SendRawAsync, which turns transport failures and
 * timeouts into a PosternApiException with code "network". A reply that is not a success becomes
 * the same exception type through ErrorFromAsync and ErrorFromBody. Typed calls deserialize with
 * source-generated JsonTypeInfo, untyped calls return JsonNode trees, and downloads stream into a
 * stream the caller supplies.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using Postern.Core.Commands;
using Postern.Core.Json;
using Postern.Core.Models;
using Postern.Core.Search;
using System.Runtime.CompilerServices;

namespace Postern.Core.Api;

/// <summary>
/// The http client. One method per documented <c>/api/v1/*</c> endpoint.
///
/// <para>
/// The hub's documented JSON uses camelCase keys, and the one error shape is
/// <c>{"error": {"code","message"}}</c> (200 for document results, 4xx/5xx for
/// everything else, including 401). Desktop clients identify themselves with
/// <c>X-MC-Client: desktop</c>.
/// </para>
/// </summary>
public sealed class PosternApiClient
{
    /// <summary>
    /// Sent as the X-MC-Client header value on every request, from NewRequest.
    /// </summary>
    public const string ClientKind = "desktop";

    /// <summary>
    /// Injected and shared; nothing in this class disposes it.
    /// </summary>
    private readonly HttpClient _http;

    public PosternApiClient(HttpClient http, Uri baseUrl, string token)
    {
        _http = http;
        BaseUrl = new Uri(baseUrl.GetLeftPart(UriPartial.Authority));
        Token = token;
    }

    public Uri BaseUrl { get; }

    /// <summary>
    /// Attached as the Bearer credential on every request.
    /// </summary>
    public string Token { get; }

    /// <summary>
    /// The instant-updates socket (`GET /api/v1/ws`). Same host, `wss` when
    /// the mail service is on an encrypted transport.
    /// </summary>
    public Uri WebSocketUrl =>
        new UriBuilder(BaseUrl) { Scheme = BaseUrl.Scheme == "https" ? "wss" : "ws", Path = "/api/v1/ws" }.Uri;

    // ---- Documented endpoints ----

    public Task<HubInfo> GetInfoAsync(CancellationToken ct = default) =>
        SendAsync(HttpMethod.Get, "/api/v1/info", null, PosternJsonContext.Default.HubInfo, ct);

    public Task<Bootstrap> GetBootstrapAsync(CancellationToken ct = default) =>
        SendAsync(HttpMethod.Get, "/api/v1/sync/bootstrap", null, PosternJsonContext.Default.Bootstrap, ct);

    /// <summary>
    /// Cursor and limit are numbers, so they go into the query without escaping.
    /// </summary>
    public Task<ChangesPage> GetChangesAsync(long cursor, int limit = 1000, CancellationToken ct = default) =>
        SendAsync(
            HttpMethod.Get,
            $"/api/v1/sync/changes?cursor={cursor}&limit={limit}",
            null,
            PosternJsonContext.Default.ChangesPage,
            ct);

    /// <summary>
    /// Unwraps the list from its wrapper object; a JSON null body throws invalid_response in
    /// SendAsync before the property is read.
    /// </summary>
    public async Task<List<Mailbox>> GetMailboxesAsync(CancellationToken ct = default) =>
        (await SendAsync(HttpMethod.Get, "/api/v1/mailboxes", null, PosternJsonContext.Default.MailboxList, ct)).Mailboxes;

    public async Task<List<Folder>> GetFoldersAsync(CancellationToken ct = default) =>
        (await SendAsync(HttpMethod.Get, "/api/v1/folders", null, PosternJsonContext.Default.FolderList, ct)).Folders;

    public async Task<List<Space>> GetSpacesAsync(CancellationToken ct = default) =>
        (await SendAsync(HttpMethod.Get, "/api/v1/spaces", null, PosternJsonContext.Default.SpaceList, ct)).Spaces;

    public Task<Counts> GetCountsAsync(string? space = null, string? mailbox = null, CancellationToken ct = default)
    {
        // Only non-empty filters are added; for example space "a b" with mailbox "m1" gives
        // "/api/v1/counts?space=a%20b&mailbox=m1", and two empty filters give the bare path.
        var query = new List<string>();
        if (!string.IsNullOrEmpty(space))
        {
            query.Add("space=" + Uri.EscapeDataString(space));
        }

        if (!string.IsNullOrEmpty(mailbox))
        {
            query.Add("mailbox=" + Uri.EscapeDataString(mailbox));
        }

        var path = "/api/v1/counts" + (query.Count > 0 ? "?" + string.Join("&", query) : "");
        return SendAsync(HttpMethod.Get, path, null, PosternJsonContext.Default.Counts, ct);
    }

    /// <summary>
    /// The "?" is appended whatever ToQueryString returns.
    /// </summary>
    public Task<ThreadPage> GetThreadsAsync(ThreadListQuery query, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Get, "/api/v1/threads?" + query.ToQueryString(), null, PosternJsonContext.Default.ThreadPage, ct);

    public Task<ThreadDetail> GetThreadAsync(string threadId, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Get, "/api/v1/threads/" + Uri.EscapeDataString(threadId), null, PosternJsonContext.Default.ThreadDetail, ct);

    public Task<MessageBody> GetMessageBodyAsync(
        string messageId,
        string? remote = null,
        CancellationToken ct = default)
    {
        var path = "/api/v1/messages/" + Uri.EscapeDataString(messageId) + "/body";
        // Only these two values are forwarded; any other value, null included, sends no remote
        // parameter.
        if (remote is "load" or "block")
        {
            path += "?remote=" + remote;
        }

        return SendAsync(HttpMethod.Get, path, null, PosternJsonContext.Default.MessageBody, ct);
    }

    public Task<CheckMailResult> CheckMailAsync(string? mailboxId = null, CancellationToken ct = default)
    {
        var body = JsonSerializer.Serialize(new CheckMailRequest { MailboxId = mailboxId }, PosternJsonContext.Default.CheckMailRequest);
        return SendAsync(HttpMethod.Post, "/api/v1/mailboxes/check", body, PosternJsonContext.Default.CheckMailResult, ct);
    }

    public async Task DownloadAttachmentAsync(
        string attachmentId,
        System.IO.Stream destination,
        CancellationToken ct = default)
    {
        // The id is escaped so that characters such as "/" stay inside one path segment.
        using var req = NewRequest(HttpMethod.Get, "/api/v1/attachments/" + Uri.EscapeDataString(attachmentId) + "?download=1", null);
        // Removes the JSON Accept that NewRequest added, so this binary download sends no Accept
        // header at all.
        req.Headers.Accept.Clear();
        // ResponseHeadersRead lets the status be checked before any of the body is read, and the
        // body is then streamed rather than buffered by HttpClient.
        using var res = await SendRawAsync(req, ct, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
        {
            throw await ErrorFromAsync(res, ct).ConfigureAwait(false);
        }

        // The destination is neither flushed nor disposed here; the caller owns it.
        await using var body = await res.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await body.CopyToAsync(destination, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// An attachment's bytes, for a preview; null when the engine no longer has it. The message id
    /// says where it came from; the engine's attachment ids are unique on their own.
    /// </summary>
    public async Task<byte[]?> GetAttachmentAsync(string messageId, string attachmentId, CancellationToken ct = default)
    {
        // The whole attachment is held in memory before it is copied out by ToArray.
        using var buffer = new System.IO.MemoryStream();
        try
        {
            await DownloadAttachmentAsync(attachmentId, buffer, ct).ConfigureAwait(false);
        }
        catch (PosternApiException ex) when (ex.Status == HttpStatusCode.NotFound)
        {
            // Only a 404 maps to null; every other failure propagates as thrown.
            return null;
        }
        return buffer.ToArray();
    }

    /// <summary>A POST with no body whose answer carries nothing to read.</summary>
    public Task PostEmptyAsync(string path, CancellationToken ct = default) =>
        SendJsonAsync(HttpMethod.Post, path, body: null, ct);

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        // Sent raw so the reply body is never parsed; any 2xx status counts as success.
        using var req = NewRequest(HttpMethod.Post, "/api/v1/auth/logout", null);
        using var res = await SendRawAsync(req, ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
        {
            throw await ErrorFromAsync(res, ct).ConfigureAwait(false);
        }
    }

    // ---- Plumbing ----

    private HttpRequestMessage NewRequest(HttpMethod method, string path, string? jsonBody)
    {
        // An absolute path replaces BaseUrl's path, and any query string inside it is kept.
        var req = new HttpRequestMessage(method, new Uri(BaseUrl, path));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // TryAddWithoutValidation adds the custom header without the typed header parsers checking
        // its format.
        req.Headers.TryAddWithoutValidation("X-MC-Client", ClientKind);
        if (jsonBody != null)
        {
            // Callers that send no body pass null, so GET requests carry no content.
            req.Content = new StringContent(jsonBody, System.Text.Encoding.UTF8, "application/json");
        }

        return req;
    }

    private async Task<HttpResponseMessage> SendRawAsync(
        HttpRequestMessage req,
        CancellationToken ct,
        HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        try
        {
            // The token is passed to HttpClient, so the caller's cancellation stops the send or
            // the header read.
            return await _http.SendAsync(req, completion, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            // A null status marks "no reply at all"; ResolveNotificationThreadAsync treats that as
            // worth retrying.
            throw new PosternApiException(null, "network", "The mail service on this computer did not answer.", ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // A TaskCanceledException without the caller's token cancelled comes from HttpClient's
            // own timeout; a cancellation the caller asked for falls through unchanged.
            throw new PosternApiException(null, "network", "The mail service on this computer did not answer in time.", ex);
        }
    }

    private async Task<T> SendAsync<T>(
        HttpMethod method,
        string path,
        string? jsonBody,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type,
        CancellationToken ct)
    {
        // Request and response are disposed when the call ends, after the body has been fully
        // read.
        using var req = NewRequest(method, path, jsonBody);
        using var res = await SendRawAsync(req, ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
        {
            throw await ErrorFromAsync(res, ct).ConfigureAwait(false);
        }

        // Read as bytes so the UTF-8 payload is deserialized without first building a string.
        var bytes = await res.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        try
        {
            // A body of literal JSON null deserializes to null and is reported as an empty answer.
            return JsonSerializer.Deserialize(bytes, type)
                   ?? throw new PosternApiException(res.StatusCode, "invalid_response", "Empty answer from the mail service.");
        }
        catch (JsonException ex)
        {
            // Malformed JSON on a success status, kept distinct from the hub's own error codes.
            throw new PosternApiException(res.StatusCode, "invalid_response", "Unexpected answer from the mail service.", ex);
        }
    }

    internal static async Task<PosternApiException> ErrorFromAsync(HttpResponseMessage res, CancellationToken ct)
    {
        // Stays empty if the body cannot be read, so ErrorFromBody falls back to the status code.
        var body = "";
        try
        {
            body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
        }

        return ErrorFromBody(res.StatusCode, body);
    }

    public static PosternApiException ErrorFromBody(HttpStatusCode status, string body)
    {
        try
        {
            // An empty or non-JSON body throws JsonException and reaches the fallback below.
            var err = JsonSerializer.Deserialize(body, PosternJsonContext.Default.ApiErrorBody)?.Error;
            // A code is required; a missing message falls back to the code, and Details are
            // carried across as given.
            if (err != null && !string.IsNullOrEmpty(err.Code))
            {
                return new PosternApiException(
                    status,
                    err.Code,
                    string.IsNullOrEmpty(err.Message) ? err.Code : err.Message)
                { Details = err.Details };
            }
        }
        catch (JsonException)
        {
            // Not a Postern error body.
        }

        // For example, 401 gives code "unauthorized" and 503 gives "http_503", both with the
        // message "HTTP 503"-style text.
        return new PosternApiException(
            status,
            status == HttpStatusCode.Unauthorized ? "unauthorized" : $"http_{(int)status}",
            $"HTTP {(int)status}");
    }

    /// <summary>
    /// The content endpoints outside the typed schema. Raw JSON out, raw JSON
    /// body in; same error shape. The caller owns the exact shapes.
    /// </summary>
    public async Task<JsonNode?> SendJsonAsync(
        HttpMethod method,
        string path,
        JsonNode? body = null,
        CancellationToken ct = default)
    {
        // A null body means no request content; otherwise the node is sent as compact JSON.
        using var req = NewRequest(method, path, body?.ToJsonString());
        using var res = await SendRawAsync(req, ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
        {
            throw await ErrorFromAsync(res, ct).ConfigureAwait(false);
        }

        var text = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // An empty or whitespace reply, such as a 204, returns null, so PostEmptyAsync succeeds on
        // replies with no body.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        try
        {
            // A reply of the literal "null" also parses to null.
            return JsonNode.Parse(text);
        }
        catch (JsonException ex)
        {
            throw new PosternApiException(res.StatusCode, "invalid_response", "Unexpected answer from the mail service.", ex);
        }
    }

    public Task<JsonNode?> GetJsonAsync(string path, CancellationToken ct = default) =>
        SendJsonAsync(HttpMethod.Get, path, body: null, ct);

    /// <summary>
    /// `GET /api/v1/search/suggest?q=` -> the live suggestions, as the hub
    /// ranked them.
    /// </summary>
    public async Task<List<SearchSuggestion>> SuggestAsync(string q, CancellationToken ct = default)
    {
        // The query text is escaped so that "&", "=" and spaces stay inside q.
        var data = await GetJsonAsync("/api/v1/search/suggest?q=" + Uri.EscapeDataString(q), ct).ConfigureAwait(false);
        var list = new List<SearchSuggestion>();
        // A missing or non-array "suggestions" gives an empty list, and entries that are not
        // objects are skipped.
        if (data?["suggestions"] is JsonArray arr)
        {
            foreach (var node in arr)
            {
                if (node is not JsonObject obj)
                {
                    continue;
                }

                var kind = (string?)obj["kind"] ?? "";
                var label = (string?)obj["label"] ?? "";
                var insert = (string?)obj["insert"] ?? "";
                // Entries without insert text are dropped, and an empty label shows the insert
                // text; for example {"kind":"from","insert":"from:x"} is listed with the label
                // "from:x".
                if (insert.Length > 0)
                {
                    list.Add(new SearchSuggestion(kind, label.Length > 0 ? label : insert, insert));
                }
            }
        }

        return list;
    }

    /// <summary>
    /// Resolves a notification's thread: by Message-ID header, retried
    /// briefly because the header is assigned at ingest and the
    /// notification can beat the indexing.
    /// </summary>
    public async Task<string> ResolveNotificationThreadAsync(
        string threadId,
        string messageIdHeader,
        TimeSpan wait,
        CancellationToken ct = default)
    {
        // Without a header there is nothing to look up, so the given id comes back at once.
        if (string.IsNullOrEmpty(messageIdHeader))
        {
            return threadId;
        }

        // Normalizes the header for the lookup; for example " <ABC@Host> " becomes "abc@host".
        var header = messageIdHeader.Trim().TrimStart('<').TrimEnd('>').Trim().ToLowerInvariant();
        // The deadline is fixed once, so a zero wait allows exactly one attempt.
        var deadline = DateTimeOffset.UtcNow + wait;
        while (true)
        {
            try
            {
                var data = await GetJsonAsync("/api/v1/threads/lookup?messageIdHeader=" + Uri.EscapeDataString(header), ct).ConfigureAwait(false);
                // The reply key is snake_case here; a missing or empty id falls back to the given
                // thread id.
                var id = (string?)data?["thread_id"];
                return id is { Length: > 0 } ? id : threadId;
            }
            catch (PosternApiException ex)
            {
                // Retries only on "not_found" (the message is not indexed yet), on no reply at all
                // (null status), or on 5xx other than 501; any other error falls back at once.
                var transient = ex.Code == "not_found"
                                || ex.Status is null
                                || ex.Status is >= HttpStatusCode.InternalServerError
                                       and not HttpStatusCode.NotImplemented;
                // Past the deadline the method falls back to the given id instead of throwing.
                if (!transient || DateTimeOffset.UtcNow >= deadline)
                {
                    return threadId;
                }
            }

            // Attempts are at least 500 ms apart, so a 2-second wait gives roughly four or five
            // tries; cancelling ct ends the wait by throwing.
            await Task.Delay(500, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Typed read helper. Endpoints whose answer has no typed DTO use
    /// <see cref="SendJsonAsync(HttpMethod,string,JsonNode,CancellationToken)"/>
    /// instead.
    /// </summary>
    public Task<T> GetAsync<T>(
        string path,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type,
        CancellationToken ct = default) =>
        SendAsync(HttpMethod.Get, path, null, type, ct);

    /// <summary>
    /// Queues every command of a batch in one request (`POST
    /// /api/v1/commands`).
    /// </summary>
    public Task<CommandBatchResult> SendCommandsAsync(IEnumerable<MailCommand> commands, CancellationToken ct = default)
    {
        // Each command serializes itself through ToJson, and the array is built before sending;
        // empty input sends {"commands":[]}.
        var body = new JsonObject { ["commands"] = new JsonArray(commands.Select(c => c.ToJson()).ToArray()) };
        return SendAsync(
            HttpMethod.Post,
            "/api/v1/commands",
            body.ToJsonString(),
            PosternJsonContext.Default.CommandBatchResult,
            ct);
    }

    /// <summary>
    /// Raw content read: the reply is streamed to the destination.
    /// </summary>
    public async Task DownloadAsync(string path, System.IO.Stream destination, CancellationToken ct = default)
    {
        using var req = NewRequest(HttpMethod.Get, path, null);
        req.Headers.Accept.Clear();
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*"));
        using var res = await SendRawAsync(req, ct, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
        {
            throw await ErrorFromAsync(res, ct).ConfigureAwait(false);
        }

        // Copies the whole reply and leaves the destination open.
        await res.Content.CopyToAsync(destination, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// `POST /api/v1/uploads` (multipart, field `file`). <c>inline</c> marks
    /// it for a body <c>cid:</c>.
    /// </summary>
    public async Task<JsonNode?> UploadAsync(
        System.IO.Stream content,
        string filename,
        string contentType,
        bool inline,
        CancellationToken ct = default)
    {
        // No JSON body is passed; the multipart content is attached below.
        using var req = NewRequest(HttpMethod.Post, "/api/v1/uploads", null);
        // Disposing req disposes this content too, and StreamContent disposes the caller's stream
        // with it.
        var multipart = new MultipartFormDataContent();
        var part = new StreamContent(content);
        // An unparseable content type is sent as application/octet-stream.
        part.Headers.ContentType = MediaTypeHeaderValue.TryParse(contentType, out var ct2)
            ? ct2
            : new MediaTypeHeaderValue("application/octet-stream");
        // The filename travels in the part's Content-Disposition.
        multipart.Add(part, "file", filename);
        if (inline)
        {
            multipart.Add(new StringContent("1"), "inline");
        }

        req.Content = multipart;
        using var res = await SendRawAsync(req, ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
        {
            throw await ErrorFromAsync(res, ct).ConfigureAwait(false);
        }

        // The reply is returned untyped for the caller to read.
        return JsonNode.Parse(await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
    }
}

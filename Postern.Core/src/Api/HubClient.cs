/*
 * Talks to a hub's two open endpoints used during sign-in: reading which sign-in methods it
 * offers, and trading a redirect code plus PKCE verifier for a client token. Both requests follow
 * the same path. Edge headers are attached only when EdgeHeaders.For allows them for the hub's
 * origin, and SendAsync turns transport failures into a "network" PosternApiException.
 * ThrowIfGateway runs before the status check so that redirects get their own codes. Other
 * non-success statuses go to PosternApiClient.ErrorFromAsync, and bodies that do not parse become
 * named exceptions.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Postern.Core.Auth;
using Postern.Core.Json;
using Postern.Core.Models;

namespace Postern.Core.Api;

/// <summary>The endpoints the login *flow* needs — both open, both authenticate themselves.</summary>
public sealed class HubClient
{
    /// <summary>
    /// Supplied by the caller and never disposed here.
    /// </summary>
    private readonly HttpClient http;

    public HubClient(HttpClient http)
    {
        this.http = http;
    }

    /// <summary>Which sign-in methods the hub takes. Open.</summary>
    public async Task<HubInfo> GetInfoAsync(
        Uri hub,
        IReadOnlyDictionary<string, string>? edgeHeaders = null,
        CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, new Uri(hub, "/api/v1/info"));
        req.Headers.TryAddWithoutValidation("Accept", "application/json");
        AddEdge(req, hub, edgeHeaders);
        using var res = await SendAsync(req, ct).ConfigureAwait(false);
        // Must come before the success check: a 3xx is not success and would otherwise reach
        // ErrorFromAsync as a generic failure.
        ThrowIfGateway(req.RequestUri!, res);
        if (!res.IsSuccessStatusCode)
        {
            throw await PosternApiClient.ErrorFromAsync(res, ct).ConfigureAwait(false);
        }

        var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try
        {
            var info = JsonSerializer.Deserialize(body, PosternJsonContext.Default.HubInfo);
            // Throwing JsonException routes a parsed but unusable body (null, ApiVersion 0, no
            // Auth) into the same "not_a_hub" catch as unparsable JSON.
            if (info is null || info.ApiVersion < 1 || info.Auth is null)
            {
                throw new JsonException("not HubInfo");
            }

            return info;
        }
        catch (JsonException e)
        {
            throw new PosternApiException(res.StatusCode, "not_a_hub",
                "This address answers, but it is not a Postern Hub.", e);
        }
    }

    /// <summary>
    /// Exchanges the redirect code for a client token, sending the PKCE verifier as proof.
    /// </summary>
    public async Task<AuthResult> ExchangeAppTokenAsync(
        Uri hub,
        string code,
        string codeVerifier,
        IReadOnlyDictionary<string, string>? redirectEdgeHeaders,
        CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(hub, "/api/v1/auth/app-token"));
        req.Headers.TryAddWithoutValidation("Accept", "application/json");
        // EdgeHeaders reserves this name, so no edge header added later can carry it.
        req.Headers.TryAddWithoutValidation("X-MC-Client", "desktop");
        req.Content = new StringContent(
            JsonSerializer.Serialize(new AppTokenRequest(code, codeVerifier), PosternJsonContext.Default.AppTokenRequest),
            Encoding.UTF8,
            "application/json");
        AddEdge(req, hub, redirectEdgeHeaders);
        using var res = await SendAsync(req, ct).ConfigureAwait(false);
        ThrowIfGateway(req.RequestUri!, res);
        if (!res.IsSuccessStatusCode)
        {
            throw await PosternApiClient.ErrorFromAsync(res, ct).ConfigureAwait(false);
        }

        var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        AuthResult result;
        try
        {
            // A JSON literal null deserializes to null despite the null-forgiving operator; the
            // check below handles that case.
            result = JsonSerializer.Deserialize(body, PosternJsonContext.Default.AuthResult)!;
        }
        catch (JsonException e)
        {
            throw new PosternApiException(res.StatusCode, "invalid_response",
                "Your Hub answered, but not with a sign-in.", e);
        }

        if (result is null || string.IsNullOrEmpty(result.Token))
        {
            throw new PosternApiException(res.StatusCode, "invalid_response",
                "Your Hub answered, but without a sign-in for this computer. Update your Hub and try again.");
        }

        // Prefer the headers the claim response returned; fall back to the ones
        // snapshotted from the redirect.
        var usableEdgeHeaders = EdgeHeaders.Usable(result.EdgeHeaders) ?? EdgeHeaders.Usable(redirectEdgeHeaders);

        // If neither header set passes validation, the result carries null, so unvalidated headers
        // from the response never reach the caller.
        return result with { EdgeHeaders = usableEdgeHeaders };
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        try
        {
            // Each method wraps its call to this in a using block; the caller owns and disposes
            // the response.
            return await http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException e)
        {
            throw new PosternApiException(null, "network",
                "Your Hub could not be reached. Check the address and your connection.", e);
        }
        catch (TaskCanceledException e) when (!ct.IsCancellationRequested)
        {
            // The filter separates an HttpClient timeout from the caller's own cancellation; the
            // latter propagates unchanged as TaskCanceledException.
            throw new PosternApiException(null, "network", "Your Hub did not answer in time.", e);
        }
    }

    private static void AddEdge(HttpRequestMessage req, Uri hub, IReadOnlyDictionary<string, string>? headers)
    {
        // Returns null unless the hub is https and the request has the hub's authority, so a null
        // result means no edge headers are added.
        var edge = EdgeHeaders.For(req.RequestUri!, hub, headers);
        if (edge is null)
        {
            return;
        }

        foreach (var (name, value) in edge)
        {
            // Names and values were already checked by EdgeHeaders.IsValid, which is why
            // validation is skipped here.
            req.Headers.TryAddWithoutValidation(name, value);
        }
    }

    /// <summary>
    /// A gateway (Cloudflare Access) answering a request is something the desktop can
    /// explain: this hub is behind a login this machine has no token for. Only a redirect
    /// to another origin, or a same-origin redirect onto Access's login path, counts.
    /// </summary>
    public static bool IsGatewayRedirect(Uri request, HttpStatusCode status, Uri? location)
    {
        // Only 300–399 responses with a Location header can qualify; anything else is not a
        // gateway.
        if ((int)status is < 300 or > 399 || location is null)
        {
            return false;
        }

        var target = location.IsAbsoluteUri ? location : new Uri(request, location);

        return !string.Equals(target.Authority, request.Authority, StringComparison.OrdinalIgnoreCase) ||
               target.AbsolutePath.StartsWith("/cdn-cgi/access/", StringComparison.Ordinal);
    }

    private static void ThrowIfGateway(Uri request, HttpResponseMessage res)
    {
        // Checked first so that a proven gateway gets the specific "gateway" code before the
        // generic redirect test below.
        if (IsGatewayRedirect(request, res.StatusCode, res.Headers.Location))
        {
            throw new PosternApiException(res.StatusCode, "gateway",
                "Your Hub is protected by an access gateway (Cloudflare Access) that turned this computer away. " +
                "Whoever runs your Hub needs to check its service token.");
        }

        // Any other redirect points at a misconfigured address, not a proven gateway.
        if ((int)res.StatusCode is >= 300 and <= 399)
        {
            throw new PosternApiException(res.StatusCode, "redirect",
                "Your Hub's address redirects somewhere else. Enter the address you use in the browser.");
        }
    }
}

/*
 * Tests hub sign-in. HubAddress turns a typed address into an http or https origin and an id, Pkce
 * and AppLogin build the browser login URL, and ParseRedirect checks the app-scheme callback
 * against the expected state before reading its code. HubClient then exchanges that code and the
 * verifier for a token, forwarding any edge headers that came on the redirect. EdgeHeaders limits
 * which extra headers are accepted and where they are sent, and FakeHandler's Seen list records
 * each request with its body.
 */
using System.Net;
using System.Text;
using Postern.Core.Api;
using Postern.Core.Auth;

namespace Postern.Core.Tests;

public class SignInTests
{
    /// <summary>
    /// Default hub origin, also used as the hub that edge headers belong to.
    /// </summary>
    static readonly Uri Hub = new("https://hub.example.com");

    [Theory]
    [InlineData("hub.example.com", "https://hub.example.com/")]
    [InlineData(" http://hub.example.com:8080/login?x=1 ", "http://hub.example.com:8080/")]
    [InlineData("ftp://hub.example.com", null)]
    [InlineData("https://me:pw@hub.example.com", null)]
    [InlineData("hub .example.com", null)]
    public void Typed_addresses_become_http_origins_or_nothing(string typed, string? origin)
    {
        // Spaces, path and query are dropped and a bare host gets https. Other schemes, embedded
        // credentials or a space in the host give null.
        Assert.Equal(origin, HubAddress.Normalize(typed)?.ToString());
    }

    [Fact]
    public void A_hub_id_names_host_and_port_and_keeps_schemes_apart()
    {
        var id = HubAddress.IdFor(new Uri("https://hub.example.com:8443"));
        Assert.Matches("^hub.example.com-8443-[0-9a-f]{8}$", id);
        // The id ends in eight hex digits, and the http and https origins of the same host must
        // give different ids.
        Assert.NotEqual(HubAddress.IdFor(new Uri("http://hub.example.com")), HubAddress.IdFor(Hub));
    }

    [Fact]
    public void Pkce_challenge_is_the_S256_of_its_verifier()
    {
        // RFC 7636, appendix B.
        Assert.Equal("E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM", Pkce.ChallengeFor("dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXk"));
        var p = Pkce.Create();
        // A new verifier is 43 characters, and neither it nor the state may hold +, / or =, so
        // both fit in a URL without escaping.
        Assert.Equal(43, p.Verifier.Length);
        Assert.Equal(Pkce.ChallengeFor(p.Verifier), p.Challenge);
        Assert.DoesNotMatch("[+/=]", p.Verifier + p.State);
    }

    [Fact]
    public void The_login_url_carries_the_challenge_and_escapes_every_value()
    {
        var pkce = new Pkce("v", "ch", "st");
        // The hub's path and query are discarded and DeviceName trims the name. The expected URL
        // shows every value percent-encoded, spaces as %20 and & as %26.
        var url = AppLogin.LoginUrl(new Uri("https://hub.example.com/some/path?q=1"), pkce, AppLogin.DeviceName(" Ann & Co "));
        Assert.Equal("https://hub.example.com/app-login?redirect_uri=postern%3A%2F%2Fauth&state=st&code_challenge=ch" +
                     "&code_challenge_method=S256&client=desktop&device_name=Postern%20on%20Ann%20%26%20Co", url.AbsoluteUri);
    }

    [Theory]
    [InlineData("https://evil.example/auth?state=s&code=c", "invalid")]
    [InlineData("postern://authority?state=s&code=c", "invalid")]
    [InlineData("postern://auth?state=x&code=c", "state_mismatch")]
    [InlineData("postern://auth?state=s&error=access_denied", "access_denied access_denied")]
    [InlineData("postern://auth?state=s&error=server_error&error_description=Hub+is+down", "invalid Hub is down")]
    [InlineData("postern://auth?state=s&code=", "invalid")]
    [InlineData("MAILCLIENT://auth/?state=s&code=c1&code=c2#frag", "code c1")]
    public void Redirects_are_matched_to_this_sign_in_before_their_code_is_read(string url, string outcome)
    {
        // Each result is flattened to text. A wrong host or scheme is invalid, state is checked
        // before the code, and an error without a description repeats its code as the message. An
        // empty code is invalid, while scheme case, a trailing slash and a fragment are tolerated,
        // and the first of two codes is taken.
        var text = AppLogin.ParseRedirect(url, "s") switch
        {
            AuthRedirect.Success s => "code " + s.Code,
            AuthRedirect.Failure f => (f.Error + " " + f.Message).Trim(),
            _ => "",
        };
        Assert.Equal(outcome, text);
    }

    /// <summary>
    /// Encodes JSON as base64 with the URL-safe alphabet and no padding, the form the redirect's
    /// edge parameter carries.
    /// </summary>
    static string Edge(string json) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public async Task The_code_is_exchanged_with_the_verifier_and_the_redirect_edge_headers()
    {
        var redirect = (AuthRedirect.Success)AppLogin.ParseRedirect(
            "postern://auth?state=s&code=c1&edge=" + Edge("""{"CF-Access-Client-Id":"abc"}"""), "s");
        var handler = FakeHandler.Json("""{"token":"T","user":{"id":"u"},"device":{"id":"d"}}""");

        // The edge headers decoded from the redirect are sent with the exchange and also kept on
        // the returned result.
        var auth = await new HubClient(new HttpClient(handler)).ExchangeAppTokenAsync(Hub, redirect.Code, "verifier", redirect.EdgeHeaders);

        var (req, body) = handler.Seen[0];
        Assert.Equal("https://hub.example.com/api/v1/auth/app-token", req.RequestUri!.ToString());
        Assert.Equal("""{"code":"c1","code_verifier":"verifier"}""", body);
        // Every exchange names the client as desktop in its own header.
        Assert.Equal("desktop", req.Headers.GetValues("X-MC-Client").Single());
        Assert.Equal("abc", req.Headers.GetValues("CF-Access-Client-Id").Single());
        Assert.Equal("T", auth.Token);
        Assert.Equal("abc", auth.EdgeHeaders!["CF-Access-Client-Id"]);
    }

    [Theory]
    [InlineData(200, """{"token":""}""", null, "invalid_response")]
    [InlineData(400, """{"error":{"code":"invalid_grant","message":"Expired"}}""", null, "invalid_grant")]
    [InlineData(302, "", "https://team.cloudflareaccess.com/login", "gateway")]
    [InlineData(302, "", "/cdn-cgi/access/login", "gateway")]
    [InlineData(302, "", "/elsewhere", "redirect")]
    public async Task A_failed_exchange_names_its_cause(int status, string body, string? location, string code)
    {
        // Builds a reply with the given status, body and optional Location. A 302 to a gateway
        // login page maps to gateway and any other redirect to redirect. An empty token maps to
        // invalid_response, and a JSON error body maps to its own code.
        var handler = new FakeHandler(_ =>
        {
            var res = new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body) };
            if (location != null) res.Headers.Location = new Uri(location, UriKind.RelativeOrAbsolute);
            return res;
        });
        var e = await Assert.ThrowsAsync<PosternApiException>(() =>
            new HubClient(new HttpClient(handler)).ExchangeAppTokenAsync(Hub, "c", "v", null));
        Assert.Equal(code, e.Code);
    }

    [Fact]
    public async Task An_unreachable_hub_is_a_network_failure()
    {
        var handler = new FakeHandler(_ => throw new HttpRequestException("refused"));
        var e = await Assert.ThrowsAsync<PosternApiException>(() => new HubClient(new HttpClient(handler)).GetInfoAsync(Hub));
        // A transport exception becomes a PosternApiException with code network and no status.
        Assert.Equal(("network", null), (e.Code, e.Status));
    }

    [Theory]
    [InlineData("""{"name":"Home","apiVersion":1,"auth":{"password":true}}""", null)]
    [InlineData("""{"name":"Home","apiVersion":0,"auth":{}}""", "not_a_hub")]
    [InlineData("""<!doctype html>""", "not_a_hub")]
    public async Task Hub_info_must_look_like_a_hub(string body, string? code)
    {
        var client = new HubClient(new HttpClient(FakeHandler.Json(body)));
        var e = await Record.ExceptionAsync(() => client.GetInfoAsync(Hub));
        // Record.ExceptionAsync gives null on success, so an expected null code means the hub was
        // accepted.
        Assert.Equal(code, (e as PosternApiException)?.Code);
    }

    [Theory]
    [InlineData("CF-Access-Client-Id", "abc", true)]
    [InlineData("Authorization", "x", false)]
    [InlineData("Sec-Fetch-Site", "x", false)]
    [InlineData("X-Proof", "a\r\nb", false)]
    public void Edge_headers_never_replace_what_the_app_sends(string name, string value, bool valid)
    {
        // Headers the app sets itself, fetch metadata headers and values containing line breaks
        // are refused.
        Assert.Equal(valid, EdgeHeaders.IsValid(new Dictionary<string, string> { [name] = value }));
    }

    [Fact]
    public void Edge_headers_go_only_to_the_https_hub_they_came_from()
    {
        var h = new Dictionary<string, string> { ["X-Proof"] = "1" };
        // The same dictionary instance comes back for a wss request to the hub's host. Another
        // host, a plain http hub or a plain http target get null.
        Assert.Same(h, EdgeHeaders.For(new Uri("wss://hub.example.com/api/v1/ws"), Hub, h));
        Assert.Null(EdgeHeaders.For(new Uri("https://other.example.com/x"), Hub, h));
        Assert.Null(EdgeHeaders.For(new Uri("wss://hub.example.com/x"), new Uri("http://hub.example.com"), h));
        Assert.Null(EdgeHeaders.For(new Uri("http://hub.example.com/x"), Hub, h));
    }
}

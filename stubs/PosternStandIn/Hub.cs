// Part of PosternStandIn (see Program.cs): the Hub's side of the desktop sign-in.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using Postern.Core.Auth;
using Postern.Core.Json;
using Postern.Core.Models;

namespace Postern.StandIn;

/// <summary>
/// The Hub as HubClient and AppLogin use it. There is no password page: /app-login approves the
/// one configured user at once and sends the browser back with a single-use code, which only the
/// PKCE verifier of its challenge turns into a token.
/// </summary>
internal static class Hub
{
    private sealed record Grant(string Challenge, string DeviceName, string Client, DateTimeOffset Expires);

    public static Task<int> RunAsync(Dictionary<string, string> options)
    {
        var app = Serve.Build(options.GetValueOrDefault("listen"));
        var ctx = PosternJsonContext.Default;
        var started = DateTimeOffset.UtcNow;
        var name = options.GetValueOrDefault("name") ?? "Stand-in Hub";
        var user = UserFrom(options.GetValueOrDefault("user") ?? Environment.UserName + "@localhost", started);
        var grants = new ConcurrentDictionary<string, Grant>();

        app.MapGet("/api/v1/info", () => Serve.Json(new HubInfo
        {
            Name = name,
            Version = typeof(Hub).Assembly.GetName().Version?.ToString() ?? "",
            ApiVersion = 1,
            Capabilities = [],
            Auth = new HubAuthInfo { Password = true, Registration = "closed" },
            WebPushPublicKey = "",
        }, ctx.HubInfo));

        app.MapGet("/app-login", (HttpRequest req) =>
        {
            var q = req.Query;
            string redirect = q["redirect_uri"].ToString(), state = q["state"].ToString();
            // Only the app's own redirect is ever followed; anything else gets an error page.
            if (!AppLogin.IsAuthRedirect(redirect))
            {
                return Results.Content("redirect_uri is not the Postern app's redirect.", "text/plain", statusCode: 400);
            }
            if (state.Length == 0 || q["code_challenge"].ToString().Length == 0 || q["code_challenge_method"] != "S256")
            {
                return Results.Redirect(With(redirect, ("error", "invalid_request"),
                    ("error_description", "A state and an S256 code challenge are required."), ("state", state)));
            }

            var code = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
            grants[code] = new Grant(q["code_challenge"].ToString(),
                q["device_name"].ToString() is { Length: > 0 } device ? device : "Unnamed device",
                q["client"].ToString(), DateTimeOffset.UtcNow.AddMinutes(5));
            return Results.Redirect(With(redirect, ("code", code), ("state", state)));
        });

        app.MapPost("/api/v1/auth/app-token", async (HttpRequest req) =>
        {
            AppTokenRequest? body;
            try
            {
                body = await JsonSerializer.DeserializeAsync(req.Body, ctx.AppTokenRequest);
            }
            catch (JsonException)
            {
                body = null;
            }
            if (body is null || string.IsNullOrEmpty(body.Code) || string.IsNullOrEmpty(body.CodeVerifier))
            {
                return Serve.Error(400, "bad_request", "Send {code, code_verifier}.");
            }
            // A code is used up by its first exchange, right or wrong.
            if (!grants.TryRemove(body.Code, out var grant) || grant.Expires < DateTimeOffset.UtcNow)
            {
                return Serve.Error(400, "invalid_grant", "This sign-in code is unknown, used or expired.");
            }
            if (Pkce.ChallengeFor(body.CodeVerifier) != grant.Challenge)
            {
                return Serve.Error(400, "invalid_grant", "The code verifier does not match the code challenge.");
            }

            var now = DateTimeOffset.UtcNow;
            var device = new Device
            {
                Id = "dev_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6)),
                Name = grant.DeviceName,
                Client = req.Headers["X-MC-Client"].ToString() is { Length: > 0 } client ? client : grant.Client,
                Platform = "",
                CreatedAt = now,
                LastSeenAt = now,
                LastIp = req.HttpContext.Connection.RemoteIpAddress?.ToString() ?? "",
                Current = true,
            };
            return Serve.Json(new AuthResult { User = user, Device = device, Token = Mint(user, device) }, ctx.AuthResult);
        });

        return Serve.RunAsync(app, url => new EngineReadyLine { Event = "ready", Url = url });
    }

    /// <summary>
    /// The Hub's token for a device: "pst1.", the user and device it was issued to, and a random
    /// part. The engine stand-in reads who it serves from it (<see cref="Holder"/>).
    /// </summary>
    private static string Mint(User user, Device device) =>
        "pst1." + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(
            new AuthResult { User = user, Device = device }, PosternJsonContext.Default.AuthResult))
        + "." + Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(24));

    /// <summary>The user and device a token of this Hub was issued to; null for any other token.</summary>
    public static AuthResult? Holder(string? token)
    {
        var parts = (token ?? "").Split('.');
        if (parts.Length != 3 || parts[0] != "pst1")
        {
            return null;
        }
        try
        {
            var who = JsonSerializer.Deserialize(Base64Url.DecodeFromChars(parts[1]), PosternJsonContext.Default.AuthResult);
            return who is { User.Id.Length: > 0, Device.Id.Length: > 0 } ? who : null;
        }
        catch (Exception e) when (e is FormatException or JsonException)
        {
            return null;
        }
    }

    private static User UserFrom(string text, DateTimeOffset createdAt)
    {
        var address = new MailAddress(text);
        return new User
        {
            Id = "usr_" + Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(address.Address.ToLowerInvariant())))[..12],
            Email = address.Address,
            Name = address.DisplayName,
            Role = "owner",
            CreatedAt = createdAt,
        };
    }

    private static string With(string uri, params (string Key, string Value)[] query) =>
        uri + (uri.Contains('?') ? "&" : "?") + string.Join("&", query.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value)));
}

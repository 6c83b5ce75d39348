using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Postern.App.Services;

/// <summary>The signed-in account: everything deep needs to launch a client without asking again.</summary>
public sealed record Account(Uri Hub, string HubName, string Token, Dictionary<string, string>? EdgeHeaders, int EnginePort);

public static class AccountStore
{
    /// <summary>Entropy for DPAPI - "checked in, don't steal" rather than a secret.</summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("app.postern.windows.account.v1");

    /// <summary>Unreadable is no account, so the app goes back through the sign-in form.</summary>
    public static Account? Load()
    {
        try
        {
            // A missing file is the signed-out state, not an error.
            if (!File.Exists(AppPaths.Account)) return null;
            var f = JsonSerializer.Deserialize<AccountFile>(File.ReadAllText(AppPaths.Account), StoreJson.Default.AccountFile);
            // A file without hub or token counts as no account.
            if (f is null || string.IsNullOrEmpty(f.Hub) || string.IsNullOrEmpty(f.Token)) return null;
            var token = Unprotect(f.Token);
            var headers = string.IsNullOrEmpty(f.EdgeHeaders) ? null : Unprotect(f.EdgeHeaders);
            return new Account(new Uri(f.Hub), f.HubName ?? "", token,
                headers is null ? null : JsonSerializer.Deserialize<Dictionary<string, string>>(headers, StoreJson.Default.DictionaryStringString),
                f.EnginePort);
        }
        catch (Exception e) when (e is IOException or JsonException or CryptographicException or UriFormatException or FormatException)
        {
            // Only the exception type is logged, so no token or header text reaches the log.
            Log.Info($"account: could not read the saved sign-in: {e.GetType().Name}");
            return null;
        }
    }

    public static void Save(Account a)
    {
        Directory.CreateDirectory(AppPaths.Root);
        var f = new AccountFile
        {
            // No path and no query survives a round trip through the stored file.
            Hub = a.Hub.GetLeftPart(UriPartial.Authority),
            HubName = a.HubName,
            Token = Protect(a.Token),
            EdgeHeaders = a.EdgeHeaders is { Count: > 0 } ? Protect(JsonSerializer.Serialize(a.EdgeHeaders, StoreJson.Default.DictionaryStringString)) : null,
            EnginePort = a.EnginePort,
        };
        // Writing to a side file and then moving it over means a crash mid-write leaves the old
        // file intact instead of a truncated one.
        var tmp = AppPaths.Account + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(f, StoreJson.Default.AccountFile));
        File.Move(tmp, AppPaths.Account, overwrite: true);
    }

    /// <summary>Absence already is the "signed out" state: load treats both alike.</summary>
    public static void Delete()
    {
        // Deleting a missing file does not throw; other I/O failures are swallowed too, so
        // sign-out never fails.
        try { File.Delete(AppPaths.Account); } catch (IOException) { }
    }

    /// <returns>Base64 with no line breaks.</returns>
    private static string Protect(string s) => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(s), Entropy, DataProtectionScope.CurrentUser));
    /// <summary>
    /// CurrentUser scope means a file copied to another user or machine fails here and reads as
    /// signed out.
    /// </summary>
    private static string Unprotect(string s) => Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(s), Entropy, DataProtectionScope.CurrentUser));
}

/// <summary>The file on disk.</summary>
public sealed record AccountFile
{
    public string Hub { get; init; } = "";
    public string? HubName { get; init; }
    public string Token { get; init; } = "";
    public string? EdgeHeaders { get; init; }
    public int EnginePort { get; init; }
}

/*
 * Immutable records describing a hub, its sign-in options, a user and a device. Every property is
 * init-only, and most strings default to "" so that unset values read as empty rather than null.
 * Records compare member by member.
 */
namespace Postern.Core.Models;

public sealed record HubInfo
{
    public string Name { get; init; } = "";
    public string Version { get; init; } = "";
    public int ApiVersion { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, so two HubInfo values with identical
    /// capabilities are equal only if they share the same list. Init-only does not stop the list's
    /// contents from changing.
    /// </summary>
    public List<string> Capabilities { get; init; } = [];

    public bool SetupRequired { get; init; }
    /// <summary>
    /// Being nullable, this keeps an unset value distinct from false.
    /// </summary>
    public bool? SetupCodeRequired { get; init; }
    public string? PublicUrl { get; init; }
    /// <summary>
    /// Defaults to a new HubAuthInfo, so an unset Auth has both flags false, Oidc null and
    /// Registration "".
    /// </summary>
    public HubAuthInfo Auth { get; init; } = new();
    public string WebPushPublicKey { get; init; }

    /// <summary>
    /// These nullable members stay null unless set.
    /// </summary>
    public string? Mode { get; init; }
    public string? HubUrl { get; init; }
    public string? EngineVersion { get; init; }
    public bool? HubOnline { get; init; }
    public int? PendingChanges { get; init; }
}

public sealed record HubAuthInfo
{
    public bool Password { get; init; }
    public bool Passkeys { get; init; }
    public OidcInfo? Oidc { get; init; }
    public string Registration { get; init; } = "";
}

public sealed record OidcInfo
{
    public string Name { get; init; } = "";
}

public sealed record User
{
    public string Id { get; init; } = "";
    public string Email { get; init; } = "";
    public string Name { get; init; } = "";
    public string Role { get; init; } = "";
    public bool TotpEnabled { get; init; }
    public int PasskeyCount { get; init; }
    /// <summary>
    /// When unset, this holds default(DateTimeOffset), the minimum value with a zero offset.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; }
}

public sealed record Device
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Client { get; init; } = "";
    public string Platform { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset LastSeenAt { get; init; }
    public string LastIp { get; init; }
    public bool Current { get; init; }
    public bool PushEnabled { get; init; }
}

namespace Postern.Core.Models;

/// <summary>One participant of a message.</summary>
public sealed record Address
{
    public Address() { }

    public Address(string email, string? name = null)
    {
        Email = email;
        Name = name ?? "";
    }

    /// <summary>
    /// Defaults are empty rather than null, so Display never returns null for a record built
    /// without values.
    /// </summary>
    public string Name { get; init; } = "";
    public string Email { get; init; } = "";

    /// <summary>The text to show in a chip or list: the display name when there is one,
    /// otherwise the bare email.</summary>
    public string Display =>
        string.IsNullOrWhiteSpace(Name) ? Email : Name;
}

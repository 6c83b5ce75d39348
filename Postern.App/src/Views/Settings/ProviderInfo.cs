/*
 * Holds a provider's descriptive strings in one immutable record.
 */
namespace Postern.App.Views.Settings;

/// <summary>
/// Prefer is params, so trailing string arguments fill it, and none gives an empty array.
/// </summary>
internal sealed record ProviderInfo(string Id, string Name, string Examples, string Field, string Placeholder, params string[] Prefer);

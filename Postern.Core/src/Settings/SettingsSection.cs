/*
 * An immutable record describing one settings section; AdminOnly defaults to false, Keywords to
 * empty, and Capability to null.
 */
using System.Text.Json.Nodes;

namespace Postern.Core.Settings;

public sealed record SettingsSection(string Id, string Label, string Group, string Glyph, bool AdminOnly = false, string Keywords = "", string? Capability = null);

/*
 * Immutable, init-only data for a non-message list row, with visibilities computed from its
 * fields.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;

namespace Postern.App.Views;

/// <summary>A list row that isn't a message — a sample, a reply or a failure.</summary>
public sealed class SpecialRow
{
    public bool Failed { get; init; }

    public Visibility ErrorVisibility => Failed ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Detail visibility follows the Error text alone, independent of Failed.
    /// </summary>
    public Visibility DetailVisibility => string.IsNullOrWhiteSpace(Error) ? Visibility.Collapsed : Visibility.Visible;

    public string AutomationName => $"{Title}, {Subtitle}, {Meta}";

    /// <summary>
    /// Returns the same text as AutomationName, so anything that renders the row as a string shows
    /// that summary.
    /// </summary>
    public override string ToString() => AutomationName;

    public string Id { get; init; } = "";

    public string Kind { get; init; } = "";

    public JsonObject Json { get; init; } = new JsonObject();

    public string Title { get; init; } = "";

    public string Subtitle { get; init; } = "";

    public string Meta { get; init; } = "";

    public string Glyph { get; init; } = "";

    public string Error { get; init; } = "";
}

namespace Postern.App.Views.Compose;

/// <summary>The inline marks the compose format bar puts on or takes off the selection
/// (<see cref="ComposeEditor.Toggle"/>).</summary>
internal enum FormatPen
{
    Strong,
    Em,
    Underline,
    Strike,
}

namespace Postern.App.Views.Compose;

/// <summary>
/// Snapshot of toggle state at the current selection.
/// </summary>
internal sealed record FormatState(
    bool Bold,
    bool Italic,
    bool Underline,
    bool Strike,
    bool Bullets,
    bool Numbers,
    bool Quote,
    bool Link);

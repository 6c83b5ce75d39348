namespace Postern.App.Views;

/// <summary>
/// A word from a compose window for the mail page's note bar, after the window has gone:
/// <paramref name="Text"/>, shown as a problem when <paramref name="Hazard"/>, for
/// <paramref name="Ms"/> milliseconds (0: the bar's own time), with an optional action button.
/// </summary>
public sealed record ComposeNotice(
    string Text,
    bool Hazard,
    int Ms,
    string? ActionLabel = null,
    Func<Task>? Action = null)
{
    public bool Error => Hazard;
}

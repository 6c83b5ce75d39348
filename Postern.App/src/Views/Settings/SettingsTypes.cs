namespace Postern.App.Views.Settings;

/// <summary>A page that opens at a place inside itself: "devices/pair", "rules/{id}", "admin/users".</summary>
public interface ISettingsTarget
{
    void OpenTarget(string target);
}

/// <summary>How a settings button looks (SettingsUi.Button).</summary>
public enum ButtonKind
{
    Standard,
    Accent,
    Subtle,
    Danger,
}

/// <summary>The colour word of a badge or a status line.</summary>
public enum Tone
{
    Neutral,
    Accent,
    Success,
    Warning,
    Danger,
}

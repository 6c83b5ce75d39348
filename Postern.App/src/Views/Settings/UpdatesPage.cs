/*
 * Shows the running version and the updater's current state, with one action control for each
 * state. It also offers two preferences: automatic checks and the update channel. Each preference
 * writes DesktopSettings and then calls SettingsChanged on the updater. Render reads
 * Updater.Current every time and is subscribed to its Changed event through Hook, so the status
 * text and action follow the updater as it moves between states.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Postern.App.Services.Desktop;
using Postern.App.Services.Updates;

namespace Postern.App.Views.Settings;

/// <summary>Settings → Updates: the running version, what the updater is doing, and the two preferences.</summary>
public sealed class UpdatesPage : SettingsPage
{
    /// <summary>
    /// These three controls are built once; Render only replaces their text or content.
    /// </summary>
    private readonly TextBlock _status = SettingsUi.Caption("");
    private readonly ContentControl _action = new() { IsTabStop = false, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _header = new() { Style = SettingsUi.StyleRes("BodyTextBlockStyle"), TextWrapping = TextWrapping.Wrap };

    public UpdatesPage(SettingsContext ctx) : base(ctx)
    {
        var page = NewPage("Updates", "Postern updates itself in the background. A new version installs when you restart Postern.");
        var updater = Updater.Current;

        var status = SettingsUi.Section(page.Body, id: "updates-section");
        AutomationProperties.SetAutomationId(_status, "updates-status");
        // A polite live region lets screen readers announce each new status line without
        // interrupting.
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);
        AutomationProperties.SetAutomationId(_header, "updates-version");
        status.Children.Add(SettingsUi.Card(_header, _status, _action, Glyphs.Of(0xE777), "updates-card"));

        var options = SettingsUi.Section(page.Body, "Options", id: "updates-options");
        var auto = SettingsUi.Toggle(DesktopSettings.AutoUpdate, v =>
        {
            DesktopSettings.AutoUpdate = v;
            updater.SettingsChanged();
        }, "Check for updates automatically", "updates-auto");
        // The toggle is disabled when the updater is Off. This is read once at construction, not
        // in Render, so it reflects the state when the page was built.
        auto.IsEnabled = updater.State != UpdateState.Off;
        options.Children.Add(SettingsUi.Card("Check for updates automatically", "When Postern starts and every 30 minutes.", auto, Glyphs.Of(0xE895), "updates-auto-card"));

        var channel = SettingsUi.Choice(
            [("stable", "Stable"), ("beta", "Beta")],
            DesktopSettings.UpdateChannel,
            v =>
            {
                DesktopSettings.UpdateChannel = v;
                updater.SettingsChanged();
            },
            "Update channel",
            "updates-channel",
            140);
        channel.IsEnabled = updater.State != UpdateState.Off;
        options.Children.Add(SettingsUi.Card("Update channel", "Beta gets new versions first. They may still have rough edges.", channel, Glyphs.Of(0xE7C1), "updates-channel-card"));

        // Hook pairs the subscribe with its unsubscribe. The direct Render call fills the card
        // before the first Changed event arrives.
        Hook(() => updater.Changed += Render, () => updater.Changed -= Render);
        Render();
    }

    // ---------------------------------------------------------------------------------------------------------------------
    // Rendering
    // ---------------------------------------------------------------------------------------------------------------------

    private static string When(DateTimeOffset? t) => t is not { } at
        ? ""
        : at.Date == DateTimeOffset.Now.Date ? at.ToString("t", System.Globalization.CultureInfo.CurrentCulture) : at.ToString("g", System.Globalization.CultureInfo.CurrentCulture);

    private void Render()
    {
        var updater = Updater.Current;

        _header.Text = "Postern " + Updater.CurrentVersion;

        // Only UpToDate and Failed append this. When prints just the time for a check made today,
        // and the date and time otherwise.
        var checked_ = updater.LastChecked is { } at ? " Last checked " + When(at) + "." : "";
        // In Downloading, Progress is a fraction from 0 to 1, which also matches the progress
        // bar's range. P0 turns 0.42 into about "42 %", depending on culture.
        _status.Text = updater.State switch
        {
            UpdateState.Off => updater.OffReason ?? "",
            UpdateState.Idle => DesktopSettings.AutoUpdate ? "Postern looks for updates every 30 minutes." : "Automatic checks are off.",
            UpdateState.Checking => "Checking for updates…",
            UpdateState.UpToDate => "You're up to date." + checked_,
            UpdateState.Downloading => $"Downloading Postern {updater.NewVersion}… {updater.Progress:P0}",
            UpdateState.Ready => $"Postern {updater.NewVersion} is ready. It installs when you restart or quit Postern." +
                (updater.Problem is { } warn ? " " + warn : ""),
            UpdateState.Available => $"Postern {updater.NewVersion} is available. This copy wasn't installed with the Postern installer, so it can't update itself.",
            UpdateState.Failed => $"{updater.Problem ?? "The update check didn't work."}{checked_}",
            _ => "",
        };

        // Off shows no action. Idle, UpToDate, Failed and any other state fall through to the
        // check button.
        _action.Content = updater.State switch
        {
            UpdateState.Off => null,
            UpdateState.Checking => SettingsUi.WithId(SettingsUi.Spinner(20), "updates-checking"),
            UpdateState.Downloading => SettingsUi.WithId(new ProgressBar { Width = 160, Minimum = 0, Maximum = 1, Value = updater.Progress, VerticalAlignment = VerticalAlignment.Center }, "updates-progress", "Download progress"),
            UpdateState.Ready => SettingsUi.Button("Restart to update", updater.RestartToUpdate, ButtonKind.Accent, null, "updates-restart"),
            UpdateState.Available => SettingsUi.Button("Download", () => Ctx.OpenUrl(updater.DownloadUrl), id: "updates-download"),
            _ => CheckButton(updater),
        };
    }

    private static Button CheckButton(Updater updater)
    {
        var button = SettingsUi.Button("Check for updates", () => updater.CheckAsync(), id: "updates-check");
        // The button is disabled while a check is already running. Because Render runs again on
        // Changed, it re-enables once IsChecking clears.
        button.IsEnabled = !updater.IsChecking;
        return button;
    }
}

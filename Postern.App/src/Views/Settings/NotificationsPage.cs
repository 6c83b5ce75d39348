/*
 * Builds the notifications settings page, which has two groups of settings. Account-wide rules are
 * notify mode, quiet hours and phone previews. Device-level settings are local notifications,
 * sound, the default mail app, background running and open at login. Until settings are loaded, a
 * spinner stands in, and the first SettingsChanged that finds them loaded builds the page. Later
 * changes only call Refresh on the LiveSettings the controls were registered with. The
 * default-mail-app state comes from the registry. After MakeDefault sends the user to the Windows
 * picker, each window activation checks it again and toasts once it has taken effect.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using Postern.App.Services.Desktop;
using Postern.Core.Settings;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;

namespace Postern.App.Views.Settings;

public sealed class NotificationsPage : SettingsPage
{
    private readonly PageBuilder _page;
    private readonly LiveSettings _live = new();
    private readonly ContentControl _defaultControl = new() { IsTabStop = false, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _defaultDesc = SettingsUi.Caption("");
    /// <summary>
    /// Set at the start of Build, so OnSettings builds at most once and afterwards only refreshes.
    /// </summary>
    private bool _built;
    private TextBlock? _deviceName;
    /// <summary>
    /// Null means not checked yet, which RenderDefault shows as a spinner; CheckDefault fills it in
    /// during Build.
    /// </summary>
    private bool? _isDefault;
    /// <summary>
    /// True after MakeDefault opened Windows settings. It changes the caption and button label and
    /// makes OnActivated check again. It is cleared once the success toast has been shown.
    /// </summary>
    private bool _askedSystem;

    public NotificationsPage(SettingsContext ctx) : base(ctx)
    {
        _page = NewPage("Notifications", "Your Hub delivers notifications to all your devices, so they all follow the same rules.");
        Hook(() => Ctx.SettingsChanged += OnSettings, () => Ctx.SettingsChanged -= OnSettings);
        Hook(() => Ctx.Window.Activated += OnActivated, () => Ctx.Window.Activated -= OnActivated);
        // The spinner placeholder is removed by the Clear at the start of Build.
        if (Ctx.SettingsLoaded)
            Build();
        else
            _page.Body.Children.Add(SettingsUi.Spinner());
    }

    private void OnSettings()
    {
        // Change events before the page exists are ignored unless settings have now loaded, in
        // which case they trigger the first Build.
        if (!_built)
        {
            if (Ctx.SettingsLoaded)
                Build();
            return;
        }
        _live.Refresh();
    }

    /// <summary>
    /// A missing or malformed quietHours object still yields usable values. Enabled defaults to
    /// false, and a start or end that fails IsTime falls back to 22:00 or 07:00.
    /// </summary>
    private (bool Enabled, string Start, string End) Quiet()
    {
        var q = Ctx.Account["quietHours"] as JsonObject;
        var start = RuleModel.Str(q, "start");
        var end = RuleModel.Str(q, "end");
        return (RuleModel.Bool(q, "enabled", false),
            SettingsValidation.IsTime(start) ? start : "22:00",
            SettingsValidation.IsTime(end) ? end : "07:00");
    }

    /// <summary>
    /// Writes the whole object on every change, so the other two fields are resent from the current
    /// values. The save is not awaited.
    /// </summary>
    private void SetQuiet(bool enabled, string start, string end) =>
        _ = Ctx.SetAccountAsync("quietHours", new JsonObject { ["enabled"] = enabled, ["start"] = start, ["end"] = end });

    /// <summary>
    /// Expects "HH:mm" text: the first two characters are hours and the rest after the colon are
    /// minutes, so "07:30" becomes 7h30m. Callers pass only values from Quiet, which are checked or
    /// defaulted.
    /// </summary>
    private static TimeSpan ToSpan(string hhmm) =>
        new(int.Parse(hhmm[..2]), int.Parse(hhmm[3..]), 0);

    /// <summary>
    /// Zero-pads both parts, so 7h5m becomes "07:05", the same form ToSpan reads back.
    /// </summary>
    private static string ToText(TimeSpan t) => $"{t.Hours:00}:{t.Minutes:00}";

    /// <summary>
    /// The explicit "12h" and "24h" settings win. Any other value looks at the current culture's
    /// short time pattern, where 'H' is the 24-hour specifier. For example, "HH:mm" gives
    /// 24HourClock and "h:mm tt" gives 12HourClock.
    /// </summary>
    private string Clock() => Ctx.A("timeFormat", "system") switch
    {
        "12h" => "12HourClock",
        "24h" => "24HourClock",
        _ => System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains('H')
            ? "24HourClock" : "12HourClock",
    };

    private TimePicker TimeBox(bool isStart, string name, string id)
    {
        var tp = new TimePicker
        {
            MinuteIncrement = 1,
            ClockIdentifier = Clock(),
            SelectedTime = ToSpan(isStart ? Quiet().Start : Quiet().End),
            MinWidth = 0,
        };
        SettingsUi.WithId(tp, id, name);

        // Raised while the refresh closure sets the time in code, so the change handler doesn't
        // write that value back to the account.
        var quiet = false;
        tp.SelectedTimeChanged += (s, e) =>
        {
            if (quiet || e.NewTime is not { } span)
                return;
            var text = ToText(span);
            if (!SettingsValidation.IsTime(text))
                return;
            var now = Quiet();
            // Skips the write when the picked time already matches the stored one, such as when
            // the picker reports the value it was just given.
            if ((isStart ? now.Start : now.End) == text)
                return;
            if (isStart)
                SetQuiet(now.Enabled, text, now.End);
            else
                SetQuiet(now.Enabled, now.Start, text);
        };

        // On each refresh, the stored time and clock format are read again, and the picker is
        // touched only when either differs.
        _live.Add(() =>
        {
            var want = ToSpan(isStart ? Quiet().Start : Quiet().End);
            var clock = Clock();
            if (tp.SelectedTime == want && tp.ClockIdentifier == clock)
                return;
            quiet = true;
            tp.ClockIdentifier = clock;
            tp.SelectedTime = want;
            quiet = false;
        });
        return tp;
    }

    private void Build()
    {
        _built = true;
        // Removes the loading spinner added by the constructor.
        _page.Body.Children.Clear();

        var what = SettingsUi.Section(_page.Body, "What to notify", id: "notifications-section-what");
        what.Children.Add(SettingsUi.Card("Notify me about", null,
            _live.Choice([("all", "All new mail"), ("vip", "VIPs only"), ("none", "Nothing")],
                () => Ctx.A("notifyMode", "all"),
                v => _ = Ctx.SetAccountAsync("notifyMode", v),
                "Notify me about", "notifications-mode", minWidth: 200),
            Glyphs.Bell, "notifications-mode-card"));

        var quietTimes = SettingsUi.HStack(8,
            TimeBox(true, "Quiet hours start", "notifications-quiet-start"),
            SettingsUi.Caption("–"),
            TimeBox(false, "Quiet hours end", "notifications-quiet-end"));
        // The start and end pickers are shown only while quiet hours are enabled.
        _live.Visible(quietTimes, () => Quiet().Enabled);
        var quietSwitch = _live.Switch(() => Quiet().Enabled, v =>
        {
            var q = Quiet();
            SetQuiet(v, q.Start, q.End);
        }, "Quiet hours", "notifications-quiet");
        what.Children.Add(SettingsUi.Card("Quiet hours",
            _live.Caption(() => { var q = Quiet(); return q.Enabled ? $"No notifications between {q.Start} and {q.End}." : "Pause notifications at night."; }),
            SettingsUi.HStack(16, quietTimes, quietSwitch),
            Glyphs.Of(0xE708), "notifications-quiet-card"));

        what.Children.Add(SettingsUi.Card("Show sender and subject on phones",
            "Notifications for phones travel through Apple or Google. Off sends only “New mail”.",
            _live.Switch(() => Ctx.ABool("notifyPreviewOnMobile", true), v => _ = Ctx.SetAccountAsync("notifyPreviewOnMobile", v), "Show sender and subject on phones", "notifications-mobile-preview"),
            Glyphs.Phone, "notifications-mobile-preview-card"));

        var device = SettingsUi.Section(_page.Body, "This device", "", id: "notifications-section-device");
        // The section is created with an empty caption. This takes that caption TextBlock, the
        // second child of the section's parent StackPanel, so LoadDeviceName can fill it in. If
        // the layout doesn't match, _deviceName stays null and no name is shown.
        if (device.Parent is StackPanel caption && caption.Children.Count > 1 && caption.Children[1] is TextBlock name)
        {
            _deviceName = name;
            name.Visibility = Visibility.Collapsed;
        }
        // Not awaited: Build finishes, and the name appears when the request returns.
        LoadDeviceName();

        device.Children.Add(SettingsUi.Card("Notifications on this computer",
            "Shown by your computer whenever Postern is not the window you're working in.",
            _live.Switch(() => Ctx.DBool("notifications", true), v => _ = Ctx.SetDeviceAsync("notifications", v), "Notifications on this computer", "notifications-device"),
            Glyphs.Computer, "notifications-device-card"));
        device.Children.Add(SettingsUi.Card("Sound", "Play a sound with each notification.",
            _live.Switch(() => Ctx.DBool("sound", true), v => _ = Ctx.SetDeviceAsync("sound", v), "Sound", "notifications-sound"),
            Glyphs.Of(0xE767), "notifications-sound-card"));
        device.Children.Add(SettingsUi.Card("Default mail app", _defaultDesc, _defaultControl, Glyphs.Mail, "notifications-default-mail-card"));
        // announce is false so the first check never shows a toast.
        CheckDefault(announce: false);

        var keepRunning = SettingsUi.Toggle(DesktopSettings.KeepRunning,
            v => DesktopSettings.KeepRunning = v, "Keep Postern running in the background", "desktop-keep-running");
        device.Children.Add(SettingsUi.Card("Keep Postern running in the background",
            "Closing the window keeps Postern in the notification area, so new mail still notifies you. Quit it from the icon's menu.",
            keepRunning, Glyphs.Computer, "desktop-keep-running-card"));

        var canLogin = Registration.Allowed;
        ToggleSwitch? login = null;
        // login is declared first so the handler can reach the toggle. When SetOpenAtLogin fails,
        // the toggle is set back to the actual registration state through SetQuietly and the
        // stored setting is left unchanged.
        login = SettingsUi.Toggle(canLogin && Registration.OpenAtLogin, v =>
        {
            if (Registration.SetOpenAtLogin(v))
                DesktopSettings.OpenAtLogin = v;
            else
            {
                Ctx.Toast("Windows didn't let Postern change this.", error: true);
                if (login is not null)
                    SettingsUi.SetQuietly(login, Registration.OpenAtLogin);
            }
        }, "Open Postern when you sign in to Windows", "desktop-open-at-login");
        // When Registration.Allowed is false, the toggle starts off and cannot be changed.
        login.IsEnabled = canLogin;
        device.Children.Add(SettingsUi.Card("Open Postern when you sign in to Windows",
            canLogin
                ? "Starts in the notification area when “Keep running in the background” is on, otherwise with its window."
                : "Not available in test runs.",
            login, Glyphs.Of(0xE7E8), "desktop-open-at-login-card"));

        _page.Body.Children.Add(new AlertChannelsSection(Ctx));
    }

    /// <summary>
    /// This is async void, so every failure is caught here and simply leaves the device name
    /// hidden. Only the first device flagged current is used, and an empty name also stays hidden.
    /// </summary>
    private async void LoadDeviceName()
    {
        try
        {
            // /api/v1/devices: the current device is the one flagged current.
            var response = await Ctx.Api.GetJsonAsync("/api/v1/devices");
            if (response?["devices"] is not JsonArray devices)
                return;
            foreach (var d in devices)
                if (RuleModel.Bool(d, "current", false))
                {
                    var name = RuleModel.Str(d, "name");
                    if (_deviceName is not null && !string.IsNullOrEmpty(name))
                    {
                        _deviceName.Text = name;
                        _deviceName.Visibility = Visibility.Visible;
                    }
                    return;
                }
        }
        catch { }
    }

    // MARK: - Default mail client (Windows)

    /// <summary>Whether this user's mailto has Postern as its default app. Windows
    /// keeps the choice under a per-user hash the app can only read, never
    /// write: writing it stamps a protection hash that fails outside Windows's
    /// own picker and is ignored.</summary>
    private static bool IsDefaultMailApp()
    {
        // A missing UserChoice key or ProgId gives null and counts as not default. Otherwise any
        // ProgId containing "Postern", ignoring case, counts.
        using var choice = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\mailto\UserChoice");
        var progId = choice?.GetValue("ProgId") as string;
        return progId is not null && progId.Contains("Postern", System.StringComparison.OrdinalIgnoreCase);
    }

    private void CheckDefault(bool announce)
    {
        bool now;
        // A registry read that throws is treated as not being the default.
        try { now = IsDefaultMailApp(); }
        catch { now = false; }

        _isDefault = now;
        // Toasts only on a check that follows MakeDefault and finds the change applied. Clearing
        // _askedSystem first keeps it to one toast.
        if (announce && now && _askedSystem)
        {
            _askedSystem = false;
            Ctx.Toast("Email links now open in Postern.");
        }
        RenderDefault();
    }

    private void RenderDefault()
    {
        // The caption has three states: already default, waiting for the user to choose in Windows
        // settings, or not yet asked.
        _defaultDesc.Text = _isDefault == true
            ? "Email links on this computer open in Postern."
            : _askedSystem
            ? "Choose Postern for email in the Windows settings page, then come back here."
            : "Open email links on this computer in Postern.";
        // True shows a success badge, false shows a button that runs MakeDefault again, and null
        // shows a small spinner.
        _defaultControl.Content = _isDefault switch
        {
            true => SettingsUi.WithId(SettingsUi.Badge("Postern is the default", Tone.Success), "notifications-default-mail-state"),
            false => SettingsUi.Button(_askedSystem ? "Open Windows settings again" : "Make default", MakeDefault, id: "notifications-default-mail"),
            _ => SettingsUi.Spinner(14),
        };
    }

    private void MakeDefault()
    {
        // For a non-MSIX app, Windows' own sanctioned path is its Settings
        // picker: launching it is self-service and needs no elevation.
        _ = Ctx.OpenUrl("ms-settings:defaultapps?registeredAppUser=Postern");
        // Set after the launch so RenderDefault shows the "come back" caption and the "again"
        // button label.
        _askedSystem = true;
        Ctx.Toast("Windows opened its Default apps settings. Choose Postern for email there.", timeout: 8000);
        RenderDefault();
    }

    private void OnActivated(object sender, WindowActivatedEventArgs e)
    {
        // Any activation state other than Deactivated counts as returning to the window. The check
        // runs only after the page is built and MakeDefault has been used.
        if (_built && _askedSystem && e.WindowActivationState != WindowActivationState.Deactivated)
            CheckDefault(announce: true);
    }
}

using System.Net.Http;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Postern.App.Services;
using Postern.App.Services.Desktop;
using Postern.Core.Api;
using Postern.Core.Settings;
using Postern.Core.State;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace Postern.App.Views.Settings;

/// <summary>
/// What every settings page works through: the session and its engine API, the account and
/// device settings (read and written through <c>/api/v1/settings</c>), and the settings window's
/// toasts, navigation, dialogs, file pickers and downloads. SettingsWindow makes one per window.
/// </summary>
public sealed class SettingsContext
{
    public SettingsContext(AppSession session, SettingsWindow window)
    {
        Session = session;
        Window = window;
        // The session's settings change when they load, sync in from another device or are saved
        // here; the pages hear it through this context while the window is open.
        Session.SettingsChanged += OnSessionSettings;
        window.Closed += (_, _) => Session.SettingsChanged -= OnSessionSettings;
    }

    public AppSession Session { get; }

    public SettingsWindow Window { get; }

    /// <summary>The engine's API; it is there once the session is ready, as it is whenever
    /// settings can be opened.</summary>
    public PosternApiClient Api => Session.Api ?? throw new PosternApiException(null, "network", "Not connected.");

    public MailState State => Session.State;

    /// <summary>Where the window's dialogs open.</summary>
    public XamlRoot? XamlRoot => Window.Content?.XamlRoot;

    public bool IsAdmin => State.User?.Role == "admin";

    /// <summary>The session runs through the local engine, which can lose its Hub and work on.</summary>
    public bool IsEngine => State.Hub?.Mode == "engine";

    /// <summary>The Hub's web address: the one it gives, else the one signed in to.</summary>
    public string? HubUrl => State.Hub?.PublicUrl is { Length: > 0 } url ? url : Session.Account.Hub.GetLeftPart(UriPartial.Authority);

    public string? HubHost => Uri.TryCreate(HubUrl, UriKind.Absolute, out var uri) ? uri.Host : null;

    /// <summary>The account's settings, shared by all its devices.</summary>
    public JsonObject Account => Session.AccountSettings;

    /// <summary>This device's own settings.</summary>
    public JsonObject Device => Session.DeviceSettings;

    /// <summary>The settings have been read since the window opened.</summary>
    public bool SettingsLoaded { get; private set; }

    /// <summary>Asked before the open sub-page is left; false keeps it (unsaved changes).</summary>
    public Func<Task<bool>>? CanLeave { get; set; }

    /// <summary>The account or device settings changed (loaded, synced or saved).</summary>
    public event Action? SettingsChanged;

    private void OnSessionSettings() => SettingsChanged?.Invoke();

    // ---- settings ----

    /// <summary>An account setting as text, or the fallback when it isn't set.</summary>
    public string A(string key, string fallback = "") => Session.Setting(key, fallback);

    public bool ABool(string key, bool fallback = false) => Session.SettingBool(key, fallback);

    public bool DBool(string key, bool fallback = false) => Session.DeviceBool(key, fallback);

    /// <summary>The Hub offers this capability (HubInfo.Capabilities: "rules", "ai" ...).</summary>
    public bool Has(string capability) => State.Hub?.Capabilities.Contains(capability) == true;

    /// <summary>Reads the account and device settings and hands them to the session.</summary>
    public async Task LoadSettingsAsync()
    {
        var node = await Api.GetJsonAsync("/api/v1/settings");
        SettingsLoaded = true;
        Session.SetSettings(node?["account"] as JsonObject ?? Account, node?["device"] as JsonObject ?? Device);
    }

    /// <summary>Saves one account setting. It shows at once and goes back if the Hub refuses it.</summary>
    public Task SetAccountAsync(string key, JsonNode? value) => SetAsync("account", key, value);

    /// <summary>Saves one of this device's settings, the same way.</summary>
    public Task SetDeviceAsync(string key, JsonNode? value) => SetAsync("device", key, value);

    private async Task SetAsync(string scope, string key, JsonNode? value)
    {
        var (account, device) = (Account, Device);
        var changed = (JsonObject)(scope == "account" ? account : device).DeepClone();
        changed[key] = value?.DeepClone();
        Session.SetSettings(scope == "account" ? changed : account, scope == "device" ? changed : device);
        if (scope == "account" && key == "theme") ApplyTheme();
        try
        {
            var reply = await Api.SendJsonAsync(HttpMethod.Patch, "/api/v1/settings",
                new JsonObject { [scope] = new JsonObject { [key] = value?.DeepClone() } });
            // An answer that carries the settings is what the Hub now holds.
            if (reply?["account"] is JsonObject || reply?["device"] is JsonObject)
                Session.SetSettings(reply["account"] as JsonObject ?? Account, reply["device"] as JsonObject ?? Device);
        }
        catch (Exception e)
        {
            Log.Info($"settings: {scope}.{key} not saved: {e.Message}");
            Session.SetSettings(account, device);
            if (scope == "account" && key == "theme") ApplyTheme();
            Toast("That wasn't saved. " + SettingsText.ErrorText(e), error: true);
        }
    }

    /// <summary>The account's theme on every window, unless this run was started with one.</summary>
    private void ApplyTheme()
    {
        if (!AppSession.ThemeForced) AppTheme.Set(AppTheme.Parse(A("theme", "system")));
    }

    // ---- toasts ----

    /// <summary>A message at the foot of the window, with an optional action (Undo, Try again).</summary>
    public void Toast(string message, string? actionLabel = null, Func<Task>? action = null, bool error = false, int? timeout = null)
        => Window.ShowToast(message, actionLabel, action, error, timeout ?? (error ? 7000 : 4000));

    /// <summary>A short confirmation that a change was saved.</summary>
    public void Saved(string message) => Toast(message, timeout: 2500);

    // ---- navigation ----

    /// <summary>Opens a section, or a place in one: "mailboxes", "rules/new".</summary>
    public void Navigate(string target) => Window.Navigate(target);

    /// <summary>Opens a sub-page over the current one, with a breadcrumb back.</summary>
    public void Push(string title, UIElement page) => Window.Push(title, page);

    public void Pop() => Window.Pop();

    /// <summary>The sending queue changed: the rail's badge counts again.</summary>
    public void QueueChanged() => Window.QueueChanged();

    /// <summary>Runs the action on the window's UI thread.</summary>
    public void Post(Action action) => Window.DispatcherQueue.TryEnqueue(() => action());

    public void CloseWindow() => Window.Close();

    // ---- the world outside ----

    /// <summary>Opens a web page or a system settings link in its app.</summary>
    public async Task<bool> OpenUrl(string url)
    {
        try { return await Windows.System.Launcher.LaunchUriAsync(new Uri(url)); }
        catch (Exception e)
        {
            Log.Info($"settings: couldn't open {url}: {e.Message}");
            Toast("That link couldn't be opened.", error: true);
            return false;
        }
    }

    /// <summary>Puts the text on the clipboard and says so.</summary>
    public void Copy(string text, string done = "Copied")
    {
        var package = new DataPackage();
        package.SetText(text);
        Clipboard.SetContent(package);
        Toast(done, timeout: 2500);
    }

    /// <summary>Shows a dialog over the window. While another dialog holds the window it
    /// returns None at once, without showing this one.</summary>
    public async Task<ContentDialogResult> ShowDialogAsync(ContentDialog dialog)
    {
        dialog.XamlRoot = XamlRoot;
        dialog.RequestedTheme = (Window.Content as FrameworkElement)?.ActualTheme ?? ElementTheme.Default;
        try { return await dialog.ShowAsync(); }
        catch (System.Runtime.InteropServices.COMException e)
        {
            // WinUI opens one ContentDialog at a time per window.
            Log.Info("settings: dialog not shown: " + e.Message);
            return ContentDialogResult.None;
        }
    }

    /// <summary>Asks before something is done; true when it is confirmed.</summary>
    public async Task<bool> ConfirmAsync(string title, string body, string confirm, bool destructive = false, string cancel = "Cancel")
    {
        var dialog = SettingsUi.Dialog(title, SettingsUi.Text(body), confirm, cancel, danger: destructive, width: 420);
        return await ShowDialogAsync(dialog) == ContentDialogResult.Primary;
    }

    /// <summary>Asks where to save a file; null when the person cancels.</summary>
    public async Task<StorageFile?> PickSaveFileAsync(string suggestedName, string extension, string typeLabel)
    {
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(Window);
        var path = await Pickers.SaveAsync(hwnd, suggestedName, typeLabel, extension);
        if (path is null) return null;
        var folder = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(path));
        return await folder.CreateFileAsync(Path.GetFileName(path), CreationCollisionOption.OpenIfExists);
    }

    /// <summary>Downloads what an API path answers into a file the person picks, and says so.</summary>
    public async Task DownloadToFileAsync(string apiPath, string suggestedName, string extension, string typeLabel)
    {
        var file = await PickSaveFileAsync(suggestedName, extension, typeLabel);
        if (file is null) return;
        try
        {
            await using (var stream = await file.OpenStreamForWriteAsync())
            {
                stream.SetLength(0);
                await Api.DownloadAsync(apiPath, stream);
            }
            Toast("Saved " + file.Name);
        }
        catch (Exception e)
        {
            Log.Info($"settings: download {apiPath}: {e.Message}");
            Toast(SettingsText.IsNotImplemented(e) ? "Your Hub can't do this yet." : "The download didn't work. " + SettingsText.ErrorText(e), error: true);
        }
    }
}

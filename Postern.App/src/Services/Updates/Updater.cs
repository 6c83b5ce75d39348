using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.UI.Dispatching;
using Postern.App.Services.Desktop;
using Postern.Core.Updates;
using Semver;

namespace Postern.App.Services.Updates;

// The updater: checks for a new version, downloads it quietly in the background,
// checks the signature and the size and the checksum, and keeps the downloaded
// update until Postern is closed - then it starts the installer. The rules are
// in Postern.Core.Updates.UpdateRules; the way Postern is installed is
// Installation.
// Every download is checked against a public key: the downloaded file has to
// match the sha512 and size taken from the update feed and carry a signature
// from that key.
public sealed partial class Updater
{
    // Check for updates every half hour, eight seconds after Postern starts.
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(30);
    static readonly TimeSpan FirstCheck = TimeSpan.FromSeconds(8);

    // `staged.json` in `updates/`: the update that has been downloaded and
    // checked, waiting to be installed when Postern is closed. Only what Postern
    // needs to check it once more and to install it.
    sealed record Staged(
        [property: JsonPropertyName("version")] string VersionText,
        [property: JsonPropertyName("channel")] string Channel,
        [property: JsonPropertyName("file")] string File,
        [property: JsonPropertyName("size")] long Size,
        [property: JsonPropertyName("sha512")] string Sha512,
        [property: JsonPropertyName("sig")] string Sig,
        [property: JsonPropertyName("path")] string Path)
    {
        /// <summary>
        /// Parsed again on every read, so a malformed "version" throws here rather than when the
        /// marker is loaded; LoadStaged checks VersionText with TryParse before anything reads
        /// Version.
        /// </summary>
        [JsonIgnore] public SemVersion Version => SemVersion.Parse(VersionText);

        public UpdateFile ToFile() => new(File, Size, Sha512, Sig);
    }

    [JsonSerializable(typeof(Staged))]
    private sealed partial class StagedJson : JsonSerializerContext;

    // The folder holding the staged update and, in its own folder for every version,
    // the downloads of it.
    static string Folder => Path.Combine(AppPaths.Root, "updates");
    static string StagedFile => Path.Combine(Folder, "staged.json");

    public static Updater Current { get; } = new();
    UpdateState _state = UpdateState.Idle;
    public UpdateState State
    {
        get => _state;
        private set { _state = value; }
    }
    // The progress of the download, from 0 to 1, while Postern is downloading an
    // update.
    public double Progress { get; private set; }
    // The newer version that was found, or the one downloaded and waiting to be
    // installed.
    public SemVersion? NewVersion { get; private set; }
    // Why the last check or download didn't finish, for the settings screen.
    public string? Problem { get; private set; }
    // When the feed was last asked.
    public DateTimeOffset? LastChecked { get; private set; }
    // Why updates were turned off in this installation.
    public string? OffReason { get; private set; }
    // Whether this installation has something to update. A development build run
    // straight out of a project folder doesn't - there is no other version to
    // install - but it still says whether there is a new one.
    public bool CanInstall { get; private set; }
    // Tells a check that is running apart from one that isn't.
    bool _busy;
    // Set when Postern is told to restart so the update can be installed. Read
    // once Postern is closing.
    bool _relaunch;
    bool _installerStarted;
    public bool IsChecking => _busy;
    public static string CurrentVersion => Installation.VersionText;

    // The address of the download for this installation, shown in the settings
    // screen so it is clear where the updates come from.
    public string DownloadUrl => new Uri(
        _client?.FeedBase ?? new Uri("https://postern-updates.example/"),
        "download/" + Target).ToString();

    // The installation kind and architecture the feed is asked for.
    static string Target => UpdateFeed.WindowsTarget(RuntimeInformation.ProcessArchitecture);

    // Tells the settings screen there is something new to show.
    public event Action? Changed;
    // Raised by RestartToUpdate; the app closes Postern, and the update is
    // installed on the way out.
    public event Action? RestartRequested;

    DispatcherQueue? _ui;
    Timer? _timer;
    UpdateClient? _client;
    // The version that is waiting, when there is one - a newer version that was
    // downloaded is taken over on top of it.
    Staged? _staged;

    public void Start(DispatcherQueue ui)
    {
        // Start runs only once; a second call, or one after updates were turned off, does nothing
        // because _ui is already set.
        if (_ui != null) return;
        _ui = ui;
        var feed = UpdateFeed.Base(Environment.GetEnvironmentVariable("POSTERN_UPDATE_FEED"));
        if (feed == null)
        {
            Off("POSTERN_UPDATE_FEED isn't a web address, so Postern can't check for updates.");
            return;
        }
        var installed = Installation.InstalledFolder();
        CanInstall = installed != null;
        // A connection is used for at most five minutes; the next check simply
        // connects again.
        var http = new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        });
        // A download may take a while on a slow connection.
        http.Timeout = TimeSpan.FromMinutes(30);
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Postern-Windows/" + CurrentVersion);
        // The base64 text is the public key that every offered file's signature is checked
        // against; OnExit and LoadStaged pass the same text to UpdateRules.Verify, so all three
        // have to change together.
        _client = new UpdateClient(http, feed, "B1UalMWyB2gDdPELJLKxRioCWRKE8eopiGxyT+VNVpM=");
        Log.Info($"update: version {CurrentVersion}, {Target}, feed {feed}, " +
                 $"channel {DesktopSettings.UpdateChannel}, automatic {DesktopSettings.AutoUpdate}, " +
                 $"installed {installed ?? "no"}");
        // Before anything else: an update that was downloaded last time and is
        // still there is what the settings screen should say.
        LoadStaged();
        // The timer fires on a thread-pool thread; the check is queued onto the UI dispatcher so
        // _busy and the state are only touched there. Each tick reads AutoUpdate again, so turning
        // it off stops automatic checks without stopping the timer.
        _timer = new Timer(_ => _ui?.TryEnqueue(() =>
        {
            // The returned task is dropped on purpose; CheckAsync catches the failures it expects
            // and reports them through State and Problem.
            if (DesktopSettings.AutoUpdate) _ = CheckAsync();
        }), null, FirstCheck, Interval);
    }

    void Off(string reason)
    {
        OffReason = reason;
        State = UpdateState.Off;
        Log.Info("update: off (" + reason + ")");
    }

    void Set(UpdateState s, string? problem = null)
    {
        State = s;
        Problem = problem;
        Changed?.Invoke();
    }

    // The settings changed: show the result at once, and check for updates when
    // automatic updates were just turned back on.
    public void SettingsChanged()
    {
        if (State == UpdateState.Off) return;
        Changed?.Invoke();
        if (DesktopSettings.AutoUpdate) _ = CheckAsync();
    }

    // Checks for an update and downloads it when there is one. It does nothing
    // while a check is already running or updates are off.
    public async Task CheckAsync()
    {
        if (_client == null || _busy || State == UpdateState.Off) return;
        _busy = true;
        var channel = DesktopSettings.UpdateChannel;
        try
        {
            // Switching from beta to stable should not keep a downloaded beta as
            // the pending Postern update.
            if (_staged != null && channel == "stable" && _staged.Version.IsPrerelease)
            {
                Log.Info($"update: channel is stable, dropping the waiting beta {_staged.Version}");
                DropStaged();
            }
            // With an update already staged, the state stays Ready during the check, so "Restart
            // to update" stays possible while the feed is asked again.
            if (State != UpdateState.Ready) Set(UpdateState.Checking);
            else Changed?.Invoke();   // the new channel may mean a different answer
            var offer = await _client.CheckAsync(
                Installation.Version, channel, Target, _staged?.Version);
            LastChecked = DateTimeOffset.Now;
            if (offer == null)
            {
                Log.Info($"update: checked {channel}: nothing newer than " +
                         (_staged?.Version ?? Installation.Version));
                if (_staged != null) Set(UpdateState.Ready);
                else Set(UpdateState.UpToDate);
                return;
            }
            Log.Info($"update: {channel} offers {offer.Version} ({offer.File.Name}, " +
                     $"{offer.File.Size} bytes, signature ok)");
            NewVersion = offer.Version;
            if (!CanInstall)
            {
                // A development build: there is nothing to install this into.
                Set(UpdateState.Available);
                return;
            }
            var old = _staged;
            Progress = 0;
            // When a version is already waiting, the state isn't switched to Downloading, so the
            // progress callback below doesn't raise Changed and the screen keeps offering the
            // waiting one.
            if (old == null) Set(UpdateState.Downloading);
            // Below its own folder by version, so a new version replaces the old
            // installer.
            var folder = Path.Combine(Folder, offer.Version.ToString());
            var onProgress = new Progress<double>(p =>
            {
                Progress = p;
                if (State == UpdateState.Downloading) Changed?.Invoke();
            });
            var path = await _client.DownloadAsync(offer, folder, onProgress);
            // Only now - the file is downloaded and checked against the feed again
            // - is it remembered as something to install. The marker is written
            // after the file, so "staged.json" with nothing behind it can't happen.
            var staged = new Staged(
                offer.Version.ToString(),
                offer.Channel,
                offer.File.File,
                offer.File.Size,
                offer.File.Sha512,
                offer.File.Sig,
                path);
            var previous = _staged;
            WriteStaged(staged);
            _staged = staged;
            // The old version's folder goes only after the new marker is on disk; deleting it
            // first would leave a staged.json that points at a missing installer if Postern
            // stopped in between.
            if (previous != null && previous.Path != path) DeleteFolderOf(previous.Path);
            // Also sweeps folders left by downloads that were interrupted earlier; the folder just
            // downloaded into is the only one kept.
            DeleteOtherFolders(folder);
            NewVersion = offer.Version;
            Log.Info($"update: {offer.Version} downloaded and checked (size, sha512): {path}");
            Set(UpdateState.Ready);
        }
        catch (UpdateException e)
        {
            LastChecked = DateTimeOffset.Now;
            Log.Info("update: " + e.Message + " (" + e.Detail + ")");
            // An update that is already downloaded (a newer version than this one)
            // stays available and the download is tried again later; a running
            // installation isn't affected.
            if (_staged != null)
            {
                NewVersion = _staged.Version;
                Set(UpdateState.Ready, e.Message);
            }
            else Set(UpdateState.Failed, e.Message);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or HttpRequestException or TaskCanceledException)
        {
            LastChecked = DateTimeOffset.Now;
            Log.Info("update: " + e);
            // The same result as an UpdateException: a staged update keeps the state Ready and the
            // message only goes into Problem.
            if (_staged != null) Set(UpdateState.Ready, "The update check didn't finish. Postern will try again later.");
            else Set(UpdateState.Failed, "The update check didn't finish. Postern will try again later.");
        }
        finally
        {
            // Cleared in finally so a thrown exception that isn't caught above still lets the next
            // check run.
            _busy = false;
            Changed?.Invoke();
        }
    }

    // "Restart to update": close Postern so the update can be installed. The
    // update is installed when Postern is closed, so the app just has to be
    // closed.
    public void RestartToUpdate()
    {
        if (State != UpdateState.Ready) return;
        Log.Info($"update: restart to update to {NewVersion}");
        _relaunch = true;
        // `Low`: after the work that is already waiting, so the settings screen
        // can still finish what it is doing before Postern exits.
        if (_ui == null
            || !_ui.TryEnqueue(DispatcherQueuePriority.Low, () => RestartRequested?.Invoke()))
            RestartRequested?.Invoke();
    }

    // Postern is closing. An update that was downloaded and is still waiting starts
    // the installer now - after everything that needed the old files has been done.
    // Postern is started again only when the restart was asked for.
    public void OnExit()
    {
        // Runs at most once per process, and only when a verified update is staged and the state
        // is still Ready; a failed check or download keeps Ready while _staged is set, so the
        // installer can still start after one.
        if (_installerStarted || State != UpdateState.Ready || _staged is not { } staged) return;
        _installerStarted = true;
        // The signature is checked again, and the file on disk against it -
        // something that got into the folder later can't be installed.
        try
        {
            var file = staged.ToFile();
            UpdateRules.Verify(file, "B1UalMWyB2gDdPELJLKxRioCWRKE8eopiGxyT+VNVpM=");
            // OnExit is synchronous and runs while Postern closes, so the async comparison is run
            // on the thread pool and waited for here rather than awaited on the UI thread.
            if (!Task.Run(() => UpdateRules.MatchesAsync(staged.Path, file)).GetAwaiter().GetResult())
            {
                Log.Info($"update: {staged.Path} changed since it was downloaded; not installing it");
                DropStaged();
                return;
            }
        }
        catch (Exception e) when (e is UpdateException or IOException or UnauthorizedAccessException)
        {
            Log.Info("update: not installing: " + e.Message);
            return;
        }
        // Remembered across the installation: when it doesn't reach an
        // installed version, the next start says the update didn't install
        // rather than pretending the installation happened.
        DesktopSettings.UpdateInstallAttempt = staged.Version.ToString();
        // The second argument is _relaunch, so Postern is started again only when RestartToUpdate
        // set it; a plain close installs without a relaunch.
        Installation.StartInstaller(staged.Path, _relaunch);
    }

    // The update from the marker, checked before it is offered: the installer is
    // still there at the size it was downloaded at, the signature counts for it,
    // and the version is newer than the installation - else it is removed and
    // the update is offered like any other.
    void LoadStaged()
    {
        Staged? staged = null;
        try
        {
            if (File.Exists(StagedFile))
                staged = JsonSerializer.Deserialize(File.ReadAllText(StagedFile), StagedJson.Default.Staged);
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            Log.Info("update: staged.json: " + e.Message);
        }
        var attempted = DesktopSettings.UpdateInstallAttempt;
        if (staged == null)
        {
            // Nothing is waiting, so a remembered install attempt is over.
            if (attempted != null) DesktopSettings.UpdateInstallAttempt = null;
            return;
        }
        // A marker whose version no longer parses, or that isn't newer than the running version,
        // means the update was installed or can't be used: the whole folder is cleared. For
        // example, a staged 2.3.0 with 2.3.0 now running clears everything.
        if (!SemVersion.TryParse(staged.VersionText, out var v) || v.ComparePrecedenceTo(Installation.Version) <= 0)
        {
            Log.Info($"update: now on {Installation.VersionText} (the waiting update was " +
                     $"{staged.VersionText}); clearing the downloads");
            // The waiting update is installed by now (or can't be read), so a
            // remembered install attempt is over.
            if (attempted != null) DesktopSettings.UpdateInstallAttempt = null;
            ClearFolder();
            return;
        }
        try
        {
            UpdateRules.Verify(staged.ToFile(), "B1UalMWyB2gDdPELJLKxRioCWRKE8eopiGxyT+VNVpM=");
            var info = new FileInfo(staged.Path);
            // The path inside the marker is trusted only when it resolves below the updates
            // folder, so an edited staged.json can't point the installer at a file elsewhere. Only
            // the size is compared here; the checksum is read again in OnExit.
            if (!info.Exists || info.Length != staged.Size || !IsInside(staged.Path, Folder))
                throw new UpdateException("gone", staged.Path);
        }
        catch (UpdateException e)
        {
            Log.Info($"update: the waiting update {staged.VersionText} isn't usable " +
                     $"({e.Detail ?? e.Message}); clearing it");
            ClearFolder();
            return;
        }
        // It is verified on disk at its size even though the checksum wasn't read
        // again, so the settings screen can offer to restart at once; the file is
        // read and checked again before it is installed.
        _staged = staged;
        NewVersion = v;
        // Set directly rather than through Set(), because no handler can be listening yet while
        // Start is still running.
        State = UpdateState.Ready;
        // An attempt that was recorded and matches the waiting version, with the installation
        // still older, means the last installer didn't finish.
        if (attempted == staged.VersionText)
        {
            // The installer was started for it and the installation is still the
            // older version: it didn't install.
            Problem = $"The update to {staged.VersionText} didn't install. Restart Postern to try again.";
            Log.Info($"update: the last installer for {staged.VersionText} didn't finish " +
                     $"(still on {Installation.VersionText})");
            return;
        }
        Log.Info($"update: {staged.VersionText} is downloaded and waiting");
    }

    static bool IsInside(string path, string folder)
    {
        var file = Path.GetFullPath(path);
        // The separator is appended so a sibling such as "updates2" doesn't count as being inside
        // "updates". The comparison ignores case, as Windows paths do.
        var dir = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
        return file.StartsWith(dir, StringComparison.OrdinalIgnoreCase);
    }

    // The mark is written only once the update is downloaded and has been checked
    // again (DownloadAsync), through a temporary file that replaces it whole.
    static void WriteStaged(Staged s)
    {
        Directory.CreateDirectory(Folder);
        var temp = StagedFile + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(s, StagedJson.Default.Staged));
        // The move replaces the marker in one step, so a reader sees either the old marker or the
        // new one, never a half-written file.
        File.Move(temp, StagedFile, true);
    }

    void DropStaged()
    {
        var staged = _staged;
        if (staged != null) DeleteFolderOf(staged.Path);
        _staged = null;
        NewVersion = null;
        // The file's absence is the state "nothing staged", so any in-memory state is cleared
        // before this step even if the delete fails.
        try { File.Delete(StagedFile); }
        catch (IOException) { }
    }

    // The folder an update downloaded to lives in: the single version folder.
    static void DeleteFolderOf(string path)
    {
        try
        {
            var dir = Path.GetDirectoryName(path);
            // Its own folder, never the whole folder - the staged installer of
            // another version might be in there.
            if (dir != null && IsInside(dir + Path.DirectorySeparatorChar + "x", Folder)
                && Directory.Exists(dir)) Directory.Delete(dir, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Info("update: " + e.Message);
        }
    }

    // Removes the downloads of every version but the one kept.
    static void DeleteOtherFolders(string keep)
    {
        try
        {
            foreach (var dir in Directory.GetDirectories(Folder))
            {
                // Both sides are full paths compared without case, so "1.2.0" and a differently
                // cased or relative spelling of it count as the same folder.
                if (string.Equals(Path.GetFullPath(dir), Path.GetFullPath(keep), StringComparison.OrdinalIgnoreCase)) continue;
                Directory.Delete(dir, true);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Info("update: " + e.Message);
        }
    }

    // Removes the whole updates folder, the waiting update with it.
    static void ClearFolder()
    {
        // Deletes the marker together with all downloads; failures are only logged, and LoadStaged
        // finds the same state again at the next start.
        try { if (Directory.Exists(Folder)) Directory.Delete(Folder, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Info("update: " + e.Message);
        }
    }
}

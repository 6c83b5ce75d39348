using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Postern.Core.Updates;

namespace Postern.App.Services.Desktop;

/// <summary>Desktop preferences the background mode needs before any window exists.</summary>
public static class DesktopSettings
{
    /// <summary>
    /// Every read and write of the cached document and the file goes through this lock, so the lazy
    /// load and the save never interleave.
    /// </summary>
    static readonly object Gate = new();
    static JsonObject _data;
    static string FilePath => Path.Combine(AppPaths.Root, "desktop.json");

    /// <summary>Raised on the calling thread after any setting has been stored.</summary>
    public static event Action Changed;

    static JsonObject Data
    {
        get
        {
            lock (Gate)
            {
                if (_data is not null)
                    return _data;
                try
                {
                    // A missing file, or JSON whose root is not an object, leaves the cache null
                    // and falls through to an empty object below.
                    _data = File.Exists(FilePath)
                        ? JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject : null;
                }
                catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
                { Log.Info("desktop settings: " + e.Message); }
                // A failed load is not retried; the empty object is cached and the next save
                // overwrites the unreadable file.
                return _data ??= new JsonObject();
            }
        }
    }

    static void Save()
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(AppPaths.Root);
                // Writing to a sibling temp file and then moving it over the target keeps a crash
                // mid-write from leaving a half-written settings file.
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, Data.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                File.Move(tmp, FilePath, overwrite: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { Log.Info("desktop settings: not saved: " + e.Message); }
        }
        // Raised outside the lock so handlers can read settings again without holding it, and
        // raised even when the write failed.
        Changed?.Invoke();
    }

    /// <summary>
    /// A missing key, a non-boolean value or JSON null all read as the fallback.
    /// </summary>
    static bool Bool(string key, bool fallback) =>
        (Data[key] as JsonValue)?.TryGetValue<bool>(out var b) == true ? b : fallback;

    static void SetBool(string key, bool value)
    {
        Data[key] = value;
        Save();
    }

    /// <summary>Keep the process alive in the tray after the window is closed.</summary>
    public static bool KeepRunning
    {
        get => Bool("keepRunning", false);
        set => SetBool("keepRunning", value);
    }

    /// <summary>The last theme the window applied ("system" when none was stored).</summary>
    public static string Theme
    {
        get => Data["theme"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "system";
        set
        {
            // Storing the same theme again is skipped, so it neither rewrites the file nor raises
            // Changed.
            if (Theme == value)
                return;
            Data["theme"] = value;
            Save();
        }
    }

    /// <summary>Start when the user signs in.</summary>
    public static bool OpenAtLogin
    {
        get => Bool("openAtLogin", false);
        set => SetBool("openAtLogin", value);
    }

    /// <summary>Keep Postern up to date in the background. On by default; turning it off is the
    /// deliberate version pin.</summary>
    public static bool AutoUpdate
    {
        get => Bool("autoUpdate", true);
        set => SetBool("autoUpdate", value);
    }

    /// <summary>The update channel, normalized by <see cref="UpdateFeed.Channel"/>.</summary>
    public static string UpdateChannel
    {
        // Both the read and the write go through the normalizer, so a stored value that predates
        // the normalization still comes back normalized.
        get => UpdateFeed.Channel(Str("updateChannel"));
        set => SetStr("updateChannel", UpdateFeed.Channel(value));
    }

    /// <summary>The tag an in-app install was attempted for and not finished yet; null when
    /// there is none.</summary>
    public static string UpdateInstallAttempt
    {
        get => Str("updateInstallAttempt");
        set => SetStr("updateInstallAttempt", value);
    }

    static string Str(string key) => Data[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    static void SetStr(string key, string value)
    {
        // An unchanged value causes no write; setting null removes the key, which then reads back
        // as null.
        if (Str(key) == value)
            return;
        if (value is null)
            Data.Remove(key);
        else
            Data[key] = value;
        Save();
    }

    /// <summary>Recent quick-search queries, newest first.</summary>
    public static IReadOnlyList<string> RecentSearches
    {
        // Non-string and null entries are dropped rather than failing, so a hand-edited array
        // still yields a usable list.
        get => Data["recentSearches"] is JsonArray a
            ? a.Select(n => n?.GetValueKind() == JsonValueKind.String ? n.GetValue<string>() : null).OfType<string>().ToList()
            : [];
        set
        {
            // Replaces the whole list; ordering and any length cap are the caller's to keep.
            Data["recentSearches"] = new JsonArray(value.Select(v => JsonValue.Create(v)).ToArray());
            Save();
        }
    }
}

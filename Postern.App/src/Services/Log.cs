using System;
using System.IO;
using System.Text;

namespace Postern.App.Services;

/// Appends lines to a file under the per-user log folder; a file over 10 MB is moved aside to ".1" on open.
public sealed class FileLog
{
    readonly string _path;
    readonly object _gate = new();

    public FileLog(string path)
    {
        _path = path;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        try
        {
            // Rollover happens only here, at construction; a long-running process can grow the
            // file past 10 MB.
            if (File.Exists(path) && new FileInfo(path).Length > 10 * 1024 * 1024)
                File.Move(path, path + ".1", true);
        }
        catch (IOException) { }
    }

    public void Write(string line)
    {
        // Serialises appends from several threads so lines don't interleave within this instance.
        lock (_gate)
        {
            try { File.AppendAllText(_path, line + "\n", Encoding.UTF8); }
            catch (IOException) { }             // logging must never take the caller down
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Local time with offset dropped, to the millisecond, e.g. "2024-01-02 03:04:05.678 message".
    /// </summary>
    public void Info(string message) => Write($"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {message}");
}

/// The desk's two logs: app.log (operational) and mail.log (engine).
public static class Log
{
    public static FileLog App { get; } = new(AppPaths.AppLog);
    public static FileLog Engine { get; } = new(AppPaths.EngineLog);   // the engine transcript

    public static void Info(string message) => App.Info(message);
    public static void Warn(string message) => App.Info("warning: " + message);
    public static void Error(string message, Exception e) => App.Info("error: " + message + ": " + e);
}

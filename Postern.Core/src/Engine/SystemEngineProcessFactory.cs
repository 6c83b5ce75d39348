/*
 * Launches the engine executable as a child process with redirected standard streams. It raises an
 * event for each stdout and stderr line and reports the exit code once. Create only builds the
 * wrapper. Callers subscribe to the events and then call Start, because reading begins there and
 * lines with no subscriber are dropped. Exited waits until both output streams have signalled
 * end-of-data, or two seconds pass, so the final lines arrive before the exit notice.
 */
using System.Diagnostics;
using System.Text;

namespace Postern.Core.Engine;

public sealed record EngineStartInfo(
    string FileName,
    IReadOnlyList<string> Arguments,
    IReadOnlyDictionary<string, string?> Environment);

/// <summary>Default IEngineProcessFactory backed by System.Diagnostics.Process.</summary>
public sealed class SystemEngineProcessFactory : IEngineProcessFactory
{
    public IEngineProcess Create(EngineStartInfo info) => new SystemEngineProcess(info);

    private sealed class SystemEngineProcess : IEngineProcess
    {
        private readonly Process _p;
        private int _exitRaised;
        /// <summary>
        /// RunContinuationsAsynchronously keeps the awaiting Exited handler from resuming on the
        /// thread that delivers the last data callback.
        /// </summary>
        private readonly TaskCompletionSource _stdoutDone = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource _stderrDone = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public SystemEngineProcess(EngineStartInfo info)
        {
            // The working directory is the executable's own folder, or an empty string when no
            // directory can be taken from the path.
            var psi = new ProcessStartInfo(info.FileName)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = Path.GetDirectoryName(info.FileName) ?? "",
            };
            foreach (var a in info.Arguments) psi.ArgumentList.Add(a);
            // Clearing the inherited environment means the child sees only the supplied variables,
            // and entries with a null value end up absent.
            psi.Environment.Clear();
            foreach (var (k, v) in info.Environment) if (v is not null) psi.Environment[k] = v;

            _p = new Process { StartInfo = psi, EnableRaisingEvents = true };
            // A null Data marks end of stream; it completes the task the Exited handler waits on
            // and never reaches subscribers.
            _p.OutputDataReceived += (_, e) => { if (e.Data is null) _stdoutDone.TrySetResult(); else StdoutLine?.Invoke(e.Data); };
            _p.ErrorDataReceived += (_, e) => { if (e.Data is null) _stderrDone.TrySetResult(); else StderrLine?.Invoke(e.Data); };
            _p.Exited += async (_, _) =>
            {
                // Ordered raising: wait for both async data-complete callbacks to flush
                // before raising IEngineProcess.Exited. Bounded wait guards against a
                // grandchild still holding the pipe handle.
                await Task.WhenAny(Task.WhenAll(_stdoutDone.Task, _stderrDone.Task), Task.Delay(2_000)).ConfigureAwait(false);
                // Only the first caller gets 0 back from the exchange, so Exited fires at most
                // once.
                if (Interlocked.Exchange(ref _exitRaised, 1) == 0)
                {
                    int code;
                    // If the exit code can't be read, -1 is reported instead.
                    try { code = _p.ExitCode; }
                    catch (InvalidOperationException) { code = -1; }
                    Exited?.Invoke(code);
                }
            };
        }

        /// <summary>
        /// Stays 0 until Start has launched the process.
        /// </summary>
        public int Id { get; private set; }
        /// <summary>
        /// An InvalidOperationException while querying, such as before Start, is reported as
        /// exited.
        /// </summary>
        public bool HasExited { get { try { return _p.HasExited; } catch (InvalidOperationException) { return true; } } }
        public event Action<string>? StdoutLine;
        public event Action<string>? StderrLine;
        public event Action<int>? Exited;
        public void Start() { _p.Start(); Id = _p.Id; _p.BeginOutputReadLine(); _p.BeginErrorReadLine(); }
        public void CloseStdin() { try { _p.StandardInput.Close(); } catch (Exception e) when (e is InvalidOperationException or IOException) { } }
        /// <summary>
        /// Ends the whole process tree, ignoring failures from a process that is gone or can't be
        /// killed.
        /// </summary>
        public void Kill() { try { _p.Kill(entireProcessTree: true); } catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { } }
        public void Dispose() => _p.Dispose();
    }
}

using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using Postern.App.Services;
using Postern.App.Services.Desktop;
using Postern.Core.Desktop;
using WinRT;

namespace Postern.App;

public static class Program
{
    // Named mutex held for the life of the process so other tools can tell the app is running; dev data folders skip it.
    private static System.Threading.Mutex _running;

    public static AppActivationArguments FirstActivation { get; private set; }

    [global::System.Runtime.InteropServices.DllImport("Microsoft.ui.xaml.dll")]
    private static extern void XamlCheckProcessRequirements();

    [STAThread]
    static int Main(string[] args)
    {
        // Must run before any WinRT call, including the AppInstance lookups below.
        ComWrappersSupport.InitializeComWrappers();

        // Unregistering exits before the single-instance check, so it works even while another
        // copy is running.
        if (Array.Exists(args, a => a == "--unregister"))
        {
            Registration.UnregisterAll();
            return 0;
        }

        if (RedirectToRunningInstance()) return 0;

        if (!AppPaths.IsDevData)
            _running = new System.Threading.Mutex(false, "PosternAppRunning");

        XamlCheckProcessRequirements();
        Application.Start(p =>
        {
            // A context that falls back to the thread pool once the UI dispatcher queue no longer accepts work.
            SynchronizationContext.SetSynchronizationContext(new ShutdownSafeContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
        // Runs after Application.Start returns, that is after the UI has shut down.
        Postern.App.Services.Updates.Updater.Current.OnExit();
        // Keeps the mutex object reachable until Application.Start returns, so it is not collected
        // and released while the UI runs.
        GC.KeepAlive(_running);
        return 0;
    }

    private static bool RedirectToRunningInstance()
    {
        AppActivationArguments activation = null;
        try
        {
            activation = AppInstance.GetCurrent().GetActivatedEventArgs();
            // The instance key depends on the data folder: copies sharing a folder are one instance, a copy using another
            // folder runs on its own.
            string key = DesktopRules.InstanceKey(AppPaths.DevDataFolder);
            var main = AppInstance.FindOrRegisterForKey(key);
            if (main.IsCurrent)
            {
                FirstActivation = activation;
                // Later launches redirected to this instance arrive through this handler; the
                // first one is read from FirstActivation.
                main.Activated += (_, args) => App.OnRedirected(args);
                return false;
            }
            // The registered instance may have died without unregistering: start anyway when its process is gone.
            if (!IsRunning(main.ProcessId))
            {
                Log.Info($"--- start: the registered Postern (pid {main.ProcessId}, key {key}) is gone; starting anyway");
                FirstActivation = activation;
                return false;
            }

            Log.Info($"--- second start ({activation.Kind}): handing over to the running Postern (pid {main.ProcessId}, key {key})");
            // Lets the running instance bring its window to the front when it handles the
            // redirected activation.
            Native.AllowSetForegroundWindow((int)main.ProcessId);
            // Redirect on a worker thread and wait a bounded time; if the target went away during the hand-over,
            // this copy starts instead.
            var done = new System.Threading.ManualResetEventSlim();
            // Written on the worker thread and read here only after done is set, so the read sees
            // the final value.
            var handedOver = false;
            _ = Task.Run(async () =>
            {
                try
                {
                    await main.RedirectActivationToAsync(activation);
                    handedOver = true;
                }
                catch (Exception e)
                {
                    Log.Info("redirect failed: " + e.Message);
                }
                finally
                {
                    done.Set();
                }
            });
            // The wait is capped at 10 seconds; on timeout or success this copy exits, and it only
            // starts itself when the redirect failed and the target process is gone.
            if (done.Wait(TimeSpan.FromSeconds(10)) && !handedOver && !IsRunning(main.ProcessId))
            {
                Log.Info("--- start: the running Postern went away during the hand-over; starting anyway");
                FirstActivation = activation;
                return false;
            }
            return true;
        }
        catch (Exception e)
        {
            // Any failure in the instance check lets this copy start rather than exit silently.
            Log.Info("single instance: " + e.Message);
            FirstActivation = activation;
            return false;
        }
    }

    private static bool IsRunning(uint pid)
    {
        // A pid that no longer exists makes GetProcessById throw, which counts as not running.
        try { using var p = System.Diagnostics.Process.GetProcessById((int)pid); return !p.HasExited; }
        catch (Exception) { return false; }
    }
}

/// <summary>
/// The UI thread's synchronization context, which still runs posted work after the UI dispatcher queue has shut down:
/// anything the queue refuses is handed to the thread pool instead.
/// </summary>
internal sealed class ShutdownSafeContext : SynchronizationContext
{
    private readonly DispatcherQueue _queue;

    public ShutdownSafeContext(DispatcherQueue queue) => _queue = queue;

    public override void Post(SendOrPostCallback d, object state)
    {
        // A queue that no longer accepts work still gets the callback run, on a thread-pool thread.
        if (!_queue.TryEnqueue(() => d(state)))
            ThreadPool.QueueUserWorkItem(_ => d(state));
    }

    // Runs inline only on the UI thread; a Send from any other thread is refused.
    public override void Send(SendOrPostCallback d, object state)
    {
        if (_queue.HasThreadAccess) d(state);
        else throw new NotSupportedException("Send to the UI thread");
    }

    /// <summary>
    /// Copies share the same dispatcher queue.
    /// </summary>
    public override SynchronizationContext CreateCopy() => new ShutdownSafeContext(_queue);
}

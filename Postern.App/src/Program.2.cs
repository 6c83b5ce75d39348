/*
 * Starts the WinUI app by hand. It sets up COM wrappers, checks the XAML process requirements,
 * stores the command-line arguments on App, then starts the XAML application and builds App on its
 * UI thread.
 */
using WinRT;

namespace Postern.App;

public static class Program
{
    [global::System.Runtime.InteropServices.DllImport("Microsoft.ui.xaml.dll")]
    private static extern void XamlCheckProcessRequirements();

    [STAThread]
    private static void Main(string[] args)
    {
        ComWrappersSupport.InitializeComWrappers();
        XamlCheckProcessRequirements();
        global::Postern.App.App.Args = args;
        Microsoft.UI.Xaml.Application.Start(_ =>
        {
            var context = new Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
            // App is created after this line, so awaits in its code resume on the UI dispatcher
            // queue.
            global::System.Threading.SynchronizationContext.SetSynchronizationContext(context);
            _ = new App();
        });
    }
}

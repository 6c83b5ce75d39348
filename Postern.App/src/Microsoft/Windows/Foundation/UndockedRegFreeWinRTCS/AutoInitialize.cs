/*
 * Before any other code in this module runs, writes the app's base folder and process id into the
 * process environment, then asks for the Windows App runtime to be loaded.
 */
using System;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal partial class AutoInitialize
    {
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        internal static void AccessWindowsAppSDK()
        {
            Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);
            Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY_PID", Environment.ProcessId.ToString(global::System.Globalization.CultureInfo.InvariantCulture));
            // Called only after both variables are set, so they are already in the environment
            // when it runs.
            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}

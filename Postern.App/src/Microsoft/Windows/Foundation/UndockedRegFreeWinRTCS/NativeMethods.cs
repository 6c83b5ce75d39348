namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    // The Windows App SDK runtime's import, as its build writes it for a self-contained app:
    // calling it loads Microsoft.WindowsAppRuntime.dll, which makes the SDK's WinRT types
    // activatable without registration (the call itself only returns S_OK).
    internal static class NativeMethods
    {
        [global::System.Runtime.InteropServices.DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = global::System.Runtime.InteropServices.CharSet.Unicode, ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}

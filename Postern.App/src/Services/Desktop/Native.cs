using System.Runtime.InteropServices;

namespace Postern.App.Services.Desktop;

/// <summary>The Win32 calls the desktop integration makes.</summary>
public static class Native
{
    /// <summary>Lets the given process bring its window to the front (the running Postern that a
    /// second start hands its launch over to).</summary>
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool AllowSetForegroundWindow(int processId);

    /// <summary>The <see cref="GetSystemMetrics"/> index of a small icon's width.</summary>
    public const int SM_CXSMICON = 49;

    [DllImport("user32.dll")]
    public static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    public static extern bool DestroyIcon(nint icon);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetForegroundWindow(nint hwnd);
}

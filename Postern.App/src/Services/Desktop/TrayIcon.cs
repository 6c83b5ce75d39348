using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Postern.App.Services.Desktop;

/// <summary>Postern's icon in the notification area (Win32 Shell_NotifyIcon), for keep-running:
/// its tooltip carries the unread count, a click brings the window back, and its menu opens or
/// quits Postern. Its messages arrive at the window it belongs to, through a subclass of that
/// window's procedure.</summary>
public sealed class TrayIcon : IDisposable
{
    const uint CallbackMessage = 0x8000 + 1;          // WM_APP + 1
    const uint NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2;
    const uint NIF_MESSAGE = 1, NIF_ICON = 2, NIF_TIP = 4;
    const uint WM_LBUTTONUP = 0x0202, WM_RBUTTONUP = 0x0205, WM_NULL = 0;
    const uint MF_STRING = 0, TPM_RETURNCMD = 0x0100, TPM_RIGHTBUTTON = 0x0002;
    const uint IMAGE_ICON = 1, LR_LOADFROMFILE = 0x10;
    const nuint SubclassId = 1;
    const int OpenCommand = 1, QuitCommand = 2;

    readonly nint _hwnd;
    // Held so the collector leaves the procedure the window calls back into.
    readonly SubclassProc _proc;
    // Explorer broadcasts this message when the taskbar is created again (after it restarted):
    // the icon is added once more.
    readonly uint _taskbarCreated = RegisterWindowMessage("TaskbarCreated");
    nint _icon;
    bool _shown;
    string _tooltip = "Postern";

    /// <summary>A click on the icon, or "Open Postern" in its menu.</summary>
    public event Action? Clicked;

    /// <summary>"Quit Postern" in its menu.</summary>
    public event Action? QuitRequested;

    public TrayIcon(nint hwnd)
    {
        _hwnd = hwnd;
        _proc = WindowProc;
        SetWindowSubclass(hwnd, _proc, SubclassId, 0);
        var size = Native.GetSystemMetrics(Native.SM_CXSMICON);
        _icon = LoadImage(0, Path.Combine(AppContext.BaseDirectory, "Assets", "Postern.ico"), IMAGE_ICON, size, size, LR_LOADFROMFILE);
    }

    /// <summary>Whether the icon is in the notification area.</summary>
    public bool Visible
    {
        get => _shown;
        set
        {
            if (value == _shown) return;
            _shown = value;
            var data = Data();
            Shell_NotifyIcon(value ? NIM_ADD : NIM_DELETE, ref data);
        }
    }

    /// <summary>The text shown when the pointer rests on the icon.</summary>
    public string Tooltip
    {
        get => _tooltip;
        set
        {
            _tooltip = value;
            if (!_shown) return;
            var data = Data();
            Shell_NotifyIcon(NIM_MODIFY, ref data);
        }
    }

    NotifyIconData Data() => new()
    {
        Size = (uint)Marshal.SizeOf<NotifyIconData>(),
        Window = _hwnd,
        Id = 1,
        Flags = NIF_MESSAGE | NIF_ICON | NIF_TIP,
        CallbackMessage = CallbackMessage,
        Icon = _icon,
        Tip = _tooltip,
    };

    nint WindowProc(nint hwnd, uint message, nint wParam, nint lParam, nuint id, nuint refData)
    {
        if (message == CallbackMessage)
        {
            // Without a version set, lParam is the mouse message that happened over the icon.
            switch ((uint)lParam)
            {
                case WM_LBUTTONUP: Clicked?.Invoke(); break;
                case WM_RBUTTONUP: ShowMenu(); break;
            }
            return 0;
        }
        if (message == _taskbarCreated && _shown)
        {
            var data = Data();
            Shell_NotifyIcon(NIM_ADD, ref data);
        }
        return DefSubclassProc(hwnd, message, wParam, lParam);
    }

    void ShowMenu()
    {
        var menu = CreatePopupMenu();
        AppendMenu(menu, MF_STRING, OpenCommand, "Open Postern");
        AppendMenu(menu, MF_STRING, QuitCommand, "Quit Postern");
        GetCursorPos(out var at);
        // The window has to be in front for the menu to close when the user clicks elsewhere.
        Native.SetForegroundWindow(_hwnd);
        var chosen = TrackPopupMenuEx(menu, TPM_RETURNCMD | TPM_RIGHTBUTTON, at.X, at.Y, _hwnd, 0);
        DestroyMenu(menu);
        PostMessage(_hwnd, WM_NULL, 0, 0);
        if (chosen == OpenCommand) Clicked?.Invoke();
        else if (chosen == QuitCommand) QuitRequested?.Invoke();
    }

    public void Dispose()
    {
        Visible = false;
        RemoveWindowSubclass(_hwnd, _proc, SubclassId);
        if (_icon != 0) Native.DestroyIcon(_icon);
        _icon = 0;
    }

    delegate nint SubclassProc(nint hwnd, uint message, nint wParam, nint lParam, nuint id, nuint refData);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct NotifyIconData
    {
        public uint Size;
        public nint Window;
        public uint Id;
        public uint Flags;
        public uint CallbackMessage;
        public nint Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Tip;
        public uint State;
        public uint StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Info;
        public uint Version;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string InfoTitle;
        public uint InfoFlags;
        public Guid Item;
        public nint BalloonIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct Point { public int X, Y; }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern bool Shell_NotifyIcon(uint message, ref NotifyIconData data);

    [DllImport("comctl32.dll")]
    static extern bool SetWindowSubclass(nint hwnd, SubclassProc proc, nuint id, nuint refData);

    [DllImport("comctl32.dll")]
    static extern bool RemoveWindowSubclass(nint hwnd, SubclassProc proc, nuint id);

    [DllImport("comctl32.dll")]
    static extern nint DefSubclassProc(nint hwnd, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern uint RegisterWindowMessage(string name);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern nint LoadImage(nint instance, string name, uint type, int width, int height, uint flags);

    [DllImport("user32.dll")]
    static extern nint CreatePopupMenu();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool AppendMenu(nint menu, uint flags, nuint id, string text);

    [DllImport("user32.dll")]
    static extern bool DestroyMenu(nint menu);

    [DllImport("user32.dll")]
    static extern int TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint hwnd, nint parameters);

    [DllImport("user32.dll")]
    static extern bool GetCursorPos(out Point point);

    [DllImport("user32.dll")]
    static extern bool PostMessage(nint hwnd, uint message, nint wParam, nint lParam);
}

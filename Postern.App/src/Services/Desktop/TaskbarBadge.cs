using System;
using System.Runtime.InteropServices;

namespace Postern.App.Services.Desktop;

/// <summary>The unread badge on the window's taskbar button. An unpackaged app has no WinRT badge,
/// so it is the button's overlay icon (ITaskbarList3.SetOverlayIcon): the count drawn in white on
/// a disc of the accent colour.</summary>
public static class TaskbarBadge
{
    /// <summary>Shows the text on the window's taskbar button, or takes the badge off for "".</summary>
    public static void Set(nint hwnd, string text)
    {
        try
        {
            var list = (ITaskbarList3)new TaskbarList();
            list.HrInit();
            if (text.Length == 0)
            {
                list.SetOverlayIcon(hwnd, 0, null);
                return;
            }
            var icon = Draw(text, AppAccent.Current);
            // The taskbar keeps its own copy of the icon.
            try { list.SetOverlayIcon(hwnd, icon, text + " unread"); }
            finally { Native.DestroyIcon(icon); }
        }
        // A shell without a taskbar, or one showing small buttons, goes without the badge.
        catch (Exception e) when (e is COMException or InvalidCastException)
        { Log.Info("badge: " + e.Message); }
    }

    /// <summary>A small icon: a disc of the colour with the text centred on it.</summary>
    static nint Draw(string text, Windows.UI.Color color)
    {
        var size = Native.GetSystemMetrics(Native.SM_CXSMICON);
        var header = new BitmapInfoHeader
        {
            Size = (uint)Marshal.SizeOf<BitmapInfoHeader>(), Width = size, Height = -size, Planes = 1, BitCount = 32,
        };
        var dc = CreateCompatibleDC(0);
        var color32 = CreateDIBSection(dc, ref header, 0, out var bits, 0, 0);
        var mask = CreateBitmap(size, size, 1, 1, 0);
        var font = CreateFont(-(int)(size * (text.Length > 2 ? 0.55 : 0.75)), 0, 0, 0, 700, 0, 0, 0, 1, 0, 0, 4, 0, "Segoe UI");
        var oldBitmap = SelectObject(dc, color32);
        var oldFont = SelectObject(dc, font);
        try
        {
            // The disc, premultiplied, with a soft edge: each pixel covered by how far it lies
            // inside the radius.
            var disc = new int[size * size];
            var r = size / 2.0;
            for (var y = 0; y < size; y++)
                for (var x = 0; x < size; x++)
                {
                    var d = Math.Sqrt((x + 0.5 - r) * (x + 0.5 - r) + (y + 0.5 - r) * (y + 0.5 - r));
                    var a = Math.Clamp(r - d, 0, 1);
                    disc[y * size + x] = (int)((uint)(a * 255) << 24 | (uint)(color.R * a) << 16 | (uint)(color.G * a) << 8 | (uint)(color.B * a));
                }
            Marshal.Copy(disc, 0, bits, disc.Length);

            SetBkMode(dc, 1);                       // TRANSPARENT
            SetTextColor(dc, 0x00FFFFFF);
            var rect = new Rect { Right = size, Bottom = size };
            DrawText(dc, text, -1, ref rect, 0x1 | 0x4 | 0x20 | 0x100);   // centred on one line, unclipped
            GdiFlush();

            // GDI leaves alpha 0 where it drew the text: the disc's own alpha goes back on.
            var drawn = new int[disc.Length];
            Marshal.Copy(bits, drawn, 0, drawn.Length);
            for (var i = 0; i < drawn.Length; i++)
                drawn[i] = (uint)disc[i] >> 24 == 255 ? (drawn[i] & 0x00FFFFFF) | unchecked((int)0xFF000000) : disc[i];
            Marshal.Copy(drawn, 0, bits, drawn.Length);

            var info = new IconInfo { IsIcon = true, Mask = mask, Color = color32 };
            return CreateIconIndirect(ref info);
        }
        finally
        {
            SelectObject(dc, oldFont);
            SelectObject(dc, oldBitmap);
            DeleteObject(font);
            DeleteObject(mask);
            DeleteObject(color32);
            DeleteDC(dc);
        }
    }

    [ComImport, Guid("56FDF344-FD6D-11d0-958A-006097C9A090"), ClassInterface(ClassInterfaceType.None)]
    class TaskbarList { }

    // ITaskbarList, ITaskbarList2 and ITaskbarList3's methods in vtable order, up to the last one used.
    [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface ITaskbarList3
    {
        void HrInit();
        void AddTab(nint hwnd);
        void DeleteTab(nint hwnd);
        void ActivateTab(nint hwnd);
        void SetActiveAlt(nint hwnd);
        void MarkFullscreenWindow(nint hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
        void SetProgressValue(nint hwnd, ulong completed, ulong total);
        void SetProgressState(nint hwnd, int flags);
        void RegisterTab(nint tab, nint mdi);
        void UnregisterTab(nint tab);
        void SetTabOrder(nint tab, nint insertBefore);
        void SetTabActive(nint tab, nint mdi, uint reserved);
        void ThumbBarAddButtons(nint hwnd, uint count, nint buttons);
        void ThumbBarUpdateButtons(nint hwnd, uint count, nint buttons);
        void ThumbBarSetImageList(nint hwnd, nint imageList);
        void SetOverlayIcon(nint hwnd, nint icon, [MarshalAs(UnmanagedType.LPWStr)] string? description);
    }

    [StructLayout(LayoutKind.Sequential)]
    struct BitmapInfoHeader
    {
        public uint Size;
        public int Width, Height;
        public ushort Planes, BitCount;
        public uint Compression, SizeImage;
        public int XPelsPerMeter, YPelsPerMeter;
        public uint ClrUsed, ClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct IconInfo
    {
        [MarshalAs(UnmanagedType.Bool)] public bool IsIcon;
        public int HotspotX, HotspotY;
        public nint Mask, Color;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct Rect { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")]
    static extern nint CreateIconIndirect(ref IconInfo info);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int DrawText(nint dc, string text, int length, ref Rect rect, uint format);

    [DllImport("gdi32.dll")]
    static extern nint CreateCompatibleDC(nint dc);

    [DllImport("gdi32.dll")]
    static extern bool DeleteDC(nint dc);

    [DllImport("gdi32.dll")]
    static extern nint CreateDIBSection(nint dc, ref BitmapInfoHeader header, uint usage, out nint bits, nint section, uint offset);

    [DllImport("gdi32.dll")]
    static extern nint CreateBitmap(int width, int height, uint planes, uint bitCount, nint bits);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    static extern nint CreateFont(int height, int width, int escapement, int orientation, int weight, uint italic,
        uint underline, uint strikeOut, uint charSet, uint outPrecision, uint clipPrecision, uint quality,
        uint pitchAndFamily, string face);

    [DllImport("gdi32.dll")]
    static extern nint SelectObject(nint dc, nint item);

    [DllImport("gdi32.dll")]
    static extern bool DeleteObject(nint item);

    [DllImport("gdi32.dll")]
    static extern int SetBkMode(nint dc, int mode);

    [DllImport("gdi32.dll")]
    static extern uint SetTextColor(nint dc, uint color);

    [DllImport("gdi32.dll")]
    static extern bool GdiFlush();
}

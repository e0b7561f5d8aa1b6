using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Reel.Core;

/// <summary>The Windows calls Reel makes, and the small types they take.</summary>
public static class Native
{
    /// <summary>A display. Number counts from 1 in Windows' order; Scale is 1 at 96 DPI.</summary>
    public sealed record Screen(int Number, RectI Bounds, RectI Work, bool Primary, double Scale);

    /// <summary>
    /// Bounds is the visible frame from WindowBounds, in screen pixels.
    /// </summary>
    public sealed record TopWindow(nint Handle, string Title, RectI Bounds);

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
        /// <summary>
        /// Right and Bottom lie just past the rectangle, so Left 10 and Right 110 give a width of
        /// 100.
        /// </summary>
        public readonly RectI ToRectI() => new(Left, Top, Right - Left, Bottom - Top);
    }

    /// <summary>
    /// Size must be set to Marshal.SizeOf&lt;CURSORINFO&gt;() before GetCursorInfo, or the call
    /// fails.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CURSORINFO { public int Size, Flags; public nint Cursor; public POINT Pos; }

    /// <summary>
    /// GetIconInfo creates the Mask and Color bitmaps, which the caller owns and frees with
    /// DeleteObject; Color is zero for a monochrome cursor.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ICONINFO { public bool Icon; public int HotX, HotY; public nint Mask, Color; }

    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAP { public int Type, Width, Height, WidthBytes; public ushort Planes, BitsPixel; public nint Bits; }

    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFOHEADER
    {
        public int Size, Width, Height;
        public ushort Planes, BitCount;
        public uint Compression, SizeImage;
        public int XPelsPerMeter, YPelsPerMeter;
        public uint ClrUsed, ClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MONITORINFO { public int Size; public RECT Monitor, Work; public uint Flags; }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSLLHOOKSTRUCT { public POINT Pt; public uint MouseData, Flags, Time; public nint ExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    public struct KBDLLHOOKSTRUCT { public uint VkCode, ScanCode, Flags, Time; public nint ExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSG { public nint Hwnd; public uint Message; public nint WParam, LParam; public uint Time; public POINT Pt; }

    /// <summary>
    /// Keep a reference to the delegate given to SetWindowsHookExW for as long as the hook is
    /// installed; once it is collected, Windows would call into freed code.
    /// </summary>
    public delegate nint HookProc(int code, nint wParam, nint lParam);
    /// <summary>
    /// These are used only during a synchronous enumeration, so a lambda needs no reference kept
    /// past the call. Returning true asks for the next item.
    /// </summary>
    private delegate bool MonitorEnumProc(nint monitor, nint dc, nint rect, nint data);
    private delegate bool WindowEnumProc(nint hwnd, nint data);

    public const int CURSOR_SHOWING = 0x1;
    public const uint DI_NORMAL = 0x3;
    public const int WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14;
    public const int WM_QUIT = 0x12, WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105;
    public const int WM_LBUTTONDOWN = 0x201, WM_RBUTTONDOWN = 0x204;
    public const uint PM_NOREMOVE = 0;
    public const uint CREATE_WAITABLE_TIMER_HIGH_RESOLUTION = 0x2, TIMER_ALL_ACCESS = 0x1F0003, INFINITE = 0xFFFFFFFF;
    private const uint MONITORINFOF_PRIMARY = 0x1;
    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9, DWMWA_CLOAKED = 14, GWL_EXSTYLE = -20, WS_EX_TOOLWINDOW = 0x80;

    [DllImport("user32.dll")] public static extern bool GetCursorInfo(ref CURSORINFO info);
    [DllImport("user32.dll")] public static extern bool GetIconInfo(nint icon, out ICONINFO info);
    [DllImport("user32.dll")] public static extern bool DrawIconEx(nint dc, int x, int y, nint icon, int w, int h, uint step, nint brush, uint flags);
    [DllImport("user32.dll")] public static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] public static extern int ReleaseDC(nint hwnd, nint dc);
    [DllImport("gdi32.dll")] public static extern int GetObjectW(nint obj, int size, out BITMAP bitmap);
    [DllImport("gdi32.dll")] public static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] public static extern nint CreateDIBSection(nint dc, ref BITMAPINFOHEADER info, uint usage, out nint bits, nint section, uint offset);
    [DllImport("gdi32.dll")] public static extern nint SelectObject(nint dc, nint obj);
    [DllImport("gdi32.dll")] public static extern bool GdiFlush();
    [DllImport("gdi32.dll")] public static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")] public static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll")] public static extern nint CreateRoundRectRgn(int x1, int y1, int x2, int y2, int w, int h);
    [DllImport("user32.dll")] public static extern int SetWindowRgn(nint hwnd, nint rgn, bool redraw);

    [DllImport("winmm.dll")] public static extern uint timeBeginPeriod(uint ms);
    [DllImport("winmm.dll")] public static extern uint timeEndPeriod(uint ms);

    [DllImport("user32.dll")] public static extern bool IsWindow(nint hwnd);
    [DllImport("user32.dll")] public static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, out RECT rect);
    [DllImport("user32.dll")] private static extern int GetWindowTextLengthW(nint hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextW(nint hwnd, StringBuilder text, int max);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll")] private static extern bool EnumWindows(WindowEnumProc proc, nint data);
    [DllImport("user32.dll")] private static extern nint GetShellWindow();
    [DllImport("user32.dll")] private static extern int GetWindowLongW(nint hwnd, int index);
    [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(nint dc, nint clip, MonitorEnumProc proc, nint data);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfoW(nint monitor, ref MONITORINFO info);
    /// <summary>
    /// Returns an HRESULT, where 0 means success.
    /// </summary>
    [DllImport("shcore.dll")] private static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);
    /// <summary>
    /// There are two overloads so that the out value's type matches the attribute. The size passed
    /// must be that type's size.
    /// </summary>
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hwnd, int attr, out RECT value, int size);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hwnd, int attr, out int value, int size);
    /// <summary>
    /// SetLastError lets FreeBytes report the system error code.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDiskFreeSpaceExW(string folder, out ulong freeToCaller, out ulong total, out ulong totalFree);

    [DllImport("user32.dll", SetLastError = true)] public static extern nint SetWindowsHookExW(int id, HookProc proc, nint module, uint threadId);
    [DllImport("user32.dll")] public static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] public static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);
    /// <summary>
    /// A set high bit, which gives a negative result, means the key is down now.
    /// </summary>
    [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int vk);
    /// <summary>
    /// Returns an int rather than a bool: 0 means WM_QUIT and -1 means an error, which a bool would
    /// read as true.
    /// </summary>
    [DllImport("user32.dll")] public static extern int GetMessageW(out MSG msg, nint hwnd, uint min, uint max);
    [DllImport("user32.dll")] public static extern bool PeekMessageW(out MSG msg, nint hwnd, uint min, uint max, uint remove);
    [DllImport("user32.dll")] public static extern bool PostThreadMessageW(uint threadId, int msg, nint wParam, nint lParam);
    [DllImport("kernel32.dll")] public static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern nint GetModuleHandleW(string? name);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern nint CreateWaitableTimerExW(nint attributes, string? name, uint flags, uint access);
    /// <summary>
    /// A negative due time is relative, in 100-nanosecond units: -10_000 is one millisecond from
    /// now.
    /// </summary>
    [DllImport("kernel32.dll")] public static extern bool SetWaitableTimer(nint timer, ref long due, int period, nint routine, nint arg, bool resume);
    [DllImport("kernel32.dll")] public static extern uint WaitForSingleObject(nint handle, uint ms);
    [DllImport("kernel32.dll")] public static extern bool CloseHandle(nint handle);

    /// <summary>WDA_EXCLUDEFROMCAPTURE came with Windows 10 2004.</summary>
    public static bool CanExcludeFromCapture => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041);

    public static List<Screen> Screens()
    {
        var list = new List<Screen>();
        EnumDisplayMonitors(0, 0, (m, _, _, _) =>
        {
            // Size must be filled in, or GetMonitorInfoW fails.
            var mi = new MONITORINFO { Size = Marshal.SizeOf<MONITORINFO>() };
            // A monitor whose info can't be read is skipped and enumeration goes on, so Number
            // counts listed screens only.
            if (!GetMonitorInfoW(m, ref mi)) return true;
            // MDT_EFFECTIVE_DPI, the scale the user chose in Display settings.
            double scale = GetDpiForMonitor(m, 0, out uint dpi, out _) == 0 ? dpi / 96.0 : 1;
            list.Add(new Screen(list.Count + 1, mi.Monitor.ToRectI(), mi.Work.ToRectI(), (mi.Flags & MONITORINFOF_PRIMARY) != 0, scale));
            return true;
        }, 0);
        return list;
    }

    /// <summary>The screen holding the point, or the nearest one when it is on none.</summary>
    public static Screen ScreenAt(int x, int y) => Screens().MinBy(s =>
    {
        // The distance is 0 for a point inside the screen, so the screen holding the point beats
        // any other. Squares are taken in long so far-off points cannot overflow.
        long dx = Math.Max(0, Math.Max(s.Bounds.X - x, x - (s.Bounds.Right - 1)));
        long dy = Math.Max(0, Math.Max(s.Bounds.Y - y, y - (s.Bounds.Bottom - 1)));
        return dx * dx + dy * dy;
    })!;

    /// <summary>
    /// Top-level windows a person can see, topmost first. Reel's own, the desktop, tool windows
    /// (palettes, click-through overlays), cloaked ones (other virtual desktops, suspended store
    /// apps), minimised ones and those without a title or size are left out.
    /// </summary>
    public static List<TopWindow> VisibleWindows()
    {
        var list = new List<TopWindow>();
        uint me = (uint)Environment.ProcessId;
        nint desktop = GetShellWindow();
        EnumWindows((h, _) =>
        {
            // Each early return skips the window but keeps the enumeration going.
            if (!IsWindowVisible(h) || IsIconic(h) || h == desktop || (GetWindowLongW(h, GWL_EXSTYLE) & WS_EX_TOOLWINDOW) != 0) return true;
            GetWindowThreadProcessId(h, out uint pid);
            if (pid == me) return true;
            // A window counts as cloaked only when DWM answers. If the call fails, the window is
            // kept.
            if (DwmGetWindowAttribute(h, DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 && cloaked != 0) return true;
            int n = GetWindowTextLengthW(h);
            if (n == 0) return true;
            // n + 1 leaves room for the terminating null, since GetWindowTextW writes at most
            // Capacity - 1 characters.
            var title = new StringBuilder(n + 1);
            GetWindowTextW(h, title, title.Capacity);
            var bounds = WindowBounds(h);
            // The title can change or vanish between the length and text calls, so it is checked
            // again here.
            if (title.Length > 0 && !bounds.Empty) list.Add(new TopWindow(h, title.ToString(), bounds));
            return true;
        }, 0);
        return list;
    }

    /// <summary>The friendly name of the program that owns the window, "" when it has gone.</summary>
    public static string WindowApp(nint hwnd)
    {
        // 0 means the handle no longer names a window.
        if (GetWindowThreadProcessId(hwnd, out uint pid) == 0) return "";
        try
        {
            // Throws ArgumentException when the process has already exited. The using releases the
            // process handle.
            using var p = Process.GetProcessById((int)pid);
            string name = "";
            // An elevated program's file can't be read from here; its process name still can.
            try { name = p.MainModule?.FileVersionInfo.FileDescription?.Trim() ?? ""; } catch (Win32Exception) { }
            // ProcessName carries no .exe extension.
            return name != "" ? name : p.ProcessName;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException) { return ""; }
    }

    /// <summary>
    /// The window's visible frame in screen pixels. GetWindowRect would include the invisible
    /// resize borders of Windows 10 and 11.
    /// </summary>
    public static RectI WindowBounds(nint hwnd)
    {
        // 0 is S_OK. When DWM can't answer, GetWindowRect's larger rectangle is used, and a
        // default RectI when both fail.
        if (DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out RECT r, Marshal.SizeOf<RECT>()) == 0) return r.ToRectI();
        return GetWindowRect(hwnd, out r) ? r.ToRectI() : default;
    }

    /// <summary>Free bytes on the disk holding the folder, as far as this user may use them.</summary>
    public static long FreeBytes(string folder)
    {
        // Fails for a folder that doesn't exist or can't be reached. The Win32Exception carries
        // the system error code.
        if (!GetDiskFreeSpaceExW(folder, out ulong free, out _, out _)) throw new Win32Exception(Marshal.GetLastPInvokeError());
        return (long)free;
    }
}

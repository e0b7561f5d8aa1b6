using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Reel.Core;

namespace Reel.Ui;

/// <summary>
/// The overlays are placed in device pixels, the units of the screens and of the capture, rather
/// than in WPF's scaled units, so they line up with what is recorded on any screen.
/// </summary>
public static class Px
{
    const int GwlExStyle = -20;
    const nint ExTransparent = 0x20, ExLayered = 0x80000, ExNoActivate = 0x08000000;
    const uint SwpNoSize = 0x1, SwpNoZOrder = 0x4, SwpNoActivate = 0x10;
    const uint WdaExcludeFromCapture = 0x11;

    struct Rect32 { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")] static extern bool GetWindowRect(nint hwnd, out Rect32 rect);
    [DllImport("user32.dll")] static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] static extern nint GetWindowLongPtr(nint hwnd, int index);
    [DllImport("user32.dll")] static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);
    [DllImport("user32.dll")] static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);

    /// <summary>The window's handle, created now if the window has not been shown yet.</summary>
    public static nint Handle(Window w) => new WindowInteropHelper(w).EnsureHandle();

    public static RectI Bounds(Window w)
        => GetWindowRect(Handle(w), out var r) ? new RectI(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top) : default;

    /// <summary>Device pixels per WPF unit where the window is, e.g. 1.5 at 150 %.</summary>
    public static double Scale(Window w) => VisualTreeHelper.GetDpi(w).DpiScaleX;

    public static void Move(Window w, int x, int y) => SetWindowPos(Handle(w), 0, x, y, 0, 0, SwpNoSize | SwpNoZOrder | SwpNoActivate);

    /// <summary>
    /// Gives the window exactly this rectangle. With <paramref name="exact"/> it is set twice: the
    /// first move may take the window onto a screen of another DPI, and WPF then resizes it to the
    /// size Windows suggests for that screen.
    /// </summary>
    public static void Place(Window w, RectI r, bool exact)
    {
        var h = Handle(w);
        SetWindowPos(h, 0, r.X, r.Y, r.W, r.H, SwpNoZOrder | SwpNoActivate);
        if (exact) SetWindowPos(h, 0, r.X, r.Y, r.W, r.H, SwpNoZOrder | SwpNoActivate);
    }

    /// <summary>
    /// Never activated, so the app being recorded keeps the keyboard; with
    /// <paramref name="clickThrough"/> the mouse also goes through to whatever is underneath.
    /// </summary>
    public static void Passive(Window w, bool clickThrough)
    {
        var h = Handle(w);
        // Transparent only lets clicks through a layered window.
        var style = GetWindowLongPtr(h, GwlExStyle) | ExNoActivate | (clickThrough ? ExTransparent | ExLayered : 0);
        SetWindowLongPtr(h, GwlExStyle, style);
    }

    /// <summary>Keeps the window out of screen captures, this app's own included; false where that could not be done.</summary>
    public static bool HideFromCapture(Window w)
        => Native.CanExcludeFromCapture && SetWindowDisplayAffinity(Handle(w), WdaExcludeFromCapture);
}

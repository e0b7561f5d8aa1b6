/*
 * Draws the mouse cursor into captured BGRA frames. Now() reads the cursor's position, handle and
 * visibility. Draw() looks up a cached premultiplied BGRA image for that handle, building it with
 * Load() on a miss, and blends it into the frame at the hotspot-adjusted position. Load() renders
 * the cursor with GDI onto black and onto white to recover per-pixel alpha, and marks pixels that
 * invert the background.
 */
using System.Runtime.InteropServices;
using Reel.Core;
using static Reel.Core.Native;

namespace Reel.Capture;

/// <summary>
/// Draws the system cursor onto a captured BGRA frame.
/// </summary>
public sealed class PointerPainter
{
    /// <summary>
    /// Snapshot of the cursor. X and Y are screen coordinates, and Visible is false when the cursor
    /// is hidden or has no handle.
    /// </summary>
    public readonly record struct State(int X, int Y, nint Cursor, bool Visible);

    /// <summary>
    /// Cache keyed by cursor handle. It stores null for cursors that failed to load, so they are
    /// not retried every frame.
    /// </summary>
    private readonly Dictionary<nint, Shape?> _shapes = new();

    /// <summary>The current cursor state in screen coordinates.</summary>
    public static State Now()
    {
        // Size has to be set before the call, because GetCursorInfo checks it.
        var ci = new CURSORINFO { Size = Marshal.SizeOf<CURSORINFO>() };
        // The default State has Visible false, so Draw skips frames where the query fails.
        if (!Native.GetCursorInfo(ref ci)) return default;
        return new(ci.Pos.X, ci.Pos.Y, ci.Cursor, (ci.Flags & Native.CURSOR_SHOWING) != 0 && ci.Cursor != 0);
    }

    /// <summary>
    /// Composites the cursor onto a BGRA frame whose top-left is
    /// <paramref name="region"/>'s origin.
    /// </summary>
    public unsafe void Draw(State s, byte* buf, int stride, int w, int h, RectI region)
    {
        if (!s.Visible) return;
        if (!_shapes.TryGetValue(s.Cursor, out var shape))
        {
            // The cache is emptied once it holds more than 64 entries, so cursors that keep
            // changing cannot grow it without bound.
            if (_shapes.Count > 64) _shapes.Clear();
            shape = Load(s.Cursor);
            _shapes[s.Cursor] = shape;
        }
        if (shape is null) return;

        // Places the image so its hotspot lands on the cursor point, relative to the frame. For
        // example, a cursor at (500,300) with hotspot (2,1) in a region starting at (400,200)
        // gives (98,99).
        int ox = s.X - shape.HotX - region.X, oy = s.Y - shape.HotY - region.Y;
        fixed (byte* src = shape.Bgra)
        {
            // The loops begin at -oy or -ox when the image starts above or left of the frame, and
            // stop at the frame's bottom and right edges.
            for (int y = Math.Max(0, -oy); y < shape.Height && oy + y < h; y++)
            {
                byte* prow = buf + (long)(oy + y) * stride;
                for (int x = Math.Max(0, -ox); x < shape.Width && ox + x < w; x++)
                {
                    byte* sp = src + (y * shape.Width + x) * 4;
                    byte* dp = prow + (ox + x) * 4;
                    // Inverting two-colour cursors (I-beam, crosshair): invert the destination.
                    if (shape.Invert is not null && shape.Invert[y * shape.Width + x])
                    {
                        dp[0] = (byte)(255 - dp[0]);
                        dp[1] = (byte)(255 - dp[1]);
                        dp[2] = (byte)(255 - dp[2]);
                        continue;
                    }
                    int a = sp[3];
                    if (a == 0) continue;
                    int inv = 255 - a;
                    // The source is premultiplied, so its colour is added to the scaled
                    // destination. For a=128, source 100 and destination 200, the result is
                    // 100+200*127/255=199.
                    dp[0] = (byte)(sp[0] + dp[0] * inv / 255);
                    dp[1] = (byte)(sp[1] + dp[1] * inv / 255);
                    dp[2] = (byte)(sp[2] + dp[2] * inv / 255);
                }
            }
        }
    }

    private static unsafe Shape? Load(nint cursor)
    {
        if (!Native.GetIconInfo(cursor, out var ii)) return null;
        nint dc = 0, dib = 0, old = 0;
        try
        {
            if (Native.GetObjectW(ii.Color != 0 ? ii.Color : ii.Mask,
                                  Marshal.SizeOf<BITMAP>(), out var bm) == 0) return null;
            int w = bm.Width;
            // A cursor with only a mask stores the AND and XOR masks stacked in one bitmap, so the
            // image is half its height.
            int h = ii.Color != 0 ? bm.Height : bm.Height / 2;
            if (w <= 0 || h <= 0 || w > 512 || h > 512) return null;

            nint screen = Native.GetDC(0);
            dc = Native.CreateCompatibleDC(screen);
            Native.ReleaseDC(0, screen);
            // A negative height makes the DIB top-down, so row 0 is the top row, as Draw expects.
            var bi = new BITMAPINFOHEADER
            {
                Size = Marshal.SizeOf<BITMAPINFOHEADER>(), Width = w, Height = -h,
                Planes = 1, BitCount = 32
            };
            dib = Native.CreateDIBSection(dc, ref bi, 0, out var bits, 0, 0);
            if (dib == 0) return null;
            old = Native.SelectObject(dc, dib);

            // Standard technique: draw onto black and onto white, then recover per-pixel alpha
            // from the difference. Inverting pixels can't be reconstructed and are flagged.
            var black = new byte[w * h * 4];
            var s = new Span<uint>((void*)bits, w * h);
            s.Clear();
            Native.DrawIconEx(dc, 0, 0, cursor, w, h, 0, 0, Native.DI_NORMAL);
            Native.GdiFlush();
            new Span<byte>((void*)bits, w * h * 4).CopyTo(black);

            // Makes the BGR channels white and leaves the alpha byte at zero.
            s.Fill(0xFFFFFFu);
            Native.DrawIconEx(dc, 0, 0, cursor, w, h, 0, 0, Native.DI_NORMAL);
            Native.GdiFlush();
            byte* white = (byte*)bits;

            var bgra = new byte[w * h * 4];
            bool[]? invert = null;
            for (int i = 0; i < w * h; i++)
            {
                // Only green is compared. An inverting pixel turns black into white and white into
                // black, so its value on black exceeds its value on white.
                int b = black[i * 4 + 1], wv = white[i * 4 + 1];
                if (b > wv + 8) { (invert ??= new bool[w * h])[i] = true; continue; }
                // On black the pixel is colour×alpha, and on white it adds 255×(1−alpha). The gap
                // between the two is therefore 255−alpha.
                int a = Math.Clamp(255 - (wv - b), 0, 255);
                bgra[i * 4 + 0] = black[i * 4 + 0];
                bgra[i * 4 + 1] = black[i * 4 + 1];
                bgra[i * 4 + 2] = black[i * 4 + 2];
                bgra[i * 4 + 3] = (byte)a;
            }
            return new Shape(w, h, ii.HotX, ii.HotY, bgra, invert);
        }
        finally
        {
            // The original bitmap is selected back first, because the DIB cannot be deleted while
            // it is still selected in the DC.
            if (old != 0) Native.SelectObject(dc, old);
            if (dib != 0) Native.DeleteObject(dib);
            if (dc != 0) Native.DeleteDC(dc);
            if (ii.Color != 0) Native.DeleteObject(ii.Color);
            if (ii.Mask != 0) Native.DeleteObject(ii.Mask);
        }
    }

    private sealed record Shape(int Width, int Height, int HotX, int HotY, byte[] Bgra, bool[]? Invert);
}

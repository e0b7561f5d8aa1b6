/*
 * Draws the notification-area icons for four states at 32 by 32 pixels, creating each the first
 * time it is asked for and caching it. Idle uses the executable's own icon; the other states draw
 * a red or amber disc with a white dot, microphone or pause bars. Dispose releases every cached
 * icon and the base bitmap.
 */
using System.Runtime.InteropServices;

namespace Reel.Ui;

/// <summary>
/// The notification-area icon: the app icon when idle, a coloured badge while recording or paused.
/// </summary>
public sealed class TrayIcons : IDisposable
{
    /// <summary>
    /// These values are also indices into _icons, so Get only accepts 0 to 3.
    /// </summary>
    public const int Idle = 0;
    public const int Recording = 1;
    public const int RecordingMic = 2;
    public const int Paused = 3;

    private readonly Icon[] _icons = new Icon[4];
    /// <summary>
    /// The executable's associated icon at 32 by 32, or the system application icon when extraction
    /// fails.
    /// </summary>
    private readonly System.Drawing.Bitmap _base;

    public TrayIcons()
    {
        try
        {
            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? System.Drawing.SystemIcons.Application;
            _base = new System.Drawing.Icon(icon, 32, 32).ToBitmap();
        }
        catch { _base = System.Drawing.SystemIcons.Application.ToBitmap(); }
    }

    /// <summary>
    /// Built on first request for a state and reused after that.
    /// </summary>
    public Icon Get(int state) => _icons[state] ??= Make(state);

    private Icon Make(int state)
    {
        using var bmp = new System.Drawing.Bitmap(32, 32, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.Clear(System.Drawing.Color.Transparent);
            if (state == Idle)
            {
                g.DrawImage(_base, new System.Drawing.Rectangle(0, 0, 32, 32));
            }
            else
            {
                // Paused is amber; both recording states are red.
                var colour = state == Paused ? System.Drawing.Color.FromArgb(240, 180, 41) : System.Drawing.Color.FromArgb(229, 58, 52);
                using var badge = new System.Drawing.SolidBrush(colour);
                using var glyph = new System.Drawing.SolidBrush(System.Drawing.Color.White);
                g.FillEllipse(badge, 1, 1, 30, 30);
                if (state == Paused)
                {
                    g.FillRectangle(glyph, 10, 9, 4, 14);
                    g.FillRectangle(glyph, 18, 9, 4, 14);
                }
                else if (state == RecordingMic)
                {
                    // A microphone: a rectangle capped by two circles forms the head, then an arc
                    // and a short stem form the stand.
                    g.FillRectangle(glyph, 13, 6, 6, 9);
                    g.FillEllipse(glyph, 13, 3, 6, 6);
                    g.FillEllipse(glyph, 13, 12, 6, 6);
                    using var pen = new System.Drawing.Pen(System.Drawing.Color.White, 2.4f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
                    g.DrawArc(pen, 9.5f, 8f, 13f, 13f, 0, 180);
                    g.DrawLine(pen, 16f, 21.5f, 16f, 26f);
                }
                else g.FillEllipse(glyph, 11, 11, 10, 10);
            }
        }
        // Icon.FromHandle does not own the handle, so a clone that owns its own copy is returned
        // and the GetHicon handle is destroyed straight away.
        var handle = bmp.GetHicon();
        try { return (Icon)Icon.FromHandle(handle).Clone(); }
        finally { DestroyIcon(handle); }
    }

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool DestroyIcon(nint icon);

    public void Dispose()
    {
        // States that were never requested are still null and are skipped.
        foreach (var i in _icons) i?.Dispose();
        _base.Dispose();
    }
}

namespace Reel.Core;

/// <summary>
/// Pure sizing and bitrate math. No GUI or audio dependencies.
/// </summary>
public static class Plan
{
    /// <summary>
    /// Output dimensions for a source frame: at or under <paramref name="scale"/>,
    /// never above the source, at least 64 pixels per side,
    /// rounded down to even, and never above 3840x2160.
    /// </summary>
    public static (int w, int h) OutputSize(int srcW, int srcH, int scale)
    {
        double factor = 1.0;
        if (scale > 0)
            factor = Math.Min(factor, Math.Min(scale / (double)srcH, scale * 16.0 / 9.0 / srcW));
        // The 4K cap applies even when scale is 0, so a 5120x2880 source gives factor 0.75 and
        // 3840x2160 output.
        factor = Math.Min(factor, Math.Min(3840.0 / srcW, 2160.0 / srcH));
        if (factor >= 1.0)
            return (Math.Max(64, srcW & ~1), Math.Max(64, srcH & ~1));
        return (Math.Max(64, (int)Math.Round(srcW * factor) & ~1),
                Math.Max(64, (int)Math.Round(srcH * factor) & ~1));
    }

    /// <summary>Video bitrate in bits per second, scaled to the frame and fps.</summary>
    public static int VideoBitrate(int w, int h, int fps, int quality)
    {
        // Sub-linear growth: 3840x2160 has 4x the pixels of 1080p but gets about 2.83x the
        // bitrate.
        double pixelScale = Math.Pow((double)w * h / (1920.0 * 1080.0), 0.75);
        double fpsScale = Math.Pow(fps / 30.0, 0.6);
        // Balanced at 1280x720 30fps: 5 Mbit x 0.544 = about 2.72 Mbit/s.
        double mbit = Base[Math.Clamp(quality, 0, 2)] * 1e6 * pixelScale * fpsScale;
        // Clamped to 250 kbit/s..60 Mbit/s so tiny or huge frames still fit an int and stay
        // encodable.
        return (int)Math.Clamp(mbit, 250_000, 60_000_000);
    }

    /// <summary>Projected megabytes per minute for the current settings.</summary>
    public static double MbPerMinute(int w, int h, int fps, int quality, int audioTracks)
    {
        // Divides by 8 to turn bits into bytes; audio adds a fixed rate per track by quality.
        double bytesPerSecond = VideoBitrate(w, h, fps, quality) / 8.0
                                + audioTracks * AudioBytesPerSecond[Math.Clamp(quality, 0, 2)];
        // Decimal megabytes; 5 Mbit/s video plus one 20000 B/s track is 41.7 MB per minute.
        return bytesPerSecond * 60.0 / 1e6;
    }

    /// <summary>
    /// Indexed by quality 0..2, the same index Base and AudioBytesPerSecond use.
    /// </summary>
    public static readonly string[] QualityNames = { "Small", "Balanced", "High" };
    private static readonly double[] Base = { 2.5, 5, 10 };                 // Mbit/s at 1080p30
    public static readonly int[] AudioBytesPerSecond = { 12_000, 20_000, 24_000 }; // per track
}

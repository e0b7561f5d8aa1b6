/*
 * Writes GIFs for the exporter. Gif writes the whole GIF to a temporary file through WriteGif and,
 * when there is a size target, cuts picture size, frame rate and colours between attempts before
 * moving the file into place. PredictGif runs the same WriteGif into memory over about three
 * sampled seconds and scales the result up. WriteGif makes two passes with one reader and one
 * GifWriter: the first feeds spaced frames to the palette, and Begin must come before the second,
 * which adds every due frame with its display time.
 */
using System.Threading;
using Reel.Capture;
using Reel.Core;

namespace Reel.Media;

public static partial class Exporter
{
    /// <summary>
    /// Writes the GIF, and with a size target writes it again with smaller pictures, fewer
    /// frames and fewer colours until it fits or cannot shrink any further.
    /// </summary>
    private static ExportResult Gif(MediaInfo src, EditPlan plan, ExportOptions o,
        string output, Action<double>? progress, CancellationToken cancel)
    {
        var fps = OutputFps(src, o);
        // Quality 0 gives 64 colours, 1 gives 128, and any other value 255.
        var colours = o.Quality switch { 0 => 64, 1 => 128, _ => 255 };
        var shrink = 1.0;
        var note = "";
        // Without a target the cap is long.MaxValue, so the first attempt always passes the size
        // check and the loop runs once.
        var target = o.TargetMb > 0 ? (long)(o.TargetMb * 1_000_000) : long.MaxValue;
        var tmp = output + ".tmp";
        int w = 0, h = 0;
        for (int guard = 0; ; guard++)
        {
            (w, h) = OutputSize(src, plan, o, shrink);
            // The copy fixes this attempt's number for the progress lambda, which reports (scale +
            // p) / (scale + 1); for example, attempt 2 half done reports 2.5 / 3 ≈ 0.83.
            int scale = guard;
            long n;
            using (var file = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
                n = WriteGif(src, plan, file, w, h, fps, colours, o.Quality > 0,
                    p => progress?.Invoke(Math.Min(1, (scale + p) / (scale + 1))), cancel, 0);
            if (n <= target) break;
            // This gives up after six attempts (guard 0 to 5), or once the height and the rate are
            // both at their floors; the last, oversized file is still kept.
            if (guard >= 5 || (h <= 64 && fps <= 5)) { note = $"Could not get under {o.TargetMb:0.#} MB; this is the smallest Reel will make it."; break; }
            var ratio = (double)n / target;
            if (ratio > 3 && fps > 8) fps = Math.Max(8, fps * 2 / 3);
            // The size follows area, so the side shrinks by the square root of the overshoot, with
            // 7% extra, and never by more than 60% at once: for 12 MB against a 4 MB target, ratio
            // 3 gives √(1/3)·0.93 ≈ 0.54.
            shrink *= Math.Max(0.4, Math.Sqrt(1 / ratio) * 0.93);
            if (ratio > 1.5 && colours > 64) colours /= 2;
        }
        // This overwrites any existing file at the output path.
        File.Move(tmp, output, true);
        if (note == "" && shrink < 1) note = $"Made {w}×{h} at {fps} frames a second to fit under {o.TargetMb:0.#} MB.";
        return new ExportResult(output, new FileInfo(output).Length, plan.OutputSeconds, w, h, true, note);
    }

    /// <summary>
    /// Estimates the GIF's size by writing three seconds of it into memory and scaling up.
    /// </summary>
    public static long PredictGif(MediaInfo src, EditPlan plan, ExportOptions o,
        CancellationToken cancel = default)
    {
        var (w, h) = OutputSize(src, plan, o);
        var fps = OutputFps(src, o);
        var seconds = plan.OutputSeconds;
        using var mem = new MemoryStream();
        var colours = o.Quality switch { 0 => 64, 1 => 128, _ => 255 };
        var n = WriteGif(src, plan, mem, w, h, fps, colours, o.Quality > 0, _ => { }, cancel, 3);
        // An edit of three seconds or less is written whole, so n is already the full size. For
        // example, a 600 KB sample of a 30-second edit predicts 600 KB × 10 × 0.9 = 5.4 MB.
        return seconds <= 3 ? n : (long)(n * seconds / 3 * 0.9);
    }

    /// <summary>
    /// Two passes over the frames: one to learn the palette from a spread of them, one to
    /// write. With <paramref name="sampleSeconds"/> set, only three short stretches of the
    /// edit are used: its start, middle and end.
    /// </summary>
    private static unsafe long WriteGif(MediaInfo src, EditPlan plan, Stream output,
        int w, int h, int fps, int colours, bool dither, Action<double> progress,
        CancellationToken cancel, double sampleSeconds)
    {
        using var gif = new GifWriter(output, w, h, colours, dither);
        var keep = plan.Keep;
        var total = plan.OutputSeconds;
        if (sampleSeconds > 0 && total > sampleSeconds)
        {
            // This is each stretch's length in source seconds: three sampled seconds at speed 2
            // make stretches of 2 source seconds each.
            var width = sampleSeconds / 3 * plan.Speed;
            var length = plan.SourceSeconds;
            keep = new List<(double, double)>();
            // Positions are measured along the kept ranges laid end to end. The loop subtracts
            // range lengths until a position falls inside one, and clips the stretch at that
            // range's end, so a stretch can be shorter than width.
            foreach (var at in new[] { 0, (length - width) / 2, length - width })
            {
                var left = at;
                foreach (var (a, b) in plan.Keep)
                {
                    if (left < b - a) { keep.Add((a + left, Math.Min(b, a + left + width))); break; }
                    left -= b - a;
                }
            }
        }
        using var video = new VideoReader(src.File);
        var crop = Nv12.Even(plan.Crop ?? new RectI(0, 0, video.Width, video.Height),
                                     video.Width, video.Height);
        // small holds one NV12 picture at output size, w·h luma bytes plus half that again for
        // chroma. scaled holds the same picture as BGRA. Both buffers are reused for every frame.
        var small = new byte[w * h * 3 / 2];
        var scaled = new byte[w * h * 4];
        byte[]? scratch = null;
        void Each(bool learn)
        {
            double offset = 0;
            long emitted = 0;
            // The palette learns from at most about eighty frames spread across the edit.
            var spacing = Math.Max(1 / (double)fps, keep.Sum(d => d.To - d.From) / plan.Speed / 80);
            double next = 0;
            foreach (var (start, end) in keep)
            {
                video.Seek(start);
                while (video.Next(out var pts, out var span, out var frame))
                {
                    cancel.ThrowIfCancellationRequested();
                    if (span <= 0) span = 1.0 / Math.Max(1, src.Fps);
                    if (pts + span <= start + 0.0005) continue;
                    if (pts >= end - 0.0005) break;
                    var until = (Math.Min(pts + span, end) - start) / plan.Speed + offset;
                    var due = 0;
                    while ((double)(emitted + due) / fps < until - 1e-6) due++;
                    // When the source rate is above fps, frames that fall between output ticks are
                    // skipped.
                    if (due == 0) continue;
                    var shownAt = (double)emitted / fps;
                    emitted += due;
                    if (learn && shownAt < next) continue;
                    fixed (byte* nv12 = small)
                    fixed (byte* bgra = scaled)
                    {
                        Nv12.Resize(frame, crop, nv12, w, h, ref scratch);
                        // The chroma plane begins right after the w·h luma bytes.
                        Nv12.ToBgra(nv12, nv12 + (long)w * h, w, w, h, bgra, w * 4);
                        // A frame repeated over several ticks is added once, with a delay of due /
                        // fps.
                        if (learn) { gif.Learn(bgra, w * 4); next = shownAt + spacing; }
                        else gif.Add(bgra, w * 4, due / (double)fps);
                    }
                    // Learning fills 0 to 0.3 of the progress and writing fills 0.3 to 1.
                    if (total > 0) progress((learn ? 0 : 0.3) + (learn ? 0.3 : 0.7) * Math.Min(1, until / Math.Max(0.01, keep.Sum(d => d.To - d.From) / plan.Speed)));
                }
                // offset collects the output seconds of finished ranges, so until keeps rising
                // across ranges.
                offset += (end - start) / plan.Speed;
            }
        }
        Each(true);
        gif.Begin();
        Each(false);
        gif.End();
        progress(1);
        // The stream position after End gives the bytes written. It is read before the using
        // declaration disposes gif.
        return output.Position;
    }
}

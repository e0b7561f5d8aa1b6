using System.IO;
using System.Threading;
using Reel.Capture;
using Reel.Core;
using Vortice.MediaFoundation;

namespace Reel.Media;

/// <summary>
/// Turns a <see cref="EditPlan"/> into a file. A straight copy to MP4 when nothing visual
/// changes, so no encoder ever touches the pictures; a re-encode when something does: a crop,
/// a speed, a height cap, a lower frame rate or a size target. GIF when a plain moving picture
/// is wanted.
/// </summary>
public static partial class Exporter
{
    /// <summary>
    /// Picks the route. Not a toggle the person sets: it follows from what they asked for,
    /// so re-encoding never happens merely because it was easier to write that way.
    /// A GIF is always encoded: there is nothing to copy to.
    /// </summary>
    public static bool IsLossless(EditPlan plan, ExportOptions o)
    {
        // Any one of these, a GIF, a crop, a speed other than 1, a height cap, a frame rate, a
        // size target or Exact, forces a re-encode. All of them must be at their defaults for a
        // copy.
        return !o.Gif && plan.Crop == null && plan.Speed == 1 &&
               o.MaxHeight == 0 && o.Fps == 0 && o.TargetMb <= 0 && !o.Exact;
    }

    /// <summary>
    /// How many pixels the output will have, accounting for the cap on the height.
    /// Sizes are nudged to even numbers.
    /// </summary>
    public static (int W, int H) OutputSize(MediaInfo src, EditPlan plan, ExportOptions o, double shrink = 1)
    {
        var w = plan.Crop?.W ?? src.Width;
        var h = plan.Crop?.H ?? src.Height;
        var scale = shrink;
        // The cap replaces the shrink rather than multiplying it. With a 1080-high source, a 720
        // cap and a shrink of 0.8, the scale is 720/1080, about 0.667, not 0.533.
        if (o.MaxHeight > 0 && h * scale > o.MaxHeight) scale = (double)o.MaxHeight / h;
        // A GIF is never scaled up and may go down to 16 pixels. Masking with ~1 clears the low
        // bit, so 901 becomes 900.
        if (o.Gif) return (Math.Max(16, (int)Math.Round(w * Math.Min(1, scale)) & ~1),
                           Math.Max(16, (int)Math.Round(h * Math.Min(1, scale)) & ~1));
        // An MP4 is never smaller than 64 on a side. At scale 1 or above, the crop size is kept as
        // is and only evened.
        return scale >= 1 ? (Math.Max(64, w & ~1), Math.Max(64, h & ~1))
                          : (Math.Max(64, (int)Math.Round(w * scale) & ~1),
                             Math.Max(64, (int)Math.Round(h * scale) & ~1));
    }

    public static int OutputFps(MediaInfo src, ExportOptions o)
    {
        // An unknown or zero source rate counts as 30.
        var source = (int)Math.Round(src.Fps <= 0 ? 30 : src.Fps);
        // A GIF defaults to 15 frames a second and never exceeds the source rate.
        if (o.Gif) return Math.Min(o.Fps > 0 ? o.Fps : 15, Math.Max(1, source));
        // The output never runs faster than the source. Asking 60 from a 30 fps source gives 30.
        return o.Fps <= 0 ? Math.Max(1, source) : Math.Min(o.Fps, Math.Max(1, source));
    }

    /// <summary>
    /// The cut points as the file will be cut: each start moved back to the key frame it
    /// begins at, which is all the precision a copy can have. Shared so that the prediction
    /// and the copy agree.
    /// </summary>
    public static List<(double From, double To)> Snapped(MediaInfo src, EditPlan plan) =>
        plan.Keep.Select(k => (From: Remux.SnapStart(src.Keyframes, k.From), k.To))
                 .Where(k => k.To - k.From > 0.01).ToList();

    /// <summary>
    /// The video bits per second that leave room, inside the target, for the sound and the
    /// container, with a margin; never under 60 kbps.
    /// </summary>
    public static int BitrateFor(double targetMb, double seconds, int audioBytesPerSecond) => (int)Math.Max(60_000,
        (targetMb * 1_000_000 * 8 * 0.965 - audioBytesPerSecond * 8 * seconds - 16_000 - seconds * 1200) / Math.Max(0.5, seconds));

    /// <summary>
    /// Estimates the size of the file in bytes without writing anything. GIFs are left to
    /// <see cref="PredictGif"/>.
    /// </summary>
    public static long Predict(MediaInfo src, EditPlan plan, ExportOptions o, out string note)
    {
        note = "";
        if (o.Gif)
        {
            note = "sampled";
            return 0;
        }
        if (IsLossless(plan, o))
        {
            // A kept range may run past the end of the file, so each range is clamped to the
            // duration before it is summed.
            var cut = Snapped(src, plan).Sum(k => Math.Min(k.To, src.Duration) - k.From);
            note = "no re-encoding";
            // With an unknown duration, the whole file's size is assumed.
            var frac = src.Duration > 0 ? Math.Clamp(cut / src.Duration, 0, 1) : 1;
            // Dropping the sound is taken to save about a tenth of the file.
            return (long)(src.Bytes * frac * (plan.Mute && src.HasAudio ? 0.9 : 1));
        }
        var seconds = plan.OutputSeconds;
        // A size target is predicted as 97% of the limit, since the encode loop works to come in
        // under it.
        if (o.TargetMb > 0) { note = "fitted to the limit"; return (long)(o.TargetMb * 1_000_000 * 0.97); }
        var (w, h) = OutputSize(src, plan, o);
        var audio = plan.Mute || !src.HasAudio ? 0 : Plan.AudioBytesPerSecond[o.Quality];
        note = "at most";
        return (long)((Plan.VideoBitrate(w, h, OutputFps(src, o), o.Quality) / 8.0 + audio) * seconds);
    }

    /// <summary>
    /// Writes the edit to <paramref name="output"/> by whichever route it calls for.
    /// </summary>
    public static ExportResult Run(MediaInfo src, EditPlan plan, ExportOptions o, string output,
        Action<double>? progress = null, CancellationToken cancel = default)
    {
        // An edit shorter than 0.05 s is refused before any route is chosen.
        if (plan.Keep.Count == 0 || plan.SourceSeconds < 0.05) throw new InvalidOperationException("Nothing is left to export.");
        if (o.Gif) return Gif(src, plan, o, output, progress, cancel);
        if (IsLossless(plan, o))
        {
            var keep = Snapped(src, plan);
            // Snapping drops ranges of 10 ms or less, so a plan that passed the first check can
            // still be empty here.
            if (keep.Count == 0) throw new InvalidOperationException("Nothing is left to export.");
            var r = Remux.Copy(src.File, output, keep, plan.Mute, progress, cancel);
            return new ExportResult(output, r.Bytes, r.Duration, src.Width, src.Height, false, "Saved without re-encoding.");
        }
        return Mp4(src, plan, o, output, progress, cancel);
    }

    private static ExportResult Mp4(MediaInfo src, EditPlan plan, ExportOptions o,
        string output, Action<double>? progress, CancellationToken cancel)
    {
        var seconds = plan.OutputSeconds;
        var sound = src.HasAudio && !plan.Mute;
        var fps = OutputFps(src, o);
        var audioBps = Plan.AudioBytesPerSecond[o.Quality];
        var shrink = 1.0;
        var note = "";

        if (o.TargetMb > 0)
        {
            // With a size to meet, the sound takes the cheapest quality.
            if (sound) audioBps = Plan.AudioBytesPerSecond[0];

            // Sound played at a floor quality can outgrow the budget on its own, and once it has the
            // loop wants a picture that is not there; the channel is the one thing in the file the
            // person did not ask for, so it is the thing that comes off.
            if (sound && audioBps * seconds > o.TargetMb * 1_000_000 * 0.6)
            {
                sound = false;
                note = $"The sound was left out: on its own it would not fit under {o.TargetMb:0.#} MB.";
            }

            while (true)
            {
                // The budget has to give the picture at least about a third of what its size
                // would normally get; below that, first the picture shrinks, then the frame rate drops.
                var (fitW, fitH) = OutputSize(src, plan, o, shrink);
                // The floor is 35% of the lowest-quality bitrate at the current size and rate. The
                // loop stops as soon as the budget reaches it.
                var floor = (int)(Plan.VideoBitrate(fitW, fitH, fps, 0) * 0.35);
                if (BitrateFor(o.TargetMb, seconds, sound ? audioBps : 0) >= floor) break;
                // The picture shrinks by 0.8 each round until the shrink is at most 0.34. Then the
                // rate drops to 15 with the size restored. After that the rate drops to 8, and if
                // that is still too much the loop gives up and encodes anyway.
                if (shrink > 0.34) shrink *= 0.8;
                else if (fps > 15) { fps = 15; shrink = 1; }
                else if (fps > 8) fps = 8;
                else break;
            }
        }
        var (w, h) = OutputSize(src, plan, o, shrink);
        var kbps = o.TargetMb > 0 ? BitrateFor(o.TargetMb, seconds, sound ? audioBps : 0)
                                  : Plan.VideoBitrate(w, h, fps, o.Quality);
        // Without a target the cap is unlimited, so the first encode always stands.
        var cap = o.TargetMb > 0 ? (long)(o.TargetMb * 1_000_000) : long.MaxValue;
        var tmp = output + ".tmp.mp4";

        int guard = 0;
        while (true)
        {
            // Progress is stretched over the attempts so far: on the second attempt (guard 1) it
            // runs from 0.5 to 1. It is copied into a local so the callback keeps the value for
            // this attempt.
            var scale = guard;
            Encode(src, plan, tmp, w, h, fps, kbps, sound, audioBps,
                   o.HardwareEncoder, p => progress?.Invoke(Math.Min(1, (scale + p) / (scale + 1))), cancel);
            var bytes = new FileInfo(tmp).Length;
            // At most four encodes are made. The last one is kept even when it is over the cap,
            // and it carries a note saying so.
            if (bytes <= cap || guard >= 3) { if (bytes <= cap) break; note = $"Could not get under {o.TargetMb:0.#} MB; this is the smallest that still plays properly."; break; }
            // Too big by a fraction: a little cheaper.
            kbps = (int)Math.Max(40_000, kbps * ((double)cap / bytes) * 0.93);
            guard++;
        }
        // The output is replaced only once a finished file exists, so a failed or cancelled encode
        // leaves any earlier output in place.
        File.Move(tmp, output, true);
        // The size note is not added when the limit was missed, so that message stands alone.
        if (o.TargetMb > 0 && (shrink < 1 || fps < OutputFps(src, o)) && !note.StartsWith("Could not"))
            note = (note + $" Made {w}×{h} at {fps} frames a second to fit under {o.TargetMb:0.#} MB.").Trim();
        return new ExportResult(output, new FileInfo(output).Length, seconds, w, h, true, note);
    }

    private static unsafe void Encode(MediaInfo src, EditPlan plan, string file, int w, int h,
        int fps, int bitrate, bool sound, int audioRate,
        bool hardware, Action<double> progress, CancellationToken cancel)
    {
        // A hardware encoder that will not start falls back to software.
        Mp4Writer writer;
        try { writer = new Mp4Writer(file, w, h, fps, bitrate, sound ? 1 : 0, audioRate, hardware, false); }
        catch when (hardware) { writer = new Mp4Writer(file, w, h, fps, bitrate, sound ? 1 : 0, audioRate, false, false); }
        bool done = false;
        try
        {
            using var video = new VideoReader(src.File);
            using var audio = sound ? new AudioReader(src.File) : null;
            // The crop is passed through Nv12.Even before frames are resized with it.
            var crop = Nv12.Even(plan.Crop ?? new RectI(0, 0, video.Width, video.Height),
                                         video.Width, video.Height);
            byte[]? scratch = null;

            var total = plan.OutputSeconds;
            double offset = 0;      // output seconds already written, before this run's chunk
            long wrote = 0;         // video frames written
            long samples = 0;       // audio frames written
            // The duration of one output frame in 100 ns units. At 30 fps that is 333 333.
            var pace = 10_000_000L / fps;
            foreach (var (start, end) in plan.Keep)
            {
                var pump = audio == null ? null : new SoundPump(audio, writer, start, end, plan.Speed,
                    offset, samples, cancel);
                video.Seek(start);
                while (video.Next(out var pts, out var span, out var frame))
                {
                    cancel.ThrowIfCancellationRequested();
                    if (span <= 0) span = 1.0 / Math.Max(1, src.Fps);
                    // Frames that end before the cut start are skipped. The 0.5 ms tolerance
                    // absorbs rounding in the timestamps.
                    if (pts + span <= start + 0.0005) continue;
                    if (pts >= end - 0.0005) break;
                    // The output time at which this source frame stops showing. The speed divides
                    // source time, so at speed 2 one source second covers half an output second.
                    var outAt = (Math.Min(pts + span, end) - start) / plan.Speed + offset;
                    // One source frame is written as many times as the output rate needs to reach it.
                    IMFMediaBuffer? scaled = null;
                    try
                    {
                        // Output frames are emitted until their times catch up with outAt. A slow
                        // source frame is repeated, and a frame that falls between two output
                        // ticks writes nothing.
                        for (; (double)wrote / fps < outAt - 1e-6; wrote++)
                        {
                            // The frame is resized at most once, however many times it is written.
                            if (scaled == null)
                            {
                                scaled = writer.NewFrame();
                                scaled.Lock(out var dst, out _, out _);
                                Nv12.Resize(frame, crop, (byte*)dst, w, h, ref scratch);
                                scaled.Unlock();
                            }
                            writer.WriteVideo(scaled, wrote * 10_000_000L / fps, pace);
                        }
                    }
                    finally
                    {
                        scaled?.Dispose();
                    }
                    // The sound is fed only up to the video written so far, which keeps the two
                    // streams interleaved.
                    pump?.Run((double)wrote / fps);
                    if (total > 0) progress(Math.Min(0.99, outAt / total));
                }
                // The rest of this chunk's sound is drained before offset moves on to the next
                // chunk.
                pump?.Run(double.MaxValue);
                if (pump != null) samples = pump.Written;
                offset += (end - start) / plan.Speed;
            }
            writer.Finish();
            done = true;
        }
        finally
        {
            writer.Dispose();
            // A partly written file is deleted whenever Finish was not reached, including on
            // cancel.
            if (!done) { try { File.Delete(file); } catch { } }
        }
        progress(1);
    }

    /// <summary>One picture from a file at a given time, with its width and height, or null when there is none.</summary>
    public static (byte[], int, int)? Frame(string file, double seconds)
    {
        using var reader = new VideoReader(file);
        var pixels = reader.FrameAt(seconds);
        return pixels == null ? null : (pixels, reader.Width, reader.Height);
    }
}

using Vortice.MediaFoundation;
using static Vortice.MediaFoundation.MediaFactory;
using static Vortice.MediaFoundation.SampleAttributeKeys;
using static Reel.Capture.Mf;

namespace Reel.Media;

/// <summary>
/// Trims a file by copying it out with nothing re-encoded. The video in each kept range starts at its
/// first key-frame and runs up to the range's end. Each range rebases its own start to zero and is
/// stitched after the previous; timestamps are remapped in one forward pass as the source is read,
/// so nothing is held and nothing is sorted.
/// </summary>
public static class Remux
{
    /// <summary>Where a cut can actually start: the first key-frame at or after the moment (the last
    /// key-frame when none comes after it), or the front of the video for a moment at the start or
    /// when there are no key-frames.</summary>
    public static double SnapStart(IReadOnlyList<double> keyframes, double t)
    {
        // The half-millisecond tolerance treats a moment within that distance of a key-frame, or
        // of zero, as lying on it.
        if (t <= 0.0005 || keyframes.Count == 0) return 0;
        foreach (var k in keyframes)
            if (k >= t - 0.0005) return k;
        return keyframes[^1];
    }

    /// <summary>Rebuilds a recording that stopped being written early — the process went away or the
    /// computer restarted while the fragments were flowing — by copying it out again without
    /// re-encoding it. Everything readable is kept from the first key-frame on and retimed at a
    /// steady rate. A recording with no video frames in it comes back as an error.</summary>
    public static unsafe Result FromRecording(string input, string output, Action<double>? progress = null)
    {
        Start();
        using var reader = MFCreateSourceReaderFromURL(input, null);
        using var attrs = MFCreateAttributes(2);
        attrs.Set(TranscodeAttributeKeys.TranscodeContainertype, TranscodeContainerTypeGuids.Mpeg4);
        attrs.Set(SinkWriterAttributeKeys.ReadwriteDisableConverters, 1u);

        var tmp = output + ".tmp.mp4";
        if (File.Exists(tmp)) File.Delete(tmp);
        var inputSize = new FileInfo(input).Length;
        var writer = MFCreateSinkWriterFromURL(tmp, null, attrs);
        var done = false;
        try
        {
            var streams = new Dictionary<int, int>();
            var copied = new Dictionary<int, long>();
            var video = -1;
            // Falls back to 333333 ticks, one frame at 30 per second, when the type carries no
            // usable frame rate.
            var frame = 333333L;
            for (var i = 0; ; i++)
            {
                IMFMediaType type;
                try { type = reader.GetNativeMediaType(i, 0); }
                catch { break; }
                using (type)
                {
                    var isVideo = type.MajorType == MediaTypeGuids.Video;
                    var isAudio = type.MajorType == MediaTypeGuids.Audio;
                    // Only the first video stream is taken; every audio stream is kept.
                    var use = (isVideo && video < 0) || isAudio;
                    reader.SetStreamSelection(i, use);
                    if (!use) continue;
                    var mine = writer.AddStream(type);
                    writer.SetInputMediaType(mine, type, null);
                    streams[i] = mine;
                    copied[i] = 0;
                    if (isVideo)
                    {
                        video = i;
                        var (n, d) = Unpack(type.GetUInt64(MediaTypeAttributeKeys.FrameRate));
                        if (n > 0 && d > 0) frame = 10_000_000L * d / n;
                    }
                }
            }
            if (video < 0) throw new InvalidDataException("The file has no video in it.");

            writer.BeginWriting();
            var ended = new HashSet<int>();
            var begun = false;
            var total = 0L;
            while (ended.Count < streams.Count)
            {
                // Each read returns whichever selected stream is next, so samples of all streams
                // come interleaved in one forward pass and are retimed by a per-stream count
                // rather than by their own timestamps.
                var s = reader.ReadSample(SourceReaderIndex.AnyStream, 0, out var index, out var flags, out _);
                try
                {
                    // A read error stops the copy but keeps what was already written, since a
                    // cut-short file is expected to end in unreadable data.
                    if (flags.HasFlag(SourceReaderFlag.Error)) break;
                    var atEnd = flags.HasFlag(SourceReaderFlag.Endofstream);
                    if (s is not null && streams.TryGetValue(index, out var to) && !ended.Contains(index))
                    {
                        using var buffer = s.ConvertToContiguousBuffer();
                        buffer.Lock(out var data, out _, out var length);
                        try
                        {
                            var isVideo = index == video;
                            // Only video is scanned; until the first key-frame is seen, video
                            // samples are dropped, while audio is copied from the very start.
                            var cut = isVideo && HasKeyFrame((byte*)data, length);
                            if (!isVideo || begun || cut)
                            {
                                var time = copied[index]++;
                                using var copy = Buffer((void*)data, length);
                                using var clone = MFCreateSample();
                                clone.AddBuffer(copy);
                                // Timestamps are rebuilt from counts: sample n of the video sits
                                // at n * frame, so at 30 frames a second frame 3 lands at 3 *
                                // 333333 = 999999 ticks; audio steps by a fixed 213333 ticks per
                                // sample.
                                clone.SampleTime = isVideo ? time * frame : time * 213333L;
                                clone.SampleDuration = isVideo ? frame : 213333L;
                                if (!isVideo || cut) clone.Set(CleanPoint, 1u);
                                // The first written video sample is flagged as a discontinuity so
                                // the writer does not tie it to anything before it.
                                if (isVideo && !begun) clone.Set(Discontinuity, 1u);
                                if (isVideo) begun = true;
                                writer.WriteSample(to, clone);
                                total += length;
                                // Progress counts bytes copied against the input's size, reported
                                // every 30th video frame and capped at 0.99 so that 1 is only sent
                                // once the file is finalized and moved.
                                if (isVideo && time % 30 == 0 && inputSize > 0) progress?.Invoke(Math.Min(0.99, total / (double)inputSize));
                            }
                        }
                        finally { buffer.Unlock(); }
                    }
                    if (atEnd) ended.Add(index); // End-of-stream can come with a last sample, so it is marked only after that sample is written.
                }
                finally { s?.Dispose(); }
            }
            var frames = copied[video];
            // A file whose video never reached a key-frame holds nothing playable, so it is
            // refused rather than written empty.
            if (frames == 0) throw new InvalidDataException("Nothing was recorded before the file was cut short.");

            writer.Finalize();
            done = true;
            // The writer is released before the move so the temporary file is no longer held open.
            writer.Dispose();
            File.Move(tmp, output, true);
            progress?.Invoke(1);
            return new Result(frames * frame / 10_000_000.0, new FileInfo(output).Length, (int)frames);
        }
        finally
        {
            if (!done)
            {
                try { writer.Dispose(); } catch { }
                try { File.Delete(tmp); } catch { }
            }
        }
    }

    /// <summary>Whether an H.264 sample in Annex B form holds an IDR slice. The recorder does not mark which of
    /// its frames playback may start from, so the sample's NAL units are scanned: the first IDR slice found
    /// makes it a key-frame, the first other slice found rules that out.</summary>
    private static unsafe bool HasKeyFrame(byte* p, int length)
    {
        // Stops three bytes short so a three-byte start code and the byte after it can be read
        // without going past the end.
        for (var i = 0; i + 3 < length; i++)
        {
            if (p[i] != 0 || p[i + 1] != 0) continue;
            int at;
            if (p[i + 2] == 1) at = i + 3;
            else if (p[i + 2] == 0 && i + 4 < length && p[i + 3] == 1) at = i + 4;
            else continue;

            // A start code at the very end has no header byte after it.
            if (at >= length) break;
            // The low five bits of the NAL header give the unit type: 5 is an IDR slice, 1 a
            // non-IDR slice; other units such as parameter sets are skipped over.
            var kind = p[at] & 0x1f;
            if (kind == 5) return true;
            if (kind == 1) return false;
            // Skips past the start code so the header byte is not read again as data.
            i = at;
        }
        return false;
    }

    private static unsafe IMFSample Clone(IMFSample source, long time, long duration)
    {
        using var buffer = source.ConvertToContiguousBuffer();
        buffer.Lock(out var data, out _, out var length);
        IMFMediaBuffer copy;
        try { copy = Buffer((void*)data, length); }
        finally { buffer.Unlock(); }

        using (copy)
        {
            var clone = MFCreateSample();
            // Copies the source's attributes, such as clean point and discontinuity flags, onto
            // the new sample before its time is replaced.
            source.CopyAllItems(clone);
            clone.AddBuffer(copy);
            clone.SampleTime = time;
            // A duration of zero means none was known, and the sample is then left without one.
            if (duration > 0) clone.SampleDuration = duration;
            return clone;
        }
    }

    /// <param name="input">Any file the Windows Media Foundation can read.</param>
    /// <param name="output">MP4 only — the muxer here is the MPEG-4 container.</param>
    /// <param name="keep">Ranges in the source, in seconds, to keep and butt together in order. Null or empty = the whole file.</param>
    /// <param name="dropAudio">Keep only the video.</param>
    /// <param name="progress">0..1 over the ranges kept, for whoever is driving it; reported along the way only when the ranges have ends.</param>
    /// <param name="cancel">Stops between samples — nothing half-written is ever left behind, because the copy is aimed at a temporary file and only moved over the output once it is whole.</param>
    public static Result Copy(string input, string output, IReadOnlyList<(double start, double end)>? keep = null, bool dropAudio = false,
        Action<double>? progress = null, CancellationToken cancel = default)
    {
        Start();
        using var reader = MFCreateSourceReaderFromURL(input, null);
        using var attrs = MFCreateAttributes(2);
        attrs.Set(TranscodeAttributeKeys.TranscodeContainertype, TranscodeContainerTypeGuids.Mpeg4);
        attrs.Set(SinkWriterAttributeKeys.ReadwriteDisableConverters, 1u);

        var tmp = output + ".tmp.mp4";
        if (File.Exists(tmp)) File.Delete(tmp);
        var writer = MFCreateSinkWriterFromURL(tmp, null, attrs);
        var done = false;
        try
        {
            // Copies each input stream across 1:1; the key is the input's stream index, the value is its output.
            var streams = new Dictionary<int, int>();
            var video = -1;
            for (var i = 0; ; i++)
            {
                IMFMediaType type;
                try { type = reader.GetNativeMediaType(i, 0); }
                catch { break; }
                using (type)
                {
                    var isVideo = type.MajorType == MediaTypeGuids.Video;
                    var isAudio = type.MajorType == MediaTypeGuids.Audio;
                    var use = (isVideo && video < 0) || (isAudio && !dropAudio);
                    reader.SetStreamSelection(i, use);
                    if (!use) continue;
                    var mine = writer.AddStream(type);
                    writer.SetInputMediaType(mine, type, null);
                    streams[i] = mine;
                    if (isVideo) video = i;
                }
            }
            if (video < 0) throw new InvalidDataException("The file has no video in it.");

            writer.BeginWriting();

            const long Unseekable = 1_000_000_000; // seconds — stands in for an open end when sizing the work
            // Without ranges the whole file is one range with no end, read from the current
            // position with no seek.
            var ranges = keep is { Count: > 0 } ? keep : new[] { (0.0, double.MaxValue) };
            // Open ends are capped at Unseekable so the total stays finite; a total of 100,000,000
            // or more means an open end was included, and progress is then only given at the
            // finish.
            var total = ranges.Sum(p => Math.Min(p.end, Unseekable) - p.start);
            var progressed = 0.0;
            var written = 0.0;
            var cuts = 0;
            var seek = keep is { Count: > 0 };
            foreach (var (from, to) in ranges)
            {
                // Each range seeks afresh, one at zero too, so ranges may be given out of order or
                // overlapping and are still written one after another in the order listed.
                if (seek) reader.SetCurrentPosition((long)(from * 10_000_000));
                var ended = new HashSet<int>();
                var cut = false;
                var reached = from;
                while (ended.Count < streams.Count)
                {
                    cancel.ThrowIfCancellationRequested();
                    var s = reader.ReadSample(SourceReaderIndex.AnyStream, 0, out var index, out var flags, out var time);
                    try
                    {
                        if (flags.HasFlag(SourceReaderFlag.Error)) throw new InvalidDataException("The file could not be read to the end.");

                        // End-of-stream can come together with the last sample rather than on its own,
                        // so the stream is marked as ended before anything below can skip past it.
                        var atEnd = flags.HasFlag(SourceReaderFlag.Endofstream);
                        if (s is null || !streams.TryGetValue(index, out var stream) || ended.Contains(index)) { if (atEnd) ended.Add(index); continue; }
                        if (atEnd) ended.Add(index);

                        var t0 = time / 10_000_000.0;
                        // A stream that passes the range's end is marked ended for this range
                        // only; the set is rebuilt for the next range.
                        if (t0 >= to - 0.0005) { ended.Add(index); continue; } // past the right end
                        if (t0 < from - 0.0005) continue;                      // before the start of the range

                        if (index == video)
                        {
                            // Video is written from the first clean point in the range on, and that
                            // first frame is marked as a discontinuity.
                            if (!cut)
                            {
                                // Video before the first clean point in the range is dropped, so
                                // the kept part can start later than asked; SnapStart gives that
                                // real start ahead of time.
                                if (!s.GetUInt32(CleanPoint, out var key).Success || key == 0) continue;
                                cut = true;
                                s.Set(Discontinuity, 1u);
                            }
                            // Counts every video frame written across all ranges, reported as the
                            // result's frame count.
                            cuts++;
                        }

                        long duration = 0;
                        try { duration = s.SampleDuration; } catch { }
                        // Each range is rebased to start at zero and shifted by the seconds
                        // already written; for ranges 10–20 and 40–45, a sample at 42 s is written
                        // at 42 - 40 + 10 = 12 s.
                        using var sample = Clone(s, (long)((t0 - from + written) * 10_000_000), duration);
                        writer.WriteSample(stream, sample);
                        // Tracks the furthest point any written sample reached, so the next range
                        // is appended where this one actually stopped.
                        reached = Math.Max(reached, t0 + duration / 10_000_000.0);

                        if (index == video && total > 0 && total < 100_000_000)
                            progress?.Invoke(Math.Min(1, (progressed + t0 - from) / total));
                    }
                    finally { s?.Dispose(); }
                }
                // Clamped to the range's end, and to zero when nothing in the range was written.
                var len = Math.Min(reached, to) - from;
                written += Math.Max(0, len);
                progressed += Math.Min(to, Unseekable) - from;
            }

            writer.Finalize();
            done = true;
            writer.Dispose();
            File.Move(tmp, output, true);
            progress?.Invoke(1);
            // The length counts how far the samples within the range actually reached rather than
            // the range asked for, so an open end adds only what is there.
            return new Result(written, new FileInfo(output).Length, cuts);
        }
        finally
        {
            if (!done)
            {
                try { writer.Dispose(); } catch { }
                try { File.Delete(tmp); } catch { }
            }
        }
    }

    /// <summary>What came out the other side of <see cref="Copy"/> and <see cref="FromRecording"/>.</summary>
    /// <param name="Duration">Seconds.</param>
    /// <param name="Bytes">Size of the written file.</param>
    /// <param name="VideoFrames">Video frames written.</param>
    public sealed record Result(double Duration, long Bytes, int VideoFrames);
}

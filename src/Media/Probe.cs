using Reel.Capture;
using Vortice.MediaFoundation;
using static Vortice.MediaFoundation.MediaFactory;
using static Vortice.MediaFoundation.MediaTypeAttributeKeys;

namespace Reel.Media;

/// <summary>Reads what a file holds through a source reader, without decoding anything.</summary>
public static class Probe
{
    /// <param name="keyframes">Also list the video's key frames, which means reading every video sample.</param>
    public static MediaInfo Read(string file, bool keyframes = false)
    {
        Mf.Start();
        using var reader = MFCreateSourceReaderFromURL(file, null);
        int video = -1, audio = 0, w = 0, h = 0;
        double fps = 0;
        for (var i = 0; ; i++)
        {
            IMFMediaType type;
            // Asking past the last stream fails, which is how the count is found.
            try { type = reader.GetNativeMediaType(i, 0); }
            catch { break; }
            using (type)
            {
                if (type.MajorType == MediaTypeGuids.Audio) audio++;
                else if (type.MajorType == MediaTypeGuids.Video && video < 0)
                {
                    video = i;
                    (w, h) = Mf.Unpack(type.GetUInt64(FrameSize));
                    var (n, d) = Mf.Unpack(type.GetUInt64(FrameRate));
                    if (n > 0 && d > 0) fps = (double)n / d;
                }
            }
        }
        if (video < 0) throw new InvalidDataException("The file has no video in it.");

        // A file that does not store its length, such as one cut short, gives 0: unknown.
        double duration;
        try { duration = reader.GetPresentationAttribute(SourceReaderIndex.MediaSource, PresentationDescriptorAttributeKeys.Duration) / 10_000_000.0; }
        catch { duration = 0; }
        var keys = new List<double>();
        if (keyframes)
        {
            // With only the video selected and no output type set, the samples come as stored, so
            // nothing is decoded; the container marks the ones playback can start from.
            reader.SetStreamSelection((int)SourceReaderIndex.AllStreams, false);
            reader.SetStreamSelection(video, true);
            while (true)
            {
                using var s = reader.ReadSample(SourceReaderIndex.FirstVideoStream, 0, out _, out var flags, out var time);
                // A damaged tail still leaves the key frames found before it.
                if (flags.HasFlag(SourceReaderFlag.Error)) break;
                if (s is not null && s.GetUInt32(SampleAttributeKeys.CleanPoint, out var key).Success && key != 0)
                    keys.Add(time / 10_000_000.0);
                if (flags.HasFlag(SourceReaderFlag.Endofstream)) break;
            }
        }

        return new MediaInfo
        {
            File = file,
            Duration = duration,
            Width = w,
            Height = h,
            Fps = fps,
            AudioTracks = audio,
            HasVideo = true,
            Bytes = new FileInfo(file).Length,
            Keyframes = keys,
        };
    }
}

/*
 * Builds the Media Foundation types that the capture path encodes with and writes them to an MP4
 * file. Mf starts the platform once and makes media types, samples and buffers; Mp4Writer uses
 * those types to set up a sink writer with one H.264 stream and any number of AAC streams, each
 * fed uncompressed input. A caller must construct the writer, take a buffer from NewFrame, fill it
 * with NV12 and pass it to WriteVideo, and pass 16-bit PCM to WriteAudio. It calls Finish to
 * complete the file and then Dispose. The YUV matrix tag comes from Pixels.UseHdMatrix, the same
 * rule the BGRA to NV12 conversion uses.
 */
using Vortice.MediaFoundation;

namespace Reel.Capture;

public static class Mf
{
    /// <summary>
    /// Guarded by Gate so that MFStartup runs once even when several threads start a writer at the
    /// same time. If MFStartup fails, CheckError throws before the flag is set, so a later Start
    /// tries again.
    /// </summary>
    private static bool _started;
    private static readonly object Gate = new();

    public static void Start()
    {
        lock (Gate)
        {
            if (_started)
                return;
            MediaFactory.MFStartup().CheckError();
            _started = true;
        }
    }

    /// <summary>
    /// WriteAudio divides by this value to turn frame counts into durations, while Aac and Pcm
    /// write 48000 as a literal. All three must change together.
    /// </summary>
    public const int AudioRate = 48000;

    private const uint H264HighProfile = 100;

    /// <summary>
    /// Attribute keys used by Mp4Writer. GopSize and BFrames go into the attributes given with the
    /// video input type, and HardwareUrl and FriendlyName are read back from the transform the
    /// writer picked.
    /// </summary>
    public static readonly Guid GopSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
    public static readonly Guid BFrames = new("8d390aac-dc5c-4200-b57f-814d04babab2");
    public static readonly Guid QualityVsSpeed = new("98332df8-03cd-476b-89fa-3f9e442dec9f");
    public static readonly Guid RateControlMode = new("1c0608e9-370c-4710-8a58-cb6181c42423");
    public static readonly Guid MeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");
    public static readonly Guid MaxBitRate = new("9651eae4-39b9-4ebf-85ef-d7f444ec7465");
    public static readonly Guid HardwareUrl = new("2fb866ac-b078-4942-ab6c-003d05cda674");
    public static readonly Guid FriendlyName = new("314ffbae-5b41-4c95-9c19-4e7d586face3");

    /// <summary>
    /// Places a in the high 32 bits and b in the low 32 bits, which is how Media Foundation packs
    /// frame size and rate pairs. Casting through uint stops a negative b from sign-extending over
    /// a. For example, Pack(1920, 1080) gives 1920 &lt;&lt; 32 | 1080, and Unpack returns (1920,
    /// 1080).
    /// </summary>
    public static ulong Pack(int a, int b) => ((ulong)(uint)a << 32) | (uint)b;
    public static (int a, int b) Unpack(ulong v) => ((int)(v >> 32), (int)(v & 0xFFFFFFFFu));

    /// <summary>
    /// Builds the attributes shared by the encoded and raw video types: progressive frames, the
    /// rate as fps/1 and square pixels. The YUV matrix uses the same size rule as
    /// Pixels.BgraToNv12, so for example 1280x720 is tagged BT.709 and 720x576 is tagged BT.601.
    /// </summary>
    public static IMFMediaType Video(Guid subtype, int w, int h, int fps)
    {
        var t = MediaFactory.MFCreateMediaType();
        t.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        t.Set(MediaTypeAttributeKeys.Subtype, subtype);
        t.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)MFVideoInterlaceMode.Progressive);
        t.Set(MediaTypeAttributeKeys.FrameSize, Pack(w, h));
        t.Set(MediaTypeAttributeKeys.FrameRate, Pack(fps, 1));
        t.Set(MediaTypeAttributeKeys.PixelAspectRatio, Pack(1, 1));
        t.Set(MediaTypeAttributeKeys.VideoNominalRange, (uint)MFNominalRange.Wide);
        t.Set(MediaTypeAttributeKeys.YuvMatrix,
            (uint)(Pixels.UseHdMatrix(w, h) ? MFVideoTransferMatrix.BT709 : MFVideoTransferMatrix.BT601));
        return t;
    }

    public static IMFMediaType H264(int w, int h, int fps, int bitrate)
    {
        var t = Video(VideoFormatGuids.H264, w, h, fps);
        t.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)bitrate);
        t.Set(MediaTypeAttributeKeys.Mpeg2Profile, H264HighProfile);
        return t;
    }

    public static IMFMediaType Nv12(int w, int h, int fps)
    {
        var t = Video(VideoFormatGuids.NV12, w, h, fps);
        // NV12 has no row padding here, so the stride equals the width. The sample size counts a
        // full-size luma plane plus the half-height interleaved chroma plane, so 1920x1080 gives
        // 3,110,400 bytes, which matches Mp4Writer.FrameBytes.
        t.Set(MediaTypeAttributeKeys.DefaultStride, (uint)w);
        t.Set(MediaTypeAttributeKeys.FixedSizeSamples, 1u);
        t.Set(MediaTypeAttributeKeys.AllSamplesIndependent, 1u);
        t.Set(MediaTypeAttributeKeys.SampleSize, (uint)(w * h * 3 / 2));
        return t;
    }

    public static IMFMediaType Aac(int bytesPerSecond)
    {
        var t = MediaFactory.MFCreateMediaType();
        t.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
        t.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Aac);
        t.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
        t.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, 48000u);
        t.Set(MediaTypeAttributeKeys.AudioNumChannels, 2u);
        t.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, (uint)bytesPerSecond);
        t.Set(MediaTypeAttributeKeys.AacPayloadType, 0u);
        t.Set(MediaTypeAttributeKeys.AacAudioProfileLevelIndication, 0x29u);
        return t;
    }

    public static IMFMediaType Pcm()
    {
        var t = MediaFactory.MFCreateMediaType();
        t.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
        t.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Pcm);
        t.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
        t.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, 48000u);
        t.Set(MediaTypeAttributeKeys.AudioNumChannels, 2u);
        // One block is two channels of 2 bytes each, so the average rate is 48000 × 4 = 192,000
        // bytes per second.
        t.Set(MediaTypeAttributeKeys.AudioBlockAlignment, 4u);
        t.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, 48000u * 4u);
        t.Set(MediaTypeAttributeKeys.AllSamplesIndependent, 1u);
        return t;
    }

    public static IMFSample Sample(IMFMediaBuffer buffer, long time, long duration)
    {
        var s = MediaFactory.MFCreateSample();
        s.AddBuffer(buffer);
        s.SampleTime = time;
        // Only a positive duration is set. With zero or less the sample carries no duration.
        if (duration > 0)
            s.SampleDuration = duration;
        return s;
    }

    public static unsafe IMFMediaBuffer Buffer(void* data, int length)
    {
        // Copies length bytes into a new buffer that owns its own memory, so the caller's pointer
        // is free once this returns. Setting CurrentLength marks those bytes as valid data.
        var b = MediaFactory.MFCreateMemoryBuffer(length);
        b.Lock(out var dst, out _, out _);
        System.Buffer.MemoryCopy(data, (void*)dst, length, length);
        b.Unlock();
        b.CurrentLength = length;
        return b;
    }

    /// <summary>Count of H.264 encoders available on this machine, hardware first.</summary>
    public static (int Hardware, int Software) H264Encoders()
    {
        // Enumerates encoder transforms whose output is H.264 video, disposes each activation
        // object and counts them. Any failure in enumeration counts as zero rather than throwing.
        static int Count(uint flags)
        {
            try
            {
                var output = new RegisterTypeInfo
                {
                    GuidMajorType = MediaTypeGuids.Video,
                    GuidSubtype = VideoFormatGuids.H264
                };
                using var list = MediaFactory.MFTEnumEx(TransformCategoryGuids.VideoEncoder, flags, null, output);
                var n = 0;
                foreach (var a in list)
                {
                    n++;
                    a.Dispose();
                }
                return n;
            }
            catch { return 0; }
        }
        const uint Synchronous = 0x1, Asynchronous = 0x2, Hardware = 0x4, SortAndFilter = 0x40;
        // Media Foundation has to be started before transforms can be enumerated. The first count
        // asks only for hardware encoders, and the second asks for synchronous and asynchronous
        // ones without the hardware flag.
        Start();
        return (Count(Hardware | SortAndFilter), Count(Synchronous | Asynchronous | SortAndFilter));
    }
}

/// <summary>Writes H.264 video and AAC audio tracks, taking NV12 frames and PCM audio straight off the
/// producer side. MP4 rather than Matroska because this is the Media Foundation sink writer.</summary>
public sealed class Mp4Writer : IDisposable
{
    /// <summary>
    /// Stream indices returned by AddStream: one for video, and one per audio track in _audio,
    /// which is indexed by the caller's track number.
    /// </summary>
    private readonly IMFSinkWriter _writer;
    private readonly int _video;
    private readonly int[] _audio;
    private bool _finished;

    public int Width { get; }
    public int Height { get; }
    public int FrameBytes => Width * Height * 3 / 2;
    /// <summary>True when the H.264 encoder is the graphics card's own encoder.</summary>
    public bool Hardware { get; }
    public string EncoderName { get; } = "";
    public string File { get; }

    public Mp4Writer(string file, int w, int h, int fps, int bitrate, int audioTracks, int audioBytesPerSecond,
        bool allowHardware, bool fragmented)
    {
        // The order matters. The writer is created with container attributes, then the output
        // streams are added, then each stream gets its uncompressed input type, and only then does
        // BeginWriting run. The writer has to know the input types before it starts.
        Mf.Start();
        File = file;
        Width = w;
        Height = h;

        using var attributes = MediaFactory.MFCreateAttributes(4);
        attributes.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms, allowHardware ? 1u : 0u);
        attributes.Set(TranscodeAttributeKeys.TranscodeContainertype,
            fragmented ? TranscodeContainerTypeGuids.Fmpeg4 : TranscodeContainerTypeGuids.Mpeg4);
        if (fragmented)
            attributes.Set(SinkWriterAttributeKeys.LowLatency, 1u);

        _writer = MediaFactory.MFCreateSinkWriterFromURL(file, null, attributes);
        try
        {
            using (var t = Mf.H264(w, h, fps, bitrate))
                _video = _writer.AddStream(t);
            _audio = new int[audioTracks];
            for (var i = 0; i < audioTracks; i++)
            {
                using var t = Mf.Aac(audioBytesPerSecond);
                _audio[i] = _writer.AddStream(t);
            }

            using (var t = Mf.Nv12(w, h, fps))
            using (var a = MediaFactory.MFCreateAttributes(4))
            {
                // The GOP size is set to the frame rate, so a 30 fps writer passes 30, and
                // B-frames are switched off.
                a.Set(Mf.GopSize, (uint)fps);
                a.Set(Mf.BFrames, 0u);
                _writer.SetInputMediaType(_video, t, a);
            }
            foreach (var track in _audio)
            {
                using var t = Mf.Pcm();
                _writer.SetInputMediaType(track, t, null);
            }
            _writer.BeginWriting();

            // Note, not assumed: which MFT the writer really put in front of our video stream.
            try
            {
                // Asks the writer for the transform serving the video stream. A zero pointer or
                // any exception leaves Hardware false and EncoderName empty, and the fallback name
                // below fills it in.
                var service = _writer.GetServiceForStream(_video, Guid.Empty, typeof(IMFTransform).GUID);
                if (service != 0)
                {
                    using var t = new IMFTransform(service);
                    using var a = t.Attributes;
                    if (a is not null)
                    {
                        var url = a.GetString(Mf.HardwareUrl);
                        // The encoder counts as hardware only when the transform reports a
                        // non-empty HardwareUrl string.
                        Hardware = url is { Length: > 0 };
                        try { EncoderName = a.GetString(Mf.FriendlyName) ?? ""; } catch { }
                    }
                }
            }
            catch { /* the encoder is named generically below */ }
            if (EncoderName == "")
                EncoderName = Hardware ? "Graphics card H.264 encoder" : "Windows H.264 encoder (software)";
        }
        catch
        {
            // Any failure after the sink writer exists releases it and deletes the partly created
            // file before the exception goes on to the caller.
            _writer.Dispose();
            try { System.IO.File.Delete(file); } catch { }
            throw;
        }
    }

    /// <summary>The Sample does not copy its buffers, so a frame can be given straight to the writer.</summary>
    public IMFMediaBuffer NewFrame()
    {
        // Sized for one whole NV12 frame, with CurrentLength set up front so the caller can fill
        // it and pass it to WriteVideo without setting a length.
        var buffer = MediaFactory.MFCreateMemoryBuffer(FrameBytes);
        buffer.CurrentLength = FrameBytes;
        return buffer;
    }

    public void WriteVideo(IMFMediaBuffer frame, long time, long duration)
    {
        // The sample is released right after WriteSample, while the frame buffer still belongs to
        // the caller.
        using var s = Mf.Sample(frame, time, duration);
        _writer.WriteSample(_video, s);
    }

    /// <summary>Interleaved stereo 16-bit samples at 48 kHz.</summary>
    public unsafe void WriteAudio(int track, short* pcm, int frames, long time)
    {
        // Out-of-range track numbers and empty writes are dropped silently. Each frame is 4 bytes,
        // two channels of 16 bits. Durations are in 100 ns units, so 480 frames make 1920 bytes
        // and last 480 × 10,000,000 / 48000 = 100,000 units, or 10 ms.
        if (track >= _audio.Length || frames <= 0)
            return;
        using var b = Mf.Buffer(pcm, frames * 4);
        using var s = Mf.Sample(b, time, frames * 10_000_000L / Mf.AudioRate);
        _writer.WriteSample(_audio[track], s);
    }

    public int AudioTracks => _audio.Length;

    public void Finish()
    {
        // Finalize runs at most once. Dispose does not call it, so a writer that is only disposed
        // never has Finalize called.
        if (_finished)
            return;
        _finished = true;
        _writer.Finalize();
    }

    public void Dispose()
    {
        // An error while releasing the writer is logged, not thrown, so Dispose can run during
        // cleanup without raising a second exception.
        try { _writer.Dispose(); }
        catch (Exception ex) { Core.Log.Write($"Closing the writer: {ex.Message}"); }
    }
}

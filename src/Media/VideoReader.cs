using Reel.Capture;
using Vortice.MediaFoundation;
using static Vortice.MediaFoundation.MediaFactory;
using static Vortice.MediaFoundation.MediaTypeAttributeKeys;

namespace Reel.Media;

/// <summary>
/// The first video stream of a file, decoded to NV12 one frame at a time. A frame handed out stays
/// locked in place until the next call, so the pixels are read where the decoder left them.
/// </summary>
public sealed unsafe class VideoReader : IDisposable
{
    private readonly IMFSourceReader _reader;
    private IMFSample? _sample;
    private IMFMediaBuffer? _buffer;
    private int _pitch, _rows;
    private bool _ended;

    public int Width { get; }
    public int Height { get; }

    public VideoReader(string file)
    {
        Mf.Start();
        using (var attributes = MFCreateAttributes(1))
        {
            // Lets the reader convert whatever the decoder gives into NV12.
            attributes.Set(SourceReaderAttributeKeys.EnableAdvancedVideoProcessing, 1u);
            _reader = MFCreateSourceReaderFromURL(file, attributes);
        }
        try
        {
            const int First = (int)SourceReaderIndex.FirstVideoStream;
            _reader.SetStreamSelection((int)SourceReaderIndex.AllStreams, false);
            _reader.SetStreamSelection(First, true);
            // The picture's own size is the stored one; the decoder's output may be taller.
            using (var native = _reader.GetNativeMediaType(First, 0))
                (Width, Height) = Mf.Unpack(native.GetUInt64(FrameSize));
            using (var type = MFCreateMediaType())
            {
                type.Set(MajorType, MediaTypeGuids.Video);
                type.Set(Subtype, VideoFormatGuids.NV12);
                _reader.SetCurrentMediaType(First, type);
            }
            ReadLayout();
        }
        catch
        {
            _reader.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Where the planes lie in a decoded buffer. The decoder may pad the height to a multiple of 16,
    /// and the UV plane then starts after the padded rows, so both come from the output type.
    /// </summary>
    private void ReadLayout()
    {
        using var type = _reader.GetCurrentMediaType((int)SourceReaderIndex.FirstVideoStream);
        var (width, rows) = Mf.Unpack(type.GetUInt64(FrameSize));
        _rows = rows;
        // Without a stated stride the rows are packed, one byte of luma per pixel.
        _pitch = type.GetUInt32(DefaultStride, out var stride).Success ? (int)stride : width;
    }

    public void Seek(double seconds)
    {
        Release();
        _reader.SetCurrentPosition((long)(seconds * 10_000_000));
        _ended = false;
    }

    /// <summary>The next frame with its start and length in seconds; false at the end.</summary>
    public bool Next(out double pts, out double span, out Nv12Frame frame)
    {
        Release();
        while (!_ended)
        {
            var s = _reader.ReadSample(SourceReaderIndex.FirstVideoStream, 0, out _, out var flags, out var time);
            if (flags.HasFlag(SourceReaderFlag.Error))
            {
                s?.Dispose();
                throw new InvalidDataException("The video could not be decoded.");
            }
            _ended = flags.HasFlag(SourceReaderFlag.Endofstream);
            if (flags.HasFlag(SourceReaderFlag.CurrentMediaTypeChanged)) ReadLayout();
            if (s is null) continue;

            _sample = s;
            pts = time / 10_000_000.0;
            // A sample without a duration gets 0; the callers fall back to the frame rate.
            try { span = s.SampleDuration / 10_000_000.0; } catch { span = 0; }
            _buffer = s.ConvertToContiguousBuffer();
            _buffer.Lock(out var data, out _, out _);
            var y = (byte*)data;
            frame = new Nv12Frame(y, y + (long)_pitch * _rows, _pitch, Width, Height);
            return true;
        }
        pts = span = 0;
        frame = default;
        return false;
    }

    /// <summary>The BGRA pixels of the frame showing at that moment, or null past the end.</summary>
    public byte[]? FrameAt(double seconds)
    {
        Seek(seconds);
        while (Next(out var pts, out var span, out var frame))
        {
            // The seek lands on the key frame before the moment; the frames that end before it are
            // passed over, and without a length the first frame at or after it is taken.
            if (span > 0 ? pts + span <= seconds : pts < seconds) continue;
            var pixels = new byte[Width * Height * 4];
            fixed (byte* bgra = pixels)
                Nv12.ToBgra(frame.Y, frame.UV, frame.Pitch, Width, Height, bgra, Width * 4);
            return pixels;
        }
        return null;
    }

    private void Release()
    {
        if (_buffer is not null)
        {
            _buffer.Unlock();
            _buffer.Dispose();
            _buffer = null;
        }
        _sample?.Dispose();
        _sample = null;
    }

    public void Dispose()
    {
        Release();
        _reader.Dispose();
    }
}

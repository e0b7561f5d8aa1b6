using Reel.Core;
using Vortice.MediaFoundation;
using static Vortice.MediaFoundation.MediaFactory;
using static Vortice.MediaFoundation.MediaTypeAttributeKeys;

namespace Reel.Capture;

/// <summary>
/// A camera read through Media Foundation as 32-bit BGR frames, on a thread of its own, for the
/// webcam bubble.
/// </summary>
public sealed class CameraFeed : IDisposable
{
    private const int First = (int)SourceReaderIndex.FirstVideoStream;

    /// <summary>Raised on the feed's thread; the pixels are reused for the next frame.</summary>
    public event Action<byte[], int, int>? Frame;

    /// <summary>Why the camera could not be opened, or null when it was.</summary>
    public string? Error { get; private set; }

    private volatile bool _stop;
    private int _width, _height, _stride;

    public static List<CameraDevice> Devices()
    {
        var list = new List<CameraDevice>();
        try
        {
            Mf.Start();
            using var cameras = Cameras();
            foreach (var c in cameras)
                list.Add(new CameraDevice(c.GetString(CaptureDeviceAttributeKeys.SourceTypeVidcapSymbolicLink),
                    c.GetString(CaptureDeviceAttributeKeys.FriendlyName)));
        }
        catch (Exception e) { Log.Write("Listing cameras: " + e.Message); }
        return list;
    }

    private static ActivateCollection Cameras()
    {
        using var attributes = MFCreateAttributes(1);
        attributes.Set(CaptureDeviceAttributeKeys.SourceType, CaptureDeviceAttributeKeys.SourceTypeVidcap);
        return MFEnumDeviceSources(attributes);
    }

    /// <param name="id">The camera's symbolic link; the first camera is taken when it is empty or not found.</param>
    public CameraFeed(string id)
    {
        // The reader is made on the feed's own thread and used only there, so no COM object crosses
        // from the window's apartment; the constructor waits for the outcome so Error is known.
        using var opened = new ManualResetEventSlim();
        new Thread(() => Run(id, opened)) { IsBackground = true, Name = "Camera" }.Start();
        opened.Wait();
    }

    private static IMFSourceReader Open(string id)
    {
        Mf.Start();
        using var cameras = Cameras();
        var camera = cameras.FirstOrDefault(c => c.GetString(CaptureDeviceAttributeKeys.SourceTypeVidcapSymbolicLink) == id)
                     ?? cameras.FirstOrDefault() ?? throw new InvalidOperationException("No camera was found.");
        using var source = camera.ActivateMediaSource();
        using var attributes = MFCreateAttributes(1);
        // Lets the reader turn the camera's own format (YUY2, NV12, MJPG...) into RGB32.
        attributes.Set(SourceReaderAttributeKeys.EnableVideoProcessing, 1u);
        // The reader shuts the camera down when it is released.
        var reader = MFCreateSourceReaderFromMediaSource(source, attributes);
        try
        {
            using var type = MFCreateMediaType();
            type.Set(MajorType, MediaTypeGuids.Video);
            type.Set(Subtype, VideoFormatGuids.Rgb32);
            reader.SetCurrentMediaType(First, type);
            return reader;
        }
        catch
        {
            reader.Dispose();
            throw;
        }
    }

    private void ReadLayout(IMFSourceReader reader)
    {
        using var type = reader.GetCurrentMediaType(First);
        (_width, _height) = Mf.Unpack(type.GetUInt64(FrameSize));
        // The stride is a signed number in an unsigned attribute; negative means the rows run
        // bottom-up. Without one the rows are packed top-down.
        _stride = type.GetUInt32(DefaultStride, out var stride).Success ? (int)stride : _width * 4;
    }

    private unsafe void Run(string id, ManualResetEventSlim opened)
    {
        IMFSourceReader? reader = null;
        try
        {
            reader = Open(id);
            ReadLayout(reader);
        }
        catch (Exception e)
        {
            // A camera whose format can't be read is released here, or it would stay on.
            reader?.Dispose();
            Error = e.Message;
            Log.Write("Opening the camera: " + e.Message);
            return;
        }
        finally { opened.Set(); }

        byte[]? pixels = null;
        try
        {
            while (!_stop)
            {
                using var s = reader.ReadSample(SourceReaderIndex.FirstVideoStream, 0, out _, out var flags, out _);
                if (flags.HasFlag(SourceReaderFlag.Error) || flags.HasFlag(SourceReaderFlag.Endofstream)) break;
                if (flags.HasFlag(SourceReaderFlag.CurrentMediaTypeChanged)) ReadLayout(reader);
                if (s is null) continue;

                var row = _width * 4;
                if (pixels is null || pixels.Length != row * _height) pixels = new byte[row * _height];
                using var buffer = s.ConvertToContiguousBuffer();
                buffer.Lock(out var data, out _, out _);
                try
                {
                    // Bottom-up rows start with the last row of the picture.
                    var top = (byte*)data + (_stride < 0 ? (long)-_stride * (_height - 1) : 0);
                    fixed (byte* dst = pixels)
                        for (var y = 0; y < _height; y++)
                            Buffer.MemoryCopy(top + (long)y * _stride, dst + (long)y * row, row, row);
                }
                finally { buffer.Unlock(); }
                if (!_stop) Frame?.Invoke(pixels, _width, _height);
            }
        }
        catch (Exception e) { Log.Write("Camera: " + e.Message); }
        finally { reader.Dispose(); }
    }

    /// <summary>Stops the feed; the thread releases the camera once its current read returns.</summary>
    public void Dispose() => _stop = true;
}

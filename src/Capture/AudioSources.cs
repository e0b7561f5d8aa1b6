using NAudio.CoreAudioApi;
using NAudio.Wave;
using Reel.Core;

namespace Reel.Capture;

public sealed record AudioDevice(string Id, string Name);

/// <summary>The audio inputs Reel can take: microphones, and the render endpoints a loopback attaches to.</summary>
public static class AudioDevices
{
    public static List<AudioDevice> Microphones()
    {
        var list = new List<AudioDevice>();
        try
        {
            using var en = new MMDeviceEnumerator();
            foreach (var d in en.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                using (d)
                    list.Add(new AudioDevice(d.ID, d.FriendlyName));
        }
        catch (Exception e) { Log.Write("Listing microphones: " + e.Message); }
        return list;
    }

    /// <summary>Whether there is a render endpoint for a loopback to attach to at all.</summary>
    public static bool HasSpeakers()
    {
        try
        {
            using var en = new MMDeviceEnumerator();
            return en.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        }
        catch { return false; }
    }

    public static bool HasMicrophone()
    {
        try
        {
            using var en = new MMDeviceEnumerator();
            // Microphones are looked up under the Console role, the same one Open falls back to.
            return en.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
        }
        catch { return false; }
    }
}

// A WASAPI capture opened in loopback mode on a render endpoint, polled with a 40 ms buffer.
sealed class LoopbackCapture : WasapiCapture
{
    /// <summary>
    /// Loopback capture needs shared mode, so the flag here is false where the microphone passes
    /// true.
    /// </summary>
    public LoopbackCapture(MMDevice device) : base(device, false, 40) { }
    protected override AudioClientStreamFlags GetAudioClientStreamFlags() => AudioClientStreamFlags.Loopback;
}

/// <summary>
/// One audio source (a microphone, or what the speakers are playing), captured to its own FIFO and
/// resampled on read. Any rate or channel count the device offers goes down to stereo 48 kHz here,
/// so the mix downstream never sees the device.
///
/// The read rate is nudged by up to 0.4% either way, so the FIFO holds near its target fill
/// instead of running dry or overflowing as the device clock drifts against the mix.
/// </summary>
public sealed class AudioSource : IDisposable
{
    public const int OutRate = 48000;

    readonly bool _loopback;
    readonly string _deviceId;
    WasapiCapture? _capture;
    MMDevice? _device;
    WaveFormat? _format;
    bool _float;
    int _channels;
    int _bytesPerSample;
    long _retryAt;
    bool _disposed;

    // The FIFO itself. Samples sit in interleaved stereo; _pos is how far into it the next output
    // frame is, as a fraction.
    readonly object _gate = new();
    int _rate = OutRate;
    float[] _fifo = new float[OutRate * 2]; // one second of stereo at the output rate
    int _count;
    double _pos;
    bool _buffering = true;
    double _fillAverage;

    /// <summary>Seconds of audio gathered before reading starts, on top of HeldBack; the fill the rate correction aims at.</summary>
    public const double Target = 0.06;

    public AudioSource(bool loopback, string deviceId = "")
    {
        _loopback = loopback;
        _deviceId = deviceId;
        Open();
    }

    public bool Running => _capture != null;

    public string? Error { get; private set; }

    public bool IsMicrophone => !_loopback;

    /// <summary>The current read-rate correction, in parts per million.</summary>
    public double CorrectionPpm { get; private set; }

    /// <summary>How many reads ran out of buffered audio.</summary>
    public long Underruns { get; private set; }

    public string DeviceName { get; private set; } = "";

    /// <summary>How much of WASAPI's own queue sits between these samples and the DAC, for the mix's clock.</summary>
    public double HeldBack { get; private set; }

    /// <summary>
    /// The endpoint's stream latency, at least 20 ms and at most 100 ms. A device that does not
    /// answer counts as 20 ms.
    /// </summary>
    static double PlaybackDelay(MMDevice device)
    {
        double seconds = 0;
        try
        {
            // A client has to be initialised before GetStreamLatency will answer.
            using var client = device.AudioClient;
            client.Initialize(AudioClientShareMode.Shared, AudioClientStreamFlags.None, 1_000_000, 0, client.MixFormat, Guid.Empty);
            seconds = client.StreamLatency / 10_000_000.0;
        }
        catch { }
        // A failed query leaves 0, which the Max raises to 20 ms; 100 ms is the cap.
        return Math.Clamp(Math.Max(seconds, 0.02), 0, 0.1);
    }

    void Open()
    {
        try
        {
            using var en = new MMDeviceEnumerator();
            if (_loopback)
            {
                _device = en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            }
            else
            {
                // An unknown or unplugged id falls back to the default microphone instead of
                // failing.
                try { _device = _deviceId != "" ? en.GetDevice(_deviceId) : null; }
                catch { _device = null; }
                if (_device == null || _device.State != DeviceState.Active)
                    _device = en.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
            }
            DeviceName = _device.FriendlyName;
            // Only loopback is held back by the endpoint's queue; a microphone adds nothing.
            HeldBack = _loopback ? PlaybackDelay(_device) : 0;
            _capture = _loopback ? new LoopbackCapture(_device) : new WasapiCapture(_device, true, 40);
            _format = _capture.WaveFormat;
            _channels = _format.Channels;
            _bytesPerSample = _format.BitsPerSample / 8;
            _rate = _format.SampleRate;
            _float = _format.Encoding == WaveFormatEncoding.IeeeFloat ||
                     (_format is WaveFormatExtensible ex && ex.SubFormat == NAudio.Dmo.AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT);
            lock (_gate)
            {
                // The FIFO always holds at least one second at the device rate; it grows but never
                // shrinks.
                if (_fifo.Length < _rate * 2) _fifo = new float[_rate * 2];
                _count = 0;
                _pos = 0;
                _buffering = true;
            }
            _capture.DataAvailable += OnData;
            _capture.RecordingStopped += OnStopped;
            _capture.StartRecording();
            Error = null;
        }
        catch (Exception e)
        {
            Error = e.Message;
            Log.Write((_loopback ? "System sound" : "Microphone") + " could not be opened: " + e.Message);
            Close();
            // A failed open is retried on a Read two seconds later.
            _retryAt = Environment.TickCount64 + 2000;
        }
    }

    // A device that stops with an error (unplugged, replaced) does not end the take: the capture is
    // disposed off this thread and reopened on a later read.
    void OnStopped(object? sender, StoppedEventArgs e)
    {
        // A stop without an exception is a normal stop, and a disposed source does not reopen.
        if (_disposed || e.Exception == null) return;
        Log.Write((_loopback ? "System sound" : "Microphone") + " stopped: " + e.Exception.Message);
        Error = e.Exception.Message;
        _retryAt = Environment.TickCount64 + 1000;
        var dead = _capture; _capture = null;
        // The endpoint goes with it, since Open takes a new one.
        var gone = _device; _device = null;
        // Disposing from inside its own stopped event could block the capture thread, so it is
        // handed to the pool.
        ThreadPool.QueueUserWorkItem(_ => { try { dead?.Dispose(); } catch { } try { gone?.Dispose(); } catch { } });
    }

    void OnData(object? sender, WaveInEventArgs e)
    {
        int frame = _channels * _bytesPerSample;
        if (frame == 0) return;
        int n = e.BytesRecorded / frame;
        if (n == 0) return;
        float peak = 0;
        lock (_gate)
        {
            var cap = _fifo.Length / 2;
            if (_count + n > cap)
            {
                // Drop the oldest frames to make room.
                int drop = Math.Min(_count, _count + n - cap);
                Array.Copy(_fifo, drop * 2, _fifo, 0, (_count - drop) * 2);
                _count -= drop;
                // _pos moves with the shifted data so reading resumes at the same sample.
                _pos = Math.Max(0, _pos - drop);
                if (n > cap) { n = cap; }
            }
            unsafe
            {
                fixed (byte* raw = e.Buffer)
                fixed (float* fifo = _fifo)
                {
                    float* dst = fifo + _count * 2;
                    for (int i = 0; i < n; i++)
                    {
                        byte* f = raw + i * frame;
                        float l = One(f);
                        // Mono is duplicated to both sides; channels past the second are ignored.
                        float r = _channels > 1 ? One(f + _bytesPerSample) : l;
                        dst[i * 2] = l;
                        dst[i * 2 + 1] = r;
                        float p = Math.Max(Math.Abs(l), Math.Abs(r));
                        if (p > peak) peak = p;
                    }
                }
            }
            _count += n;
        }
        if (peak > _peak) _peak = peak;
    }

    float _peak;

    /// <summary>The loudest sample since the last call.</summary>
    public float TakePeak() { float p = _peak; _peak = 0; return p; }

    unsafe float One(byte* p)
    {
        if (_float) return _bytesPerSample == 8 ? (float)*(double*)p : *(float*)p;
        return _bytesPerSample switch
        {
            2 => *(short*)p / 32768f,
            3 => ((p[0] | p[1] << 8 | (sbyte)p[2] << 16) / 8388608f),
            4 => *(int*)p / 2147483648f,
            _ => (p[0] - 128) / 128f, // 8-bit integer is unsigned
        };
    }

    /// <summary>Drops buffered audio and starts buffering again, for a pause.</summary>
    public void Flush() { lock (_gate) { _count = 0; _pos = 0; _buffering = true; } }

    /// <summary>
    /// Fills frames stereo 48k. SILENCE when the source has nothing to give, which is
    /// every source while nothing is playing, and must not be mistaken for an error.
    /// A source that has stopped is reopened here once its retry time has come.
    /// </summary>
    public unsafe void Read(float* dest, int frames)
    {
        // Cleared first so every early return yields silence, never stale memory.
        new Span<float>(dest, frames * 2).Clear();
        if (_capture == null)
        {
            if (!_disposed && _retryAt != 0 && Environment.TickCount64 >= _retryAt)
            {
                _retryAt = 0;
                Open();
            }
            return;
        }
        lock (_gate)
        {
            double drift = _rate / (double)OutRate;
            // Fill aimed at, in device frames: at 48 kHz with 20 ms held back, 48000 * 0.08 =
            // 3840.
            var want = (int)(_rate * (Target + HeldBack));

            if (_buffering)
            {
                if (_count < want) return;
                // Anything beyond the target is discarded so latency starts at the target, not at
                // whatever piled up.
                var skip = _count - want;
                if (skip > 0)
                {
                    Array.Copy(_fifo, skip * 2, _fifo, 0, want * 2);
                    _count = want;
                }
                // Start one frame in: the interpolation reads the frame before _pos.
                _pos = 1;
                _fillAverage = want;
                _buffering = false;
            }
            // Hermite reads two frames past the current one, so the last safe position is _count -
            // 2.
            double hi = _count - 2 - _pos;
            // A slow moving average (0.5% per read) so one bursty packet barely moves the rate.
            _fillAverage += (_count - _pos - _fillAverage) * 0.005;
            // Surplus in seconds times 0.05, clamped to ±0.4%: 100 ms too full reads 0.5% faster,
            // held at 0.4%.
            var correction = Math.Clamp((_fillAverage - want) / _rate * 0.05, -0.004, 0.004);
            // drift converts device frames to output frames, e.g. 44100 / 48000 = 0.91875 per
            // output frame.
            var factor = drift * (1 + correction);
            CorrectionPpm = correction * 1e6;
            int available = Math.Min(frames, (int)Math.Floor(hi / factor));
            // Short output leaves the rest silent from the Clear above and restarts buffering.
            if (available < frames)
            {
                if (available < 0) available = 0;
                Underruns++;
                _buffering = true;
            }
            fixed (float* f = _fifo)
            {
                double pos = _pos;
                int i = 0;
                while (i < available)
                {
                    int k = (int)pos;
                    float t = (float)(pos - k);
                    float* p = f + (k - 1) * 2;
                    dest[i * 2] = Hermite(p[0], p[2], p[4], p[6], t);
                    dest[i * 2 + 1] = Hermite(p[1], p[3], p[5], p[7], t);
                    i++;
                    pos += factor;
                }
                _pos = pos;
            }
            if (_buffering)
            {
                // After an underrun what little is left is dropped; buffering gathers a fresh
                // target fill.
                _count = 0;
                _pos = 0;
                return;
            }
            // Keep the frame before _pos for the next interpolation; compact the rest to the front.
            var used = (int)_pos - 1;
            if (used > 0)
            {
                Array.Copy(_fifo, used * 2, _fifo, 0, (_count - used) * 2);
                _count -= used;
                _pos -= used;
            }
        }
    }

    // Four-point cubic Hermite interpolation between x1 and x2.
    static float Hermite(float x0, float x1, float x2, float x3, float t)
    {
        float c1 = 0.5f * (x2 - x0);
        float c2 = x0 - 2.5f * x1 + 2f * x2 - 0.5f * x3;
        float c3 = 0.5f * (x3 - x0) + 1.5f * (x1 - x2);
        return ((c3 * t + c2) * t + c1) * t + x1;
    }

    void Close()
    {
        var capture = _capture;
        _capture = null;
        if (capture != null)
        {
            capture.DataAvailable -= OnData;
            capture.RecordingStopped -= OnStopped;
            // Handlers are detached first so stopping here does not trigger the reopen in
            // OnStopped.
            try { capture.StopRecording(); } catch { }
            try { capture.Dispose(); } catch { }
        }
        try { _device?.Dispose(); } catch { }
        _device = null;
    }

    public void Dispose()
    {
        // Set before Close so a stop event arriving during shutdown does not schedule a reopen.
        _disposed = true;
        Close();
    }
}

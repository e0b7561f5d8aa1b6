using Reel.Capture;
using Vortice.MediaFoundation;
using static Vortice.MediaFoundation.MediaFactory;

namespace Reel.Media;

/// <summary>
/// The first audio stream of a file as interleaved stereo 16-bit PCM at 48 kHz, the one format the
/// writer and the sound pump work in; the source reader decodes and resamples to it.
/// </summary>
public sealed unsafe class AudioReader : IDisposable
{
    private const int First = (int)SourceReaderIndex.FirstAudioStream;
    private readonly IMFSourceReader _reader;
    private bool _ended;

    public AudioReader(string file)
    {
        Mf.Start();
        _reader = MFCreateSourceReaderFromURL(file, null);
        try
        {
            _reader.SetStreamSelection((int)SourceReaderIndex.AllStreams, false);
            _reader.SetStreamSelection(First, true);
            using var type = Mf.Pcm();
            _reader.SetCurrentMediaType(First, type);
        }
        catch
        {
            _reader.Dispose();
            throw;
        }
    }

    public void Seek(double seconds)
    {
        _reader.SetCurrentPosition((long)(seconds * 10_000_000));
        _ended = false;
    }

    /// <summary>The next block and its start in seconds, or null at the end.</summary>
    public short[]? Next(out double pts)
    {
        while (!_ended)
        {
            using var s = _reader.ReadSample(SourceReaderIndex.FirstAudioStream, 0, out _, out var flags, out var time);
            if (flags.HasFlag(SourceReaderFlag.Error)) throw new InvalidDataException("The sound could not be decoded.");
            _ended = flags.HasFlag(SourceReaderFlag.Endofstream);
            if (s is null) continue;

            using var buffer = s.ConvertToContiguousBuffer();
            buffer.Lock(out var data, out _, out var length);
            try
            {
                var pcm = new short[length / 2];
                fixed (short* dst = pcm)
                    Buffer.MemoryCopy((void*)data, dst, length, pcm.Length * 2);
                pts = time / 10_000_000.0;
                return pcm;
            }
            finally { buffer.Unlock(); }
        }
        pts = 0;
        return null;
    }

    public void Dispose() => _reader.Dispose();
}

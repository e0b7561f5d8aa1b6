/*
 * SoundPump moves one kept range's sound into an Mp4Writer, using Stretch to apply the edit's
 * speed. The constructor writes silence from the file's running sample count up to where the
 * range's pictures begin, then seeks the reader. Run is called again and again with a rising
 * output time and writes blocks until Written reaches that many sample frames. A last call with no
 * limit drains the range, and Written then passes on to the next range's pump.
 */
using Reel.Capture;
using System.Runtime.InteropServices;
using System.Threading;

namespace Reel.Media;

public static partial class Exporter
{
    /// <summary>
    /// Copies one kept range's sound into the writer, resampled to the edit's speed, after
    /// padding with silence up to where that range's pictures start.
    /// </summary>
    private sealed class SoundPump
    {
        private readonly AudioReader _audio;
        private readonly Mp4Writer _writer;
        /// <summary>
        /// These are source seconds that bound this range's window.
        /// </summary>
        private readonly double _start, _end;
        private readonly double _speed;
        private readonly CancellationToken _cancel;
        /// <summary>
        /// This is set once the reader runs out or passes _end, after which every Run call returns
        /// at once.
        /// </summary>
        private bool _done;

        /// <summary>
        /// Written counts stereo sample frames for the whole file, not just this range.
        /// </summary>
        public long Written { get; private set; }

        private readonly Stretch _stretch = new();
        private readonly List<short> _block = new(20000);

        public SoundPump(AudioReader audio, Mp4Writer writer, double start, double end, double speed, double offset,
                         long written, CancellationToken cancel)
        {
            _audio = audio;
            _writer = writer;
            _start = start;
            _end = end;
            _speed = speed;
            _cancel = cancel;
            Written = written;
            // The chunk's sound begins where its pictures do, which is a number of written
            // seconds and not the source's: everything up to it is silence.
            var at = (long)Math.Round(offset * Mf.AudioRate);
            if (at > Written)
            {
                // Two shorts make one interleaved stereo frame. The timestamp is in 100-nanosecond
                // units, Written · 10,000,000 / AudioRate.
                var zeros = new short[(at - Written) * 2];
                unsafe
                {
                    fixed (short* p = zeros) writer.WriteAudio(0, p, (int)(at - Written), Written * 10_000_000L / Mf.AudioRate);
                }
                Written = at;
            }
            audio.Seek(start);
        }

        public unsafe void Run(double until)
        {
            // until is in output seconds, so it is turned into sample frames before the
            // comparison.
            while (!_done && Written < until * Mf.AudioRate)
            {
                _cancel.ThrowIfCancellationRequested();
                var pcm = _audio.Next(out var pts);
                if (pcm == null)
                {
                    _done = true;
                    return;
                }
                var frames = pcm.Length / 2;
                var seconds = pts + (double)frames / Mf.AudioRate;
                if (seconds <= _start) continue;     // before this run's window
                if (pts >= _end) { _done = true; return; }

                // The trim drops sample frames outside the window: a block that starts 0.01 s
                // before _start loses 0.01·AudioRate frames from its head, and the tail is cut the
                // same way at _end.
                int from = pts < _start ? (int)Math.Round((_start - pts) * Mf.AudioRate) : 0;
                int to = seconds > _end ? frames - (int)Math.Round((seconds - _end) * Mf.AudioRate) : frames;
                if (to <= from) continue;

                _block.Clear();
                _stretch.Process(pcm, from, to, _speed, _block);
                var count = _block.Count / 2;
                if (count == 0) continue;
                // This pins the list's backing array for the writer; count, not the list's
                // capacity, bounds what is written.
                fixed (short* p = CollectionsMarshal.AsSpan(_block))
                {
                    _writer.WriteAudio(0, p, count, Written * 10_000_000L / Mf.AudioRate);
                }
                Written += count;
            }
        }
    }
}

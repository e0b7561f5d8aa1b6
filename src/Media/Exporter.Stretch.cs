namespace Reel.Media;

public static partial class Exporter
{
    /// <summary>
    /// Resamples interleaved stereo 16-bit sound by linear interpolation, carrying the read
    /// position and the last sample pair over from one block to the next.
    /// </summary>
    private sealed class Stretch
    {
        private double _pos;
        private short _lastL, _lastR;

        public void Process(short[] pcm, int from, int to, double step, List<short> output)
        {
            int length = to - from;
            // Interpolation needs the next frame, so the loop stops before the last frame of the
            // block. That remainder is covered through the carried pair.
            while (_pos < length - 1)
            {
                int frame = (int)Math.Floor(_pos);
                double fraction = _pos - frame;
                // Frame -1 is the last pair of the previous block.
                int l = frame < 0 ? _lastL : pcm[(from + frame) * 2];
                int r = frame < 0 ? _lastR : pcm[(from + frame) * 2 + 1];
                int l1 = pcm[(from + frame + 1) * 2];
                int r1 = pcm[(from + frame + 1) * 2 + 1];
                output.Add((short)(l + (l1 - l) * fraction));
                output.Add((short)(r + (r1 - r) * fraction));
                _pos += step;
            }
            _lastL = pcm[(to - 1) * 2];
            _lastR = pcm[(to - 1) * 2 + 1];
            // The leftover position carries into the next block. For example, 9.5 in a block of
            // length 10 becomes -0.5, halfway between the saved pair and the next block's first
            // frame.
            _pos -= length;
        }
    }
}

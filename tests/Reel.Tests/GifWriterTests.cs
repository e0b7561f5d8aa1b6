/*
 * Three frames go through GifWriter in the order it needs (Learn on every frame, then Begin, Add
 * for each frame, End), and the bytes are read back with a small GIF parser and LZW decoder. Every
 * decoded pixel must map through the global palette to its source colour, and the frame delays
 * must total one second.
 */
using Reel.Media;
using Xunit;

namespace Reel.Tests;

public class GifWriterTests
{
    // A solid frame, a two-colour check, and noise over eight colours. At 160×120 the noise fills
    // the LZW table, so the codes widen to 12 bits and the table starts over; at 35×13 the noise
    // ends just as the codes widen, which the end code must follow. Every colour is in the
    // palette, so dithering must leave the pixels alone.
    [Theory]
    [InlineData(false, 160, 120)]
    [InlineData(true, 35, 13)]
    public unsafe void FramesDecodeToTheirColoursAndDelaysAddUpToTheClip(bool dither, int W, int H)
    {
        uint[] colours = [0xE01010, 0x10E010, 0x1010E0, 0xF0F0F0, 0x101010, 0xE0E010, 0x10E0E0, 0x808080];
        var rng = new Random(7);
        var frames = new[]
        {
            Enumerable.Repeat(colours[0], W * H).ToArray(),
            Enumerable.Range(0, W * H).Select(i => colours[(i % W + i / W) % 2 + 1]).ToArray(),
            Enumerable.Range(0, W * H).Select(_ => colours[rng.Next(8)]).ToArray(),
        };
        var mem = new MemoryStream();
        using (var gif = new GifWriter(mem, W, H, 16, dither))
        {
            // Every frame is passed to Learn before Begin, so the palette is built from all three;
            // the stride is W * 4 because each pixel is a 4-byte uint.
            foreach (var f in frames) fixed (uint* p = f) gif.Learn((byte*)p, W * 4);
            gif.Begin();
            foreach (var f in frames) fixed (uint* p = f) gif.Add((byte*)p, W * 4, 1 / 3.0);
            gif.End();
        }
        Assert.Equal(mem.Length, mem.Position);

        var (palette, images, delays) = Read(mem.ToArray());
        // Delays are in hundredths of a second, so three frames of 1/3 s each must add up to 100.
        Assert.Equal(100, delays.Sum());
        Assert.Equal(frames.Length, images.Count);
        for (int f = 0; f < frames.Length; f++)
        {
            Assert.Equal(W * H, images[f].Length);
            for (int i = 0; i < W * H; i++)
                Assert.Equal(frames[f][i] & 0xFFFFFF, palette[images[f][i]]);
        }
    }

    // Just enough of a GIF reader for the writer's output: one global table, no local ones.
    static (uint[] Palette, List<byte[]> Images, List<int> Delays) Read(byte[] d)
    {
        Assert.Equal("GIF89a", System.Text.Encoding.ASCII.GetString(d, 0, 6));
        // The low three bits of the packed byte at offset 10 give the table size as 2 << n, so n =
        // 7 means 256 entries; the table starts after the 6-byte signature and 7-byte screen
        // descriptor.
        int size = 2 << (d[10] & 7), at = 13;
        var palette = Enumerable.Range(0, size).Select(i => (uint)(d[at + i * 3] << 16 | d[at + i * 3 + 1] << 8 | d[at + i * 3 + 2])).ToArray();
        at += size * 3;
        var images = new List<byte[]>();
        var delays = new List<int>();
        // Each sub-block is a length byte followed by that many bytes, and a zero length ends the
        // run; at is left just past the terminator.
        List<byte> Blocks() { var b = new List<byte>(); for (; d[at] != 0; at += d[at] + 1) b.AddRange(d.AsSpan(at + 1, d[at])); at++; return b; }
        while (d[at] != 0x3B)
        {
            if (d[at] == 0x21)
            {
                // In a graphic control extension the delay is a little-endian value four and five
                // bytes past the introducer.
                if (d[at + 1] == 0xF9) delays.Add(d[at + 4] | d[at + 5] << 8);
                at += 2;
                Blocks();
                continue;
            }
            Assert.Equal(0x2C, d[at]);
            int min = d[at + 10];
            at += 11;
            images.Add(Lzw(Blocks(), min));
        }
        return (palette, images, delays);
    }

    static byte[] Lzw(List<byte> data, int min)
    {
        int clear = 1 << min, width = min + 1, bit = 0;
        var table = new List<byte[]>();
        var pixels = new List<byte>();
        byte[]? prev = null;
        while (true)
        {
            int code = 0;
            // Codes are packed least-significant bit first, so bit i of the stream becomes bit i
            // of the code.
            for (int i = 0; i < width; i++, bit++) code |= (data[bit >> 3] >> (bit & 7) & 1) << i;
            if (code == clear)
            {
                table = Enumerable.Range(0, clear + 2).Select(i => new[] { (byte)i }).ToList();
                width = min + 1;
                prev = null;
                continue;
            }
            if (code == clear + 1) return pixels.ToArray();
            Assert.True(code < table.Count || prev != null && code == table.Count);
            // A code equal to table.Count is not yet in the table, so its entry is the previous
            // entry plus that entry's first byte.
            var entry = code < table.Count ? table[code] : [.. prev!, prev![0]];
            if (prev != null && table.Count < 4096)
            {
                table.Add([.. prev, entry[0]]);
                // The width grows once the table fills the current width, up to 12 bits; at 4096
                // entries nothing is added until the next clear code.
                if (table.Count == 1 << width && width < 12) width++;
            }
            pixels.AddRange(entry);
            prev = entry;
        }
    }
}

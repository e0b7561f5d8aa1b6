using Reel.Capture;
using Reel.Core;
using Xunit;

namespace Reel.Tests;

public sealed class PixelsTests
{
    // 20 wide runs both the 16-pixel SIMD step and the per-pixel tail; 1280 wide takes the HD matrix.
    [Theory]
    [InlineData(20, 4)]
    [InlineData(1280, 2)]
    public unsafe void Flat_colours_survive_a_round_trip_through_nv12(int w, int h)
    {
        uint[] colours = [0xFF000000, 0xFFFFFFFF, 0xFF808080, 0xFFFF0000, 0xFF00FF00, 0xFF0000FF, 0xFF3C78C8];
        foreach (var c in colours)
        {
            var bgra = new uint[w * h];
            Array.Fill(bgra, c);
            var nv12 = new byte[w * h * 3 / 2];
            var back = new uint[w * h];
            fixed (uint* s = bgra)
            fixed (byte* d = nv12)
            fixed (uint* o = back)
            {
                Pixels.BgraToNv12((byte*)s, w * 4, w, h, d, w);
                Nv12.ToBgra(d, d + w * h, w, w, h, (byte*)o, w * 4);
            }
            // Every luma byte is the same whichever path wrote it.
            Assert.Single(nv12.Take(w * h).Distinct());
            for (var i = 0; i < 3; i++)
            {
                int want = (byte)(c >> i * 8), got = (byte)(back[0] >> i * 8);
                Assert.True(Math.Abs(want - got) <= 2, $"{c:X8} channel {i}: {want} came back as {got}");
            }
            Assert.Single(back.Distinct());
        }
    }

    [Fact]
    public void Studio_levels_for_black_and_white()
    {
        var nv12 = new byte[4 * 2 * 3 / 2];
        unsafe
        {
            var px = new uint[] { 0xFF000000, 0xFFFFFFFF, 0xFF000000, 0xFFFFFFFF, 0xFF000000, 0xFFFFFFFF, 0xFF000000, 0xFFFFFFFF };
            fixed (uint* s = px)
            fixed (byte* d = nv12)
                Pixels.BgraToNv12((byte*)s, 16, 4, 2, d, 4);
        }
        Assert.Equal(new byte[] { 16, 235, 16, 235 }, nv12[..4]);
    }

    [Theory]
    [InlineData(3, 5, 101, 51, 2, 4, 100, 50)]       // odd offsets and sizes evened
    [InlineData(-5, -3, 20, 20, 0, 0, 20, 20)]      // pulled inside from the left and top
    [InlineData(190, 95, 50, 50, 190, 94, 10, 6)]   // cut at the right and bottom
    [InlineData(0, 0, 1, 1, 0, 0, 2, 2)]            // never under 2
    public void Even_snaps_a_crop_inside_the_frame(int x, int y, int w, int h, int ex, int ey, int ew, int eh)
        => Assert.Equal(new RectI(ex, ey, ew, eh), Nv12.Even(new RectI(x, y, w, h), 200, 100));
}

using Reel.Core;
using Xunit;

namespace Reel.Tests;

public sealed class PlanTests
{
    [Theory]
    [InlineData(5120, 2880, 0, 3840, 2160)]    // the 4K cap holds with no scale asked
    [InlineData(3440, 1440, 720, 1280, 536)]   // a wide frame is held to a 16:9 width
    [InlineData(1001, 701, 0, 1000, 700)]      // kept size, evened
    [InlineData(40, 30, 0, 64, 64)]            // never under 64
    public void OutputSize_caps_evens_and_floors(int w, int h, int scale, int ew, int eh)
        => Assert.Equal((ew, eh), Plan.OutputSize(w, h, scale));

    [Fact]
    public void VideoBitrate_is_clamped_and_quality_is_bounded()
    {
        Assert.Equal(250_000, Plan.VideoBitrate(64, 64, 1, 0));
        Assert.Equal(60_000_000, Plan.VideoBitrate(7680, 4320, 240, 2));
        Assert.Equal(Plan.VideoBitrate(1280, 720, 30, 2), Plan.VideoBitrate(1280, 720, 30, 9));
    }
}

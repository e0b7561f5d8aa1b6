/*
 * Pins down the export planner's arithmetic without touching any file. The tests cover when an
 * edit can be copied without re-encoding, the output size and frame rate for MP4 and GIF, cut
 * starts snapped to key frames, the bitrate that fits a size target, and the predicted output size
 * with its note. Src builds a ten-second 1920×1080 source at 30 fps with 1,000,000 bytes and one
 * audio track, with key frames only where a test gives them.
 */
using Reel.Core;
using Reel.Media;
using Xunit;

namespace Reel.Tests;

public sealed class ExporterTests
{
    static MediaInfo Src(int w = 1920, int h = 1080, double fps = 30, double duration = 10, int audio = 1,
        params double[] keyframes) => new()
    {
        File = "clip.mp4", Width = w, Height = h, Fps = fps, Duration = duration, Bytes = 1_000_000,
        AudioTracks = audio, HasVideo = true, Keyframes = keyframes
    };

    /// <summary>
    /// Keeps all ten seconds of Src's default duration, so it is an edit that changes nothing.
    /// </summary>
    static EditPlan Whole() => new() { Keep = [(0, 10)] };

    [Fact]
    public void Only_an_untouched_plan_is_copied()
    {
        // Several kept ranges, muting and a quality setting still allow a copy, while each option
        // asserted below forces a re-encode.
        Assert.True(Exporter.IsLossless(new EditPlan { Keep = [(1, 2), (5, 6)], Mute = true }, new ExportOptions { Quality = 2 }));

        var plan = Whole();
        Assert.False(Exporter.IsLossless(plan, new ExportOptions { Gif = true }));
        Assert.False(Exporter.IsLossless(plan, new ExportOptions { MaxHeight = 720 }));
        Assert.False(Exporter.IsLossless(plan, new ExportOptions { Fps = 15 }));
        Assert.False(Exporter.IsLossless(plan, new ExportOptions { TargetMb = 8 }));
        Assert.False(Exporter.IsLossless(plan, new ExportOptions { Exact = true }));
        Assert.False(Exporter.IsLossless(new EditPlan { Keep = plan.Keep, Crop = new RectI(0, 0, 100, 100) }, new ExportOptions()));
        Assert.False(Exporter.IsLossless(new EditPlan { Keep = plan.Keep, Speed = 2 }, new ExportOptions()));
    }

    /// <summary>
    /// A MaxHeight of 0 means no cap and leaves the shrink to decide, so 1920×1080 at 0.5 gives
    /// 960×540; with a cap of 720 the width follows the height, since 1920 × 720 / 1080 = 1280.
    /// </summary>
    [Theory]
    [InlineData(false, 1920, 1080, 720, 0.8, 1280, 720)]  // the cap replaces the shrink
    [InlineData(false, 1920, 1080, 0, 0.5, 960, 540)]     // the shrink alone
    [InlineData(false, 101, 71, 0, 1, 100, 70)]           // kept, evened
    [InlineData(false, 200, 100, 0, 0.25, 64, 64)]        // an MP4 stops at 64
    [InlineData(true, 300, 201, 720, 2, 300, 200)]        // a GIF is never scaled up
    [InlineData(true, 100, 60, 0, 0.2, 20, 16)]           // a GIF stops at 16
    public void OutputSize_follows_cap_shrink_and_floors(bool gif, int w, int h, int maxHeight, double shrink, int ew, int eh)
        => Assert.Equal((ew, eh), Exporter.OutputSize(Src(w, h), Whole(), new ExportOptions { Gif = gif, MaxHeight = maxHeight }, shrink));

    /// <summary>
    /// The crop's 1280×720 is capped at 360, which gives 640×360; the source's 1920×1080 plays no
    /// part.
    /// </summary>
    [Fact]
    public void OutputSize_measures_the_crop_not_the_source()
        => Assert.Equal((640, 360), Exporter.OutputSize(Src(), new EditPlan { Keep = [(0, 1)], Crop = new RectI(10, 10, 1280, 720) },
            new ExportOptions { MaxHeight = 360 }));

    /// <summary>
    /// A requested 60 against a 29.97 source gives 30, so the source rate is rounded before it is
    /// used as the ceiling.
    /// </summary>
    [Theory]
    [InlineData(false, 0, 0, 30)]      // an unknown rate counts as 30
    [InlineData(false, 29.97, 60, 30)] // never faster than the source
    [InlineData(true, 30, 0, 15)]      // a GIF defaults to 15
    [InlineData(true, 10, 0, 10)]      // but not above the source
    public void OutputFps_never_exceeds_the_source(bool gif, double srcFps, int fps, int expected)
        => Assert.Equal(expected, Exporter.OutputFps(Src(fps: srcFps), new ExportOptions { Gif = gif, Fps = fps }));

    [Fact]
    public void SnapStart_moves_a_cut_to_the_key_frame_the_copy_starts_at()
    {
        double[] keys = [0, 2, 4];
        // A start within a hair of a key frame stays on it, a start between key frames moves on to
        // the next one, and a start after the last key frame falls back to the last one; with no
        // key frames it is 0.
        Assert.Equal(0, Remux.SnapStart(keys, 0.0004));
        Assert.Equal(0, Remux.SnapStart([], 3));
        Assert.Equal(2, Remux.SnapStart(keys, 1));
        Assert.Equal(2, Remux.SnapStart(keys, 2.0004));
        Assert.Equal(4, Remux.SnapStart(keys, 9));
    }

    [Fact]
    public void Snapped_drops_ranges_that_snapping_empties()
    {
        var plan = new EditPlan { Keep = [(1, 3), (2.5, 4.005), (5, 6)] };
        // (1, 3) starts at 2; (2.5, 4.005) starts at 4 and has almost nothing left, so it is
        // dropped; (5, 6) falls back to the last key frame and becomes (4, 6).
        Assert.Equal([(2.0, 3.0), (4.0, 6.0)], Exporter.Snapped(Src(keyframes: [0, 2, 4]), plan));
    }

    /// <summary>
    /// In the first case, 10 MB over 60 s is 1,333,333 bit/s; taking off the 12,000 for sound
    /// leaves 1,321,333, and 90% of that is the expected 1,189,200.
    /// </summary>
    [Theory]
    [InlineData(10, 60, 12_000, 1_189_200)]  // room left for the sound and the container
    [InlineData(1, 0.1, 0, 15_407_760)]      // a tiny length is spread over at least half a second
    [InlineData(0.1, 60, 24_000, 60_000)]    // never under 60 kbps
    public void BitrateFor_leaves_room_inside_the_target(double mb, double seconds, int audio, int expected)
        => Assert.Equal(expected, Exporter.BitrateFor(mb, seconds, audio));

    [Fact]
    public void Predict_a_copy_from_the_snapped_share_of_the_file()
    {
        var src = Src(keyframes: [0, 2, 4, 6, 8]);
        var keep = new List<(double, double)> { (1, 3), (7, 20) };  // copies 2..3 and 8..10

        // The copied 2..3 and 8..10 make 3 of the 10 seconds, which is 30% of 1,000,000 bytes;
        // muting brings the prediction to 270,000, and a source of unknown length predicts the
        // whole file.
        Assert.Equal(300_000, Exporter.Predict(src, new EditPlan { Keep = keep }, new ExportOptions(), out var note));
        Assert.Equal("no re-encoding", note);
        Assert.Equal(270_000, Exporter.Predict(src, new EditPlan { Keep = keep, Mute = true }, new ExportOptions(), out _));
        Assert.Equal(1_000_000, Exporter.Predict(Src(duration: 0), Whole(), new ExportOptions(), out _));
    }

    [Fact]
    public void Predict_a_re_encode_from_bitrate_and_output_length()
    {
        // 1080p30 at Balanced is 5 Mbit/s; speed 2 makes 10 s play in 5.
        var plan = new EditPlan { Keep = [(0, 10)], Speed = 2 };
        // 5 Mbit/s is 625,000 bytes a second and the sound adds 20,000, over the 5 seconds the
        // sped-up output lasts.
        Assert.Equal((625_000 + 20_000) * 5, Exporter.Predict(Src(), plan, new ExportOptions(), out var note));
        Assert.Equal("at most", note);
        // With no audio track, only the video bytes are counted.
        Assert.Equal(625_000 * 5, Exporter.Predict(Src(audio: 0), plan, new ExportOptions(), out _));
    }

    [Fact]
    public void Predict_a_target_and_leaves_gifs_to_sampling()
    {
        // An 8 MB target predicts 7,760,000 bytes, which is 3% under 8,000,000.
        Assert.Equal(7_760_000, Exporter.Predict(Src(), Whole(), new ExportOptions { TargetMb = 8 }, out var note));
        Assert.Equal("fitted to the limit", note);
        // For a GIF, Predict gives 0 and leaves the size to sampling.
        Assert.Equal(0, Exporter.Predict(Src(), Whole(), new ExportOptions { Gif = true }, out note));
        Assert.Equal("sampled", note);
    }
}

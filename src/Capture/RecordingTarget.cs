/*
 * Plain mutable holders for a recording: RecordingTarget says what to capture, RecordingResult
 * pairs the stop reason with any saved recording, a message and the stats, and RecorderStats
 * carries live counters, levels and encoder details.
 */
using Reel.Core;

namespace Reel.Capture;

public sealed class RecordingTarget
{
    public RecordMode Mode;
    public RectI Region;
    public nint Window;
    public string Source = "";
}

public sealed record RecordingResult(StopReason Reason, Recording? Saved, string Message, RecorderStats Stats);

/// <summary>Live recorder statistics.</summary>
public sealed class RecorderStats
{
    public double Seconds;
    public long Bytes;
    public long Frames;
    public long Repeated;
    public long Dropped;
    public bool Hardware;
    public int Width, Height, Fps;
    public bool MicLive, SystemLive;
    public float SystemPeak, MicPeak;                 // 0..1
    public double WorstFrameMs;
    public double AudioCorrectionPpm;                 // clock-drift servo nudge
    public long AudioUnderruns;                       // silence gaps from a stalled device
    public double CpuPercentOfCore;
    public string Encoder = "";
    public string Method = "";
}

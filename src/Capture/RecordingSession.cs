namespace Reel.Capture;

/// <summary>State of a recording session.</summary>
public enum RecState
{
    Idle,
    Recording,
    Paused,
    Finishing,
    Done
}

/// <summary>Why capture stopped running.</summary>
public enum StopReason
{
    User,
    Discarded,
    TimeLimit,
    SizeLimit,
    LowDisk,
    WindowClosed,
    Error
}

namespace Reel.Media;

/// <summary>What a file holds, as read by <see cref="Probe"/> or taken from the library.</summary>
public sealed class MediaInfo
{
    public string File { get; init; } = "";
    /// <summary>Seconds.</summary>
    public double Duration { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public double Fps { get; init; }
    public int AudioTracks { get; init; }
    public bool HasAudio => AudioTracks > 0;
    public bool HasVideo { get; init; }
    /// <summary>Size on disk.</summary>
    public long Bytes { get; init; }
    /// <summary>Times in seconds of the video's key frames, in order; empty when they were not read.</summary>
    public IReadOnlyList<double> Keyframes { get; init; } = [];
}

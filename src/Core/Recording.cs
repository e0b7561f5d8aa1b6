namespace Reel.Core;

/// <summary>
/// One saved recording as shown in the library.
/// </summary>
public sealed class Recording
{
    public long Id;
    public string File = "";
    public string Title = "";
    public string Tags = "";
    public string Source = "";
    public long Created;        // unix seconds
    public long DurationMs;
    public long Size;
    public int Width, Height;
    public double Fps;
    /// <summary>
    /// Out-of-range values are not checked here.
    /// </summary>
    public int Mode;            // index into Modes.Names
    public bool HasAudio;
    /// <summary>
    /// Null when no thumbnail is stored.
    /// </summary>
    public byte[]? Thumb;
    /// <summary>The file no longer exists where the library looked — moved, renamed, or deleted outside Reel.</summary>
    public bool Missing;

    /// <summary>Container extension, uppercased.</summary>
    public string Kind => Path.GetExtension(File).TrimStart('.').ToUpperInvariant();
}

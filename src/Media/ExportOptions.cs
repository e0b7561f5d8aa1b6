namespace Reel.Media;

/// <summary>How an edit is saved. Zero means "as the source" for MaxHeight, Fps and TargetMb.</summary>
public sealed class ExportOptions
{
    public bool Gif { get; init; }
    public int MaxHeight { get; init; }
    public int Fps { get; init; }
    /// <summary>0..2, indexing Plan.QualityNames.</summary>
    public int Quality { get; init; } = 1;
    /// <summary>Cut on the exact frame, which re-encodes.</summary>
    public bool Exact { get; init; }
    public bool HardwareEncoder { get; init; }
    public double TargetMb { get; init; }
}

/// <summary>The file an export wrote, and how.</summary>
public sealed record ExportResult(string File, long Bytes, double Seconds, int Width, int Height, bool Reencoded, string Note);

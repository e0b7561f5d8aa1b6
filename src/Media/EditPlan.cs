using Reel.Core;

namespace Reel.Media;

/// <summary>What the person asked for in the editor: which parts of the source, which part of the
/// picture, how fast and whether with sound.</summary>
public sealed class EditPlan
{
    /// <summary>The source ranges kept, in seconds, in order.</summary>
    public List<(double From, double To)> Keep { get; init; } = [];
    public RectI? Crop { get; init; }
    public double Speed { get; init; } = 1;
    public bool Mute { get; init; }

    /// <summary>The kept ranges added up, in source seconds.</summary>
    public double SourceSeconds => Keep.Sum(k => k.To - k.From);
    /// <summary>How long the output plays: faster speeds make it shorter.</summary>
    public double OutputSeconds => SourceSeconds / Speed;
}

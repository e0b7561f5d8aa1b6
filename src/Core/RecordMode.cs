namespace Reel.Core;

/// <summary>What part of the desktop a recording captures.</summary>
public enum RecordMode
{
    /// <summary>
    /// Region captures a rectangle, Window one window, Screen the whole desktop.
    /// </summary>
    Region,
    Window,
    Screen
}

/*
 * Declares the capture mode display names and the Settings bag of recording options, each
 * initialized to its default. Properties left unassigned start at 0, false, or a zero-sized
 * remembered region.
 */
namespace Reel.Core;

public static class Modes
{
    /// <summary>
    /// Modes are referenced by position, so 0 is Region, 1 is Window and 2 is Full screen;
    /// reordering changes what stored indices mean.
    /// </summary>
    public static readonly string[] Names = { "Region", "Window", "Full screen" };
}

public sealed class Settings
{
    /// <summary>
    /// This constant is also the initial value of Pattern, so both share one literal.
    /// </summary>
    public const string DefaultPattern = "Reel {date} {time}";

    // Modifier bits for the global hotkeys.
    public const int ModCtrl = 0x0002, ModAlt = 0x0001, ModShift = 0x0004, ModWin = 0x0008;

    public string Theme { get; set; } = "system";
    /// <summary>
    /// Modifiers are OR-ed bit flags, so Ctrl+Alt is 0x0002 | 0x0001 = 0x0003, and any combination
    /// of the four flags fits in the low four bits.
    /// </summary>
    public int RegionMods { get; set; } = ModCtrl | ModAlt;          // Ctrl+Alt+R
    public int RegionKey { get; set; } = 0x52;
    public int WindowMods { get; set; } = ModCtrl | ModAlt;          // Ctrl+Alt+W
    public int WindowKey { get; set; } = 0x57;
    public int ScreenMods { get; set; } = ModCtrl | ModAlt;          // Ctrl+Alt+F
    public int ScreenKey { get; set; } = 0x46;
    public int PauseMods { get; set; } = ModCtrl | ModAlt;           // Ctrl+Alt+P
    public int PauseKey { get; set; } = 0x50;
    public bool Countdown { get; set; } = true;
    public int Fps { get; set; } = 30;
    public int Quality { get; set; } = 1;
    public int Scale { get; set; }                                   // max output height; 0 = source
    public bool HardwareEncoder { get; set; } = true;
    public int AutoStopMinutes { get; set; }                         // 0 = off
    public int AutoStopMb { get; set; }                              // projected file size; 0 = off
    public bool OpenEditor { get; set; } = true;
    public bool SystemSound { get; set; } = true;
    public bool Mic { get; set; }
    public double SystemVolume { get; set; } = 1.0;
    public double MicVolume { get; set; } = 1.0;
    public string MicId { get; set; } = "";                          // empty = system default
    public bool SeparateTracks { get; set; }
    public bool Webcam { get; set; }
    public string CameraId { get; set; } = "";                       // empty = none
    public bool WebcamRound { get; set; } = true;
    public int WebcamSize { get; set; } = 240;
    public double WebcamX { get; set; } = 1;                         // normalized, bottom-right default
    public double WebcamY { get; set; } = 1;
    public bool Pointer { get; set; } = true;
    public bool Ripples { get; set; } = true;
    public bool Highlight { get; set; }
    public bool KeyDisplay { get; set; }
    public bool KeyDisplayAll { get; set; }                          // raw keys, not just shortcuts
    public string Folder { get; set; } = "";
    public string Pattern { get; set; } = DefaultPattern;
    public int WarnGb { get; set; }

    // Remembered capture region (screen coords).
    public int RegionX { get; set; }
    public int RegionY { get; set; }
    public int RegionW { get; set; }
    public int RegionH { get; set; }

    /// <summary>
    /// MemberwiseClone copies each property's backing field; because all are ints, bools, doubles
    /// or immutable strings, edits to the copy never affect the original.
    /// </summary>
    public Settings Clone() => (Settings)MemberwiseClone();
}

namespace Reel.Core;

/// <summary>Readable names for Windows virtual-key codes and shortcuts.</summary>
public static class Keys
{
    /// <summary>
    /// A shortcut from RegisterHotKey modifier bits and a key, e.g. "Ctrl + Alt + R". No key means
    /// the shortcut was turned off.
    /// </summary>
    public static string Combo(int mods, int vk)
    {
        if (vk == 0) return "Off";
        var parts = new List<string>(5);
        if ((mods & Settings.ModCtrl) != 0) parts.Add("Ctrl");
        if ((mods & Settings.ModAlt) != 0) parts.Add("Alt");
        if ((mods & Settings.ModShift) != 0) parts.Add("Shift");
        if ((mods & Settings.ModWin) != 0) parts.Add("Win");
        parts.Add(Name(vk));
        return string.Join(" + ", parts);
    }

    /// <summary>Shift, Ctrl, Alt and Win, either side.</summary>
    public static bool IsModifier(int vk) => vk is >= 0x10 and <= 0x12 or 0x5B or 0x5C or >= 0xA0 and <= 0xA5;

    /// <summary>F1 to F24.</summary>
    public static bool IsFunction(int vk) => vk is >= 0x70 and <= 0x87;

    static string Name(int vk) => vk switch
    {
        >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)vk).ToString(),
        >= 0x70 and <= 0x87 => $"F{vk - 0x6F}",
        >= 0x60 and <= 0x69 => $"Num {vk - 0x60}",
        0x08 => "Backspace", 0x09 => "Tab", 0x0D => "Enter", 0x13 => "Pause", 0x14 => "Caps Lock", 0x1B => "Esc",
        0x20 => "Space", 0x21 => "Page Up", 0x22 => "Page Down", 0x23 => "End", 0x24 => "Home",
        0x25 => "Left", 0x26 => "Up", 0x27 => "Right", 0x28 => "Down",
        0x2C => "Print Screen", 0x2D => "Insert", 0x2E => "Delete", 0x5D => "Menu",
        0x6A => "Num *", 0x6B => "Num +", 0x6D => "Num -", 0x6E => "Num .", 0x6F => "Num /",
        0x90 => "Num Lock", 0x91 => "Scroll Lock",
        0xBA => ";", 0xBB => "=", 0xBC => ",", 0xBD => "-", 0xBE => ".", 0xBF => "/", 0xC0 => "`",
        0xDB => "[", 0xDC => "\\", 0xDD => "]", 0xDE => "'",
        _ => $"Key {vk}"
    };
}

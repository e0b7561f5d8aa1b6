/*
 * Checks how modifier bits and key codes become shortcut text, and which key presses count as
 * shortcuts. Combo writes the modifiers in one fixed order and then the key name, falling back to
 * "Key n" and to "Off" for key zero. IsModifier and IsFunction are probed at the edges of their
 * ranges, and InputWatcher.Shows is checked with and without the all-keys switch.
 */
using Reel.Capture;
using Reel.Core;
using Xunit;

namespace Reel.Tests;

public sealed class KeysTests
{
    /// <summary>
    /// These are constants, so attribute arguments can combine them with |.
    /// </summary>
    const int Ctrl = Settings.ModCtrl, Alt = Settings.ModAlt, Shift = Settings.ModShift, Win = Settings.ModWin;

    [Theory]
    [InlineData(Ctrl | Alt, 0x52, "Ctrl + Alt + R")]
    [InlineData(Win | Shift | Alt | Ctrl, 0x87, "Ctrl + Alt + Shift + Win + F24")]   // fixed order, whatever the bits
    [InlineData(0, 0x70, "F1")]
    [InlineData(Ctrl, 0x37, "Ctrl + 7")]
    [InlineData(Alt, 0x65, "Alt + Num 5")]
    [InlineData(Win, 0xBF, "Win + /")]
    [InlineData(Ctrl, 0x22, "Ctrl + Page Down")]
    [InlineData(Ctrl, 0xFF, "Ctrl + Key 255")]   // no name: the code
    [InlineData(Ctrl | Alt, 0, "Off")]           // Backspace turned it off
    public void Combo_names_the_shortcut(int mods, int vk, string expected) => Assert.Equal(expected, Keys.Combo(mods, vk));

    [Fact]
    public void Modifier_and_function_ranges_end_where_they_should()
    {
        Assert.All(new[] { 0x10, 0x12, 0x5B, 0x5C, 0xA0, 0xA5 }, vk => Assert.True(Keys.IsModifier(vk)));
        Assert.All(new[] { 0x0F, 0x13, 0x5D, 0x9F, 0xA6 }, vk => Assert.False(Keys.IsModifier(vk)));
        // 0x70 and 0x87 are named F1 and F24 in the Combo cases above, so this checks both ends of
        // the function keys and the codes one step past them.
        Assert.True(Keys.IsFunction(0x70) && Keys.IsFunction(0x87));
        Assert.False(Keys.IsFunction(0x6F) || Keys.IsFunction(0x88));
    }

    /// <summary>
    /// Shift with a letter is typing, but Shift with a function key counts as a shortcut; a
    /// modifier on its own is never shown.
    /// </summary>
    [Theory]
    [InlineData(Ctrl, 0x43, false, true)]
    [InlineData(Win, 0x44, false, true)]
    [InlineData(Shift, 0x41, false, false)]    // a capital letter is typing
    [InlineData(Shift, 0x74, false, true)]     // Shift + F5 is a shortcut
    [InlineData(0, 0x41, false, false)]
    [InlineData(0, 0x41, true, true)]
    [InlineData(Ctrl, 0x11, true, false)]      // a modifier alone, even with every key wanted
    [InlineData(Win, 0x5B, true, false)]
    public void Only_shortcuts_are_shown_unless_every_key_is_wanted(int mods, int vk, bool allKeys, bool shown)
        => Assert.Equal(shown, InputWatcher.Shows(mods, vk, allKeys));
}

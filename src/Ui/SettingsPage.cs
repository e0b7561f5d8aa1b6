/*
 * Builds the settings page and keeps its controls in step with the shared App.Cfg settings. Every
 * edit goes through Save, which hands a change to App.Change unless LoadValues is refilling the
 * controls, so refilling them does not write the same values back. LoadValues runs when the page
 * is shown and whenever App.StateChanged fires while it is visible, redrawing the shortcut rows,
 * folder, file name preview and about text. Changing a shortcut is a small state machine: Capture
 * picks a row and suspends the global hotkeys, OnKey reads the next key press, and Set stores it,
 * clearing the same combination from any other action. The page also reads and writes a per-user
 * Run registry value for starting at sign-in.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Reel.Capture;
using Reel.Core;

namespace Reel.Ui;

/// <summary>Folder, file name, theme and the keyboard shortcuts.</summary>
public sealed class SettingsPage : PageBase
{
    /// <summary>
    /// Order is fixed: index 0 region, 1 window, 2 screen, 3 pause, matching the keys array in
    /// LoadValues, App.HotkeyOk and the switch in Set.
    /// </summary>
    private static readonly string[] KeyNames = { "Record a region", "Record a window", "Record the full screen", "Pause and resume" };
    private readonly StackPanel _theme;
    /// <summary>
    /// Sized to match KeyNames; index i in _keyButtons and _keyNotes is the same action.
    /// </summary>
    private readonly Button[] _keyButtons = new Button[4];
    private readonly TextBlock[] _keyNotes = new TextBlock[4];
    private readonly TextBlock _folder = Kit.T("", 13, wrap: true), _patternExample = Kit.T("", 12, Kit.Faint, wrap: true), _about = Kit.T("", 12.5, Kit.Dim, wrap: true);
    private readonly TextBox _pattern = new() { Width = 300, TextAlignment = TextAlignment.Left }, _warn = new() { Width = 64, MaxLength = 5 };
    private readonly CheckBox _hardware = Kit.Check("Use the graphics card to encode when it can"), _autostart = Kit.Check("Start Reel when I sign in to Windows (in the notification area)");
    /// <summary>
    /// Row index 0 to 3 that is waiting for a new shortcut, or -1 when none is; OnKey ignores key
    /// presses while it is -1.
    /// </summary>
    private int _capturing = -1;
    /// <summary>
    /// True only while LoadValues runs; Save checks it so handlers fired by refilling the controls
    /// do not write settings.
    /// </summary>
    private bool _loading;

    public override string Title => "Settings";

    public SettingsPage()
    {
        // Pill values 0, 1 and 2 are stored as "system", "light" and "dark"; LoadValues maps any
        // other stored string back to 0.
        _theme = Kit.Pills(new[] { ("Follow Windows", 0), ("Light", 1), ("Dark", 2) }, 0, v => Save(s => s.Theme = v switch { 1 => "light", 2 => "dark", _ => "system" }));

        // Three columns: a fixed 210-wide label, the shortcut button at its own width, and the
        // rest of the width for the note.
        var shortcuts = new Grid();
        shortcuts.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        shortcuts.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        shortcuts.ColumnDefinitions.Add(new ColumnDefinition());
        for (var i = 0; i < 4; i++)
        {
            // A copy per iteration, because the for loop's i is shared and every Click handler
            // would otherwise see its final value of 4.
            var index = i;
            shortcuts.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = Kit.T(KeyNames[i]);
            label.VerticalAlignment = VerticalAlignment.Center;
            _keyButtons[i] = new Button { Style = (Style)Application.Current.FindResource("Ghost"), MinWidth = 170, Margin = new Thickness(0, 4, 0, 4), ToolTip = "Click, then press the new shortcut. Esc cancels, Backspace turns it off." };
            _keyButtons[i].Click += (_, _) => Capture(index);
            _keyNotes[i] = Kit.T("", 12, Kit.Dim, wrap: true);
            _keyNotes[i].Margin = new Thickness(14, 0, 0, 0);
            _keyNotes[i].VerticalAlignment = VerticalAlignment.Center;
            foreach (var (item, col) in new (UIElement, int)[] { (label, 0), (_keyButtons[i], 1), (_keyNotes[i], 2) })
            {
                Grid.SetRow(item, i); Grid.SetColumn(item, col); shortcuts.Children.Add(item);
            }
        }
        // The tunnelling preview event on the page sees the key before the focused shortcut button
        // can act on it, and OnKey marks it handled while capturing.
        PreviewKeyDown += OnKey;

        var change = new Button { Content = "Change…", Style = (Style)Application.Current.FindResource("Ghost"), Margin = new Thickness(0, 0, 8, 0) };
        change.Click += (_, _) => ChooseFolder();
        var useDefault = new Button { Content = "Use Videos\\Reel", Style = (Style)Application.Current.FindResource("Ghost"), Margin = new Thickness(0, 0, 8, 0) };
        useDefault.Click += (_, _) => Save(s => s.Folder = "");
        var open = new Button { Content = "Open", Style = (Style)Application.Current.FindResource("Ghost") };
        open.Click += (_, _) => App.OpenRecordingsFolder();
        var folderButtons = new StackPanel { Orientation = Orientation.Horizontal };
        folderButtons.Children.Add(change);
        folderButtons.Children.Add(useDefault);
        folderButtons.Children.Add(open);

        var recordings = Kit.Stack(12,
            Kit.T("Saved in", 12, Kit.Dim),
            _folder,
            folderButtons,
            Kit.Inline(10, Kit.T("File name"), _pattern),
            Kit.T("{date} and {time} are when the recording started; {source} is the app, window or screen it was taken from. A number is added rather than ever replacing a file.", 12, Kit.Faint, wrap: true),
            _patternExample,
            Kit.Inline(8, Kit.T("Warn me when my recordings use more than"), _warn, Kit.T("GB.   Leave empty for no warning.", 13, Kit.Dim)),
            Kit.T("Recordings stay on this PC. Reel has no upload or sharing service and sends nothing anywhere; its only use of the internet is to check its licence and look for updates.", 12, Kit.Faint, wrap: true));

        // The pattern is saved only on Enter or when focus leaves the box; TextChanged just
        // refreshes the preview.
        _pattern.LostFocus += (_, _) => CommitPattern();
        _pattern.KeyDown += (_, e) => { if (e.Key == Key.Enter) CommitPattern(); };
        _pattern.TextChanged += (_, _) => Example();
        _warn.LostFocus += (_, _) => CommitWarn();
        _warn.KeyDown += (_, e) => { if (e.Key == Key.Enter) CommitWarn(); };
        // Click, unlike Checked, is not raised when LoadValues sets IsChecked in code, so only a
        // user's click saves.
        _hardware.Click += (_, _) => Save(s => s.HardwareEncoder = _hardware.IsChecked == true);
        _autostart.Click += (_, _) => SetAutostart(_autostart.IsChecked == true);

        Content = Kit.Stack(14,
            Kit.Titled("Appearance", _theme),
            Kit.Titled("Shortcuts", Kit.Stack(10, shortcuts, Kit.T("The shortcut that starts a recording also stops it. They work from any app while Reel is running.", 12, Kit.Faint, wrap: true))),
            Kit.Titled("Recordings", recordings),
            Kit.Titled("Encoding", Kit.Stack(10, _hardware, Kit.T("Reel records H.264 video with AAC sound in an MP4, using the encoders that come with Windows. Turn this off only if recordings made with the graphics card look wrong.", 12, Kit.Faint, wrap: true))),
            Kit.Titled("Start-up", _autostart),
            Kit.Titled("About", _about));

        // Hidden pages skip the refresh; Shown reloads them when they next appear.
        App.StateChanged += () => { if (IsVisible) LoadValues(); };
    }

    private void Save(Action<Settings> change) { if (!_loading) App.Change(change); }
    public override void Shown() => LoadValues();
    /// <summary>
    /// Leaving the page mid-capture turns the global hotkeys back on and cancels the capture.
    /// </summary>
    public override void Hidden() { if (_capturing >= 0) App.SuspendHotkeys(false); _capturing = -1; }

    private void LoadValues()
    {
        _loading = true;
        try
        {
            var s = App.Cfg;
            var theme = s.Theme switch { "light" => 1, "dark" => 2, _ => 0 };
            // Each pill radio button carries its int value in Tag; the one equal to theme is
            // checked and all others cleared.
            foreach (var b in _theme.Children.OfType<RadioButton>()) b.IsChecked = b.Tag is int v && v == theme;
            // Each pair is (modifier flags, virtual key) for one action, in KeyNames order.
            var keys = new (int mods, int key)[] { (s.RegionMods, s.RegionKey), (s.WindowMods, s.WindowKey), (s.ScreenMods, s.ScreenKey), (s.PauseMods, s.PauseKey) };
            for (var i = 0; i < 4; i++)
            {
                // A shortcut counts as set when it has a key; a function key may stand alone.
                var set = keys[i].key != 0;
                _keyButtons[i].Content = _capturing == i ? "Press the shortcut…" : Keys.Combo(keys[i].mods, keys[i].key);
                // A status note appears only when the shortcut has a key and App.HotkeysManaged is
                // true; HotkeyOk[i] then picks "Working." or the taken message. An unset shortcut
                // gets an empty note in the dim colour.
                _keyNotes[i].Text = _capturing == i ? "Hold Ctrl, Alt, Shift or Win and press a key." :
                    set && App.HotkeysManaged ? (App.HotkeyOk[i] ? "Working." : "Already taken by Windows or another app. Choose a different one.") : "";
                _keyNotes[i].Foreground = _capturing == i ? Kit.Accent : set && App.HotkeysManaged && !App.HotkeyOk[i] ? Kit.Bad : set && App.HotkeysManaged ? Kit.Good : Kit.Dim;
            }
            _folder.Text = Paths.Library(s);
            // A box the user is typing in is left alone, so a refresh from StateChanged does not
            // overwrite an edit before it is committed.
            if (!_pattern.IsKeyboardFocused) _pattern.Text = s.Pattern;
            // Zero or a negative limit shows an empty box, the same form CommitWarn turns back
            // into 0.
            if (!_warn.IsKeyboardFocused) _warn.Text = s.WarnGb <= 0 ? "" : s.WarnGb.ToString();
            _hardware.IsChecked = s.HardwareEncoder;
            _autostart.IsChecked = Autostart();
            Example();

            var (hw, sw) = Mf.H264Encoders();
            var (count, bytes) = App.Data.Totals();
            _about.Text = $"Reel {Licensing.Version}\n" +
                          $"Screen capture: DXGI Desktop Duplication (no border is drawn around what is recorded){(Native.CanExcludeFromCapture ? "" : "; this version of Windows cannot hide the control bar from recordings, so it is kept outside the recorded area")}.\n" +
                          $"H.264 encoders on this PC: {hw} on the graphics card, {sw} in software.\n" +
                          $"Library: {count:N0} recordings, {Fmt.Size(bytes)}. Index file: {Paths.DbFile}";
        }
        finally { _loading = false; }
    }

    private void Example()
    {
        // A blank or whitespace pattern is previewed as Settings.DefaultPattern, the value
        // CommitPattern would save for it.
        var pattern = _pattern.Text.Trim() == "" ? Settings.DefaultPattern : _pattern.Text.Trim();
        var now = DateTime.Now;
        // Placeholders take the current time, "Notepad" as a sample source, and {n} is dropped;
        // for example "{source} clip" becomes "Notepad clip" before Paths.Clean.
        var clean = Paths.Clean(pattern.Replace("{date}", now.ToString("yyyy-MM-dd")).Replace("{time}", now.ToString("HH.mm.ss")).Replace("{source}", "Notepad").Replace("{n}", ""));
        // If cleaning leaves nothing, the preview falls back to "Reel " plus the timestamp.
        _patternExample.Text = "For example: " + (clean == "" ? "Reel " + now.ToString("yyyy-MM-dd HH.mm.ss") : clean) + ".mp4";
    }

    private void Capture(int index)
    {
        // Clicking the row being captured again turns capture off; clicking another row moves
        // capture to it.
        _capturing = _capturing == index ? -1 : index;
        // While capturing, turn the global registrations off so that pressing the keyboard does
        // not also fire whatever the current assignment happens to be.
        App.SuspendHotkeys(_capturing >= 0);
        // Redraws the prompt on the captured row, then focuses its button so key presses arrive at
        // this page.
        LoadValues();
        if (_capturing >= 0) _keyButtons[index].Focus();
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        if (_capturing < 0) return;
        e.Handled = true;
        // While Alt is held WPF reports Key.System and puts the real key in SystemKey, so Alt
        // combinations are read correctly.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var index = _capturing;
        // Escape ends capture without saving and restores the global hotkeys.
        if (key == Key.Escape) { _capturing = -1; App.SuspendHotkeys(false); LoadValues(); return; }
        // Backspace or Delete stores modifiers 0 and key 0, which turns that shortcut off.
        if (key is Key.Back or Key.Delete) { _capturing = -1; Set(index, 0, 0); return; }
        var vk = KeyInterop.VirtualKeyFromKey(key);
        // A bare modifier press keeps waiting, so the user can hold Ctrl or Alt before pressing
        // the key; 0 means the key has no virtual-key code.
        if (Keys.IsModifier(vk) || vk == 0) return;
        var m = Keyboard.Modifiers;
        // Translates WPF's modifier flags into the settings' bit flags; Ctrl+Shift, for example,
        // gives ModCtrl | ModShift.
        var mods = (m.HasFlag(ModifierKeys.Control) ? Settings.ModCtrl : 0) | (m.HasFlag(ModifierKeys.Alt) ? Settings.ModAlt : 0) | (m.HasFlag(ModifierKeys.Shift) ? Settings.ModShift : 0) | (m.HasFlag(ModifierKeys.Windows) ? Settings.ModWin : 0);
        // A plain key without modifiers is refused and capture stays open; function keys such as
        // F9 may stand alone.
        if (mods == 0 && !Keys.IsFunction(vk)) { _keyNotes[index].Text = "Add Ctrl, Alt, Shift or Win: a key on its own would stop working in every other app."; _keyNotes[index].Foreground = Kit.Watch; return; }
        // Shift as the only modifier is refused for ordinary keys, while Shift+F9 is accepted.
        if (mods == Settings.ModShift && !Keys.IsFunction(vk)) { _keyNotes[index].Text = "Shift with a letter is how capitals are typed. Add Ctrl, Alt or Win."; _keyNotes[index].Foreground = Kit.Watch; return; }
        _capturing = -1;
        Set(index, mods, vk);
    }

    /// <summary>
    /// Key 0 means off and skips the duplicate check, so any number of actions may be off at once.
    /// </summary>
    private void Set(int index, int mods, int key)
    {
        Save(s =>
        {
            // Reusing a shortcut just takes it off the action that had it.
            if (key != 0)
            {
                if (index != 0 && s.RegionMods == mods && s.RegionKey == key) (s.RegionMods, s.RegionKey) = (0, 0);
                if (index != 1 && s.WindowMods == mods && s.WindowKey == key) (s.WindowMods, s.WindowKey) = (0, 0);
                if (index != 2 && s.ScreenMods == mods && s.ScreenKey == key) (s.ScreenMods, s.ScreenKey) = (0, 0);
                if (index != 3 && s.PauseMods == mods && s.PauseKey == key) (s.PauseMods, s.PauseKey) = (0, 0);
            }
            // Index 3 and any other value fall to the pause shortcut.
            switch (index)
            {
                case 0: (s.RegionMods, s.RegionKey) = (mods, key); break;
                case 1: (s.WindowMods, s.WindowKey) = (mods, key); break;
                case 2: (s.ScreenMods, s.ScreenKey) = (mods, key); break;
                default: (s.PauseMods, s.PauseKey) = (mods, key); break;
            }
        });
    }

    private void ChooseFolder()
    {
        // The picker opens in the current library folder.
        var dialog = new OpenFolderDialog { Title = "Where should Reel save recordings?", InitialDirectory = Paths.Library(App.Cfg) };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        var folder = dialog.FolderName;
        try
        {
            // The folder is created, then an empty file is written and deleted to prove it is
            // writable; any failure shows the error and leaves the saved folder unchanged.
            Directory.CreateDirectory(folder);
            var probe = Path.Combine(folder, ".reel-write-test");
            File.WriteAllText(probe, "");
            File.Delete(probe);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), "Reel cannot save to that folder.\n\n" + ex.Message, "Reel", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        Save(s => s.Folder = folder);
    }

    /// <summary>
    /// Stores the trimmed text, or Settings.DefaultPattern when it is blank.
    /// </summary>
    private void CommitPattern() { var p = _pattern.Text.Trim(); Save(s => s.Pattern = p == "" ? Settings.DefaultPattern : p); }
    /// <summary>
    /// A positive whole number is stored, capped at 99999; empty, non-numeric, 0 or negative input
    /// stores 0, meaning no warning. "abc" gives 0, "250" gives 250.
    /// </summary>
    private void CommitWarn() { Save(s => s.WarnGb = int.TryParse(_warn.Text.Trim(), out var g) && g > 0 ? Math.Min(g, 99999) : 0); }

    // ---- Start-up ----
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private static bool Autostart()
    {
        // Reports on only when a string value named "Reel" exists under the per-user Run key; any
        // registry error reads as off.
        try { using var k = Registry.CurrentUser.OpenSubKey(RunKey); return k?.GetValue("Reel") is string; }
        catch { return false; }
    }

    private static void SetAutostart(bool on)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunKey);
            // The executable path is quoted so a path containing spaces stays one argument, and
            // --tray is passed after it.
            if (on) k.SetValue("Reel", "\"" + Environment.ProcessPath + "\" --tray");
            else k.DeleteValue("Reel", throwOnMissingValue: false);
        }
        catch (Exception ex) { Log.Write("Start-up setting: " + ex.Message); }
    }

    /// <summary>The first time an installed copy runs, turn start at sign-in on.</summary>
    public static void AutostartFirstRun()
    {
        try
        {
            // Runs only for an installed copy, recognised by unins000.exe beside the executable,
            // and not when Paths is overridden.
            if (Paths.Overridden || !File.Exists(Path.Combine(AppContext.BaseDirectory, "unins000.exe"))) return;
            using var k = Registry.CurrentUser.CreateSubKey(@"Software\Reel");
            // The AutostartSet marker makes this one-time, so a user who later turns start-up off
            // is not switched back on.
            if (k.GetValue("AutostartSet") is not null) return;
            k.SetValue("AutostartSet", 1);
            SetAutostart(true);
        }
        catch { }
    }
}

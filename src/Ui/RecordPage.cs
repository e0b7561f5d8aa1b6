/*
 * Builds the Record page: three tiles that start a region, window or full-screen capture, a card
 * for the recording in progress, and cards for sound, camera, pointer and key display, and video
 * settings. Every control writes straight into the app settings through Save, and Load copies the
 * settings back into the controls, with the _loading flag stopping the two from feeding each
 * other. Shown refreshes the microphone and camera lists before calling Load, because Load and the
 * pickers index into those lists, then starts the sound monitors and a 100 ms meter timer; Hidden
 * stops both. Tick refreshes the live recording card from App.Active and App.LastStats.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Reel.Capture;
using Reel.Core;

namespace Reel.Ui;

/// <summary>What you start a recording from, what it listens to, shows, and how big it comes out.</summary>
public sealed class RecordPage : PageBase
{
    public override string Title => "Record";

    /// <summary>
    /// One text line under each mode tile, in the same order as the tiles, filled by Load with that
    /// mode's shortcut or a warning.
    /// </summary>
    readonly TextBlock[] _modeKeys;
    readonly Button[] _modeButtons;

    readonly Border _nowCard;
    readonly TextBlock _nowText, _nowSub;
    readonly Button _nowPause;

    readonly CheckBox _system, _mic, _separate;
    readonly SlideBar _systemVolume, _micVolume;
    readonly Meter _systemMeter, _micMeter;
    readonly Picker _micPicker, _cameraPicker;
    readonly TextBlock _micNote, _cameraNote;
    readonly CheckBox _camera;
    readonly StackPanel _cameraShape;
    readonly CheckBox _pointer, _highlight, _ripples, _keys, _allKeys;
    readonly TextBlock _keysNote;
    readonly StackPanel _fps, _quality, _scale;
    readonly TextBlock _estimate;
    readonly CheckBox _countdown, _openEditor;
    readonly TextBox _stopMinutes, _stopMb;
    readonly WrapPanel _recent;
    readonly Border _recentCard;

    /// <summary>
    /// Drives Meters every 100 ms; it runs only between Shown and Hidden.
    /// </summary>
    readonly DispatcherTimer _meterTimer;
    /// <summary>
    /// Refreshed in Shown; the picker index i maps to entry i - 1, because index 0 is the default
    /// entry.
    /// </summary>
    List<AudioDevice> _mics = new();
    List<CameraDevice> _cameras = new();
    /// <summary>
    /// Meter readings on a 0–100 scale that fall back gradually instead of dropping at once (see
    /// Meters).
    /// </summary>
    double _systemLevel, _micLevel;
    /// <summary>
    /// True while Load is copying settings into controls, so their events don't save back; Save
    /// also sets it for slider changes so the StateChanged handler skips a full reload.
    /// </summary>
    bool _loading;

    public RecordPage()
    {
        _modeKeys = new TextBlock[] { Kit.T("", 12, Kit.Dim), Kit.T("", 12, Kit.Dim), Kit.T("", 12, Kit.Dim) };
        _modeButtons = new Button[3];

        var modes = new (string Name, string Glyph, string Note)[]
        {
            ("Region",      "\uEF20", "Drag a rectangle, adjust it, then record just that."),
            ("Window",      "\uE737", "Click a window. The recording follows it if it moves."),
            ("Full screen", "\uE7F4", "Everything on one screen."),
        };
        for (int i = 0; i < 3; i++)
        {
            // A for loop shares one variable across iterations, so without this copy every Click
            // lambda would see the final value 3.
            int mode = i;
            var glyph = Kit.Glyph(modes[i].Glyph, 26, Kit.Accent);
            glyph.HorizontalAlignment = HorizontalAlignment.Left;
            var body = Kit.Stack(6, glyph,
                Kit.T(modes[i].Name, 16, null, true),
                Kit.T(modes[i].Note, 12.5, Kit.Dim, wrap: true),
                _modeKeys[i]);
            _modeButtons[i] = new Button { Content = body, Style = (Style)Application.Current.FindResource("Tile") };
            // The tile's index is cast to RecordMode, so the order of the modes array must match
            // that enum's numbering.
            _modeButtons[i].Click += (_, _) => App.StartFlow((RecordMode)mode, null);
        }

        var stop = Kit.Btn("Stop and save", () => App.StopRecording());
        _nowText = Kit.T("", 15, bold: true);
        _nowSub = Kit.T("", 12.5, Kit.Dim);
        _nowPause = new Button { Content = "Pause", Style = (Style)Application.Current.FindResource("Ghost"), Margin = new Thickness(0, 0, 10, 0) };
        _nowPause.Click += (_, _) => App.TogglePause();
        var controls = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        controls.Children.Add(_nowPause);
        controls.Children.Add(stop);
        var nowRow = new DockPanel();
        DockPanel.SetDock(controls, Dock.Right);
        nowRow.Children.Add(controls);
        nowRow.Children.Add(Kit.Stack(3, _nowText, _nowSub));
        _nowCard = Kit.Card(nowRow);
        _nowCard.BorderBrush = Kit.Accent;
        // Hidden until Tick sees an active recording.
        _nowCard.Visibility = Visibility.Collapsed;

        // ---- sound -------------------------------------------------------------
        _system = Kit.Check("System sound (what the PC is playing)");
        // IsChecked is a nullable bool; comparing with true turns null into false.
        _system.Click += (_, _) => Save(s => s.SystemSound = _system.IsChecked == true);
        _mic = Kit.Check("Microphone");
        _mic.Click += (_, _) => Save(s => s.Mic = _mic.IsChecked == true);
        _separate = Kit.Check("Also keep system sound and microphone as separate tracks");
        _separate.Click += (_, _) => Save(s => s.SeparateTracks = _separate.IsChecked == true);

        _systemVolume = new SlideBar(140) { Maximum = 1.5 };
        _micVolume = new SlideBar(140) { Maximum = 1.5 };
        _systemMeter = new Meter(8) { Width = 150 };
        _micMeter = new Meter(8) { Width = 150 };
        // Saved rounded to two places, e.g. 0.876 becomes 0.88; reload: false keeps Load from
        // resetting the sliders while they are being dragged.
        _systemVolume.Changed += v => Save(s => s.SystemVolume = Math.Round(v, 2), reload: false);
        _micVolume.Changed += v => Save(s => s.MicVolume = Math.Round(v, 2), reload: false);

        _micPicker = new Picker(250);
        // Index 0 or below stores an empty id, meaning the default microphone; higher indexes step
        // back by one into _mics.
        _micPicker.Picked += i => Save(s => s.MicId = i <= 0 ? "" : _mics[i - 1].Id);
        _cameraPicker = new Picker(250);
        _cameraPicker.Picked += i => Save(s => s.CameraId = i <= 0 ? "" : _cameras[i - 1].Id);

        _micNote = Kit.T("", 12, Kit.Faint, wrap: true);
        _cameraNote = Kit.T("", 12, Kit.Faint, wrap: true);

        var soundGrid = new Grid();
        soundGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        soundGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        soundGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Adds one grid row: the source control in the stretching first column, then its volume
        // slider and level meter in the two auto-sized columns.
        void Row(int row, UIElement left, SlideBar volume, Meter meter)
        {
            soundGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var volumeLine = Kit.Inline(8, Kit.T("Volume", 12, Kit.Dim), volume);
            volumeLine.Margin = new Thickness(16, 6, 16, 6);
            var levelLine = Kit.Inline(8, Kit.T("Level", 12, Kit.Dim), meter);
            levelLine.Margin = new Thickness(0, 6, 0, 6);
            foreach (var (element, column) in new (UIElement, int)[] { (left, 0), (volumeLine, 1), (levelLine, 2) })
            {
                Grid.SetRow(element, row);
                Grid.SetColumn(element, column);
                if (element is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
                soundGrid.Children.Add(element);
            }
        }

        Row(0, _system, _systemVolume, _systemMeter);
        Row(1, Kit.Inline(12, _mic, _micPicker), _micVolume, _micMeter);

        var soundCard = Kit.Titled("Sound", Kit.Stack(10,
            soundGrid,
            _micNote,
            _separate,
            Kit.T("Sound is saved as one mixed track. With separate tracks on, the mixed track still comes first (it is the one ordinary players play), followed by system sound alone and the microphone alone, for editing later. Whenever the microphone is being recorded, the control bar and the icon by the clock say so.",
                12, Kit.Faint, wrap: true)));

        // ---- camera ------------------------------------------------------------
        _camera = Kit.Check("Show my camera in a corner of the recording");
        _camera.Click += (_, _) => Save(s => s.Webcam = _camera.IsChecked == true);
        // Pill values are 1 for round and 0 for rectangle; the second argument preselects round
        // until Load sets the stored shape.
        _cameraShape = Kit.Pills(new[] { ("Round", 1), ("Rectangle", 0) }, 1, v => Save(s => s.WebcamRound = v == 1));

        var cameraCard = Kit.Titled("Camera", Kit.Stack(10,
            Kit.Inline(12, _camera, _cameraPicker),
            _cameraShape,
            _cameraNote));

        // ---- what's on screen --------------------------------------------------
        _pointer = Kit.Check("Show the mouse pointer");
        _pointer.Click += (_, _) => Save(s => s.Pointer = _pointer.IsChecked == true);
        _highlight = Kit.Check("Highlight around the pointer");
        _highlight.Click += (_, _) => Save(s => s.Highlight = _highlight.IsChecked == true);
        _ripples = Kit.Check("Ripple on left and right clicks");
        _ripples.Click += (_, _) => Save(s => s.Ripples = _ripples.IsChecked == true);
        _keys = Kit.Check("Show keyboard shortcuts as I press them");
        _keys.Click += (_, _) => Save(s => s.KeyDisplay = _keys.IsChecked == true);
        _allKeys = Kit.Check("Show ALL keys, including ordinary typing");
        _allKeys.Click += (_, _) => Save(s => s.KeyDisplayAll = _allKeys.IsChecked == true);
        _allKeys.Margin = new Thickness(44, 0, 0, 0);
        _keysNote = Kit.T("", 12, Kit.Faint, wrap: true);
        _keysNote.Margin = new Thickness(44, 0, 0, 0);

        var showingCard = Kit.Titled("Showing what I am doing", Kit.Stack(10,
            _pointer, _highlight, _ripples, _keys, _allKeys, _keysNote));

        // ---- video -------------------------------------------------------------
        _fps = Kit.Pills(new[] { ("15", 15), ("30", 30), ("60", 60) }, 30, v => Save(s => s.Fps = v));
        _quality = Kit.Pills(new[] { ("Small", 0), ("Balanced", 1), ("High", 2) }, 1, v => Save(s => s.Quality = v));
        _scale = Kit.Pills(new[] { ("Full size", 0), ("1080p", 1080), ("720p", 720) }, 0, v => Save(s => s.Scale = v));
        _estimate = Kit.T("", 12.5, Kit.Dim, wrap: true);

        _countdown = Kit.Check("Count down 3, 2, 1 before starting");
        _countdown.Click += (_, _) => Save(s => s.Countdown = _countdown.IsChecked == true);
        _openEditor = Kit.Check("Open the quick editor when a recording stops");
        _openEditor.Click += (_, _) => Save(s => s.OpenEditor = _openEditor.IsChecked == true);

        _stopMinutes = Number();
        _stopMb = Number();
        // An empty or invalid box saves 0, which the hint below reads as no limit.
        Commit(_stopMinutes, v => Save(s => s.AutoStopMinutes = v));
        Commit(_stopMb, v => Save(s => s.AutoStopMb = v));

        var videoCard = Kit.Titled("Video", Kit.Stack(12,
            Labelled("Frames a second", _fps),
            Labelled("Quality", _quality),
            Labelled("Picture size", _scale),
            _estimate,
            _countdown,
            _openEditor,
            Kit.Inline(8, Kit.T("Stop by itself after", 13), _stopMinutes, Kit.T("minutes, or at", 13), _stopMb, Kit.T("MB.   Leave empty for no limit.", 13, Kit.Dim))));

        _recent = new WrapPanel();
        _recentCard = Kit.Titled("Latest recordings", _recent);

        Content = Kit.Stack(14, _nowCard,
            Kit.Row(14, null, _modeButtons[0], _modeButtons[1], _modeButtons[2]),
            _recentCard,
            soundCard,
            showingCard,
            cameraCard,
            videoCard);

        // Reloads only while visible; Shown reloads everything when the page is opened again.
        // While _loading is set (Load itself, or a slider's save) the change came from this page.
        App.StateChanged += () => { if (IsVisible && !_loading) Load(); };
        // Only the recent list depends on the library, so only it is rebuilt.
        App.LibraryChanged += () => { if (IsVisible) LoadRecent(); };

        _meterTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _meterTimer.Tick += (_, _) => Meters();
    }

    /// <summary>
    /// Six characters is enough for the 100000 cap Commit applies.
    /// </summary>
    static TextBox Number() => new() { Width = 64, MaxLength = 6 };

    /// <summary>
    /// Puts a label in a fixed 150-pixel column so the pill rows line up under each other.
    /// </summary>
    static Grid Labelled(string label, UIElement control)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var text = Kit.T(label, 13, null);
        text.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(text);
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
        return grid;
    }

    static void Commit(TextBox box, Action<int> save)
    {
        // Trims, parses and accepts only positive numbers, capped at 100000; anything else becomes
        // 0 and the box is cleared. For example " 250 " saves 250, "-3" saves 0 and "999999" saves
        // 100000.
        void Apply() { int n = int.TryParse(box.Text.Trim(), out var v) && v > 0 ? Math.Min(v, 100000) : 0; box.Text = n == 0 ? "" : n.ToString(); save(n); }
        // The value commits on leaving the box or pressing Enter, not on every keystroke.
        box.LostFocus += (_, _) => Apply();
        box.KeyDown += (_, e) => { if (e.Key == Key.Return) Apply(); };
    }

    void Save(Action<Settings> change, bool reload = true)
    {
        // Events raised while Load fills the controls land here and are dropped, so loading never
        // writes settings back.
        if (_loading) return;
        // With reload off, _loading stays true during App.Change so the StateChanged handler skips
        // Load; finally clears it even if the change throws.
        _loading = !reload;
        try { App.Change(change); }
        finally { _loading = false; }
        // Called after every change so that turning system sound or the microphone on or off, or
        // picking another microphone, updates the live monitors.
        ApplyMonitors();
    }

    // ------------------------------------------------------------------ data

    public override void Shown()
    {
        // The device lists are read before Load, since Load sizes the pickers and enables the
        // checkboxes from them.
        _mics = AudioDevices.Microphones();
        _cameras = CameraFeed.Devices();
        Load();
        LoadRecent();
        // The page joins the visual tree only at the next layout pass, so IsVisible is still false
        // here; the monitors start once it has been laid out.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(ApplyMonitors));
        // Meters then runs every 100 ms until Hidden.
        _meterTimer.Start();
    }

    public override void Hidden()
    {
        _meterTimer.Stop();
        // Both stop together so nothing keeps listening once the page is left.
        App.StopMonitors();
    }

    private void ApplyMonitors()
    {
        var s = App.Cfg;
        // Monitors only run while this page and its window are both on screen; otherwise the call
        // does nothing.
        if (!IsVisible || !(Window.GetWindow(this)?.IsVisible ?? false)) return;
        // The microphone is monitored only when it is switched on and at least one microphone
        // exists.
        App.Monitors(s.SystemSound, s.Mic && _mics.Count > 0, s.MicId);
    }

    void Load()
    {
        _loading = true;
        try
        {
            var s = App.Cfg;
            var keys = new (int Mods, int Key)[] { (s.RegionMods, s.RegionKey), (s.WindowMods, s.WindowKey), (s.ScreenMods, s.ScreenKey) };
            for (int i = 0; i < 3; i++)
            {
                // A shortcut counts as set when a key is stored; a function key may stand alone.
                var set = keys[i].Key != 0;
                // A shortcut is reported as usable when its registration succeeded, or when the
                // app is not managing hotkeys itself.
                var ok = App.HotkeyOk[i] || !App.HotkeysManaged;
                _modeKeys[i].Text = !set ? "No shortcut set"
                                  : ok ? Keys.Combo(keys[i].Mods, keys[i].Key) + "   (again to stop)"
                                       : Keys.Combo(keys[i].Mods, keys[i].Key) + " is taken by another app";
                // Only a set but unusable shortcut turns the warning colour.
                _modeKeys[i].Foreground = set && !ok ? Kit.Watch : Kit.Dim;
            }

            _system.IsChecked = s.SystemSound;
            // With no microphone connected, the box shows unticked and disabled even if the
            // setting is on; the setting itself is left unchanged.
            _mic.IsChecked = s.Mic && _mics.Count > 0;
            _mic.IsEnabled = _mics.Count > 0;
            _separate.IsChecked = s.SeparateTracks;
            // Separate tracks only mean something when both sources are recorded, so the box is
            // disabled otherwise.
            _separate.IsEnabled = s.SystemSound && s.Mic && _mics.Count > 0;
            _systemVolume.Value = s.SystemVolume;
            _micVolume.Value = s.MicVolume;

            // FindIndex returns -1 when the stored id is not in the list, which makes the
            // selection 0, the default microphone; a match at position 2 selects index 3.
            _micPicker.SetOptions(new[] { ("Default microphone", (Brush?)null) }.Concat(
                _mics.Select(m => (m.Name, (Brush?)null))), Math.Max(0, _mics.FindIndex(m => m.Id == s.MicId) + 1));
            _micPicker.Visibility = _mics.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            _micNote.Text = _mics.Count == 0 ? "No microphone is connected to this PC." : "";
            _micNote.Visibility = _micNote.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            _camera.IsChecked = s.Webcam && _cameras.Count > 0;
            _camera.IsEnabled = _cameras.Count > 0;
            _cameraPicker.SetOptions(new[] { ("First camera found", (Brush?)null) }.Concat(
                _cameras.Select(m => (m.Name, (Brush?)null))), Math.Max(0, _cameras.FindIndex(m => m.Id == s.CameraId) + 1));
            _cameraPicker.Visibility = _cameras.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            _cameraShape.Visibility = _cameras.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            Select(_cameraShape, s.WebcamRound ? 1 : 0);
            _cameraNote.Text = _cameras.Count == 0
                ? "No camera is connected to this PC."
                : "The camera picture appears when you start recording. Drag it to move it; turn the mouse wheel over it to resize it.";

            _pointer.IsChecked = s.Pointer;
            _highlight.IsChecked = s.Highlight;
            _ripples.IsChecked = s.Ripples;
            _keys.IsChecked = s.KeyDisplay;
            _allKeys.IsChecked = s.KeyDisplayAll;
            // One assignment shows or hides both the all-keys box and its note, depending on
            // whether key display is on.
            _allKeys.Visibility = _keysNote.Visibility = s.KeyDisplay ? Visibility.Visible : Visibility.Collapsed;
            _keysNote.Text = s.KeyDisplayAll
                ? "Everything you type will be drawn into the video, passwords and messages included. Turn this off unless you mean it."
                : "Only shortcuts are shown: keys pressed with Ctrl, Alt or Win, and the function keys. Ordinary typing is never shown, so passwords and messages stay private. Keys are only drawn on screen for the recording; Reel does not store or log them.";
            // The all-keys warning uses the warning colour.
            _keysNote.Foreground = s.KeyDisplayAll ? Kit.Watch : Kit.Faint;

            Select(_fps, s.Fps);
            Select(_quality, s.Quality);
            Select(_scale, s.Scale);
            _countdown.IsChecked = s.Countdown;
            _openEditor.IsChecked = s.OpenEditor;

            // A box the user is typing in is left alone, so a reload doesn't overwrite
            // half-entered text.
            if (!_stopMinutes.IsKeyboardFocused) _stopMinutes.Text = s.AutoStopMinutes <= 0 ? "" : s.AutoStopMinutes.ToString();
            if (!_stopMb.IsKeyboardFocused) _stopMb.Text = s.AutoStopMb <= 0 ? "" : s.AutoStopMb.ToString();

            // What one minute of recording takes, on this screen, at these settings.
            var screen = Native.Screens().FirstOrDefault(x => x.Primary) ?? Native.Screens()[0];
            var (outW, outH) = Plan.OutputSize(screen.Bounds.W, screen.Bounds.H, s.Scale);
            // Counts sound sources that will actually be recorded, ignoring the microphone when
            // none is connected.
            int tracks = (s.SystemSound ? 1 : 0) + (s.Mic && _mics.Count > 0 ? 1 : 0);
            // Two sources with separate tracks give three tracks: the mix plus each source alone;
            // otherwise there is at most one mixed track. For example both on without separate
            // tracks gives min(2, 1) = 1.
            tracks = tracks == 2 && s.SeparateTracks ? 3 : Math.Min(tracks, 1);
            double mb = Plan.MbPerMinute(outW, outH, s.Fps, s.Quality, tracks);
            var encoders = Mf.H264Encoders();
            // The saved size appears only when scaling changes the width.
            _estimate.Text = $"Recording this whole screen ({screen.Bounds.W} × {screen.Bounds.H}" + (outW != screen.Bounds.W ? $", saved as {outW} × {outH}" : "") + $") takes about {mb:0} MB a minute at most; "
                + "a screen where little moves takes far less, and a smaller area takes less in proportion. "
                + (encoders.Hardware > 0 ? "This PC's graphics card will do the encoding." : "This PC has no graphics-card encoder, so Windows' own encoder is used.");
        }
        finally { _loading = false; }
    }

    /// <summary>
    /// Checks the pill whose int Tag equals the value and unchecks the others; if no pill matches,
    /// none stays checked.
    /// </summary>
    static void Select(StackPanel pills, int value)
    {
        foreach (var b in pills.Children.OfType<RadioButton>())
            b.IsChecked = b.Tag is int v && v == value;
    }

    void LoadRecent()
    {
        // Rebuilt from scratch each time so removed recordings disappear.
        _recent.Children.Clear();
        // Asks for the latest four recordings; the card is hidden when there are none.
        var recent = App.Data.Recordings("", "", 4);
        _recentCard.Visibility = recent.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var rec in recent)
        {
            var thumb = Pictures.Thumb(rec.Thumb, 176, 99);
            // Untitled recordings fall back to their file name without the extension.
            var title = Kit.T(rec.Title != "" ? rec.Title : Path.GetFileNameWithoutExtension(rec.File), 12.5);
            title.MaxWidth = 176;
            var card = new Border
            {
                Margin = new Thickness(0, 0, 14, 0), Cursor = Cursors.Hand, Background = Brushes.Transparent,
                ToolTip = rec.Missing ? "This file is no longer where Reel saved it." : "Open in the quick editor",
                Opacity = rec.Missing ? 0.5 : 1,
                Child = Kit.Stack(5, thumb, title,
                    Kit.T($"{Fmt.When(rec.Created)}  ·  {Fmt.Clock(rec.DurationMs / 1000.0)}  ·  {Fmt.Size(rec.Size)}", 11.5, Kit.Dim)),
            };
            card.MouseLeftButtonUp += (_, _) => App.OpenEditor(rec.Id);
            _recent.Children.Add(card);
        }
        // The library link is added after the cards, so it always ends the row.
        var more = Kit.Link("Open library  ›", () => Kit.Navigate?.Invoke("Library"));
        more.VerticalAlignment = VerticalAlignment.Center;
        more.Margin = new Thickness(6, 0, 0, 0);
        _recent.Children.Add(more);
    }

    public override void Tick()
    {
        var rec = App.Active;
        _nowCard.Visibility = rec != null ? Visibility.Visible : Visibility.Collapsed;
        // Tiles are disabled while a recording is active, so a second one cannot be started from
        // here.
        foreach (var b in _modeButtons) b.IsEnabled = rec == null;
        if (rec == null) return;
        var stats = App.LastStats;
        // Before the first statistics arrive the card is shown but keeps its previous text.
        if (stats == null) return;
        _nowText.Text = rec.State == RecState.Paused ? "Paused at " + Fmt.Clock(stats.Seconds)
                     : rec.State == RecState.Finishing ? "Saving the recording…"
                     : "Recording  ·  " + Fmt.Clock(stats.Seconds);
        // Modes.Names is indexed by the target's mode number.
        _nowSub.Text = $"{Modes.Names[(int)rec.Target.Mode]}  ·  {stats.Width} × {stats.Height} at {stats.Fps} frames a second  ·  {Fmt.Size(stats.Bytes)} so far"
                     + (stats.MicLive ? "  ·  microphone ON" : "");
        _nowPause.Content = rec.State == RecState.Paused ? "Resume" : "Pause";
    }

    // ---------------------------------------------------------------- meters

    private void Meters()
    {
        // Turns a linear peak into decibels and maps -54 dB…0 dB onto 0…100. A peak of 1.0 gives
        // 100; 0.5 is about -6 dB, giving (−6.02 + 54) / 54 × 100 ≈ 89; anything at or below 0.001
        // reads as 0.
        double Scale(float peak) => peak <= 0.001f ? 0 : Math.Clamp((20 * Math.Log10(peak) + 54) / 54 * 100, 0, 100);

        var (sys, mic) = App.Levels();
        // A new peak takes over when it is higher, otherwise the old reading keeps 60% per 100 ms
        // tick, e.g. 50 falls to 30, then 18.
        _systemLevel = Math.Max(Scale(sys), _systemLevel * 0.6);
        _micLevel = Math.Max(Scale(mic), _micLevel * 0.6);
        // A source that is switched off shows an empty meter, and readings above 96 switch to the
        // warning colour.
        _systemMeter.Set(_system.IsChecked == true ? _systemLevel : 0, _systemLevel > 96 ? Kit.Bad : Kit.Good);
        _micMeter.Set(_mic.IsChecked == true ? _micLevel : 0, _micLevel > 96 ? Kit.Bad : Kit.Good);
    }
}

using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using Reel.Capture;
using Reel.Core;
using Reel.Ui;
using Forms = System.Windows.Forms;

namespace Reel;

// The running copy: the store, the settings, the window, the tray, the shortcuts and the recording
// under way. Everything here runs on the UI thread; the recorder's events are brought back to it.
public sealed class App : Application
{
    public static Recorder? Active { get; private set; }
    public static RecorderStats? LastStats { get; private set; }
    public static Settings Cfg { get; private set; } = new();
    public static Db Data { get; private set; } = null!;
    public static event Action? StateChanged;
    public static event Action? LibraryChanged;

    // One slot per shortcut in Settings' order: region, window, full screen, pause.
    public static readonly bool[] HotkeyOk = new bool[4];
    // True while the shortcuts are registered by this copy, so their results mean something.
    public static bool HotkeysManaged { get; private set; }

    static MainWindow _window = null!;
    static Forms.NotifyIcon _tray = null!;
    static TrayIcons _icons = null!;
    static int _trayState = -1;
    static HwndSource _keys = null!;
    static bool _suspended, _licensed, _picking, _quitting;
    static CancellationTokenSource? _countdown;
    static ControlBar? _bar;
    static RegionFrame? _frame;
    static WebcamBubble? _bubble;
    static KeyOverlay? _keyOverlay;
    static RectI _area;
    static AudioSource? _monitorSystem, _monitorMic;

    const int WM_HOTKEY = 0x0312, MOD_NOREPEAT = 0x4000;

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool RegisterHotKey(nint hwnd, int id, int modifiers, int vk);

    [DllImport("user32.dll")]
    static extern bool UnregisterHotKey(nint hwnd, int id);

    /// <summary>Opens the store and builds everything the running copy shows. Called once, at start.</summary>
    public static void Begin(bool tray)
    {
        var app = (App)Current;
        // The window only hides when closed; the tray's Quit is what ends the program.
        app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        Data = new Db();
        Cfg = Data.LoadSettings();
        Kit.AddStyles(app.Resources);
        Kit.ApplyTheme(Cfg.Theme);
        var recovered = Library.Recover(Data);
        SettingsPage.AutostartFirstRun();
        // While the theme follows Windows, a change of Windows' app theme applies at once.
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            if (e.Category == UserPreferenceCategory.General)
                app.Dispatcher.BeginInvoke(() => { if (Cfg.Theme is not ("light" or "dark")) Kit.ApplyTheme(Cfg.Theme); });
        };

        // A message-only window receives the shortcuts, whether or not the main window exists.
        // They are registered before the window is built, so its pages show how that went.
        _keys = new HwndSource(new HwndSourceParameters("Reel shortcuts") { ParentWindow = new nint(-3), WindowStyle = 0 });
        _keys.AddHook(OnMessage);
        _licensed = Licensing.Full;
        RegisterHotkeys();
        Licensing.Changed += () => app.Dispatcher.BeginInvoke(RegisterHotkeys);

        _window = new MainWindow();
        if (!tray) _window.Show();

        _icons = new TrayIcons();
        _tray = new Forms.NotifyIcon { Text = "Reel", Visible = true, ContextMenuStrip = new Forms.ContextMenuStrip() };
        // A strip with no items is cancelled before it opens, so the one built here is let through.
        _tray.ContextMenuStrip.Opening += (_, e) => { TrayMenu(); e.Cancel = false; };
        _tray.MouseDoubleClick += (_, _) => ShowWindow(null);
        ShowTrayState();
        if (recovered.Count > 0)
            Tell($"Reel found {(recovered.Count == 1 ? "a recording" : $"{recovered.Count} recordings")} that stopped when Reel last closed unexpectedly, and saved what was recorded to the library.", false);

        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        timer.Tick += (_, _) => Tick();
        timer.Start();
        app.Exit += (_, _) => End();
    }

    public static void Change(Action<Settings> edit)
    {
        edit(Cfg);
        Data.SaveSettings(Cfg);
        // A save ends a shortcut being recorded in Settings, so the shortcuts come back as saved.
        _suspended = false;
        RegisterHotkeys();
        Kit.ApplyTheme(Cfg.Theme);
        StateChanged?.Invoke();
    }

    public static void RaiseLibraryChanged() => LibraryChanged?.Invoke();

    /// <summary>Brings the window forward, on a page when one is named.</summary>
    public static void ShowWindow(string? page)
    {
        _window.Show();
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
        if (page != null) _window.Go(page);
    }

    // ---------------------------------------------------------------- recording

    public static async void StartFlow(RecordMode mode, RecordingTarget? target)
    {
        if (Active != null || _picking) return;
        if (!Licensing.Full) { ShowWindow("Licence"); return; }
        _picking = true;
        try
        {
            target ??= await TargetPicker.Pick(mode, Cfg);
            if (target == null) return;
            if (target.Mode == RecordMode.Region)
                Change(s => (s.RegionX, s.RegionY, s.RegionW, s.RegionH) = (target.Region.X, target.Region.Y, target.Region.W, target.Region.H));
            _area = target.Region;
            _frame = new RegionFrame(_area);
            _frame.Show();
            // As on the Record page, the camera is off while none is connected.
            if (Cfg.Webcam && CameraFeed.Devices().Count > 0)
            {
                _bubble = new WebcamBubble(Cfg, _area);
                _bubble.Changed += (size, x, y) => Change(s => (s.WebcamSize, s.WebcamX, s.WebcamY) = (size, x, y));
                _bubble.Show();
            }
            if (Cfg.Countdown)
            {
                _countdown = new CancellationTokenSource();
                var go = await Countdown.Run(_area, 3, _countdown.Token);
                _countdown = null;
                if (!go) { CloseOverlays(); return; }
            }
            StopMonitors();
            _window.Hide();

            var rec = new Recorder(Data, Cfg, target);
            rec.Finished += r => Current.Dispatcher.BeginInvoke(() => Finished(rec, r));
            if (Cfg.KeyDisplay)
            {
                _keyOverlay = new KeyOverlay();
                rec.KeyPressed += k => Current.Dispatcher.BeginInvoke(() => _keyOverlay?.Show(k.Text, _area));
            }
            // Start waits for a practice frame, so it runs off the UI thread.
            await Task.Run(rec.Start);
            Active = rec;
            LastStats = null;

            _bar = new ControlBar();
            _bar.PauseClicked += TogglePause;
            _bar.StopClicked += StopRecording;
            _bar.DiscardClicked += () => Active?.Discard();
            _bar.Show();
            _bar.PlaceNear(_area);
            StateChanged?.Invoke();
        }
        catch (Exception e)
        {
            Log.Write("Starting a recording: " + e);
            CloseOverlays();
            MessageBox.Show("The recording could not start.\n\n" + e.Message, "Reel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { _picking = false; }
    }

    /// <summary>Stops and saves the recording under way, or cancels its countdown.</summary>
    public static void StopRecording()
    {
        if (_countdown != null) _countdown.Cancel();
        else Active?.Stop();
    }

    public static void TogglePause()
    {
        if (Active is not { } r) return;
        if (r.State == RecState.Paused) r.Resume(); else r.Pause();
        StateChanged?.Invoke();
    }

    // Runs on the UI thread, after the recorder's own thread has finished the file.
    static void Finished(Recorder rec, RecordingResult result)
    {
        CloseOverlays();
        Active = null;
        LastStats = result.Stats;
        rec.Dispose();
        RaiseLibraryChanged();
        StateChanged?.Invoke();
        ShowTrayState();
        var message = result.Message != "" ? result.Message
            : result.Saved != null ? "Saved " + Path.GetFileName(result.Saved.File) + "." : "";
        if (message != "") Tell(message, result.Reason == StopReason.Error);
        if (_quitting) { Current.Shutdown(); return; }
        if (result.Saved != null && Cfg.OpenEditor) OpenEditor(result.Saved.Id);
    }

    static void CloseOverlays()
    {
        _frame?.Close();
        _bubble?.Close();
        _bar?.Close();
        _keyOverlay?.Close();
        _frame = null; _bubble = null; _bar = null; _keyOverlay = null;
    }

    // ---------------------------------------------------------------- the record page's meters

    public static void Monitors(bool system, bool mic, string micId)
    {
        StopMonitors();
        // While recording, the recorder's own peaks feed the meters instead.
        if (Active != null) return;
        if (system) _monitorSystem = new AudioSource(loopback: true, "");
        if (mic) _monitorMic = new AudioSource(loopback: false, micId);
    }

    public static void StopMonitors()
    {
        _monitorSystem?.Dispose();
        _monitorMic?.Dispose();
        _monitorSystem = _monitorMic = null;
    }

    public static (float System, float Mic) Levels() => Active != null
        ? (LastStats?.SystemPeak ?? 0, LastStats?.MicPeak ?? 0)
        : (_monitorSystem?.TakePeak() ?? 0, _monitorMic?.TakePeak() ?? 0);

    // ---------------------------------------------------------------- shortcuts

    public static void SuspendHotkeys(bool suspend)
    {
        _suspended = suspend;
        RegisterHotkeys();
    }

    // Released while suspended and while the licence does not allow running.
    static void RegisterHotkeys()
    {
        var hwnd = _keys.Handle;
        for (var i = 0; i < 4; i++) UnregisterHotKey(hwnd, i + 1);
        Array.Clear(HotkeyOk);
        HotkeysManaged = !_suspended && Licensing.Full;
        if (!HotkeysManaged) return;
        var keys = new (int Mods, int Key)[] { (Cfg.RegionMods, Cfg.RegionKey), (Cfg.WindowMods, Cfg.WindowKey), (Cfg.ScreenMods, Cfg.ScreenKey), (Cfg.PauseMods, Cfg.PauseKey) };
        for (var i = 0; i < 4; i++)
            if (keys[i].Key != 0)
                HotkeyOk[i] = RegisterHotKey(hwnd, i + 1, keys[i].Mods | MOD_NOREPEAT, keys[i].Key);
    }

    static nint OnMessage(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg != WM_HOTKEY) return 0;
        handled = true;
        var slot = (int)wParam - 1;
        if (slot == 3) TogglePause();
        // A recording shortcut pressed again stops the recording, or cancels the pick or countdown.
        else if (Active != null || _countdown != null) StopRecording();
        else if (TargetPicker.Cancel is { } cancel) cancel();
        else if (slot is >= 0 and < 3) StartFlow((RecordMode)slot, null);
        return 0;
    }

    // ---------------------------------------------------------------- the rest

    public static void OpenEditor(long id)
    {
        if (Data.Recording(id) is not { } rec) return;
        var open = Current.Windows.OfType<EditorWindow>().FirstOrDefault(w => w.RecordingId == id);
        if (open == null) { new EditorWindow(rec).Show(); return; }
        if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
        open.Activate();
    }

    public static void OpenRecordingsFolder()
    {
        var folder = Paths.Library(Cfg);
        Directory.CreateDirectory(folder);
        Kit.Open(folder);
    }

    /// <summary>Ends the program; a recording under way is stopped and saved first.</summary>
    static void Quit()
    {
        _quitting = true;
        _window.Quitting = true;
        if (Active != null) StopRecording();
        else Current.Shutdown();
    }

    public static void QuitForUpdate() => Quit();

    static void Tick()
    {
        if (Active is { } r)
        {
            LastStats = r.Stats();
            _bar?.Update(r.State, LastStats);
            Follow(r);
        }
        // The licence is read again once a minute; a trial that ends takes the shortcuts with it.
        if (Licensing.Full != _licensed) { _licensed = Licensing.Full; RegisterHotkeys(); }
        ShowTrayState();
        _window.Tick();
    }

    // A recorded window that moves or changes size takes the frame and the camera with it.
    static void Follow(Recorder r)
    {
        if (r.Target.Mode != RecordMode.Window || !Native.IsWindow(r.Target.Window) || Native.IsIconic(r.Target.Window)) return;
        var bounds = Native.WindowBounds(r.Target.Window);
        if (bounds.Empty || bounds == _area) return;
        _area = bounds;
        _frame?.Close();
        _frame = new RegionFrame(bounds);
        _frame.Show();
        _bubble?.Follow(bounds);
    }

    static void ShowTrayState()
    {
        var state = Active?.State switch
        {
            RecState.Paused => TrayIcons.Paused,
            RecState.Recording or RecState.Finishing => Active.MicLive ? TrayIcons.RecordingMic : TrayIcons.Recording,
            _ => TrayIcons.Idle
        };
        if (state == _trayState) return;
        _trayState = state;
        _tray.Icon = _icons.Get(state);
        _tray.Text = state switch
        {
            TrayIcons.Paused => "Reel: paused",
            TrayIcons.RecordingMic => "Reel: recording, microphone on",
            TrayIcons.Recording => "Reel: recording",
            _ => "Reel"
        };
    }

    static void Tell(string message, bool problem)
        => _tray.ShowBalloonTip(6000, "Reel", message, problem ? Forms.ToolTipIcon.Warning : Forms.ToolTipIcon.Info);

    // Built each time it opens, so it shows what can be done right now.
    static void TrayMenu()
    {
        var items = _tray.ContextMenuStrip!.Items;
        items.Clear();
        var idle = Active == null && !_picking;
        void Item(string text, bool enabled, Action click) => items.Add(new Forms.ToolStripMenuItem(text, null, (_, _) => click()) { Enabled = enabled });
        Item("Record a region", idle, () => StartFlow(RecordMode.Region, null));
        Item("Record a window", idle, () => StartFlow(RecordMode.Window, null));
        Item("Record a full screen", idle, () => StartFlow(RecordMode.Screen, null));
        items.Add(new Forms.ToolStripSeparator());
        Item(Active?.State == RecState.Paused ? "Resume" : "Pause", Active != null, TogglePause);
        Item("Stop and save", Active != null, StopRecording);
        items.Add(new Forms.ToolStripSeparator());
        foreach (var page in _window.PageKeys) Item(page, true, () => ShowWindow(page));
        items.Add(new Forms.ToolStripSeparator());
        Item("Quit Reel", true, Quit);
    }

    static void End()
    {
        StopMonitors();
        if (_keys != null) for (var i = 0; i < 4; i++) UnregisterHotKey(_keys.Handle, i + 1);
        _tray.Visible = false;
        _tray.Dispose();
        _icons.Dispose();
        Data.Dispose();
    }
}

using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Reel.Core;
using Reel.Media;

namespace Reel.Ui;

/// <summary>
/// Edits a recording.
///
/// The clip opens on a black stage with its own edit bar under it, so the picture is big and the controls are all in one place. What you choose is what comes out: which part of the screen, which part of the recording, how fast, whether it keeps its sound, and the size and format it is saved in. Before anything is saved, the window works out what the size will come to.
///
/// It keeps the clip in the library as it was recorded, so you can make several edits from it; and you can put the latest edit onto the clipboard, or drag the file straight into another program, without leaving it.
/// </summary>
public sealed class EditorWindow : Window
{
  private readonly Recording _rec;
  private MediaInfo _info;

  private readonly MediaElement _player;
  private readonly Grid _stage, _picture;
  private readonly CropBox _crop;
  private readonly Timeline _timeline;
  private readonly System.Windows.Threading.DispatcherTimer _clock, _predictTimer;

  private readonly TextBlock _time, _keeps, _cropText, _predict, _how, _result, _cutHint, _playError;
  private readonly Button _play, _export, _cancel, _cutButton;
  private readonly CheckBox _cropOn, _exact;
  private readonly TextBox _fit;
  private readonly Meter _progress;
  private readonly Border _dragChip;
  private StackPanel _formatPills, _sizePills, _fpsPills, _qualityPills, _speedPills, _soundPills;

  private double _start, _end;
  private readonly List<(double From, double To)> _cuts = [];
  private double? _cutFrom;
  private double _speed = 1;
  private bool _mute;
  private bool _gif;
  private bool _playing, _ready, _closing;
  private int _maxHeight;
  private int _fps;
  private int _quality = 1;
  private string _latest;
  private CancellationTokenSource? _exporting, _predicting;
  private readonly bool _sound;
  private Point _dragFrom;

  /// <summary>The library id of the recording being edited.</summary>
  public long RecordingId => _rec.Id;

  /// <summary>A little pill-looking button, for the row of options at the bottom.</summary>
  private static Button Ghost(string text) => new()
  {
    Content = text,
    Style = (Style)Application.Current.FindResource("Ghost"),
    Margin = new Thickness(0, 0, 8, 8),
  };

  public EditorWindow(Recording rec)
  {
    _rec = rec;
    _latest = rec.File;
    _info = new MediaInfo
    {
      File = rec.File,
      // Straight from the library, so the window opens complete before the file itself has been read.
      Duration = rec.DurationMs / 1000d,
      Width = rec.Width,
      Height = rec.Height,
      Fps = rec.Fps,
      AudioTracks = rec.HasAudio ? 1 : 0,
      Bytes = rec.Size,
      HasVideo = true,
    };
    _end = _info.Duration;

    _player = new MediaElement
    {
      LoadedBehavior = MediaState.Manual,
      UnloadedBehavior = MediaState.Manual,
      ScrubbingEnabled = true,
      Stretch = Stretch.Fill,
    };
    _stage = new Grid();
    _picture = new Grid();
    _clock = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
    _predictTimer = new System.Windows.Threading.DispatcherTimer
    {
      Interval = TimeSpan.FromMilliseconds(350),
    };

    _time = Kit.T("0:00.0", 13);
    _keeps = Kit.T("", 12.5, Kit.Dim, wrap: true);
    _cropText = Kit.T("", 12, Kit.Dim);
    _predict = Kit.T("", 13, null, semibold: true, wrap: true);
    _how = Kit.T("", 12, Kit.Faint, wrap: true);
    _result = Kit.T("", 12.5, Kit.Good, wrap: true);
    _cutHint = Kit.T("", 12, Kit.Accent, wrap: true);
    _playError = Kit.T("", 12.5, Kit.Watch, wrap: true);
    _play = new Button { Width = 96 };
    _export = new Button { Content = "Export" };
    _cancel = new Button { Content = "Cancel", Style = (Style)Application.Current.FindResource("Ghost"), Visibility = Visibility.Collapsed };
    _cutButton = Ghost("Start a cut here");
    _cropOn = Kit.Check("Crop the picture");
    _exact = Kit.Check("Cut on the exact frame (re-encodes the video)");
    _fit = new TextBox { Width = 64, MaxLength = 7 };
    _progress = new Meter(6) { Visibility = Visibility.Collapsed };
    _crop = new CropBox(_info.Width, _info.Height) { Visibility = Visibility.Collapsed };
    _timeline = new Timeline(this);

    Title = (rec.Title != "" ? rec.Title : Path.GetFileNameWithoutExtension(rec.File)) + " – Reel";
    Width = 1240;
    Height = 780;
    MinWidth = 1000;
    MinHeight = 620;
    Background = Kit.Bg;
    FontFamily = new FontFamily("Segoe UI");
    WindowStartupLocation = WindowStartupLocation.CenterOwner;
    UseLayoutRounding = true;
    TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
    Icon = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault()?.Icon;

    _crop.Changed += () =>
    {
      ShowCrop();
      Changed();
    };

    _picture.Children.Add(_player);
    _picture.Children.Add(_crop);
    _picture.HorizontalAlignment = HorizontalAlignment.Center;
    _picture.VerticalAlignment = VerticalAlignment.Center;

    _stage.Background = System.Windows.Media.Brushes.Black;
    _stage.Children.Add(_picture);

    // Said over the stage, where you are looking, rather than down in the panel.
    _playError.HorizontalAlignment = HorizontalAlignment.Center;
    _playError.VerticalAlignment = VerticalAlignment.Bottom;
    _playError.Margin = new Thickness(16);
    _stage.Children.Add(_playError);
    _stage.SizeChanged += (_, _) => FitPicture();

    _play.Content = "Play";
    _play.Click += (_, _) => TogglePlay();

    _time.VerticalAlignment = VerticalAlignment.Center;
    _time.Margin = new Thickness(14, 0, 0, 0);

    // The speed sits on the right of the row under the picture.
    var speed = new DockPanel { Margin = new Thickness(0, 12, 0, 10) };
    _speedPills = Kit.Pills([("½×", 50), ("1×", 100), ("1½×", 150), ("2×", 200)], 100, v =>
    {
      _speed = v / 100d;
      _player.SpeedRatio = _speed;
      Changed();
    });
    var speedLabel = Kit.Inline(10, Kit.T("Speed", 12.5, Kit.Dim), _speedPills);
    DockPanel.SetDock(speedLabel, Dock.Right);
    speed.Children.Add(speedLabel);

    // The clock and the play button live on this row, under the picture they drive, rather than
    // down in the editing panel. It belongs with the thing it controls.
    speed.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { _play, _time } });

    var startHere = Ghost("Start here");
    startHere.Click += (_, _) => { _start = Math.Min(Position, _end - 0.2); Normalise(); };
    var endHere = Ghost("End here");
    endHere.Click += (_, _) => { _end = Math.Max(Position, _start + 0.2); Normalise(); };
    _cutButton.Click += (_, _) => Cut();
    var undoCut = Ghost("Undo last cut");
    undoCut.Click += (_, _) => { if (_cuts.Count > 0) _cuts.RemoveAt(_cuts.Count - 1); _cutFrom = null; Normalise(); };
    var reset = Ghost("Reset");
    reset.Click += (_, _) => { _start = 0; _end = _info.Duration; _cuts.Clear(); _cutFrom = null; Normalise(); };
    var toolbar = new WrapPanel { Children = { startHere, endHere, _cutButton, undoCut, reset } };

    _cutHint.Visibility = Visibility.Collapsed;

    var main = new DockPanel { Margin = new Thickness(22, 20, 18, 20) };
    var under = Kit.Stack(0, speed, _timeline, new Border { Height = 10 }, toolbar, _cutHint, _keeps);
    DockPanel.SetDock(under, Dock.Bottom);
    main.Children.Add(under);
    main.Children.Add(_stage);

    // Pictures.
    _cropOn.Click += (_, _) =>
    {
      _crop.Visibility = _cropOn.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
      // When cropping is switched on and the box still covers the whole picture, it starts at the
      // middle 80 %. A 1920 × 1080 source gives 192, 108, 1536 × 864.
      if (_cropOn.IsChecked == true && _crop.Area.W >= _info.Width && _crop.Area.H >= _info.Height)
        _crop.Area = new RectI(_info.Width / 10, _info.Height / 10, _info.Width * 8 / 10, _info.Height * 8 / 10);
      ShowCrop();
      Changed();
    };

    _soundPills = Kit.Pills([("Keep the sound", 0), ("Remove the sound", 1)], 0, v =>
    {
      _mute = v == 1;
      _player.IsMuted = _mute;
      Changed();
    });

    _formatPills = Kit.Pills([("MP4 video", 0), ("GIF", 1)], 0, v =>
    {
      _gif = v == 1;
      Changed();
    });
    _sizePills = Kit.Pills([("As recorded", 0), ("1080p", 1080), ("720p", 720), ("480p", 480), ("360p", 360)], 0, v =>
    {
      _maxHeight = v;
      Changed();
    });
    _fpsPills = Kit.Pills([("As recorded", 0), ("30", 30), ("15", 15), ("10", 10)], 0, v =>
    {
      _fps = v;
      Changed();
    });
    _qualityPills = Kit.Pills([("Small", 0), ("Balanced", 1), ("High", 2)], 1, v =>
    {
      _quality = v;
      Changed();
    });
    _fit.TextChanged += (_, _) => Changed();
    _exact.Click += (_, _) => Changed();

    _export.Click += async (_, _) => await Export();
    _cancel.Click += (_, _) => _exporting?.Cancel();
    _cancel.Margin = new Thickness(10, 0, 0, 0);

    var saveFrame = Ghost("Save this frame as an image…");
    saveFrame.Click += (_, _) => SaveStill();
    var copyFile = Ghost("Copy the file");
    copyFile.ToolTip = "Puts the file on the clipboard, ready to paste into a chat, an e-mail or a folder.";
    copyFile.Click += (_, _) => CopyFile();
    var showInFolder = Ghost("Show in folder");
    showInFolder.Click += (_, _) =>
    {
      try { System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{_latest}\"")?.Dispose(); }
      catch { }
    };

    // A label above and the control under it.
    Grid Row(string label, UIElement control)
    {
      var g = new Grid { Margin = new Thickness(0, 0, 0, 8) };
      g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
      g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
      var t = Kit.T(label, 12, Kit.Dim, wrap: false);
      t.Margin = new Thickness(0, 0, 0, 5);
      g.Children.Add(t);
      Grid.SetRow(control, 1);
      g.Children.Add(control);
      return g;
    }

    // Moves a row of pills into a panel that wraps them, in their old order.
    WrapPanel Wrap(StackPanel pills)
    {
      var w = new WrapPanel();
      // The children are listed first because they are removed from the collection while it is
      // being walked.
      foreach (var child in pills.Children.OfType<UIElement>().ToList())
      {
        pills.Children.Remove(child);
        w.Children.Add(child);
      }
      return w;
    }

    // Dragging the chip out, to wherever the file is wanted.
    _dragChip = new Border
    {
      Background = Kit.Panel2,
      BorderBrush = Kit.Line,
      BorderThickness = new Thickness(1),
      CornerRadius = new CornerRadius(8),
      Padding = new Thickness(12, 9, 12, 9),
      Cursor = Cursors.Hand,
      ToolTip = "Press and drag this into another app or a folder to drop the file there.",
    };
    _dragChip.PreviewMouseMove += DragOut;

    foreach (var row in new[] { _formatPills, _sizePills, _fpsPills, _qualityPills, _soundPills })
      foreach (var pill in row.Children.OfType<RadioButton>()) pill.Margin = new Thickness(0, 0, 0, 4);

    var soundRow = Wrap(_soundPills);

    var right = Kit.Stack(12,
      Kit.Titled("Picture and sound", Kit.Stack(8,
        _cropOn,
        _cropText,
        soundRow)),

      Kit.Titled("Export as", Kit.Stack(4,
        Row("Format", Wrap(_formatPills)),
        Row("Picture size", Wrap(_sizePills)),
        Row("Frames a second", Wrap(_fpsPills)),
        Row("Quality", Wrap(_qualityPills)),
        Kit.Inline(8, Kit.T("Fit under", 13), _fit, Kit.T("MB", 13)),
        Kit.T("For chat and e-mail limits. Reel shrinks the picture as far as it must to get there.",
            12, Kit.Faint, wrap: true),
        new Border { Height = 4 },
        _exact)),

      Kit.Card(Kit.Stack(10,
        _predict,
        _how,
        new StackPanel { Orientation = Orientation.Horizontal, Children = { _export, _cancel } },
        _progress,
        _result), 16),

      Kit.Titled("This file", Kit.Stack(8,
        _dragChip,
        new WrapPanel { Children = { copyFile, showInFolder, saveFrame } })));

    var side = new Border { Padding = new Thickness(0, 20, 22, 20), Child = right };
    var panel = new ScrollViewer
    {
      Width = 392,
      Content = side,
      VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
    };
    DockPanel.SetDock(panel, Dock.Right);

    Content = new DockPanel
    {
      Background = Kit.Bg,
      Children = { panel, main },
    };

    // Picture.
    _player.MediaOpened += (_, _) =>
    {
      _ready = true;
      _playError.Text = "";
      Log.Write($"Editor preview opened: {_player.NaturalVideoWidth}x{_player.NaturalVideoHeight}, {(_player.NaturalDuration.HasTimeSpan ? _player.NaturalDuration.TimeSpan.TotalSeconds : 0):0.0} s.");
      _player.Pause();
      Seek(_start);
      FitPicture();
    };
    _player.MediaFailed += (_, e) =>
    {
      Log.Write("Preview: " + e.ErrorException?.Message);
      // Said where the player is, not only in the activity log — and not as the edit's own message, because the edit is still perfectly all right.
      _playError.Text = "The preview could not be played here (" + (e.ErrorException?.Message ?? "unknown reason") + "). Trimming and exporting still work.";
    };
    _player.MediaEnded += (_, _) =>
    {
      Pause();
      Seek(_start);
    };
    // Play and then Pause loads the file and shows its first frame without playing it.
    _player.Source = new Uri(rec.File);
    _player.IsMuted = false;
    _player.Play();
    _player.Pause();
    _clock.Tick += (_, _) => OnClock();
    _clock.Start();

    _predictTimer.Tick += (_, _) =>
    {
      // One-shot: the timer is stopped on its first tick, and Changed starts it again.
      _predictTimer.Stop();
      Predict();
    };

    SourceInitialized += (_, _) => MainWindow.MatchTitleBar(this);

    Kit.ThemeChanged += OnTheme;
    Licensing.Changed += OnLicence;

    PreviewKeyDown += (_, e) =>
    {
      // Keys typed into a text box, such as the size limit, are left alone.
      if (e.OriginalSource is TextBox) return;
      if (e.Key == Key.Space) { TogglePlay(); e.Handled = true; }
      else if (e.Key == Key.Left) { Seek(Position - (Keyboard.Modifiers == ModifierKeys.Shift ? 1 : 1d / Math.Max(1, _info.Fps))); e.Handled = true; }
      else if (e.Key == Key.Right) { Seek(Position + (Keyboard.Modifiers == ModifierKeys.Shift ? 1 : 1d / Math.Max(1, _info.Fps))); e.Handled = true; }
    };

    Closing += (_, _) =>
    {
      // Set first so that Changed, Predict and late background replies do nothing while the window
      // closes.
      _closing = true;
      _clock.Stop();
      _exporting?.Cancel();
      _predicting?.Cancel();
      // The static events are unhooked, so they do not keep this closed window alive.
      Kit.ThemeChanged -= OnTheme;
      Licensing.Changed -= OnLicence;
      try { _player.Stop(); _player.Close(); } catch { }
    };

    _sound = rec.HasAudio;
    if (!_sound) soundRow.IsEnabled = false;

    ShowCrop();
    ShowLatest();
    Normalise();

    // The true size of the recording, for the size predictions, read while the window is already on screen.
    _ = Task.Run(() =>
    {
      try
      {
        var info = Probe.Read(rec.File, true);
        Dispatcher.BeginInvoke(() =>
        {
          // The reply arrives on the UI thread after the probe, possibly after the window has
          // begun closing; it is then ignored.
          if (_closing) return;
          // If the whole recording was in the bar while the figures were still the ones saved, it all still is.
          bool wholeRecording = _end >= _info.Duration - 0.05;
          _info = info;
          if (wholeRecording) _end = info.Duration;
          Normalise();
        });
      }
      catch (Exception ex) { Log.Write("Reading the recording: " + ex.Message); }
    });
  }

  private void OnTheme() => MainWindow.MatchTitleBar(this);

  private void OnLicence()
  {
    if (!Licensing.Full) Close();
  }

  /// <summary>
  /// Before the media has opened, the position is taken as the trim start.
  /// </summary>
  private double Position => !_ready ? _start : _player.Position.TotalSeconds;

  /// <summary>The picture is sized to the area it has, so the crop marks lie exactly on it.</summary>
  private void FitPicture()
  {
    double w = _stage.ActualWidth, h = _stage.ActualHeight;
    if (w <= 0 || h <= 0 || _info.Width <= 0 || _info.Height <= 0) return;

    // The picture keeps the source's aspect ratio inside the stage; the crop box covers the same
    // grid, so its marks line up with the pixels.
    double scale = Math.Min(w / _info.Width, h / _info.Height);
    _picture.Width = Math.Floor(_info.Width * scale);
    _picture.Height = Math.Floor(_info.Height * scale);
  }

  private void Seek(double t)
  {
    // Seeks stay 0.01 s short of the end, so the player is not sent past its last frame.
    t = Math.Clamp(t, 0, Math.Max(0, _info.Duration - .01));
    if (_ready) _player.Position = TimeSpan.FromSeconds(t);
    _timeline.Playhead = t;
    _time.Text = Fmt.Precise(t) + " / " + Fmt.Precise(_info.Duration);
  }

  private void TogglePlay()
  {
    if (!_ready) return;

    if (_playing)
    {
      Pause();
    }
    else
    {
      // Playing from outside the kept part starts again at its beginning.
      double p = Position;
      // The 0.05 and 0.08 s margins treat a position a hair before the start or at the very end as
      // outside the kept part, so Play never resumes into a frame or two of the end.
      if (p < _start - .05 || p >= _end - .08) Seek(_start);
      _player.SpeedRatio = _speed;
      _player.Play();
      _playing = true;
    }
    _play.Content = _playing ? "Pause" : "Play";
  }

  private void Pause()
  {
    if (_ready) _player.Pause();
    _playing = false;
    _play.Content = "Play";
  }

  /// <summary>
  /// The player does not fire an event at every cut boundary, so the clock watches the
  /// position and moves it on whenever it is inside one. That is how the preview skips a
  /// cut without ever showing a frame from it.
  /// </summary>
  private void OnClock()
  {
    if (!_ready) return;

    double p = _player.Position.TotalSeconds;

    if (_playing)
    {
      foreach (var (f, to) in _cuts)
      {
        // A cut is skipped only while more than 0.03 s of it remain, so a position just short of
        // its end does not jump again and again.
        if (p >= f && p < to - .03)
        {
          _player.Position = TimeSpan.FromSeconds(to);
          p = to;
          break;
        }
      }

      // Playback stops 0.02 s before the end of the kept part and the position is parked there, so
      // the next Play sees it as outside the kept part and starts again from the beginning.
      if (p >= _end - .02)
      {
        Pause();
        Seek(_end - .02);
        return;
      }
    }

    if (!_timeline.Dragging) _timeline.Playhead = p;
    _time.Text = Fmt.Precise(p) + " / " + Fmt.Precise(_info.Duration);
  }

  private void Cut()
  {
    // Cut points are held inside the trimmed part, so a cut can never reach past the start or end.
    double p = Math.Clamp(Position, _start, _end);

    if (_cutFrom is null)
    {
      _cutFrom = p;
      Normalise();
      return;
    }

    double from = Math.Min(_cutFrom.Value, p);
    double to = Math.Max(_cutFrom.Value, p);
    _cutFrom = null;

    // Cuts shorter than 0.1 s are discarded, so pressing the button twice in one place only clears
    // the pending start.
    if (to - from >= .1) _cuts.Add((from, to));
    Normalise();
  }

  private List<(double From, double To)> Keep()
  {
    var keep = new List<(double, double)> { (_start, _end) };

    // The cuts are taken out of the trimmed part one after another, in order.
    foreach (var (from, to) in _cuts.OrderBy(c => c.From))
    {
      var next = new List<(double, double)>();
      foreach (var (a, b) in keep)
      {
        // A cut that misses this piece leaves it whole; one that overlaps it splits it into what
        // lies before and after. Cutting 3–5 out of 0–10 leaves 0–3 and 5–10.
        if (to <= a || from >= b) { next.Add((a, b)); continue; }
        // Pieces shorter than 0.05 s left beside a cut are dropped, so a cut that nearly meets an
        // end trims that end rather than leaving a sliver.
        if (from - a > .05) next.Add((a, from));
        if (b - to > .05) next.Add((to, b));
      }
      keep = next;
    }
    return keep;
  }

  private EditPlan PlanNow() => new()
  {
    Keep = Keep(),
    Crop = _cropOn.IsChecked == true && (_crop.Area.W < _info.Width || _crop.Area.H < _info.Height) ? _crop.Area : null,
    Speed = _speed,
    Mute = _mute || !_sound,
  };

  private ExportOptions OptionsNow() => new()
  {
    Gif = _gif,
    MaxHeight = _maxHeight,
    Fps = _fps,
    Quality = _quality,
    Exact = _exact.IsChecked == true,
    HardwareEncoder = App.Cfg.HardwareEncoder,
    TargetMb = double.TryParse(_fit.Text.Trim().Replace(',', '.'),
      System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double mb) && mb > 0
      ? Math.Min(mb, 100000) : 0,
  };

  /// <summary>Called after anything that can change the outcome. Updates the timeline and the prediction.</summary>
  public void Normalise()
  {
    // The kept part is always at least 0.2 s long, and cuts that fall wholly outside it are
    // dropped, so the cut count matches what is shown.
    _start = Math.Clamp(_start, 0, Math.Max(0, _info.Duration - .2));
    // The upper bound is raised to start plus 0.2 when the clip is shorter than that, so Clamp
    // never sees a minimum above its maximum.
    _end = Math.Clamp(_end, _start + .2, Math.Max(_start + .2, _info.Duration));
    _cuts.RemoveAll(c => c.To <= _start || c.From >= _end);
    Changed();
  }

  private void Changed()
  {
    if (_closing) return;

    var plan = PlanNow();
    var o = OptionsNow();

    bool lossless = Exporter.IsLossless(plan, o);
    // Where a copied cut will really happen.
    var snapped = lossless && _info.Keyframes.Count > 0 ? Exporter.Snapped(_info, plan) : null;

    _timeline.Set(_info.Duration, _start, _end, _cuts, _cutFrom, snapped);
    _cutButton.Content = _cutFrom is null ? "Start a cut here" : "End the cut here";
    _cutHint.Text = _cutFrom is null
      ? ""
      : "Cut starts at " + Fmt.Precise(_cutFrom.Value) + ". Move to where it should end and press \"End the cut here\".";
    _cutHint.Visibility = _cutFrom is null ? Visibility.Collapsed : Visibility.Visible;

    double seconds = plan.SourceSeconds;
    _keeps.Text = seconds < _info.Duration - .05 || _cuts.Count > 0
      ? $"Keeping {Fmt.Precise(seconds)} of {Fmt.Precise(_info.Duration)}" + (_cuts.Count > 0 ? $", with {_cuts.Count} cut{(_cuts.Count == 1 ? "" : "s")}" : "") + "."
      : "The whole recording is kept. Drag the ends of the bar to trim; use the buttons to cut a piece out of the middle. Space plays; the arrow keys step a frame.";

    _exact.IsEnabled = !_gif;
    _fit.IsEnabled = true;

    // The size is worked out a moment after the last change, so a quick run of changes is worked out once.
    _predict.Text = "Working out the size…";
    // Stopping before starting restarts the 350 ms wait, so only the last change in a quick run
    // reaches Predict.
    _predictTimer.Stop();
    _predictTimer.Start();
  }

  /// <summary>Trims from the act of dragging a scope edge, so both sides are reset together.</summary>
  public void TrimTo(double start, double end)
  {
    _start = start;
    _end = end;
    Normalise();
  }

  public void SeekFromTimeline(double t)
  {
    if (_playing) Pause();
    Seek(t);
  }

  private void ShowCrop()
  {
    var a = _crop.Area;
    _cropText.Text = _cropOn.IsChecked == true
      ? $"Keeping {a.W} × {a.H} of {_info.Width} × {_info.Height}. Drag the box or its corners on the picture."
      : "";
    _cropText.Visibility = _cropOn.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
  }

  /// <summary>
  /// Works out what would be saved and how, and shows it. The size of a GIF is worked out in the background.
  /// </summary>
  private void Predict()
  {
    if (_closing) return;

    var plan = PlanNow();
    var o = OptionsNow();
    var info = _info;

    // Each run cancels the previous GIF estimate, and its token is captured here so a late result
    // from an older run cannot overwrite a newer one.
    _predicting?.Cancel();
    var cts = _predicting = new CancellationTokenSource();

    var (w, h) = Exporter.OutputSize(info, plan, o, 1);
    int fps = Exporter.OutputFps(info, o);
    double seconds = plan.OutputSeconds;

    if (plan.Keep.Count == 0 || seconds < .05)
    {
      _predict.Text = "Nothing is left to export.";
      _how.Text = "";
      return;
    }

    if (!o.Gif)
    {
      long bytes = Exporter.Predict(info, plan, o, out string basis);
      bool lossless = Exporter.IsLossless(plan, o);

      _predict.Text = basis switch
      {
        "no re-encoding" => "About " + Fmt.Size(bytes) + "  ·  " + Fmt.Precise(seconds),
        "fitted to the limit" => "At most " + o.TargetMb.ToString("0.##") + " MB  ·  " + Fmt.Precise(seconds),
        _ => "Up to " + Fmt.Size(bytes) + "  ·  " + Fmt.Precise(seconds),
      };

      // How it will be made.
      _how.Text = lossless
        ? "Saved without re-encoding: instant, and exactly as recorded. Each kept part starts on the nearest key frame (there is one every second)."
        : $"Re-encoded as {w} × {h} at {fps} frames a second."
          + (o.TargetMb > 0 ? " If that many megabytes are too few for this size, the picture is made smaller." : " A screen where little moves comes out well under this.")
          + (plan.Speed != 1 && !plan.Mute ? " The sound speeds up or slows down with the picture, so its pitch changes." : "");
      return;
    }

    // A GIF is one palette for the whole clip, and it is only ever shrunk by sending it
    // fewer pixels and fewer frames. With a size limit, the prediction is the limit itself.
    _how.Text = $"An animated GIF, {w} × {h} at {fps} frames a second, with its own {(o.Quality == 0 ? 64 : o.Quality == 1 ? 128 : 255)}-colour palette. GIFs have no sound and get large quickly: keep them short and small.";

    // With a size limit a GIF is not encoded for an estimate: the limit itself is shown.
    if (o.TargetMb > 0)
    {
      _predict.Text = "At most " + o.TargetMb.ToString("0.##") + " MB  ·  " + Fmt.Precise(seconds);
      return;
    }

    // Encoding the clip for the number can take several seconds on a long clip,
    // so it is worked out away from the screen, and dropped when something else is picked.
    _ = Task.Run(() =>
    {
      try
      {
        long bytes = Exporter.PredictGif(info, plan, o, cts.Token);
        Dispatcher.BeginInvoke(() =>
        {
          // The token is checked again on the UI thread because a cancel can land after the
          // estimate finished but before this runs.
          if (!cts.IsCancellationRequested && !_closing)
            _predict.Text = "About " + Fmt.Size(bytes) + "  ·  " + Fmt.Precise(seconds);
        });
      }
      catch (OperationCanceledException) { /* Something else was picked. */ }
      catch (Exception ex)
      {
        Log.Write("GIF size estimate: " + ex.Message);
        Dispatcher.BeginInvoke(() =>
        {
          if (!cts.IsCancellationRequested && !_closing) _predict.Text = Fmt.Precise(seconds);
        });
      }
    });
  }

  private async Task Export()
  {
    // Without a full licence the window closes instead of exporting, the same rule copy, drag and
    // still saving follow.
    if (!Licensing.Full) { Close(); return; }
    // Only one export runs at a time; _exporting is set before the first await and cleared in
    // finally.
    if (_exporting is not null) return;

    var plan = PlanNow();
    var o = OptionsNow();
    var info = _info;

    string ext = o.Gif ? ".gif" : ".mp4";
    string output = Paths.Beside(_rec.File, o.Gif ? "clip" : "edit", ext);

    Pause();
    var cts = _exporting = new CancellationTokenSource();
    _export.IsEnabled = false;
    _cancel.Visibility = Visibility.Visible;
    _progress.Visibility = Visibility.Visible;
    _progress.Set(0);
    _result.Foreground = Kit.Dim;
    _result.Text = "Exporting…";

    var started = DateTime.Now;

    try
    {
      // Progress is created on the UI thread, so reports from the worker are posted back to it and
      // may touch the meter.
      var progress = new Progress<double>(p => _progress.Set(p * 100));
      // A copy starts each range at a key frame, so a file whose key frames have not been read yet
      // is read for them first.
      var result = await Task.Run(() => Exporter.Run(Exporter.IsLossless(plan, o) && info.Keyframes.Count == 0 ? Probe.Read(info.File, true) : info,
        plan, o, output, p => ((IProgress<double>)progress).Report(p), cts.Token));

      // It goes into the library, so it shows up in History and can be edited again.
      string title = (_rec.Title != "" ? _rec.Title : Path.GetFileNameWithoutExtension(_rec.File)) + (o.Gif ? " (GIF)" : " (edit)");
      await Task.Run(() => Library.Add(App.Data, result.File, _rec.Source, _rec.Mode, title, _rec.Tags));
      App.RaiseLibraryChanged();

      _latest = result.File;
      ShowLatest();

      _result.Foreground = Kit.Good;
      _result.Text = $"Saved {Path.GetFileName(result.File)}: {Fmt.Size(result.Bytes)}, {Fmt.Precise(result.Seconds)}, in {(DateTime.Now - started).TotalSeconds:0.0} s. {result.Note}".TrimEnd();
      Log.Write($"Export: {Path.GetFileName(result.File)} {result.Bytes:N0} bytes, {(result.Reencoded ? "re-encoded" : "copied")}. {result.Note}");
    }
    catch (OperationCanceledException)
    {
      _result.Foreground = Kit.Dim;
      _result.Text = "Export cancelled.";
      // After a cancel the temporary output files are removed; a failed delete is ignored.
      try { File.Delete(output + ".tmp.mp4"); File.Delete(output + ".tmp"); }
      catch { }
    }
    catch (Exception ex)
    {
      Log.Write("Export: " + ex);
      _result.Foreground = Kit.Bad;
      _result.Text = "The export failed: " + ex.Message;
    }
    finally
    {
      _exporting = null;
      // The controls are only reset while the window is still open.
      if (!_closing)
      {
        _export.IsEnabled = true;
        _cancel.Visibility = Visibility.Collapsed;
        _progress.Visibility = Visibility.Collapsed;
      }
    }
  }

  /// <summary>What is on the window: the clip, or whatever it last exported.</summary>
  private void ShowLatest()
  {
    long bytes = 0;
    try { bytes = new FileInfo(_latest).Length; } catch { }
    bool original = _latest == _rec.File;

    _dragChip.Child = Kit.Stack(2,
      Kit.T(Path.GetFileName(_latest), 13, null, semibold: true),
      Kit.T((original ? "The recording as it was made" : "Your latest export") + "  ·  " + Fmt.Size(bytes) + "  ·  drag this into another app", 11.5, Kit.Dim, wrap: true));
  }

  private void CopyFile()
  {
    if (!Licensing.Full) { Close(); return; }
    try
    {
      System.Windows.Clipboard.SetFileDropList(new System.Collections.Specialized.StringCollection { _latest });
      _result.Foreground = Kit.Good;
      _result.Text = Path.GetFileName(_latest) + " is on the clipboard. Paste it where you want it.";
    }
    catch (Exception ex)
    {
      _result.Foreground = Kit.Bad;
      _result.Text = "Could not copy: " + ex.Message;
    }
  }

  /// <summary>Drags the file itself, so it can be dropped into chat, an e-mail or a folder.</summary>
  private void DragOut(object sender, MouseEventArgs e)
  {
    // While the button is up the pointer is only tracked, so the drag starts from where it was
    // pressed.
    if (e.LeftButton != MouseButtonState.Pressed) { _dragFrom = e.GetPosition(this); return; }

    var p = e.GetPosition(this);
    // A drag starts only after the pointer moves 6 pixels or more, so a click on the chip does not
    // start one.
    if (Math.Abs(p.X - _dragFrom.X) < 6 && Math.Abs(p.Y - _dragFrom.Y) < 6) return;

    if (!Licensing.Full || !File.Exists(_latest)) return;

    try { DragDrop.DoDragDrop(_dragChip, new DataObject(DataFormats.FileDrop, new[] { _latest }), DragDropEffects.Copy); }
    catch (Exception ex) { Log.Write("Drag out: " + ex.Message); }
  }

  /// <summary>Saves the frame under the playhead as a PNG.</summary>
  private void SaveStill()
  {
    if (!Licensing.Full) { Close(); return; }

    Pause();
    double at = Position;

    var dlg = new Microsoft.Win32.SaveFileDialog
    {
      FileName = Path.GetFileNameWithoutExtension(_rec.File) + " at " + Fmt.Precise(at).Replace(':', '.') + ".png",
      Filter = "PNG image (*.png)|*.png",
      DefaultExt = ".png",
      InitialDirectory = Path.GetDirectoryName(_rec.File),
    };
    if (dlg.ShowDialog(this) != true) return;

    // Read once the file is chosen, so changes made on screen while the frame is being saved do not alter it.
    var crop = _cropOn.IsChecked == true ? _crop.Area : (RectI?)null;
    string file = dlg.FileName;
    string source = _rec.File;

    _ = Task.Run(() =>
    {
      try
      {
        var frame = Exporter.Frame(source, at) ?? throw new InvalidOperationException("There is no frame at that moment.");
        var (px, w, h) = frame;

        if (crop is { } c && (c.W < w || c.H < h))
        {
          // The crop is clipped to the frame first, so the row copy below stays inside the pixel
          // buffer.
          c = c.Intersect(new RectI(0, 0, w, h));
          var cut = new byte[c.W * c.H * 4];
          // Each row is copied separately at 4 bytes a pixel. Row r of a crop at (100, 50) on a
          // 1920-wide frame starts at byte ((50 + r) × 1920 + 100) × 4.
          for (int row = 0; row < c.H; row++)
            System.Buffer.BlockCopy(px, ((c.Y + row) * w + c.X) * 4, cut, row * c.W * 4, c.W * 4);
          px = cut;
          w = c.W;
          h = c.H;
        }

        Library.SavePng(px, w, h, file);
        Dispatcher.BeginInvoke(() =>
        {
          _result.Foreground = Kit.Good;
          _result.Text = $"Saved the frame at {Fmt.Precise(at)} as {Path.GetFileName(file)} ({w} × {h}).";
        });
      }
      catch (Exception ex)
      {
        Dispatcher.BeginInvoke(() =>
        {
          _result.Foreground = Kit.Bad;
          _result.Text = "The frame could not be saved: " + ex.Message;
        });
      }
    });
  }

  /// <summary>A timeline: the kept scope across the whole recording, its ruler, and the parts cut out of it.</summary>
  private sealed class Timeline : FrameworkElement
  {
    private readonly EditorWindow _owner;
    private double _duration = 1, _start, _end;
    private List<(double From, double To)> _cuts = [];
    private List<(double From, double To)>? _snapped;
    private double? _cutFrom;
    private double _playhead;
    private int _drag;     // 0 nothing, 1 trim start, 2 trim end, 3 seek

    public bool Dragging => _drag != 0;

    /// <summary>Where the playhead sits now. Separate from the scope, so it can be moved without loading everything again.</summary>
    public double Playhead
    {
      get => _playhead;
      set { _playhead = value; InvalidateVisual(); }
    }

    public Timeline(EditorWindow owner)
    {
      _owner = owner;
      Height = 54;
      Cursor = Cursors.Hand;
      MouseLeftButtonDown += (_, e) =>
      {
        double x = e.GetPosition(this).X;
        // A press within 8 pixels of a handle drags it; anywhere else seeks. The start handle wins
        // when both are that close.
        _drag = Math.Abs(x - X(_start)) <= 8 ? 1 : Math.Abs(x - X(_end)) <= 8 ? 2 : 3;
        CaptureMouse();
        Move(x);
      };
      MouseMove += (_, e) =>
      {
        double x = e.GetPosition(this).X;
        if (_drag != 0) { Move(x); return; }
        Cursor = Math.Abs(x - X(_start)) <= 8 || Math.Abs(x - X(_end)) <= 8 ? Cursors.SizeWE : Cursors.Hand;
      };
      MouseLeftButtonUp += (_, _) => { _drag = 0; ReleaseMouseCapture(); };
    }

    /// <summary>
    /// Time maps to x in proportion to the width. At 60 s on a 600-pixel bar, 15 s is x 150.
    /// </summary>
    private double X(double t) => _duration <= 0 ? 0 : t / _duration * ActualWidth;
    private double T(double x) => Math.Clamp(x / Math.Max(1, ActualWidth), 0, 1) * _duration;

    private void Move(double x)
    {
      double t = T(x);
      // The trim ends stay at least 0.2 s apart.
      if (_drag == 1) _owner.TrimTo(Math.Min(t, _end - .2), _end);
      else if (_drag == 2) _owner.TrimTo(_start, Math.Max(t, _start + .2));
      _owner.SeekFromTimeline(t);
    }

    public void Set(double duration, double start, double end, List<(double, double)> cuts, double? cutFrom, List<(double, double)>? snapped)
    {
      // The duration is at least 0.01 so the mapping never divides by zero.
      _duration = Math.Max(.01, duration);
      _start = start;
      _end = end;
      // The cuts are copied, so later edits in the window do not change what is drawn until Set is
      // called again.
      _cuts = [.. cuts];
      _cutFrom = cutFrom;
      _snapped = snapped;
      InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
      double w = ActualWidth;
      const double rulerH = 14;
      double trackY = rulerH;
      double trackH = ActualHeight - rulerH - 4;

      dc.DrawRectangle(System.Windows.Media.Brushes.Transparent, null, new Rect(0, 0, w, ActualHeight));
      dc.DrawRoundedRectangle(Kit.Panel2, null, new Rect(0, trackY, w, trackH), 5, 5);

      // What is kept. With a lossless cut the actual points show instead of the request.
      var tint = Kit.Alpha(Kit.Accent, 120);
      if (_snapped != null)
      {
        foreach (var (a, b) in _snapped)
          dc.DrawRectangle(tint, null, new Rect(X(a), trackY, Math.Max(1, X(Math.Min(b, _duration)) - X(a)), trackH));
      }
      else
      {
        dc.DrawRectangle(tint, null, new Rect(X(_start), trackY, Math.Max(1, X(_end) - X(_start)), trackH));
        foreach (var (a, b) in _cuts)
          dc.DrawRectangle(Kit.Panel2, null, new Rect(X(a), trackY, Math.Max(1, X(b) - X(a)), trackH));
      }

      // Where the committed cuts are, marked so they stand out from the kept part.
      var hatch = new Pen(Kit.Faint, 1);
      foreach (var (a, b) in _cuts)
        for (double x = X(a) + 3; x < X(b) - 1; x += 6)
          dc.DrawLine(hatch, new Point(x, trackY + trackH - 3), new Point(Math.Min(x + 6, X(b)), trackY + 3));

      // Where the cut being made starts.
      if (_cutFrom is double f)
        dc.DrawRectangle(null, new Pen(Kit.Watch, 2), new Rect(X(f) - 1, trackY - 2, 2, trackH + 4));

      // Ruler ticks every so often, labelled.
      double step = new[] { 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 1800, 3600 }
        .FirstOrDefault(v => _duration / v <= 12);
      if (step == 0) step = 3600;
      double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

      for (double t = 0; t <= _duration; t += step)
      {
        var label = new FormattedText(Fmt.Clock(t), System.Globalization.CultureInfo.CurrentUICulture,
          FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10, Kit.Faint, dpi);
        // A label that would run past the right edge is left out; its tick is still drawn.
        if (X(t) + label.Width < w) dc.DrawText(label, new Point(X(t) + 2, 0));
        dc.DrawLine(new Pen(Kit.Line, 1), new Point(X(t), rulerH), new Point(X(t), rulerH + 5));
      }

      // The scope's two handles, and the playhead.
      foreach (var handle in new[] { _start, _end })
        dc.DrawRoundedRectangle(Kit.Accent, null, new Rect(Math.Clamp(X(handle) - 3, 0, Math.Max(0, w - 6)), rulerH - 3, 6, trackH + 6), 3, 3);

      double ph = Math.Clamp(X(_playhead), 1, Math.Max(1, w - 1));
      dc.DrawLine(new Pen(Kit.Fg, 2), new Point(ph, rulerH - 6), new Point(ph, rulerH + trackH + 3));
    }
  }

  /// <summary>Draws the crop area over the recording and lets its edges be dragged. The coordinates are the source's own.</summary>
  private sealed class CropBox : FrameworkElement
  {
    private readonly int _w, _h;
    private RectI _area;
    private int _drag, _ex, _ey;     // move or size, and which edge
    private Point _from;
    private RectI _startArea;

    public RectI Area
    {
      get => _area;
      set { _area = value; InvalidateVisual(); }
    }

    public event Action? Changed;

    public CropBox(int width, int height)
    {
      // A size of at least 2 keeps the drag and scale arithmetic away from a zero width or height.
      _w = Math.Max(2, width);
      _h = Math.Max(2, height);
      _area = new RectI(0, 0, _w, _h);

      MouseLeftButtonDown += (_, e) =>
      {
        _from = e.GetPosition(this);
        (_ex, _ey) = Edge(_from);
        // Pressing within 8 pixels of an edge resizes from that edge; anywhere else moves the
        // whole box. The area at the press is kept, so each move is measured from there and
        // rounding does not build up.
        _drag = _ex != 0 || _ey != 0 ? 2 : 1;
        _startArea = _area;
        CaptureMouse();
      };

      MouseMove += (_, e) =>
      {
        var p = e.GetPosition(this);
        if (_drag == 0)
        {
          var (ex, ey) = Edge(p);
          // Corners resize on both axes and sides on one; elsewhere the box is moved.
          Cursor = (ex, ey) switch
          {
            (-1, -1) or (1, 1) => Cursors.SizeNWSE,
            (1, -1) or (-1, 1) => Cursors.SizeNESW,
            (_, 0) when ex != 0 => Cursors.SizeWE,
            (0, _) when ey != 0 => Cursors.SizeNS,
            _ => Cursors.SizeAll,
          };
          return;
        }

        // Mouse offsets are in screen pixels and the area is in source pixels, so the offset is
        // scaled by the source width over the shown width. On a 1920-wide source shown 960 wide, a
        // 10-pixel drag moves the edge 20 source pixels.
        double scale = _w / Math.Max(1, ActualWidth);
        int dx = (int)((p.X - _from.X) * scale);
        int dy = (int)((p.Y - _from.Y) * scale);

        if (_drag == 1)
        {
          // Moving keeps the box's size and only shifts it: X is held between 0 and the source
          // width minus the box width, so the box never leaves the picture. A 400-wide box on a
          // 1920 source can start anywhere from 0 to 1520.
          _area = _startArea with { X = Math.Clamp(_startArea.X + dx, 0, _w - _startArea.W), Y = Math.Clamp(_startArea.Y + dy, 0, _h - _startArea.H) };
        }
        else
        {
          int x = _startArea.X, y = _startArea.Y, r = _startArea.Right, b = _startArea.Bottom;
          if (_ex < 0) x = Math.Clamp(x + dx, 0, r - 64);
          else if (_ex > 0) r = Math.Clamp(r + dx, x + 64, _w);
          if (_ey < 0) y = Math.Clamp(y + dy, 0, b - 64);
          else if (_ey > 0) b = Math.Clamp(b + dy, y + 64, _h);
          // Every edge and size is rounded down to an even number, and a side never drops below 64
          // pixels. A drag to x 101, width 333 gives 100 and 332.
          _area = new RectI(x & ~1, y & ~1, (r - x) & ~1, (b - y) & ~1);
        }
        InvalidateVisual();
        Changed?.Invoke();
      };

      MouseLeftButtonUp += (_, _) => { _drag = 0; ReleaseMouseCapture(); };
    }

    private Rect Shown()
    {
      double scale = ActualWidth / _w;
      return new Rect(_area.X * scale, _area.Y * scale, _area.W * scale, _area.H * scale);
    }

    private (int Ex, int Ey) Edge(Point p)
    {
      var r = Shown();
      int ex = Math.Abs(p.X - r.Left) <= 8 ? -1 : Math.Abs(p.X - r.Right) <= 8 ? 1 : 0;
      int ey = Math.Abs(p.Y - r.Top) <= 8 ? -1 : Math.Abs(p.Y - r.Bottom) <= 8 ? 1 : 0;
      return (ex, ey);
    }

    protected override void OnRender(DrawingContext dc)
    {
      double w = ActualWidth, h = ActualHeight;
      var r = Shown();
      var shade = new SolidColorBrush(Color.FromArgb(144, 0, 0, 0));

      dc.DrawRectangle(shade, null, new Rect(0, 0, w, Math.Max(0, r.Top)));
      dc.DrawRectangle(shade, null, new Rect(0, r.Bottom, w, Math.Max(0, h - r.Bottom)));
      dc.DrawRectangle(shade, null, new Rect(0, r.Top, Math.Max(0, r.Left), r.Height));
      dc.DrawRectangle(shade, null, new Rect(r.Right, r.Top, Math.Max(0, w - r.Right), r.Height));

      dc.DrawRectangle(System.Windows.Media.Brushes.Transparent, new Pen(Kit.Accent, 2), r);

      foreach (var (hx, hy) in new[] { (0.0, 0.0), (.5, 0), (1.0, 0), (0, .5), (1, .5), (0, 1), (.5, 1), (1, 1) })
        dc.DrawRectangle(System.Windows.Media.Brushes.White, new Pen(Kit.Accent, 1.5),
          new Rect(r.X + r.Width * hx - 4.5, r.Y + r.Height * hy - 4.5, 9, 9));
    }
  }
}

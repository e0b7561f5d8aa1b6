/*
 * Shows a selection UI and returns, through a task, the screen, window or region to record, or
 * null when the user cancels. Pick creates one borderless, topmost, transparent Pane per display,
 * and every pane shares a single Session. That Session holds the mode, the selection, the hover
 * state and the TaskCompletionSource. Mouse input on any pane changes the Session and then
 * repaints all panes, so a selection drawn on one display dims the others. Session.Finish closes
 * every pane and completes the task once, and ForScreen, ForWindow or ForRegion builds the result
 * from virtual-desktop pixel rectangles.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Reel.Capture;
using Reel.Core;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using DrawingContext = System.Windows.Media.DrawingContext;
using FlowDirection = System.Windows.FlowDirection;
using FontFamily = System.Windows.Media.FontFamily;
using Screen = Reel.Core.Native.Screen;
using Size = System.Windows.Size;
using TopWindow = Reel.Core.Native.TopWindow;

namespace Reel.Ui;

/// <summary>
/// Interactive picker over transparent overlays, one per display: drag a region, hover a window, or pick a
/// whole screen. Drawn by hand on a DrawingContext.
/// </summary>
public static class TargetPicker
{
  /// <summary>Landscape sizes first, then square and portrait.</summary>
  public static readonly (string Name, int W, int H)[] Presets =
  [
    ("1920 × 1080", 1920, 1080), ("1280 × 720", 1280, 720), ("1024 × 768", 1024, 768),
    ("854 × 480", 854, 480), ("640 × 480", 640, 480),
    ("1080 × 1080", 1080, 1080), ("1080 × 1920", 1080, 1920)
  ];
  /// <summary>
  /// Smallest width and height, in physical pixels, of a usable region. Confirm rejects anything
  /// smaller, mouse-up discards it, and edge resizing never shrinks below it.
  /// </summary>
  public const int MinSize = 64;

  /// <summary>The overlays of the active picker.</summary>
  internal static IReadOnlyList<Window> Showing { get; private set; } = [];

  /// <summary>Dismisses the active picker's overlays without making a selection.</summary>
  internal static Action? Cancel { get; private set; }

  /// <summary>
  /// Returns a task that completes with the chosen target, or with null on cancel. It creates
  /// windows and continues on the current synchronization context, so it has to be called on the UI
  /// thread.
  /// </summary>
  public static Task<RecordingTarget?> Pick(RecordMode mode, Core.Settings cfg)
  {
    var done = new TaskCompletionSource<RecordingTarget?>();
    var screens = Native.Screens();

    // A single screen, recorded whole: nothing to choose.
    if (mode is RecordMode.Screen && screens.Count == 1)
    {
      // No overlays are created here and Showing and Cancel are not touched, so the task is
      // already complete when returned.
      done.SetResult(ForScreen(screens[0]));
      return done.Task;
    }

    var s = new Session { Mode = mode, Done = done, Windows = mode is RecordMode.Window ? Native.VisibleWindows() : [] };
    // Restores the saved region only when it is at least MinSize each way and lies wholly on one
    // display. For example, 100,100,800,600 on a 0,0,1920,1080 screen intersects to itself and is
    // restored, but a region straddling two screens matches none and is dropped.
    if (mode == RecordMode.Region && cfg.RegionW >= MinSize && cfg.RegionH >= MinSize)
    {
      var r = new RectI(cfg.RegionX, cfg.RegionY, cfg.RegionW, cfg.RegionH);
      var screen = screens.FirstOrDefault(x => x.Bounds.Intersect(r) == r);
      if (screen is not null) { s.Selection = r; s.SelectionScreen = screen; }
    }
    // Every pane is created before any is shown, so the first Refresh or redraw can already see
    // all of them in s.Panes.
    foreach (var screen in screens) s.Panes.Add(new Pane(s, screen));
    foreach (var pane in s.Panes) pane.Show();
    Showing = [.. s.Panes.Cast<Window>()];
    Cancel = () => s.Finish(null);
    // Runs on the UI context whichever path completed the task (Record, Escape, right click or
    // Cancel), and resets the static state to empty.
    done.Task.ContinueWith(_ => { Showing = []; Cancel = null; }, TaskScheduler.FromCurrentSynchronizationContext());
    // Activates the pane under the pointer, falling back to the first one, so that pane receives
    // Escape and Enter key presses.
    var p = PointerPainter.Now();
    (s.Panes.FirstOrDefault(x => x.Screen.Bounds.Contains(p.X, p.Y)) ?? s.Panes[0]).Activate();
    return done.Task;
  }

  public static RecordingTarget ForScreen(Screen s)
    => new() { Mode = RecordMode.Screen, Region = s.Bounds, Source = $"Screen {s.Number}" };

  public static RecordingTarget ForWindow(TopWindow w)
  {
    var app = Native.WindowApp(w.Handle);
    // Titles over 60 characters are cut to 60, trimmed and given an ellipsis.
    var title = w.Title.Length > 60 ? w.Title[..60].TrimEnd() + "…" : w.Title;
    // With no app name the title is used. With an empty title the app name is used. If the title
    // already contains the app name, ignoring case, the title is used alone. Otherwise the result
    // is "app: title". For example, app "Notepad" with title "notes.txt - Notepad" gives just the
    // title.
    var source = app == "" ? title : title == "" || title.Contains(app, StringComparison.OrdinalIgnoreCase) ? (title == "" ? app : title) : app + ": " + title;
    return new RecordingTarget { Mode = RecordMode.Window, Region = w.Bounds, Window = w.Handle, Source = source };
  }

  /// <summary>
  /// The centre uses integer division, so region 100,100,801,601 gives centre 500,400. The label
  /// comes from the first entry of Native.VisibleWindows whose bounds contain that point.
  /// </summary>
  private static RecordingTarget ForRegion(RectI r)
  {
    // Name the topmost window under the centre of the region.
    var cx = r.X + r.W / 2; var cy = r.Y + r.H / 2;
    var w = Native.VisibleWindows().FirstOrDefault(w => w.Bounds.Contains(cx, cy));
    var owner = w is not null ? Native.WindowApp(w.Handle) : "";
    return new RecordingTarget { Mode = RecordMode.Region, Region = r, Source = owner == "" ? "Region" : owner + " (region)" };
  }

  private sealed class Session
  {
    public RecordMode Mode;
    public List<Pane> Panes = [];
    public TaskCompletionSource<RecordingTarget?> Done = null!;
    public List<TopWindow> Windows = [];
    public RectI? Selection;          // virtual-desktop coordinates
    public Screen? SelectionScreen;   // the display the selection was drawn on
    public TopWindow? HoverWindow;
    public Screen? HoverScreen;
    bool _closed;

    public void Redraw() { foreach (var pane in Panes) pane.Refresh(); }

    /// <summary>
    /// Guarded by _closed, so a second call from another pane, key or button is ignored and the
    /// task's result is set only once. The panes are closed before the awaiting code resumes.
    /// </summary>
    public void Finish(RecordingTarget? target)
    {
      if (_closed) return;
      _closed = true;
      foreach (var pane in Panes) pane.Close();
      Done.TrySetResult(target);
    }

    public void Confirm()
    {
      // Too-small or missing selections are ignored. Clearing the lowest bit rounds each size down
      // to even while keeping the position, so 801 × 601 is recorded as 800 × 600.
      if (Selection is not { } s || s.W < MinSize || s.H < MinSize) return;
      // Even dimensions.
      Finish(ForRegion(s with { W = s.W & ~1, H = s.H & ~1 }));
    }
  }

  class Pane : Window
  {
    readonly Session s;
    public readonly Screen Screen;
    readonly Surface _surface;
    readonly Canvas _layer = new();
    readonly Border _bar;
    readonly TextBlock _size = Kit.T("", 12.5, Brushes.White, true);
    int _drag;                 // 0 none, 1 draw new, 2 move, 3 resize via edge
    /// <summary>
    /// Which edges a resize drag moves: -1 for left or top, 1 for right or bottom, 0 for neither,
    /// as returned by Edge.
    /// </summary>
    int _edgeX, _edgeY;
    /// <summary>
    /// Pointer position in virtual-desktop pixels when the drag began. Move drags use it to compute
    /// the offset, and new drags use it as the anchor corner.
    /// </summary>
    System.Windows.Point _dragFrom;
    /// <summary>
    /// Selection as it was when the drag began. Move and resize are computed from it rather than
    /// from the running selection, so rounding errors do not accumulate.
    /// </summary>
    RectI _dragStart;

    public Pane(Session session, Screen screen)
    {
      s = session; Screen = screen;

      WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
      ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false; Topmost = true;
      WindowStartupLocation = WindowStartupLocation.Manual; Cursor = Cursors.Cross;
      FontFamily = new FontFamily("Segoe UI"); UseLayoutRounding = true; Title = "Reel";
      _surface = new Surface(session, this);
      Content = new Grid { Children = { _surface, _layer } };

      var size = new Picker(132);
      size.SetOptions(Presets.Select(p => (p.Name, (Brush?)null)), -1);
      // Choosing a preset replaces the selection size through ApplyPreset, which also makes this
      // pane's display the selection's display.
      size.Picked += i => ApplyPreset(Presets[i].W, Presets[i].H);
      var record = Kit.Btn("Record", s.Confirm);
      var cancel = new System.Windows.Controls.Button { Content = "Cancel", Style = (Style)Application.Current.FindResource("Ghost") };
      cancel.Click += (_, _) => s.Finish(null);
      _bar = new Border
      {
        Background = new SolidColorBrush(Color.FromArgb(242, 25, 29, 40)), CornerRadius = new CornerRadius(10),
        Padding = new Thickness(14, 9, 4, 9),
        Child = Kit.Inline(10, new object[] { _size, size, record, cancel }),
        Visibility = Visibility.Collapsed,
        Cursor = Cursors.Arrow
      };
      _layer.Children.Add(_bar);

      SourceInitialized += (_, _) => Px.Place(this, Screen.Bounds, true);
      // After loading, the pane is placed over its display's bounds and refreshed so the bar is
      // laid out with the final scale.
      Loaded += (_, _) => { Px.Place(this, Screen.Bounds, true); Refresh(); };
      KeyDown += (_, e) =>
      {
        if (e.Key == System.Windows.Input.Key.Escape) s.Finish(null);
        else if (e.Key == System.Windows.Input.Key.Enter) s.Confirm();
      };
      MouseLeftButtonDown += Down;
      MouseMove += Moved;
      MouseLeftButtonUp += Up;
      // Right button release cancels from anywhere on the overlay.
      MouseRightButtonUp += (_, _) => s.Finish(null);
    }

    /// <summary>
    /// Physical pixels per layout unit on this pane. Real multiplies by it and the drawing code
    /// divides by it.
    /// </summary>
    double K => Px.Scale(this);

    (int X, int Y) Real(System.Windows.Input.MouseEventArgs e)
    {
      var p = e.GetPosition(_surface);
      // Converts a pointer position to virtual-desktop pixels. With K = 1.5 on a screen at 1920,0,
      // the local point 100,200 becomes 2070,300.
      return (Screen.Bounds.X + (int)Math.Round(p.X * K), Screen.Bounds.Y + (int)Math.Round(p.Y * K));
    }

    public void Refresh()
    {
      _surface.InvalidateVisual();
      // The Record / Cancel bar shows only on the display the selection is on, and not while dragging.
      var show = s.Mode == RecordMode.Region && s.SelectionScreen == Screen && _drag == 0 && s.Selection is { W: >= MinSize, H: >= MinSize };
      _bar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
      if (!show) return;
      var r = s.Selection!.Value;
      // Shows the even-rounded size that Confirm will actually record.
      _size.Text = $"{r.W & ~1} × {r.H & ~1}";
      _bar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
      // Below the selection, else above it, else overlapping its bottom edge — never off-screen.
      var d = K;
      var w = _bar.DesiredSize.Width; var h = _bar.DesiredSize.Height;
      var left = (r.X - Screen.Bounds.X) / d; var top = (r.Y - Screen.Bounds.Y) / d;
      var right = left + r.W / d; var bottom = top + r.H / d;
      var screenW = Screen.Bounds.W / d; var screenH = Screen.Bounds.H / d;
      // Example in layout units: screen height 720, selection bottom 700, bar height 40. Then 700
      // + 10 + 40 > 720, so the bar goes above at top − 50 if that is not negative; failing both,
      // it sits inside the bottom edge.
      var y = bottom + 10 + h <= screenH ? bottom + 10 : top - 10 - h >= 0 ? top - 10 - h : bottom - h - 10;
      // Centres the bar under the selection with 8-unit margins. Math.Max keeps the upper bound at
      // least 8, because Math.Clamp throws when max is below min, which happens if the bar is
      // wider than the screen.
      var x = Math.Clamp(left + (right - left - w) / 2, 8, Math.Max(8, screenW - w - 8));
      Canvas.SetLeft(_bar, x);
      Canvas.SetTop(_bar, y);
    }

    void ApplyPreset(int w, int h)
    {
      // Clamped to this display, never bleeding onto a neighbour.
      var d = Screen.Bounds;
      w = Math.Min(w, d.W); h = Math.Min(h, d.H);
      // Keeps the current selection's origin if it lives on this display; otherwise centres the
      // preset on the display.
      var r = s.Selection is { } sel && s.SelectionScreen == Screen ? sel : new RectI(d.X + (d.W - w) / 2, d.Y + (d.H - h) / 2, w, h);
      // Shifts the box so it fits inside the display. For example, a 1920 × 1080 preset on a 1366
      // × 768 screen is first cut to 1366 × 768 and then pinned at the display origin.
      var x = Math.Clamp(r.X, d.X, d.Right - w); var y = Math.Clamp(r.Y, d.Y, d.Bottom - h);
      s.Selection = new RectI(x, y, w, h);
      s.SelectionScreen = Screen;
      s.Redraw();
    }

    void Down(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      if (e.OriginalSource is DependencyObject src && IsInBar(src)) return;   // let the Record / Cancel buttons take it
      var (x, y) = Real(e);
      switch (s.Mode)
      {
        case RecordMode.Window: if (s.HoverWindow is not null) s.Finish(ForWindow(s.HoverWindow)); break;
        case RecordMode.Screen: s.Finish(ForScreen(Screen)); break;
        default:
          // Double-clicking inside an existing selection records it rather than starting a new
          // drag.
          if (e.ClickCount == 2 && s.Selection is { } dbl && dbl.Contains(x, y)) { s.Confirm(); break; }
          _dragFrom = new((double)x, (double)y);
          // Can only grab handles of a selection we have actually drawn, on this screen.
          if (s.Selection is { } sel && s.SelectionScreen == Screen)
          {
            var (ex, ey) = Edge(sel, x, y);
            _edgeX = ex; _edgeY = ey;
            _dragStart = sel;
            // Edge handles take priority, then the interior (move), and anything else starts a new
            // drag.
            _drag = _edgeX != 0 || _edgeY != 0 ? 3 : sel.Contains(x, y) ? 2 : 1;
          }
          else _drag = 1;
          // A new drag starts as a zero-size selection at the pointer, which Moved grows from
          // _dragFrom.
          if (_drag == 1) { s.Selection = new RectI(x, y, 0, 0); s.SelectionScreen = Screen; }
          // Capture keeps move and up events coming to this pane even when the pointer leaves its
          // surface.
          CaptureMouse();
          s.Redraw();
          break;
      }
    }

    bool IsInBar(DependencyObject d)
    {
      // Walks the visual tree through visuals and the logical tree otherwise, because text
      // elements such as Runs inside the bar's text are not Visuals.
      for (DependencyObject? c = d; c is not null; c = c is Visual or System.Windows.Media.Media3D.Visual3D ? System.Windows.Media.VisualTreeHelper.GetParent(c) : LogicalTreeHelper.GetParent(c))
        if (c == _bar) return true;
      return false;
    }

    (int X, int Y) Edge(RectI r, int x, int y)
    {
      // Grab tolerance is 9 layout units in physical pixels, so 13 at K = 1.5.
      var grab = (int)(9 * K);
      if (x < r.X - grab || x > r.Right + grab || y < r.Y - grab || y > r.Bottom + grab) return (0, 0);
      // When the selection is narrower than twice the grab distance, both edges can match and the
      // left or top edge wins.
      var ex = Math.Abs(x - r.X) <= grab ? -1 : Math.Abs(x - r.Right) <= grab ? 1 : 0;
      var ey = Math.Abs(y - r.Y) <= grab ? -1 : Math.Abs(y - r.Bottom) <= grab ? 1 : 0;
      return (ex, ey);
    }

    void Moved(object sender, System.Windows.Input.MouseEventArgs e)
    {
      var (x, y) = Real(e);
      var screen = Screen.Bounds;
      if (s.Mode == RecordMode.Window)
      {
        // Hit-tests against the window list taken when Pick started and picks the first entry
        // whose bounds contain the pointer. The repaint runs only when the hovered window changes.
        var hovered = s.Windows.FirstOrDefault(w => w.Bounds.Contains(x, y));
        if (hovered != s.HoverWindow) { s.HoverWindow = hovered; s.Redraw(); }
        return;
      }
      if (s.Mode == RecordMode.Screen)
      {
        // The hover screen is shared, so moving onto this pane moves the highlight off the
        // previous one.
        if (s.HoverScreen != Screen) { s.HoverScreen = Screen; s.Redraw(); }
        return;
      }
      if (_drag == 0)
      {
        if (s.Selection is { } sel && s.SelectionScreen == Screen)
          Cursor = Edge(sel, x, y) switch
          {
            (-1, -1) or (1, 1) => Cursors.SizeNWSE,
            (1, -1) or (-1, 1) => Cursors.SizeNESW,
            (not 0, 0) => Cursors.SizeWE,
            (0, not 0) => Cursors.SizeNS,
            _ => sel.Contains(x, y) ? Cursors.SizeAll : Cursors.Cross
          };
        else Cursor = Cursors.Cross;
        return;
      }
      // While captured, the pointer can leave this display; clamping keeps the selection on the
      // display it started on.
      x = Math.Clamp(x, screen.X, screen.Right);
      y = Math.Clamp(y, screen.Y, screen.Bottom);
      if (_drag == 1)
      {
        int sx = (int)_dragFrom.X, sy = (int)_dragFrom.Y;
        // Normalises the rectangle so dragging up or left from the anchor still gives a positive
        // width and height.
        s.Selection = new RectI(Math.Min(sx, x), Math.Min(sy, y), Math.Abs(x - sx), Math.Abs(y - sy));
      }
      else if (_drag == 2)
      {
        // Move keeps the size and clamps the origin so the whole rectangle stays on this display.
        int nx = Math.Clamp(_dragStart.X + x - (int)_dragFrom.X, screen.X, screen.Right - _dragStart.W);
        int ny = Math.Clamp(_dragStart.Y + y - (int)_dragFrom.Y, screen.Y, screen.Bottom - _dragStart.H);
        s.Selection = _dragStart with { X = nx, Y = ny };
      }
      else
      {
        int left = _dragStart.X, top = _dragStart.Y, right = _dragStart.Right, bottom = _dragStart.Bottom;
        // Each dragged edge stops MinSize pixels short of the opposite edge. For example, with
        // right = 500, dragging the left edge to 480 leaves left at 436.
        if (_edgeX < 0) left = Math.Min(x, right - MinSize);
        else if (_edgeX > 0) right = Math.Max(x, left + MinSize);
        if (_edgeY < 0) top = Math.Min(y, bottom - MinSize);
        else if (_edgeY > 0) bottom = Math.Max(y, top + MinSize);
        s.Selection = new RectI(left, top, right - left, bottom - top);
      }
      s.Redraw();
    }

    void Up(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      if (_drag == 0) return;
      _drag = 0;
      ReleaseMouseCapture();
      if (s.Selection is { } r && (r.W < MinSize || r.H < MinSize)) { s.Selection = null; s.SelectionScreen = null; }   // a stray click is not 64×64
      s.Redraw();
    }

    class Surface(Session session, Pane pane) : System.Windows.FrameworkElement
    {
      static System.Windows.Media.Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

      static readonly System.Windows.Media.Brush Dim = Frozen(Color.FromArgb(112, 0, 0, 0));
      static readonly System.Windows.Media.Brush Light = Frozen(Color.FromArgb(48, 0, 0, 0));
      static readonly Typeface Face = new("Segoe UI");

      protected override void OnRender(DrawingContext dc)
      {
        var k = pane.K;
        var w = ActualWidth; var h = ActualHeight;
        var screen = pane.Screen.Bounds;
        // Converts virtual-desktop pixels to this pane's layout units, the inverse of Real.
        Rect Local(RectI x) => new((x.X - screen.X) / k, (x.Y - screen.Y) / k, x.W / k, x.H / k);
        // Region mode highlights the selection only on its own display. Window mode highlights the
        // hovered window clipped to this display. Screen mode highlights the whole display when
        // the pointer is over this pane.
        var highlight = session.Mode switch
        {
          RecordMode.Region => session.SelectionScreen == pane.Screen ? session.Selection : null,
          RecordMode.Window => session.HoverWindow is { } hover ? hover.Bounds.Intersect(screen) is { Empty: false } v ? v : null : null,
          _ => session.HoverScreen == pane.Screen ? screen : null
        };
        if (highlight is not { W: > 0, H: > 0 } r)
        {
          // With nothing highlighted here, the pane is dimmed darker if a region selection exists
          // on another display, and lighter otherwise.
          dc.DrawRectangle(session.Mode == RecordMode.Region && session.Selection is not null ? Dim : Light, null, new Rect(0, 0, w, h));
          if (session.Mode != RecordMode.Region || session.Selection is null)
            Label(dc, session.Mode switch { RecordMode.Region => "Drag to choose the area to record.   Esc to cancel",
                                            RecordMode.Window => "Click the window to record.   Esc to cancel",
                                            _ => $"Screen {pane.Screen.Number}: click to record this screen.   Esc to cancel" },
                  w / 2, h / 2, 17, plate: true);
          return;
        }
        var sel = Local(r);

        // The four bands around the selection leave it undimmed. Math.Max keeps the sizes
        // non-negative, which Rect requires.
        dc.DrawRectangle(Dim, null, new Rect(0, 0, w, Math.Max(0, sel.Top)));
        dc.DrawRectangle(Dim, null, new Rect(0, sel.Bottom, w, Math.Max(0, h - sel.Bottom)));
        dc.DrawRectangle(Dim, null, new Rect(0, sel.Top, Math.Max(0, sel.Left), sel.Height));
        dc.DrawRectangle(Dim, null, new Rect(sel.Right, sel.Top, Math.Max(0, w - sel.Right), sel.Height));
        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)), null, sel);   // hit-testable

        var pen = new System.Windows.Media.Pen(Kit.Accent, 2);
        // The border is drawn one unit outside the selection so it does not cover captured pixels.
        dc.DrawRectangle(null, pen, new Rect(sel.X - 1, sel.Y - 1, sel.Width + 2, sel.Height + 2));

        if (session.Mode == RecordMode.Region)
        {
          // Eight handles at the corners and edge midpoints, as fractions of the selection's width
          // and height.
          foreach (var (hx, hy) in new[] { (0.0, 0.0), (0.5, 0), (1.0, 0), (0, 0.5), (1.0, 0.5), (0.0, 1.0), (0.5, 1.0), (1.0, 1.0) })
            dc.DrawRectangle(Brushes.White, new System.Windows.Media.Pen(Kit.Accent, 1.5), new Rect(sel.X + sel.Width * hx - 4.5, sel.Y + sel.Height * hy - 4.5, 9, 9));
          // The live size during a drag is the raw size, not the even-rounded one shown in the
          // bar.
          if (pane._drag != 0) Label(dc, $"{r.W} × {r.H}", sel.X + sel.Width / 2, sel.Y + sel.Height / 2, 15, true);
        }
        else if (session.Mode == RecordMode.Window && session.HoverWindow is { } hw)
        {
          Label(dc, $"{(hw.Title == "" ? "Window" : hw.Title)}   {hw.Bounds.W} × {hw.Bounds.H}", sel.X + sel.Width / 2, sel.Y + sel.Height / 2, 15, true);
        }
        else if (session.Mode == RecordMode.Screen)
        {
          Label(dc, $"Screen {pane.Screen.Number}   {screen.W} × {screen.H}   click to record", w / 2, h / 2, 20, true);
        }
      }

      void Label(DrawingContext dc, string text, double cx, double cy, double size, bool plate)
      {
        if (text.Length > 90) text = text[..90] + "…";
        var ft = new System.Windows.Media.FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Face, size, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // Centres the label on cx but keeps it 12 units from both pane edges. Math.Max prevents an
        // inverted clamp range for very wide text.
        var x = Math.Clamp(cx - ft.Width / 2, 12, Math.Max(12, ActualWidth - ft.Width - 12));
        var y = cy - ft.Height / 2;
        if (plate)
          dc.DrawRoundedRectangle(Frozen(Color.FromArgb(216, 25, 29, 40)), null, new Rect(x - 12, y - 6, ft.Width + 24, ft.Height + 12), 8, 8);
        dc.DrawText(ft, new System.Windows.Point(x, y));
      }
    }
  }
}

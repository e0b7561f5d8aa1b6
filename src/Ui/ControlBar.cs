/*
 * Builds the recording control bar: a row of status text and three clickable buttons that raise
 * PauseClicked, StopClicked or DiscardClicked and leave the actual work to subscribers. The owner
 * calls PlaceNear to put the bar beside the recorded region, then calls Update repeatedly with the
 * recorder's state and stats to refresh the time, size, pause glyph, blinking dot and microphone
 * badge. Discarding takes two clicks within four seconds. Discard arms this by setting
 * _discardArmed, and Update hides the prompt once that window has passed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Reel.Capture;
using Reel.Core;

namespace Reel.Ui
{
    /// <summary>The small floating control panel shown during a recording.</summary>
    public sealed class ControlBar : Floating
    {
        private readonly Ellipse _dot;
        /// <summary>
        /// _note is one line under the row, used for both the discard prompt and the saving
        /// message.
        /// </summary>
        private readonly TextBlock _time, _size, _note, _mic, _micText, _pauseGlyph;
        private readonly Border _discard;
        private readonly StackPanel _micBox;
        /// <summary>
        /// Time of the arming click. Its default is DateTime.MinValue, so the first click always
        /// arms rather than discards.
        /// </summary>
        private DateTime _discardArmed;

        public event Action PauseClicked, StopClicked, DiscardClicked;

        public ControlBar() : base(clickThrough: false, hideFromCapture: true)
        {
            _dot = new Ellipse {Width = 10, Height = 10, Fill = Brushes.Red, VerticalAlignment = VerticalAlignment.Center};
            _time = Text("0:00", 15, true);
            _size = Text("0 MB", 12.5, false);
            _note = Text("", 12, false);
            _mic = new TextBlock
            {
                Text = "\uE720", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 15,
                Foreground = new SolidColorBrush(Color.FromRgb(255, 91, 91)),
                VerticalAlignment = VerticalAlignment.Center, ToolTip = "The microphone is being recorded",
            };
            _micText = Text("MIC ON", 10.5, true);
            SizeToContent = SizeToContent.WidthAndHeight;
            _micText.Foreground = _mic.Foreground;
            _micText.Margin = new Thickness(4, 0, 0, 0);
            _size.Foreground = new SolidColorBrush(Color.FromRgb(184, 191, 208));
            _note.Foreground = _size.Foreground;
            _note.Visibility = Visibility.Collapsed;
            // Minimum widths keep the buttons from shifting sideways as the time and size text
            // change length.
            _time.MinWidth = 46;
            _time.Margin = new Thickness(9, 0, 12, 0);
            _size.MinWidth = 58;

            // The pause button's glyph block is kept so Update can swap its glyph between paused
            // and running.
            var pause = Button("\uE769", "Pause or resume", null, () => PauseClicked?.Invoke(), out _pauseGlyph);
            var stop = Button("\uE71A", "Stop and save", new SolidColorBrush(Color.FromRgb(229, 58, 52)),
                () => StopClicked?.Invoke(), out _);
            _discard = Button("\uE74D", "Discard this recording", null, Discard, out _);

            _micBox = new StackPanel
            {
                Orientation = Orientation.Horizontal, Margin = new Thickness(4, 0, 8, 0),
                Children = {_mic, _micText},
            };
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children = {_dot, _time, _size, _micBox, pause, stop, _discard},
            };
            var stack = new StackPanel { Children = {row, _note} };
            _note.Margin = new Thickness(0, 6, 0, 0);

            Content = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(25, 29, 40)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(58, 65, 87)), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 9, 10, 9),
                Child = stack,
            };

            // Corners are rounded again on load and after every size change, because SizeToContent
            // resizes the window whenever the text or note changes.
            SizeChanged += (_, _) => RoundCorners(12);
            Loaded += (_, _) => RoundCorners(12);
            // Dragging anywhere on the bar moves the window. DragMove throws if the left button is
            // no longer down, and that exception is swallowed.
            MouseLeftButtonDown += (_, _) => { try { DragMove(); } catch { } };
        }

        private static TextBlock Text(string text, double size, bool bold) => new TextBlock
        {
            Text = text, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center,
        };

        /// <summary>
        /// Makes a 34 by 30 button around a glyph, using a dark grey fill when back is null. The
        /// glyph block is returned through the out parameter so the caller can change it later.
        /// </summary>
        private Border Button(string glyph, string tip, Brush? back, Action click, out TextBlock glyphBlock)
        {
            glyphBlock = new TextBlock
            {
                Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 14,
                Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var b = new Border
            {
                Width = 34, Height = 30, CornerRadius = new CornerRadius(7),
                Background = back ?? new SolidColorBrush(Color.FromRgb(45, 51, 69)),
                Child = glyphBlock, Cursor = Cursors.Hand, ToolTip = tip, Margin = new Thickness(6, 0, 0, 0),
            };
            b.MouseEnter += (_, _) => b.Opacity = 0.8;
            b.MouseLeave += (_, _) => b.Opacity = 1;
            // Marking the press handled keeps the window's DragMove handler from running on a
            // button, so the release still reaches the button and runs click.
            b.MouseLeftButtonDown += (_, e) => e.Handled = true;
            b.MouseLeftButtonUp += (_, e) => { e.Handled = true; click(); };
            return b;
        }

        /// <summary>
        /// A first click, or any click more than four seconds after arming, shows the prompt and
        /// arms. A click within four seconds raises DiscardClicked. The arm time is not reset after
        /// firing, so further clicks inside the same window raise it again.
        /// </summary>
        private void Discard()
        {
            if ((DateTime.Now - _discardArmed).TotalSeconds < 4)
            {
                DiscardClicked?.Invoke();
                return;
            }
            _discardArmed = DateTime.Now;
            _note.Text = "Click the bin again to discard this recording.";
            _note.Visibility = Visibility.Visible;
        }

        /// <summary>Place the bar under the selected area, flipping above it if there is no room below.</summary>
        public void PlaceNear(RectI region)
        {
            var b = Px.Bounds(this);
            var work = Native.ScreenAt(region.X + region.W / 2, region.Y + region.H / 2).Work;
            // Centres the bar on the region and clamps it into the work area of the screen under
            // the region's centre. Math.Max keeps the upper bound at least work.X, so Clamp does
            // not throw when the bar is wider than the work area.
            int x = Math.Clamp(region.X + (region.W - b.W) / 2, work.X, Math.Max(work.X, work.Right - b.W));
            // Tries below the region with an 8 pixel gap, then above it, and otherwise 8 pixels up
            // from the work area's bottom. For example, with region.Bottom 900, bar height 50 and
            // work.Bottom 1040, 900 + 8 + 50 = 958 fits, so y is 908.
            int y = region.Bottom + 8 + b.H <= work.Bottom ? region.Bottom + 8
                : region.Y - 8 - b.H >= work.Y ? region.Y - 8 - b.H : work.Bottom - b.H - 8;
            Px.Move(this, x, y);
        }

        public void Update(RecState state, RecorderStats s)
        {
            bool paused = state == RecState.Paused;
            bool saving = state == RecState.Finishing;
            _time.Text = Fmt.Clock(s.Seconds);
            _size.Text = Fmt.Size(s.Bytes);
            _pauseGlyph.Text = paused ? "\uE768" : "\uE769";
            _dot.Fill = paused ? new SolidColorBrush(Color.FromRgb(240, 180, 41)) : Brushes.Red;
            // While recording, the dot is fully opaque in the first 600 ms of each clock second
            // and 0.25 otherwise, so a call at 750 ms dims it. Paused and saving keep it solid.
            _dot.Opacity = paused || saving || DateTime.Now.Millisecond < 600 ? 1 : 0.25;
            _micBox.Visibility = s.MicLive ? Visibility.Visible : Visibility.Collapsed;

            if (saving)
            {
                _note.Text = "Saving…";
                _note.Visibility = Visibility.Visible;
            }
            else if (_note.Visibility == Visibility.Visible && (DateTime.Now - _discardArmed).TotalSeconds >= 4)
            {
                _note.Visibility = Visibility.Collapsed;
            }
        }
    }
}

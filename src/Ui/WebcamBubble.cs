/*
 * Shows a camera feed in a movable, resizable window inside the recorded area, either round or
 * 4:3, and reports its size and position through Changed. Position is held as fractions from 0 to
 * 1 of the free room left inside the area after a margin. Arrange turns fractions into pixels,
 * while Report and the wheel handler turn pixels back into fractions using the same margin
 * formula. Frames from the CameraFeed are copied and handed to the UI thread one at a time, and
 * the feed is disposed when the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Reel.Capture;
using Reel.Core;

namespace Reel.Ui
{
    /// <summary>A live camera view the user can move and resize before and during a recording.</summary>
    public sealed class WebcamBubble : Floating
    {
        public event Action<int, double, double>? Changed;   // size in pixels, and the position as fractions of the area
        private readonly CameraFeed _feed;
        private readonly bool _round;
        private readonly Image _image = new Image { Stretch = Stretch.UniformToFill };
        private readonly TextBlock _message = new TextBlock
        {
            Foreground = Brushes.White, FontSize = 12, TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12),
        };
        private readonly Border _shape = new Border { Background = new SolidColorBrush(Color.FromRgb(25, 29, 40)), ClipToBounds = true };
        private WriteableBitmap? _bitmap;
        private RectI _area;
        private int _size;
        /// <summary>
        /// True while a frame is queued for the UI thread. Frames that arrive meanwhile are
        /// dropped.
        /// </summary>
        private bool _pending;

        /// <param name="area">The recorded area.</param>
        public WebcamBubble(Settings cfg, RectI area) : base(clickThrough: false, hideFromCapture: false)
        {
            _area = area;
            _round = cfg.WebcamRound;
            // Size is kept between 96 and two thirds of the area's shorter side. Math.Max stops
            // that upper bound falling below 96, which would make Clamp throw. For a 1920 by 1080
            // area the limit is 720.
            _size = Math.Clamp(cfg.WebcamSize, 96, Math.Max(96, Math.Min(area.W, area.H) * 2 / 3));

            _shape.Child = new Grid { Children = { _message, _image } };
            Content = _shape;
            Cursor = Cursors.SizeAll;
            ToolTip = "Drag to move. Turn the mouse wheel to resize.";

            _feed = new CameraFeed(cfg.CameraId);
            if (_feed.Error != null)
            {
                _message.Text = "The camera could not be opened.";
            }
            _feed.Frame += OnFrame;

            Loaded += (_, _) => Arrange(cfg.WebcamX, cfg.WebcamY);
            MouseLeftButtonDown += (_, _) =>
            {
                // DragMove returns when the button is released, so Report then sends the final
                // position.
                try { DragMove(); } catch { }
                Report();
            };
            MouseWheel += (_, e) =>
            {
                var here = Px.Bounds(this);
                // The fractions leave out the margin, as Report and Arrange do, so the bubble
                // resizes in place.
                int margin = Math.Max(12, Math.Min(_area.W, _area.H) / 40);
                double fx = Fraction(here.X - _area.X - margin, _area.W - here.W - 2 * margin);
                double fy = Fraction(here.Y - _area.Y - margin, _area.H - here.H - 2 * margin);
                // Each wheel event changes the width by 24 pixels, within the same bounds as the
                // constructor uses.
                _size = Math.Clamp(_size + (e.Delta > 0 ? 24 : -24), 96, Math.Max(96, Math.Min(_area.W, _area.H) * 2 / 3));
                Arrange(fx, fy);
                Report();
            };
            Closed += (_, _) => _feed.Dispose();
        }

        /// <summary>
        /// A room of zero or less, which happens when the bubble fills the area, maps to 1.
        /// </summary>
        private static double Fraction(int offset, int room) => room > 0 ? Math.Clamp((double)offset / room, 0, 1) : 1;

        /// <summary>
        /// Round bubbles are square and others are 4:3, so a width of 320 gives a height of 240.
        /// </summary>
        private int HeightFor(int width) => _round ? width : width * 3 / 4;

        /// <summary>Place the bubble, keeping a small margin inside the area, from saved fractions.</summary>
        private void Arrange(double fx, double fy)
        {
            int width = _size, height = HeightFor(width);
            // The margin is a fortieth of the shorter side but at least 12, so 27 for a side of
            // 1080. Negative room is treated as 0, which puts the bubble at the margin.
            int margin = Math.Max(12, Math.Min(_area.W, _area.H) / 40);
            int roomX = _area.W - width - 2 * margin, roomY = _area.H - height - 2 * margin;
            Px.Place(this, new RectI(_area.X + margin + (int)(Math.Max(0, roomX) * fx),
                _area.Y + margin + (int)(Math.Max(0, roomY) * fy), width, height), true);

            // The pixel size is divided by Px.Scale before being used for the border's clip and
            // corner radius, which are in WPF layout units.
            double scale = Px.Scale(this);
            _shape.CornerRadius = new CornerRadius(_round ? width / scale / 2 : 10);
            _shape.Clip = _round
                ? new EllipseGeometry(new Point(width / scale / 2, height / scale / 2), width / scale / 2, height / scale / 2)
                : new RectangleGeometry(new Rect(0, 0, width / scale, height / scale), 10, 10);
        }

        /// <summary>Report the position as fractions of the area, and the size.</summary>
        private void Report()
        {
            var here = Px.Bounds(this);
            int margin = Math.Max(12, Math.Min(_area.W, _area.H) / 40);
            Changed?.Invoke(_size, Fraction(here.X - _area.X - margin, _area.W - here.W - 2 * margin),
                Fraction(here.Y - _area.Y - margin, _area.H - here.H - 2 * margin));
        }

        /// <summary>Move with the recorded area when it moves during the recording.</summary>
        public void Follow(RectI area)
        {
            if (area == _area)
            {
                return;
            }
            var here = Px.Bounds(this);
            // Shifts the window by the area's offset so it keeps its place relative to the area.
            Px.Move(this, here.X + area.X - _area.X, here.Y + area.Y - _area.Y);
            _area = area;
        }

        private void OnFrame(byte[] pixels, int w, int h)
        {
            if (_pending)
            {
                return;
            }
            _pending = true;
            // The queued update reads this copy, so it does not depend on the caller's array once
            // OnFrame returns.
            byte[] copy = (byte[])pixels.Clone();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _pending = false;
                if (!IsLoaded)
                {
                    return;
                }
                // The bitmap is rebuilt whenever the frame size changes, with a stride of four
                // bytes per pixel for Bgr32, and the first frame hides the message text.
                if (_bitmap == null || _bitmap.PixelWidth != w || _bitmap.PixelHeight != h)
                {
                    _bitmap = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgr32, null);
                    _image.Source = _bitmap;
                    _message.Visibility = Visibility.Collapsed;
                }
                _bitmap.WritePixels(new Int32Rect(0, 0, w, h), copy, w * 4, 0);
            }));
        }
    }
}

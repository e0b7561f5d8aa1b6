using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Reel.Core;

namespace Reel.Ui
{
    /// <summary>
    /// A borderless floating window. The whole client of these windows is passive
    /// overlay content; these flags are what stop a full-screen capture from including
    /// them (ghost-UI prevention).
    /// </summary>
    public abstract class Floating : Window
    {
        /// <summary>True once the window is kept out of captures; false where that could not
        /// be done (old Windows, blocked policy). The caller decides what that means for its guarantee.</summary>
        public bool Hidden { get; private set; }

        protected Floating(bool clickThrough, bool hideFromCapture)
        {
            WindowStyle = WindowStyle.None;
            // See Px.HideFromCapture: DWM captures a layered window black even when it
            // excludes it, so a window that must stay out of the video cannot be
            // transparent.
            AllowsTransparency = !hideFromCapture;
            // A capture-hidden window cannot be transparent, so it gets an opaque dark background
            // instead.
            Background = hideFromCapture ? new SolidColorBrush(Color.FromRgb(25, 29, 40)) : Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            WindowStartupLocation = WindowStartupLocation.Manual;
            FontFamily = new FontFamily("Segoe UI");
            UseLayoutRounding = true;
            Title = "Reel";

            SourceInitialized += (_, _) =>
            {
                // Click-through is applied only to windows that are not capture-hidden.
                Px.Passive(this, clickThrough && !hideFromCapture);
                // Exclusion can only be requested once the window has a handle, hence
                // SourceInitialized.
                if (hideFromCapture) Hidden = Px.HideFromCapture(this);
            };
        }

        /// <summary>Give the window rounded corners through its region. Call after the size is set.</summary>
        protected void RoundCorners(double radius)
        {
            // Bounds are in device pixels, so the DIP radius is scaled. CreateRoundRectRgn takes
            // the corner ellipse's diameter, hence the factor of 2. For example, radius 8 at 150%
            // gives d = 24. The region is one pixel larger on each axis because its right and
            // bottom edges are exclusive.
            var r = Px.Bounds(this);
            if (r.W <= 0 || r.H <= 0) return;
            int d = (int)(radius * Px.Scale(this) * 2);
            Native.SetWindowRgn(Px.Handle(this), Native.CreateRoundRectRgn(0, 0, r.W + 1, r.H + 1, d, d), true);
        }
    }

    /// <summary>The 3-2-1 countdown. A passive window, so every overlay draws during a countdown.</summary>
    public sealed class Countdown : Floating
    {
        readonly TextBlock _digit;

        Countdown() : base(true, false)
        {
            _digit = new TextBlock
            {
                FontSize = 96, FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Width = Height = 220;
            Content = new Grid
            {
                Children =
                {
                    new Ellipse
                    {
                        Fill = new SolidColorBrush(Color.FromArgb(208, 25, 29, 40)),
                        Stroke = Kit.Accent, StrokeThickness = 5, Margin = new Thickness(10)
                    },
                    _digit
                }
            };
        }

        /// <summary>Count down over the picked region, centred on it.</summary>
        public static async Task<bool> Run(RectI area, int seconds, CancellationToken cancel)
        {
            var w = new Countdown();
            // The window is shown before measuring, so that it has a handle and real device-pixel
            // bounds to centre with.
            w.Show();
            var r = Px.Bounds(w);
            // Centred in device pixels. For example, a 1920-wide area at X 0 and a 330-pixel
            // window give X 795.
            Px.Move(w,
                area.X + (area.W - r.W) / 2,
                area.Y + (area.H - r.H) / 2);
            try
            {
                // For 3 this shows 3, 2, 1 for about a second each. Zero or fewer seconds shows no
                // digit and returns true at once.
                for (int i = seconds; i >= 1; i--)
                {
                    w._digit.Text = i.ToString();
                    await Task.Delay(1000, cancel);
                }
            }
            catch (TaskCanceledException) { return false; }
            finally { w.Close(); }
            await Task.Delay(120); // let the window go before recording hides Reel itself
            return true;
        }
    }

    /// <summary>
    /// The recording outline, as four strips around the area. It is capture-hidden,
    /// passive and a little larger than the capture rect, so the video never shows it
    /// and the edges stay crisp.
    /// </summary>
    public sealed class RegionFrame
    {
        const int Gap = 2, Thick = 3;
        readonly List<Strip> _strips = new();

        public RegionFrame(RectI r)
        {
            // The top and bottom strips span the full padded width, corners included. The side
            // strips fill only the height between them. For example, r = (100,100,400,300) gives a
            // top strip at (95,95,410,3), leaving rows 98 and 99 as the gap above the area.
            int pad = Gap + Thick;
            _strips.Add(new Strip(new RectI(r.X - pad, r.Y - pad, r.W + 2 * pad, Thick)));
            _strips.Add(new Strip(new RectI(r.X - pad, r.Bottom + Gap, r.W + 2 * pad, Thick)));
            // Side strips start Gap above the area and are H + 2·Gap tall, so they meet the inner
            // edges of the top and bottom strips.
            _strips.Add(new Strip(new RectI(r.X - pad, r.Y - Gap, Thick, r.H + 2 * Gap)));
            _strips.Add(new Strip(new RectI(r.Right + Gap, r.Y - Gap, Thick, r.H + 2 * Gap)));
        }

        public void Show() { foreach (var s in _strips) s.Show(); }
        public void Close() { foreach (var s in _strips) s.Close(); }

        sealed class Strip : Floating
        {
            /// <summary>
            /// Each strip is hidden from capture rather than click-through, because Floating
            /// disables click-through for hidden windows. IsHitTestVisible is false so WPF itself
            /// ignores the mouse over it.
            /// </summary>
            public Strip(RectI place) : base(false, true)
            {
                Background = Kit.Accent;
                IsHitTestVisible = false;
                // The placement is applied once the handle exists and again on Loaded, so WPF's
                // own sizing of the window does not leave it off the intended rectangle.
                SourceInitialized += (_, _) => Px.Place(this, place, true);
                Loaded += (_, _) => Px.Place(this, place, true);
            }
        }
    }
}

/*
 * Shows recently pressed key combinations as one line of large text, keeping at most three entries
 * from the last 1.5 seconds. Each Show call restarts the hide timer, so the overlay disappears and
 * its list is cleared 1.5 seconds after the last call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Reel.Core;

namespace Reel.Ui
{
    /// <summary>Recent shortcuts, shown near the bottom of the recorded area.</summary>
    public sealed class KeyOverlay : Floating
    {
        private readonly TextBlock _text;
        private readonly DispatcherTimer _hide = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        private readonly List<(string Text, DateTime At)> _recent = new List<(string, DateTime)>();

        public KeyOverlay() : base(clickThrough: true, hideFromCapture: false)
        {
            _text = new TextBlock { FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White };
            SizeToContent = SizeToContent.WidthAndHeight;
            Content = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(230, 25, 29, 40)), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(18, 9, 18, 10), Margin = new Thickness(4), Child = _text,
            };
            _hide.Tick += (_, _) => { _hide.Stop(); _recent.Clear(); Hide(); };
        }

        /// <summary>Show a key combination for a moment, centred near the bottom of <paramref name="area"/>.</summary>
        public void Show(string text, RectI area)
        {
            var now = DateTime.Now;
            // Drops entries older than 1.5 s, then trims from the front so only the three newest
            // remain.
            _recent.RemoveAll(r => (now - r.At).TotalSeconds > 1.5);
            _recent.Add((text, now));
            while (_recent.Count > 3)
            {
                _recent.RemoveAt(0);
            }

            _text.Text = string.Join("     ", _recent.Select(r => r.Text));
            if (!IsVisible)
            {
                Show();
            }
            // Layout is forced before reading the bounds so the width reflects the new text.
            UpdateLayout();
            var b = Px.Bounds(this);
            // Centres the overlay horizontally and lifts its bottom edge max(24, H/12) above the
            // area's bottom. For an area 1080 high that is 90 pixels.
            Px.Move(this, area.X + (area.W - b.W) / 2, area.Bottom - b.H - Math.Max(24, area.H / 12));
            _hide.Stop();
            _hide.Start();
        }
    }
}

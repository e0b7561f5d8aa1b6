using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Reel.Ui;

/// <summary>A slider from 0 to Maximum that reports every move, dragging included.</summary>
public sealed class SlideBar : Slider
{
    public event Action<double>? Changed;

    public SlideBar(double width)
    {
        Width = width;
        VerticalAlignment = VerticalAlignment.Center;
        // A click on the track goes to that point, not a large step that could overshoot a short range.
        IsMoveToPointEnabled = true;
    }

    protected override void OnValueChanged(double oldValue, double newValue)
    {
        base.OnValueChanged(oldValue, newValue);
        Changed?.Invoke(newValue);
    }
}

/// <summary>A flat bar filled to a percentage: sound levels and export progress.</summary>
public sealed class Meter : FrameworkElement
{
    double _percent;
    Brush _fill = Kit.Accent;

    public Meter(double height) => Height = height;

    public void Set(double percent, Brush? brush = null)
    {
        _percent = Math.Clamp(percent, 0, 100);
        _fill = brush ?? Kit.Accent;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double r = ActualHeight / 2;
        dc.DrawRoundedRectangle(Kit.Panel2, null, new Rect(0, 0, ActualWidth, ActualHeight), r, r);
        if (_percent > 0) dc.DrawRoundedRectangle(_fill, null, new Rect(0, 0, ActualWidth * _percent / 100, ActualHeight), r, r);
    }
}

/// <summary>A drop-down list of options, each in its own colour where one is given.</summary>
public sealed class Picker : ComboBox
{
    bool _setting;
    /// <summary>The person chose the option at this index.</summary>
    public event Action<int>? Picked;

    public Picker(double width)
    {
        Width = width;
        VerticalAlignment = VerticalAlignment.Center;
    }

    /// <summary>Replaces the options; <paramref name="selected"/> -1 shows none chosen.</summary>
    public void SetOptions(IEnumerable<(string Text, Brush? Brush)> options, int selected)
    {
        // Filling the list is not a choice, so it raises no Picked.
        _setting = true;
        try
        {
            Items.Clear();
            foreach (var (text, brush) in options)
            {
                var item = new ComboBoxItem { Content = text };
                if (brush != null) item.Foreground = brush;
                Items.Add(item);
            }
            SelectedIndex = selected;
        }
        finally { _setting = false; }
    }

    protected override void OnSelectionChanged(SelectionChangedEventArgs e)
    {
        base.OnSelectionChanged(e);
        if (!_setting && SelectedIndex >= 0) Picked?.Invoke(SelectedIndex);
    }
}

public static class Pictures
{
    /// <summary>A recording's stored JPEG thumbnail at the given size; an empty box when it has none.</summary>
    public static Border Thumb(byte[]? jpeg, double width, double height)
    {
        var box = new Border { Width = width, Height = height, Background = Kit.Panel2, Clip = new RectangleGeometry(new Rect(0, 0, width, height), 6, 6) };
        if (jpeg is not { Length: > 0 }) return box;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = new MemoryStream(jpeg);
            // Decoded at once, so nothing keeps the stream, and frozen like any finished picture.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            box.Child = new Image { Source = image, Stretch = Stretch.UniformToFill };
        }
        // A damaged thumbnail leaves the empty box; the recording itself is unaffected.
        catch (Exception) { }
        return box;
    }
}

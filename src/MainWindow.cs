/*
 * Builds the app's single window: a sidebar of navigation radio buttons and a licence label, and a
 * scrolling column that holds only the current page. Add registers each page under a key together
 * with its button. Checking a button calls Show, and Go either checks the button or re-shows a
 * page that is already checked. While Licensing.Full is false, ShowLicence collapses every button
 * except Licence, and Go and Show redirect to it. Tick refreshes the status dot, relabels the
 * licence label when the licence changes, and passes the tick on to the current page.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Mint.Client;
using Reel.Capture;
using Reel.Core;
using Reel.Ui;

namespace Reel;

// The one window: a fixed sidebar with the nav and a scrolling column with the current page.
// The recorder lives on App, so closing the window leaves a recording going.
public sealed class MainWindow : Window
{
    /// <summary>
    /// _pages and _nav are filled together by Add with the same keys. Show and ShowLicence index
    /// _pages["Licence"] directly, so that key must always be registered.
    /// </summary>
    readonly Dictionary<string, PageBase> _pages = new();
    readonly Dictionary<string, RadioButton> _nav = new();
    readonly ScrollViewer _scroll = new()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Padding = new Thickness(26, 0, 14, 0)
    };
    readonly TextBlock _title = Kit.T("", 22, bold: true);
    readonly TextBlock _status = Kit.T("Ready", 12, Kit.Dim, false, true);
    readonly TextBlock _licence = Kit.T("", 12, Kit.Dim, bold: true);
    readonly System.Windows.Shapes.Ellipse _statusDot = Kit.Dot(Kit.Grey, 9);
    /// <summary>
    /// Stays null until the first Show, which is why ShowLicence and Tick guard against null.
    /// </summary>
    PageBase? _current;
    /// <summary>
    /// While this is false, the Closing handler cancels the close and only hides the window.
    /// </summary>
    public bool Quitting;

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    public MainWindow()
    {
        Title = "Reel";
        Width = 1120; Height = 800; MinWidth = 940; MinHeight = 600;
        Background = Kit.Bg;
        FontFamily = new FontFamily("Segoe UI");
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;
        // Display formatting snaps text to whole pixels.
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        // These calls must come before the sidebar is built from _nav, and before Go is handed
        // out, because Go looks keys up in _nav.
        Add("Record", "\uE7C8", new RecordPage());
        Add("Library", "\uE8B2", new LibraryPage());
        Add("Settings", "\uE713", new SettingsPage());
        Add("Licence", "\uE8D7", new LicencePage());
        Kit.Navigate = Go;

        var sidebar = new StackPanel();
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(22, 22, 0, 22) };
        brand.Children.Add(Logo());
        var name = Kit.T("Reel", 19, bold: true);
        name.Margin = new Thickness(11, 0, 0, 0);
        name.VerticalAlignment = VerticalAlignment.Center;
        brand.Children.Add(name);
        foreach (var b in _nav.Values) sidebar.Children.Add(b);

        var footer = new DockPanel { Margin = new Thickness(22, 12, 14, 18) };
        _statusDot.VerticalAlignment = VerticalAlignment.Top;
        _statusDot.Margin = new Thickness(0, 4, 9, 0);
        DockPanel.SetDock(_statusDot, Dock.Left);
        footer.Children.Add(_statusDot);
        footer.Children.Add(_status);

        _licence.Margin = new Thickness(22, 0, 14, 0);
        _licence.Cursor = Cursors.Hand;
        _licence.MouseLeftButtonUp += (_, _) => Go("Licence");
        Licensing.Changed += ShowLicence;

        // The bottom docks stack in order: footer is added first, so it sits lowest, with the
        // licence label just above it. The sidebar, added last, fills the remaining space.
        var nav = new DockPanel { Background = Kit.Side };
        DockPanel.SetDock(brand, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        DockPanel.SetDock(_licence, Dock.Bottom);
        nav.Children.Add(brand);
        nav.Children.Add(footer);
        nav.Children.Add(_licence);
        nav.Children.Add(sidebar);

        var pane = new DockPanel { Margin = new Thickness(26, 22, 26, 16) };
        pane.Children.Add(_title);
        var column = new DockPanel();
        DockPanel.SetDock(pane, Dock.Top);
        column.Children.Add(pane);
        column.Children.Add(_scroll);

        var root = new Grid { Background = Kit.Bg };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(212) });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        // The rule has no Grid.SetColumn call, so it stays in column 0. Aligned right, it draws a
        // 1-pixel line along the sidebar's edge.
        var rule = new Border { Width = 1, Background = Kit.Line, HorizontalAlignment = HorizontalAlignment.Right };
        root.Children.Add(nav);
        root.Children.Add(rule);
        Grid.SetColumn(column, 1);
        root.Children.Add(column);
        Content = root;

        // Until the licence allows running, Licence is the only page.
        ShowLicence();
        // Checking the button fires Checked, which calls Show, so this line puts the first page in
        // place. ShowLicence above runs while _current is still null, so it only sets the label
        // and button visibility.
        _nav[Licensing.Full ? "Record" : "Licence"].IsChecked = true;

        SourceInitialized += (_, _) => TitleBar();
        Kit.ThemeChanged += TitleBar;
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) _current?.Shown();
            else _current?.Hidden();
        };
        Closing += (_, e) =>
        {
            if (Quitting) return;
            // X hides, so a recording keeps going.
            e.Cancel = true;
            Hide();
        };
        // If the icon cannot be extracted, the window keeps its default icon.
        try { using var ico = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!); if (ico != null) Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(ico.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()); }
        catch { }
    }

    static UIElement Logo()
    {
        var image = new System.Windows.Controls.Image
        {
            Width = 26, Height = 26, Source = new BitmapImage(new Uri("pack://application:,,,/Assets/logo.png"))
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        return image;
    }

    // Updated from Tick too, so a trial ticking down or a licence that fell into grace says so without a restart.
    void ShowLicence()
    {
        var s = Licensing.Status;
        // ShortLabel never adds the arrow. A blocked state reads, for example, "Trial ended  ›".
        _licence.Text = Licensing.ShortLabel(s) + (s.CanRun ? "" : "  ›");
        // Licensed is shown dim. A state that can still run without a full licence, such as a
        // trial or grace, uses the accent colour. A blocked state uses Watch.
        _licence.Foreground = s.State == LicenceState.Licensed ? Kit.Dim : s.CanRun ? Kit.Accent : Kit.Watch;
        foreach (var (key, b) in _nav) if (key != "Licence") b.Visibility = s.CanRun ? Visibility.Visible : Visibility.Collapsed;
        // The title is refreshed even when the page stays the same, because TitleFor depends on
        // the licence state.
        if (!s.CanRun && _current != null && _current != _pages["Licence"]) Go("Licence");
        else if (_current != null) _title.Text = TitleFor(_current);
    }

    public IEnumerable<string> PageKeys => Licensing.Full ? _pages.Keys : new[] { "Licence" };

    public void Go(string key)
    {
        if (!Licensing.Full) key = "Licence";
        if (!_nav.TryGetValue(key, out var b)) return;
        // Setting IsChecked to true on a button that is already checked raises no Checked event,
        // so Show is called directly instead.
        if (b.IsChecked == true) Show(key); else b.IsChecked = true;
    }

    // The page's title, except before the licence gate: the window-wide view titles itself "Licence needed" rather than "Library".
    static string TitleFor(PageBase page) => Licensing.Full ? page.Title : (Licensing.Status.State == LicenceState.TrialEnded ? "Trial ended" : "Licence needed");

    void Show(string key)
    {
        // Show is also reached from any button's Checked handler. Here it re-checks Licence
        // instead, and that button's own handler then calls Show("Licence").
        if (!Licensing.Full && key != "Licence") { _nav["Licence"].IsChecked = true; return; }
        if (_current != null && _current != _pages[key]) _current.Hidden();
        _current = _pages[key];
        _title.Text = TitleFor(_current);
        // Only the current page is in the tree, so hidden ones take no part in layout.
        var host = new Border { Padding = new Thickness(0, 0, 12, 26) };
        // A WPF element can have only one parent, so the page is detached from its old host Border
        // before it joins the new one.
        if (_current.Parent is Border was) was.Child = null;
        host.Child = _current;
        _scroll.Content = host;
        _scroll.ScrollToTop();
        // If the window is hidden, Shown is not called here; it runs later from the
        // IsVisibleChanged handler.
        if (IsVisible) _current.Shown();
    }

    public void Tick()
    {
        var r = App.Active;
        // When nothing is recording, App.Active is null, so r?.State is null and the default arm
        // applies.
        var (dot, text) = r?.State switch
        {
            RecState.Paused => (Kit.Watch, "Paused at " + Fmt.Clock(r.Seconds)),
            RecState.Recording => (Kit.Bad, "Recording  ·  " + Fmt.Clock(r.Seconds)),
            RecState.Finishing => (Kit.Watch, "Saving the recording…"),
            _ => Licensing.Full ? (Kit.Good, "Ready to record") : (Kit.Watch, "Stopped: needs a licence")
        };
        _statusDot.Fill = dot;
        _status.Text = text;
        var label = Licensing.ShortLabel(Licensing.Status);
        // StartsWith tolerates the "  ›" suffix. A change from "Trial: 5 days left" to "Trial: 4
        // days left" fails the check and triggers ShowLicence.
        if (!_licence.Text.StartsWith(label)) ShowLicence();
        // While the licence does not allow running, only the Licence page keeps receiving ticks.
        if (Licensing.Full || _current == _pages["Licence"]) _current?.Tick();
    }

    void TitleBar() => MatchTitleBar(this);

    // Asks DWM for a dark or light caption to match the theme; attribute 19 is tried where 20 is refused.
    public static void MatchTitleBar(Window w)
    {
        try
        {
            var h = new System.Windows.Interop.WindowInteropHelper(w).Handle;
            if (h == nint.Zero) return;
            int dark = Kit.IsDark ? 1 : 0;
            // DwmSetWindowAttribute returns nonzero when it fails. The result of the fallback call
            // is ignored.
            if (DwmSetWindowAttribute(h, 20, ref dark, 4) != 0) DwmSetWindowAttribute(h, 19, ref dark, 4);
        }
        catch { }
    }

    // Renders an element to a PNG at the screen's resolution. RenderTargetBitmap draws from the
    // visual tree, so this is not subject to DWM or WGC being told to skip a window.
    public static void Capture(FrameworkElement root, string file)
    {
        var dpi = VisualTreeHelper.GetDpi(root);
        // The size is in device pixels, so an element 400 units wide at 150% scaling gives a
        // 600-pixel bitmap, with any fraction dropped by the cast.
        var bmp = new RenderTargetBitmap((int)(root.ActualWidth * dpi.DpiScaleX),
            (int)(root.ActualHeight * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bmp.Render(root);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bmp));
        // File.Create overwrites any existing file at that path.
        using var fs = File.Create(file);
        png.Save(fs);
    }

    void Add(string key, string glyph, PageBase page)
    {
        _pages[key] = page;
        // GroupName keeps only one navigation button checked at a time. The Checked handler below
        // is the only link from a button to Show.
        var b = new RadioButton { Content = page.Title, Tag = glyph, Style = (Style)Application.Current.FindResource("Nav"), GroupName = "Nav" };
        b.Checked += (_, _) => Show(key);
        _nav[key] = b;
    }
}

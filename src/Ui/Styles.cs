using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Reel.Ui;

public static partial class Kit
{
    // The dictionary the styles take their colours from, once AddStyles has filled it.
    static ResourceDictionary? _styled;

    /// <summary>
    /// Puts the styles the pages look up (Nav, Tile, Ghost, Pill, and Primary for Btn) into the
    /// application's resources, with copies of Kit's colours under "Kit.Bg", "Kit.Fg"... beside them.
    /// </summary>
    public static void AddStyles(ResourceDictionary resources)
    {
        // A dictionary the application owns, like a style, freezes the brushes put into it, and
        // Kit's own must stay free to be recoloured. So the styles refer to copies as dynamic
        // resources, and a theme change puts new copies in their place.
        _styled = resources;
        Publish();

        var nav = Make(typeof(RadioButton), NavTree(), (Control.BackgroundProperty, Brushes.Transparent), (Control.ForegroundProperty, "Dim"),
            (Control.BorderThicknessProperty, new Thickness(0)), (Control.PaddingProperty, new Thickness(12, 9, 12, 9)), (Control.FontSizeProperty, 14.0), (Control.CursorProperty, Cursors.Hand));
        When(nav, UIElement.IsMouseOverProperty, true, (Control.ForegroundProperty, "Fg"));
        When(nav, RadioButton.IsCheckedProperty, true, (Control.BackgroundProperty, "Panel2"), (Control.ForegroundProperty, "Fg"), (Control.FontWeightProperty, FontWeights.SemiBold));
        resources["Nav"] = nav;

        var tile = Make(typeof(Button), Chrome(10, default), (Control.BackgroundProperty, "Side"), (Control.BorderBrushProperty, "Line"), (Control.BorderThicknessProperty, new Thickness(1)),
            (Control.PaddingProperty, new Thickness(18)), (Control.ForegroundProperty, "Fg"), (Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
            (Control.VerticalContentAlignmentProperty, VerticalAlignment.Top), (Control.CursorProperty, Cursors.Hand));
        When(tile, UIElement.IsMouseOverProperty, true, (Control.BorderBrushProperty, "Accent"));
        When(tile, UIElement.IsEnabledProperty, false, (UIElement.OpacityProperty, 0.5));
        resources["Tile"] = tile;

        var ghost = Make(typeof(Button), Chrome(7, default), (Control.BackgroundProperty, "Panel2"), (Control.BorderThicknessProperty, new Thickness(0)),
            (Control.PaddingProperty, new Thickness(12, 6, 12, 6)), (Control.ForegroundProperty, "Fg"), (Control.CursorProperty, Cursors.Hand));
        When(ghost, UIElement.IsMouseOverProperty, true, (Control.BackgroundProperty, "Line"));
        When(ghost, UIElement.IsEnabledProperty, false, (UIElement.OpacityProperty, 0.45));
        resources["Ghost"] = ghost;

        var primary = Make(typeof(Button), Chrome(7, default), (Control.BackgroundProperty, "Accent"), (Control.BorderThicknessProperty, new Thickness(0)),
            (Control.PaddingProperty, new Thickness(16, 6, 16, 6)), (Control.ForegroundProperty, Brushes.White), (Control.FontWeightProperty, FontWeights.SemiBold), (Control.CursorProperty, Cursors.Hand));
        When(primary, UIElement.IsMouseOverProperty, true, (UIElement.OpacityProperty, 0.88));
        When(primary, UIElement.IsEnabledProperty, false, (UIElement.OpacityProperty, 0.45));
        resources["Primary"] = primary;

        // The space after a pill is inside its template, so a margin a page sets on it keeps them apart.
        var pill = Make(typeof(RadioButton), Chrome(14, new Thickness(0, 0, 6, 0)), (Control.BackgroundProperty, Brushes.Transparent), (Control.BorderBrushProperty, "Line"),
            (Control.BorderThicknessProperty, new Thickness(1)), (Control.PaddingProperty, new Thickness(12, 5, 12, 5)), (Control.ForegroundProperty, "Fg"), (Control.FontSizeProperty, 12.5), (Control.CursorProperty, Cursors.Hand));
        When(pill, UIElement.IsMouseOverProperty, true, (Control.BorderBrushProperty, "Accent"));
        When(pill, RadioButton.IsCheckedProperty, true, (Control.BackgroundProperty, "Accent"), (Control.BorderBrushProperty, "Accent"), (Control.ForegroundProperty, Brushes.White));
        When(pill, UIElement.IsEnabledProperty, false, (UIElement.OpacityProperty, 0.45));
        resources["Pill"] = pill;
    }

    // The copies in the dictionary are frozen, so a new colour means new copies.
    static void Publish()
    {
        if (_styled == null) return;
        for (int i = 0; i < All.Length; i++) _styled["Kit." + Names[i]] = new SolidColorBrush(All[i].Color);
    }

    // A string value names one of Kit's brushes.
    static Setter Rule(DependencyProperty property, object value)
        => new(property, value is string brush ? new DynamicResourceExtension("Kit." + brush) : value);

    static Style Make(Type type, FrameworkElementFactory tree, params (DependencyProperty Property, object Value)[] rules)
    {
        var style = new Style(type);
        style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(type) { VisualTree = tree }));
        foreach (var (p, v) in rules) style.Setters.Add(Rule(p, v));
        return style;
    }

    static void When(Style style, DependencyProperty property, bool value, params (DependencyProperty Property, object Value)[] rules)
    {
        var trigger = new Trigger { Property = property, Value = value };
        foreach (var (p, v) in rules) trigger.Setters.Add(Rule(p, v));
        style.Triggers.Add(trigger);
    }

    // One rounded Border round the content, drawn with the control's own Background, BorderBrush
    // and Padding, so the setters and triggers only ever recolour the control.
    static FrameworkElementFactory Chrome(double radius, Thickness margin)
    {
        var border = Bordered(radius, margin);
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
        border.AppendChild(content);
        return border;
    }

    static FrameworkElementFactory Bordered(double radius, Thickness margin)
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        border.SetValue(FrameworkElement.MarginProperty, margin);
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        return border;
    }

    // The sidebar entry: the glyph kept in Tag, then the page's title.
    static FrameworkElementFactory NavTree()
    {
        var border = Bordered(8, new Thickness(12, 1, 12, 1));
        var line = new FrameworkElementFactory(typeof(StackPanel));
        line.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var glyph = new FrameworkElementFactory(typeof(TextBlock));
        // A plain binding rather than a template binding, because Tag is an object and Text a string.
        glyph.SetBinding(TextBlock.TextProperty, new Binding("Tag") { RelativeSource = RelativeSource.TemplatedParent });
        glyph.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Segoe MDL2 Assets"));
        glyph.SetValue(TextBlock.FontSizeProperty, 16.0);
        glyph.SetValue(FrameworkElement.WidthProperty, 30.0);
        glyph.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        var title = new FrameworkElementFactory(typeof(ContentPresenter));
        title.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        line.AppendChild(glyph);
        line.AppendChild(title);
        border.AppendChild(line);
        return border;
    }
}

// Stand-in for the MaterialDesignThemes.Wpf library (not served on NuGet here): only the icon
// control that InfoDialog.xaml uses. The icon is drawn as a plain glyph for its Kind.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf;

public enum PackIconKind
{
    AlertOutline,
    InformationOutline
}

public class PackIcon : Control
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
        new PropertyMetadata(PackIconKind.InformationOutline, (d, _) => ((PackIcon)d).ApplyKind()));

    private readonly TextBlock _glyph = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        FontWeight = FontWeights.Bold
    };

    public PackIcon()
    {
        AddVisualChild(_glyph);
        ApplyKind();
    }

    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => _glyph;

    protected override Size MeasureOverride(Size constraint)
    {
        _glyph.Measure(constraint);
        return _glyph.DesiredSize;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        _glyph.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }

    private void ApplyKind()
    {
        _glyph.Text = Kind == PackIconKind.AlertOutline ? "!" : "i";
        _glyph.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding(nameof(Foreground)) { Source = this });
        _glyph.FontSize = double.IsNaN(Height) ? 16 : Height * 0.8;
    }
}

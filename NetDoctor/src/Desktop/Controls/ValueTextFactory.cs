/*
 * Builds caption-sized FormattedText for chart labels in the owner's flow direction and DPI.
 * Nothing is cached: every Create looks up the Font.Ui and FontSize.Caption resources again,
 * falling back to Segoe UI and 12 when a key is missing or, for the size, not a double.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace NetDoctor.Desktop.Controls;

/// <summary>Builds caption-sized chart text in the owner's theme font.</summary>
internal readonly struct ValueTextFactory
{
    private readonly FrameworkElement owner;
    private readonly Brush brush;

    public ValueTextFactory(FrameworkElement owner, Brush brush)
    {
        this.owner = owner;
        this.brush = brush;
    }

    public FormattedText Create(string text)
    {
        var family = owner.TryFindResource("Font.Ui") as FontFamily ?? new FontFamily("Segoe UI");
        var size = owner.TryFindResource("FontSize.Caption") is double caption ? caption : 12;
        return new FormattedText(
            text,
            CultureInfo.CurrentCulture,
            owner.FlowDirection,
            new Typeface(family, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            size,
            brush,
            VisualTreeHelper.GetDpi(owner).PixelsPerDip);
    }
}

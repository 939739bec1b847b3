/*
 * Shared base for the chart and its legend swatch, holding theme brushes as render-affecting
 * dependency properties and static helpers that turn a series style into a brush, a dash pattern
 * and a marker shape. Every helper takes the style modulo 4, so style 5 looks like style 1. In C#
 * a negative style gives a negative remainder and falls to the fourth look. Pens and polygon
 * geometries are frozen where possible. LegendSwatch reuses the same helpers, so a legend entry
 * shows the same line and marker its series gets in the chart.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Media;
using NetDoctor.Presentation.ViewModels;

namespace NetDoctor.Desktop.Controls;

/// <summary>
/// Common WPF renderer plumbing for colour-blind safe line/scatter charts.
/// </summary>
public abstract class ChartElement : FrameworkElement
{
    /// <summary>
    /// All brush properties share one registration with a null default and AffectsRender, so a
    /// theme change repaints.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty = Register(nameof(Foreground));
    public static readonly DependencyProperty GridBrushProperty = Register(nameof(GridBrush));
    public static readonly DependencyProperty Series0BrushProperty = Register(nameof(Series0Brush));
    public static readonly DependencyProperty Series1BrushProperty = Register(nameof(Series1Brush));
    public static readonly DependencyProperty Series2BrushProperty = Register(nameof(Series2Brush));
    public static readonly DependencyProperty Series3BrushProperty = Register(nameof(Series3Brush));

    public Brush? Foreground
    {
        get => (Brush?)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    public Brush? GridBrush
    {
        get => (Brush?)GetValue(GridBrushProperty);
        set => SetValue(GridBrushProperty, value);
    }

    /// <summary>Theme-owned paired colour/style tokens. View code never owns a palette.</summary>
    public Brush? Series0Brush
    {
        get => (Brush?)GetValue(Series0BrushProperty);
        set => SetValue(Series0BrushProperty, value);
    }

    public Brush? Series1Brush
    {
        get => (Brush?)GetValue(Series1BrushProperty);
        set => SetValue(Series1BrushProperty, value);
    }

    public Brush? Series2Brush
    {
        get => (Brush?)GetValue(Series2BrushProperty);
        set => SetValue(Series2BrushProperty, value);
    }

    public Brush? Series3Brush
    {
        get => (Brush?)GetValue(Series3BrushProperty);
        set => SetValue(Series3BrushProperty, value);
    }

    /// <summary>
    /// Picks the series brush for a style, falling back to the foreground.
    /// </summary>
    protected Brush BrushFor(int style) => (style % 4) switch
    {
        0 => Series0Brush ?? Foreground ?? Brushes.Gray,
        1 => Series1Brush ?? Foreground ?? Brushes.Gray,
        2 => Series2Brush ?? Foreground ?? Brushes.Gray,
        _ => Series3Brush ?? Foreground ?? Brushes.Gray
    };

    internal static Pen PenFor(Brush brush, int style)
    {
        // Dash lengths are in multiples of the 2 px thickness, so style 1 draws 8 px dashes with 4
        // px gaps.
        var pen = new Pen(brush, 2) { LineJoin = PenLineJoin.Round };
        pen.DashStyle = (style % 4) switch
        {
            0 => DashStyles.Solid,
            1 => new DashStyle([4, 2], 0),
            2 => new DashStyle([1, 1.5], 0),
            _ => new DashStyle([5, 2, 1, 2], 0)
        };

        // Freezes only when the brush allows it, so a non-freezable brush leaves the pen mutable
        // instead of throwing.
        FreezeIfPossible(pen);
        return pen;
    }

    internal static void DrawMarker(
        DrawingContext context,
        Brush brush,
        int style,
        Point at,
        double size)
    {
        // Circle and square span size; the triangle and diamond reach 0.5 and 1 px further out, so
        // at size 5 the diamond's points sit 3.5 px from the centre.
        var half = size / 2;
        switch (style % 4)
        {
            case 0:
                context.DrawEllipse(brush, null, at, half, half);
                break;
            case 1:
                context.DrawRectangle(brush, null, new Rect(at.X - half, at.Y - half, size, size));
                break;
            case 2:
                context.DrawGeometry(brush, null, Polygon(
                    new Point(at.X, at.Y - half - 0.5),
                    new Point(at.X + half + 0.5, at.Y + half),
                    new Point(at.X - half - 0.5, at.Y + half)));
                break;
            default:
                context.DrawGeometry(brush, null, Polygon(
                    new Point(at.X, at.Y - half - 1),
                    new Point(at.X + half + 1, at.Y),
                    new Point(at.X, at.Y + half + 1),
                    new Point(at.X - half - 1, at.Y)));
                break;
        }
    }

    internal static void DrawLost(DrawingContext context, Brush brush, Point at, double size)
    {
        // A cross of two diagonals across a size-wide square; at size 7 each arm reaches 3.5 px
        // from the centre, in the series brush so losses keep the series colour.
        var pen = new Pen(brush, 1.5);
        FreezeIfPossible(pen);
        var half = size / 2;
        context.DrawLine(pen, new Point(at.X - half, at.Y - half), new Point(at.X + half, at.Y + half));
        context.DrawLine(pen, new Point(at.X - half, at.Y + half), new Point(at.X + half, at.Y - half));
    }

    internal static void FreezeIfPossible(Freezable freezable)
    {
        if (freezable.CanFreeze)
        {
            freezable.Freeze();
        }
    }

    private static StreamGeometry Polygon(params Point[] points)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            // Filled and closed with unstroked edges, since markers are painted with a brush and
            // no pen.
            context.BeginFigure(points[0], isFilled: true, isClosed: true);
            context.PolyLineTo(points[1..], isStroked: false, isSmoothJoin: false);
        }

        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Registers a Brush property owned by ChartElement and shared by all derived classes.
    /// </summary>
    private static DependencyProperty Register(string name) =>
        DependencyProperty.Register(
            name,
            typeof(Brush),
            typeof(ChartElement),
            new FrameworkPropertyMetadata(default, FrameworkPropertyMetadataOptions.AffectsRender));
}

/// <summary>Renders one readable series swatch for the chart legend.</summary>
public sealed class LegendSwatch : ChartElement
{
    public static readonly DependencyProperty SeriesStyleProperty =
        DependencyProperty.Register(nameof(SeriesStyle), typeof(int), typeof(LegendSwatch), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

    public int SeriesStyle
    {
        get => (int)GetValue(SeriesStyleProperty);
        set => SetValue(SeriesStyleProperty, value);
    }

    /// <summary>
    /// Always asks for 28 by 12, whatever space is offered.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(28, 12);

    protected override void OnRender(DrawingContext drawingContext)
    {
        ArgumentNullException.ThrowIfNull(drawingContext);

        var brush = BrushFor(SeriesStyle);
        var y = ActualHeight / 2;
        // The line is inset 1 px at each end and the 6 px marker is centred on it.
        drawingContext.DrawLine(PenFor(brush, SeriesStyle), new Point(1, y), new Point(ActualWidth - 1, y));
        DrawMarker(drawingContext, brush, SeriesStyle, new Point(ActualWidth / 2, y), 6);
    }
}

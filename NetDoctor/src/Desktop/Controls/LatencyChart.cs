/*
 * Draws response times for every series of the bound view model straight into the drawing context.
 * OnRender sizes a gutter to the widest millisecond label and draws gridlines at zero, half and
 * the maximum, then the x end labels and the caption. It then clips to the plot and draws each
 * series as a styled line, putting a cross in the loss lane wherever a probe has no finite time.
 * The view model's PropertyChanged is watched only while the control is loaded, and a Version
 * change triggers a redraw.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Media;
using NetDoctor.Presentation.ViewModels;

namespace NetDoctor.Desktop.Controls;

/// <summary>
/// Draws the latency history and its loss lane without per-point UI objects.
/// </summary>
public sealed class LatencyChart : ChartElement
{
    public static readonly DependencyProperty ChartProperty =
        DependencyProperty.Register(nameof(Chart), typeof(LatencyChartViewModel), typeof(LatencyChart), new FrameworkPropertyMetadata(default, FrameworkPropertyMetadataOptions.AffectsRender, OnChartChanged));

    private const double PlotHeight = 180;
    private const double LabelGap = 6;

    public LatencyChart()
    {
        Focusable = false;
        Loaded += (_, _) => Watch(Chart, watch: true);
        Unloaded += (_, _) => Watch(Chart, watch: false);
    }

    public LatencyChartViewModel? Chart
    {
        get => (LatencyChartViewModel?)GetValue(ChartProperty);
        set => SetValue(ChartProperty, value);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new ChartAutomationPeer(this);

    protected override Size MeasureOverride(Size availableSize)
    {
        var width = double.IsInfinity(availableSize.Width) ? 480 : availableSize.Width;
        // Two text rows sit under the plot, the x end labels and the axis caption, plus spacing;
        // with a 16 px caption line the chart asks for 180 + 44 = 224.
        var labelHeight = TextHeight() * 2 + 12;
        return new Size(width, PlotHeight + labelHeight);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        ArgumentNullException.ThrowIfNull(drawingContext);

        var chart = Chart;
        if (chart is null || ActualWidth < 40)
        {
            return;
        }

        var axisBrush = Foreground ?? Brushes.Gray;
        var gridBrush = new Pen(GridBrush ?? Brushes.LightGray, 1);
        FreezeIfPossible(gridBrush);

        var maximumY = chart.MaximumMilliseconds;
        var maximumX = Math.Max(chart.MaximumX, 1);
        var labels = new ValueTextFactory(this, axisBrush);
        double[] ticks = [0, maximumY / 2, maximumY];
        // The gutter is the widest tick label plus LabelGap, so every label right-aligns against
        // the plot; if the widest of 0 ms, 50 ms and 100 ms is 42 px, the gutter is 48 px.
        var gutter = ticks.Select(tick => labels.Create(Milliseconds(tick)).Width).Max() + LabelGap;

        var lineHeight = TextHeight() / 2;
        var plotWidth = Math.Max(ActualWidth - gutter - 8, 10);
        var plotHeight = PlotHeight - lineHeight;
        // lostY is the y of the zero-millisecond gridline, and lost probes are drawn 4 px above
        // it; with a 16 px text line, plotHeight is 172 and lostY is 180.
        var lostY = lineHeight + plotHeight;

        foreach (var tick in ticks)
        {
            // A tick maps linearly upward from lostY, so in that example the half tick lands at
            // 180 - 86 = 94.
            var y = lostY - (tick / maximumY * plotHeight);
            drawingContext.DrawLine(gridBrush, new Point(gutter, y), new Point(gutter + plotWidth, y));

            var text = labels.Create(Milliseconds(tick));
            drawingContext.DrawText(text, new Point(gutter - LabelGap - text.Width, y - (text.Height / 2)));
        }

        // Only the two ends of the x axis are labelled, 0 at the gutter edge and maximumX
        // right-aligned to the plot edge, with one decimal below 10, so 7.5 prints as 7.5 and 42.3
        // as 42.
        foreach (var (label, value) in new[] { ("0", "0"), (maximumX.ToString(maximumX < 10 ? "0.#" : "0", CultureInfo.CurrentCulture), "right") })
        {
            var text = labels.Create(label);
            var x = value switch
            {
                "0" => gutter,
                "right" => gutter + plotWidth - text.Width,
                _ => 0
            };
            drawingContext.DrawText(text, new Point(x, lostY + 3));
        }

        var xAxis = labels.Create(chart.XAxisLabel);
        drawingContext.DrawText(xAxis, new Point(gutter + ((plotWidth - xAxis.Width) / 2), lostY + 3 + TextHeight()));

        // The clip leaves 6 px on every side of the plot, so edge markers and crosses stay whole
        // while anything drawn further out is cut off.
        drawingContext.PushClip(new RectangleGeometry(new Rect(gutter - 6, lineHeight - 6, plotWidth + 12, plotHeight + 12)));

        foreach (var series in chart.Series)
        {
            var brush = BrushFor(series.Style);
            var pen = PenFor(brush, series.Style);
            var points = series.Points;
            // Markers are drawn only for series with 150 points or fewer; denser series show the
            // line alone.
            var markResults = points.Count <= 150;
            Point? previous = null;
            foreach (var result in points)
            {
                var x = gutter + (result.X / maximumX * plotWidth);
                // A null, NaN or infinite time counts as a lost probe.
                if (result.Milliseconds is not { } ms || !double.IsFinite(ms))
                {
                    DrawLost(drawingContext, brush, new Point(x, lostY - 4), 7);
                    // Break the line at a loss and start again at the next success.
                    previous = null;
                    continue;
                }

                // Times above the maximum are pinned to the top gridline, so with a 100 ms maximum
                // a 250 ms result is drawn at the same height as 100 ms.
                var point = new Point(x, lostY - (Math.Min(ms, maximumY) / maximumY * plotHeight));
                if (previous is { } last)
                {
                    drawingContext.DrawLine(pen, last, point);
                }

                if (markResults)
                {
                    DrawMarker(drawingContext, brush, series.Style, point, 5);
                }

                previous = point;
            }
        }

        // Pops the clip pushed before the series loop; every push must be matched before OnRender
        // returns.
        drawingContext.Pop();
    }

    private static string Milliseconds(double value) =>
        $"{value.ToString(value < 10 ? "0.#" : "0", CultureInfo.CurrentCulture)} ms";

    /// <summary>
    /// Height of one caption line in the theme font, measured from a sample string; the brush has
    /// no effect on it.
    /// </summary>
    private double TextHeight() => new ValueTextFactory(this, Brushes.Black).Create("0").Height;

    private static void OnChartChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var chart = (LatencyChart)d;
        // The old view model is always released; the new one is watched only when loaded, because
        // the Loaded handler subscribes otherwise.
        chart.Watch(e.OldValue as LatencyChartViewModel, watch: false);
        if (chart.IsLoaded)
        {
            chart.Watch(e.NewValue as LatencyChartViewModel, watch: true);
        }
    }

    /// <summary>
    /// Removing before adding means repeated calls from Loaded and OnChartChanged never attach the
    /// handler twice; every call also queues a redraw.
    /// </summary>
    private void Watch(LatencyChartViewModel? chart, bool watch)
    {
        if (chart is null)
        {
            return;
        }

        chart.PropertyChanged -= OnChartPropertyChanged;
        if (watch)
        {
            chart.PropertyChanged += OnChartPropertyChanged;
        }

        InvalidateVisual();
    }

    private void OnChartPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LatencyChartViewModel.Version))
        {
            InvalidateVisual();
        }
    }

    private sealed class ChartAutomationPeer : FrameworkElementAutomationPeer
    {
        public ChartAutomationPeer(LatencyChart owner) : base(owner) { }

        protected override AutomationControlType GetAutomationControlTypeCore() =>
            AutomationControlType.Image;

        protected override string GetClassNameCore() => "LatencyChart";

        protected override bool IsContentElementCore() => true;
    }
}

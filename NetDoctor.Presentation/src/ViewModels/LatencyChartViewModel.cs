/*
 * Collects round-trip samples into labelled curves and derives axis limits and a text summary from
 * them. It has two feeds. FromReport builds a whole chart at once from report series, with x in
 * seconds. AddLive appends one point per reply, with x as the sample number, and raises change
 * notifications. SeriesFor is the only place curves are created, and it keys them by label, so
 * samples with equal labels always merge into one curve. Version is the renderer's redraw signal,
 * and every derived property is recomputed from the points on each read.
 */
using NetDoctor.Contracts;
using NetDoctor.Presentation.Formatting;
using NetDoctor.Presentation.Mvvm;
using NetDoctor.Presentation.Reports;

namespace NetDoctor.Presentation.ViewModels;

/// <summary>One point of a series: its x position and round-trip time, or null for a lost reply.</summary>
public readonly record struct ChartPoint(double X, double? Milliseconds);

/// <summary>One curve: a label, a stroke-style index into the palette, and its points.</summary>
public sealed class ChartSeries
{
    /// <summary>
    /// Points are kept in insertion order and never sorted, so a curve is drawn in the order its
    /// samples arrived.
    /// </summary>
    private readonly List<ChartPoint> _points = [];

    public ChartSeries(string label, int style)
    {
        ArgumentNullException.ThrowIfNull(label);
        Label = label;
        Style = style;
    }

    public string Label { get; }

    /// <summary>Index into the renderer's stroke styles.</summary>
    public int Style { get; }

    public IReadOnlyList<ChartPoint> Points => _points;

    /// <summary>
    /// Recounted on every read. A lost reply is any point whose Milliseconds is null.
    /// </summary>
    public int Lost => _points.Count(p => p.Milliseconds is null);

    internal void Add(ChartPoint point) => _points.Add(point);
}

/// <summary>A latency-over-time chart, fed from a report or from a live probe.</summary>
/// <remarks>
/// The chart always comes with a plain-language <see cref="Summary"/> of the same numbers, for
/// inspection and for screen readers.
/// </remarks>
public sealed class LatencyChartViewModel : ObservableObject
{
    /// <summary>How many curves the renderer has stroke styles for; everything else is told apart by label.</summary>
    public const int StyleCount = 4;

    /// <summary>
    /// Creation order matters because it decides each curve's style index in SeriesFor.
    /// </summary>
    private readonly List<ChartSeries> _series = [];
    private readonly ValueFormat _format;
    private int _version;

    public LatencyChartViewModel(string title, string xAxisLabel, ValueFormat format)
    {
        ArgumentNullException.ThrowIfNull(title);
        ArgumentNullException.ThrowIfNull(xAxisLabel);
        ArgumentNullException.ThrowIfNull(format);

        Title = title;
        XAxisLabel = xAxisLabel;
        _format = format;
    }

    public string Title { get; }

    public string XAxisLabel { get; }

    /// <summary>The curves; <see cref="Version"/> changes whenever any of them gains points.</summary>
    public IReadOnlyList<ChartSeries> Series => _series.ToArray();

    public bool HasData => _series.Any(s => s.Points.Count > 0);

    /// <summary>Bumped on every change so the renderer knows to redraw.</summary>
    public int Version
    {
        get => _version;
        private set => SetProperty(ref _version, value);
    }

    /// <summary>The y-axis ceiling: the largest reply, rounded up to a readable 1, 2, 5 × 10^n.</summary>
    public double MaximumMilliseconds => NiceCeiling(_series
        .SelectMany(s => s.Points)
        .Select(p => p.Milliseconds ?? 0)
        .DefaultIfEmpty(0)
        .Max());

    /// <summary>The x-axis extent: the largest x position seen so far.</summary>
    public double MaximumX => _series
        .SelectMany(s => s.Points)
        .Select(static p => p.X)
        .DefaultIfEmpty(0)
        .Max();

    /// <summary>What the chart shows in words, for inspection and for screen readers.</summary>
    public string Summary
    {
        get
        {
            if (!HasData)
            {
                return Title + ": no samples yet.";
            }

            var perSeries = _series.Select(s =>
            {
                // Min and Max use answered replies only, so a lost reply never shows up as a 0 ms
                // minimum.
                var answered = s.Points.Where(p => p.Milliseconds is not null).Select(p => p.Milliseconds!.Value).ToArray();
                var span = answered.Length > 0
                    ? "from " + _format.Milliseconds(answered.Min()) + " to " + _format.Milliseconds(answered.Max())
                    : "no replies";
                // Each curve yields its label, sample count, reply range or "no replies", and lost
                // count. The curves are then joined with semicolons after the title.
                return $"{s.Label}: {_format.Count(s.Points.Count, "sample", "samples")}, {span}, {_format.Number(s.Lost)} lost";
            });
            return Title + ". " + string.Join("; ", perSeries) + ".";
        }
    }

    /// <summary>Draws each measured series as one curve, with its sample offsets in seconds.</summary>
    public static LatencyChartViewModel FromReport(
        IEnumerable<LatencySeries> series, string title, ValueFormat format)
    {
        ArgumentNullException.ThrowIfNull(series);

        var chart = new LatencyChartViewModel(title, "seconds", format);
        // Two report series that produce the same Label end up in one curve.
        foreach (var measured in series)
        {
            var curve = chart.SeriesFor(Label(measured));
            foreach (var sample in measured.Samples)
            {
                // Dividing by 1000d keeps the result fractional, so an offset of 2500 ms becomes x
                // = 2.5 s rather than 2.
                curve.Add(new ChartPoint(sample.OffsetMs / 1000d, sample.RttMs));
            }
        }

        // Bumped once, after every point is in, which moves Version off zero for a freshly built
        // chart.
        chart.Version++;
        return chart;
    }

    /// <summary>The one label a series is known by in a chart and in its summary, down to the port.</summary>
    public static string Label(LatencySeries series)
    {
        ArgumentNullException.ThrowIfNull(series);
        // The label combines the target label with the target and port, so two series to the same
        // host on different ports stay separate curves.
        return $"{ReportFacts.Show(series.TargetLabel, 120)} ({ReportFacts.Target(series.Target, series.Port)})";
    }

    /// <summary>Adds one live reply; null milliseconds is a reply that never came.</summary>
    public void AddLive(string label, int sampleNumber, double? milliseconds)
    {
        ArgumentNullException.ThrowIfNull(label);
        // The count before and after SeriesFor shows whether a new curve was created. Series is
        // only announced in that case.
        var before = _series.Count;
        var series = SeriesFor(label);
        series.Add(new ChartPoint(sampleNumber, milliseconds));
        // Version changes before the property notifications, so a renderer reacting to Summary or
        // HasData already sees the new version.
        Version++;

        if (_series.Count != before)
        {
            OnPropertyChanged(nameof(Series));
        }
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(HasData));
    }

    private ChartSeries SeriesFor(string label)
    {
        var existing = _series.FirstOrDefault(s => s.Label == label);
        if (existing is not null)
        {
            return existing;
        }

        // Styles cycle 0 to 3. For example, the fifth curve gets style 0 again and is told apart
        // only by its label.
        var created = new ChartSeries(label, _series.Count % StyleCount);
        _series.Add(created);
        return created;
    }

    internal static double NiceCeiling(double value)
    {
        // NaN, infinity and anything up to 10 ms all give an axis of 10, which also covers an
        // empty chart.
        if (!double.IsFinite(value) || value <= 10)
        {
            return 10;
        }

        // Worked example: for 37, Log10 gives about 1.57, its floor is 1 and the magnitude is 10.
        // Since 37 exceeds 10 and 20 but not 50, the result is 50. A value of 200 returns exactly
        // 200.
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(value)));
        foreach (var step in new[] { 1.0, 2, 5, 10 })
        {
            if (value <= step * magnitude)
            {
                return step * magnitude;
            }
        }
        // The value is always below ten times its magnitude, so the loop's last step normally
        // returns first. This line keeps the method total.
        return 10 * magnitude;
    }

    public override string ToString() => Summary;
}

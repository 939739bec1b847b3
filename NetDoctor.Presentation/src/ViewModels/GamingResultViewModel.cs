/*
 * Turns a finished DiagnosticReport into display models for the gaming results screen. Idle
 * latency series feed the summary rows and the idle chart, non-idle series feed the loaded chart,
 * and every series is listed in AllSeries. The verdict's outcome and area decide which location
 * segment is flagged and which location sentence appears. LatencyRowViewModel formats one
 * statistics set, with dashes where nothing can be shown. LoadResultViewModel reads the loaded
 * test and its transfer observations and is built only when the request asked for a load test.
 */
using NetDoctor.Contracts;
using NetDoctor.Presentation.Formatting;
using NetDoctor.Presentation.Reports;

namespace NetDoctor.Presentation.ViewModels;

/// <summary>The latency results of a gaming diagnosis.</summary>
public sealed class GamingResultViewModel
{
    public GamingResultViewModel(DiagnosticReport report, ValueFormat format)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(format);

        var gaming = report.Gaming;
        // The idle list is shared by the row names and the idle chart, so both describe the same
        // series.
        var idle = report.Evidence.Latency.Where(s => s.Phase == SamplingPhase.Idle).ToList();

        var rows = new List<LatencyRowViewModel>
        {
            new("Your router", NameFor(gaming?.Gateway, TargetRole.Gateway, idle), gaming?.Gateway, format),
            new("The internet (fastest reference server)", NameFor(gaming?.Internet, TargetRole.ReferenceEndpoint, idle), gaming?.Internet, format),
        };

        // The endpoint row appears only when the request named one; with no matching idle series
        // its subtitle falls back to the requested host and port.
        if (report.Request.Gaming.Endpoint is { } endpoint)
        {
            rows.Add(new LatencyRowViewModel(
                "The endpoint you named",
                NameFor(gaming?.UserEndpoint, TargetRole.UserEndpoint, idle) ?? ReportFacts.Target(endpoint.Host, endpoint.Port),
                gaming?.UserEndpoint,
                format));
        }

        Rows = rows;
        // Every series is listed, whatever its phase, with its method, port and phase name as
        // subtitle.
        AllSeries = report.Evidence.Latency.Select(s => new LatencyRowViewModel(
            LatencyChartViewModel.Label(s), ReportFacts.Method(s.Method, s.Port) + " · " + Wording.PhaseName(s.Phase), s.Statistics, format)).ToList();
        IdleChart = LatencyChartViewModel.FromReport(idle, "Latency while idle", format);

        var loaded = report.Evidence.Latency.Where(s => s.Phase != SamplingPhase.Idle).ToList();
        // Null when only idle series exist, which is the case whenever no load phase was sampled.
        LoadedChart = loaded.Count > 0 ? LatencyChartViewModel.FromReport(loaded, "Latency under load", format) : null;

        var medium = gaming?.MeasuredOver is { } kind ? " over " + Wording.AdapterKindName(kind) : string.Empty;
        var through = gaming?.ThroughVpn == true ? ", through a VPN" : string.Empty;
        SamplingText = gaming is null
            ? "Latency was not sampled."
            : $"Sampled for {format.Seconds(TimeSpan.FromSeconds(gaming.SamplingSeconds))} every {format.Interval(report.Request.Gaming.SampleInterval)}{medium}{through}.";

        // The segment where the evidence places the problem is flagged; the provider side is one
        // segment, with or without a VPN.
        var area = report.Verdict.Area;
        // Only these two outcomes place a problem; for any other outcome no segment is flagged,
        // whatever the area says.
        var found = report.Verdict.Outcome is VerdictOutcome.Degraded or VerdictOutcome.Failing;
        // Upstream and Vpn both flag the third segment, whose title gains the VPN wording when
        // the report says the path ran through a VPN.
        Segments =
        [
            new LocationSegmentViewModel("This computer", found && area == ProblemArea.ThisDevice),
            new LocationSegmentViewModel("Your local network and router", found && area == ProblemArea.LocalNetwork),
            new LocationSegmentViewModel(
                gaming?.ThroughVpn == true ? "Beyond your router (VPN and provider)" : "Beyond your router",
                found && area is ProblemArea.Upstream or ProblemArea.Vpn),
            new LocationSegmentViewModel("A particular destination", found && area == ProblemArea.RemoteDestination),
        ];

        // Healthy gets the reassuring sentence only for a completed run; an incomplete one
        // falls through to the neutral sentence.
        LocationText = found
            ? "Where the problem is: " + Wording.AreaExplanation(area)
            : report.Verdict.Outcome == VerdictOutcome.Healthy && report.Completion == DiagnosticCompletion.Completed
                ? "No latency, jitter or packet-loss problem was located during the test."
                : "The evidence does not place a problem on this path.";

        Load = report.Request.Gaming.LoadedLatency is null ? null : new LoadResultViewModel(report, format);
    }

    public IReadOnlyList<LatencyRowViewModel> Rows { get; }

    /// <summary>Every measured series, idle and loaded.</summary>
    public IReadOnlyList<LatencyRowViewModel> AllSeries { get; }

    public LatencyChartViewModel IdleChart { get; }

    /// <summary>Present only when a loaded-latency phase was run.</summary>
    public LatencyChartViewModel? LoadedChart { get; }

    public string SamplingText { get; }

    public IReadOnlyList<LocationSegmentViewModel> Segments { get; }

    public string LocationText { get; }

    /// <summary>Present only when a loaded-latency phase was requested.</summary>
    public LoadResultViewModel? Load { get; }

    public string MethodNote =>
        "Latency is measured with ICMP echo or TCP connection set-up to public anycast servers near you. Games mostly use UDP to their own servers, which networks can treat differently.";

    /// <summary>The label of the idle series with this role that carries these statistics.</summary>
    private static string? NameFor(LatencyStatistics? statistics, TargetRole role, IReadOnlyList<LatencySeries> idle)
    {
        // No summary statistics means no row name, and the caller keeps a null subtitle or its own
        // fallback.
        if (statistics is null)
        {
            return null;
        }

        foreach (var series in idle)
        {
            // The first idle series with the same role and equal statistics names the row; if two
            // series match, the earlier one wins, and if none matches the result is null.
            if (series.Role == role && Equals(series.Statistics, statistics))
            {
                return LatencyChartViewModel.Label(series) + " · " + ReportFacts.Method(series.Method, series.Port);
            }
        }

        return null;
    }
}

/// <summary>One latency line with its numbers, in a form that screen readers and large type both get.</summary>
public sealed class LatencyRowViewModel
{
    public LatencyRowViewModel(string title, string? subtitle, LatencyStatistics? statistics, ValueFormat format)
    {
        ArgumentNullException.ThrowIfNull(title);
        ArgumentNullException.ThrowIfNull(format);

        Title = title;
        Subtitle = subtitle;
        State = ReportFacts.Measurement(statistics);
        // Values need at least one answered sample, while loss and sample count need only one
        // sent; a series that sent 20 and received 0 shows the loss percentage with dashes for
        // median, P95 and jitter.
        HasValues = statistics is not null && statistics.Received > 0;

        // The null-forgiving operator holds because HasValues is false whenever statistics is
        // null.
        Median = HasValues ? format.Milliseconds(statistics!.MedianMs) : "—";
        P95 = HasValues ? format.Milliseconds(statistics!.P95Ms) : "—";
        Jitter = HasValues ? format.Milliseconds(statistics!.JitterMs) : "—";
        Loss = statistics is { Sent: > 0 } ? format.Percent(statistics.LossPercent) : "—";
        Samples = statistics is { Sent: > 0 } ? ReportFacts.Answered(statistics, format) : "no samples";
        // Spike count and longest loss run appear only with values, so Extra is null for a row
        // without answers.
        Extra = HasValues
            ? format.Count(statistics!.Spikes, "spike", "spikes") + " · longest run of lost samples " + format.Number(statistics.LongestLossBurst)
            : null;
    }

    public string Title { get; }

    public string? Subtitle { get; }

    public StatusLabel State { get; }

    public bool HasValues { get; }

    public string Median { get; }

    public string P95 { get; }

    public string Jitter { get; }

    public string Loss { get; }

    public string Samples { get; }

    public string? Extra { get; }

    /// <summary>
    /// Without values the text falls back to the measurement state and sample count, so a screen
    /// reader never hears dashes read out.
    /// </summary>
    public string AccessibleText => HasValues
        ? $"{Title}: median {Median}, 95th percentile {P95}, jitter {Jitter}, loss {Loss}, {Samples}."
        : $"{Title}: {State.Text}. {Samples}.";
}

/// <summary>One block of the location diagram.</summary>
public sealed class LocationSegmentViewModel
{
    public LocationSegmentViewModel(string title, bool isFlagged)
    {
        Title = title;
        IsFlagged = isFlagged;
    }

    public string Title { get; }

    /// <summary>True where the evidence places the problem itself.</summary>
    public bool IsFlagged { get; }

    public string AccessibleText => IsFlagged ? $"{Title}: the problem is placed here" : Title;
}

/// <summary>The measured transfer of a loaded-latency test.</summary>
public sealed class LoadResultViewModel
{
    public LoadResultViewModel(DiagnosticReport report, ValueFormat format)
    {
        // The loaded test is the one user test; its status answers whether it produced evidence.
        var loadedTest = report.Tests.FirstOrDefault(t => t.Id == "latency.loaded");
        // A missing loaded test gives a null status, which only the discard arm matches, so it is
        // shown as NotComparable.
        Status = loadedTest?.Status switch
        {
            TestStatus.Passed or TestStatus.Warning or TestStatus.Failed => StatusLabel.Measured,
            TestStatus.Skipped => StatusLabel.Skipped,
            TestStatus.Interrupted when report.Completion == DiagnosticCompletion.TimedOut => StatusLabel.TimedOut,
            TestStatus.Interrupted => StatusLabel.Cancelled,
            TestStatus.NotPermitted => StatusLabel.NotAttempted,
            _ => StatusLabel.NotComparable,
        };
        // IsMeasured needs a test that ran to a grade and at least one load observation.
        IsMeasured = Status == StatusLabel.Measured && report.Evidence.Load.Count > 0;

        // Aggregate has no seed and throws on an empty sequence; it is reached only when
        // IsMeasured has proved at least one observation, and it joins the lines with newlines.
        Headline = !IsMeasured
            ? loadedTest?.Summary ?? ReportFacts.Catalogue.Statement(Status.Code)
            : report.Evidence.Load
                .Select(load => $"{Wording.LoadDirectionName(load.Direction)}: {format.Bytes(load.BytesTransferred)} in {format.Duration(TimeSpan.FromMilliseconds(load.DurationMs))}, average {format.Megabits(load.ThroughputMbps)}; {Wording.StopReason(load.StopReason)}.")
                .Aggregate((a, b) => a + "\n" + b);

        var loadedSeries = report.Evidence.Latency.Where(s => s.Phase != SamplingPhase.Idle).ToList();
        // Sum and Max run only on a non-empty loaded list. Sum counts the samples of the series
        // taken under load, not those after it; Max takes the largest LoadedForMs over every
        // non-idle series.
        TestSummary = IsMeasured && loadedSeries.Count > 0
            ? $"{loadedSeries.Where(s => s.Phase is SamplingPhase.LoadedDownload or SamplingPhase.LoadedUpload).Sum(s => s.Samples.Count)} of the samples were taken while the connection was loaded; the longest had been running {format.Duration(TimeSpan.FromMilliseconds(loadedSeries.Max(s => s.LoadedForMs)))}."
            : null;

        // An empty list rather than null lets the view bind it without a check when no transfer
        // was observed.
        Transfers = report.Evidence.Load.Count == 0
            ? []
            : report.Evidence.Load
                .Select(load => $"{Wording.LoadDirectionName(load.Direction)}: {format.Bytes(load.BytesTransferred)} in {format.Duration(TimeSpan.FromMilliseconds(load.DurationMs))}, average {format.Megabits(load.ThroughputMbps)}; {Wording.StopReason(load.StopReason)}.")
                .ToList();
    }

    public StatusLabel Status { get; }

    public bool IsMeasured { get; }

    public string Headline { get; }

    public string? TestSummary { get; }

    public IReadOnlyList<string> Transfers { get; }

    public string ThroughputNote => "The rate of NetDoctor's own transfer, not a calibrated speed test.";
}

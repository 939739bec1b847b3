/*
 * Folds a run's progress reports into bindable state: the stage heading and bar, the current
 * activity, stage rows, per-destination rows, load-transfer text and a live chart. Apply records
 * the stage counts from every report first and then branches on the report kind. Sample reports go
 * through ApplySample, which finds or creates the destination row, feeds it, adds unloaded
 * readings to the chart and recomputes the sampling text and the bar. Because the bar is
 * recomputed from samples between stage reports, the stage counts stored by Apply are shared state
 * that ApplySample depends on.
 */
using System.Collections.ObjectModel;
using NetDoctor.Contracts;
using NetDoctor.Presentation.Formatting;
using NetDoctor.Presentation.Mvvm;
using NetDoctor.Presentation.Reports;

namespace NetDoctor.Presentation.ViewModels;

/// <summary>
/// Everything the screen shows while a run is in progress, assembled from the engine's progress
/// reports on the thread that consumes them — the channel the contract is written for, so none of
/// this needs to dispatch to a UI thread first.
/// </summary>
/// <remarks>
/// It replaces no baseline; it only gathers what each report already carries: the stage finished,
/// the activity inside one, and — the genuinely live part — the round trips delivered so far per
/// target and per phase, which is also what puts the chart in motion while the run is still going.
/// </remarks>
public sealed class RunProgressViewModel : ObservableObject
{
    /// <summary>
    /// sampleInterval turns a count of outstanding samples into a time estimate; a null
    /// loadBytesPerDirection drops the "of at most" cap from LoadText.
    /// </summary>
    public RunProgressViewModel(DiagnosticScenario scenario, ValueFormat format, TimeSpan sampleInterval, long? loadBytesPerDirection)
    {
        ArgumentNullException.ThrowIfNull(format);

        this.Scenario = scenario;
        this._format = format;
        this._interval = sampleInterval;
        this._loadBytesPerDirection = loadBytesPerDirection;
        this.Chart = new LatencyChartViewModel("Live latency", "sample", format);
    }

    private readonly ValueFormat _format;
    private readonly TimeSpan _interval;
    private readonly long? _loadBytesPerDirection;

    private double _fraction;
    private string? _stepText = "Starting";
    private string? _activity;
    private string? _samplingText;
    private string? _loadText;
    /// <summary>
    /// Copied from every report, whatever its kind, so ApplySample can place the bar between stage
    /// boundaries.
    /// </summary>
    private int _completed;
    private int _total;

    public DiagnosticScenario Scenario { get; }

    /// <summary>The stage bar. The report's fraction counts every planned sample rather than only
    /// completed stages, so it moves during the long sampling stages instead of holding still.</summary>
    public double Fraction
    {
        get => this._fraction;
        private set => this.SetProperty(ref this._fraction, value);
    }

    /// <summary>"Step 6 of 7: Measure downloads" — the stage heading, with its place in the run.</summary>
    public string? StepText
    {
        get => this._stepText;
        private set => this.SetProperty(ref this._stepText, value);
    }

    /// <summary>What is happening right now, in concrete terms: a query, and what it said.</summary>
    public string? Activity
    {
        get => this._activity;
        private set => this.SetProperty(ref this._activity, value);
    }

    /// <summary>Round trips so far across every target, and how long the sampling still has to run.</summary>
    public string? SamplingText
    {
        get => this._samplingText;
        private set => this.SetProperty(ref this._samplingText, value);
    }

    /// <summary>
    /// Set only by load-transfer reports that carry a byte count, and never cleared afterwards.
    /// </summary>
    public string? LoadText
    {
        get => this._loadText;
        private set => this.SetProperty(ref this._loadText, value);
    }

    /// <summary>Fed live with each unloaded round trip as it arrives.</summary>
    public LatencyChartViewModel Chart { get; }

    /// <summary>
    /// At most one row per stage, added when it first starts; the Analysis stage never gets a row.
    /// </summary>
    public ObservableCollection<StageRowViewModel> Stages { get; } = [];

    /// <summary>
    /// One row per distinct label as ReportFacts.Show returns it at width 120, so two targets that
    /// show the same text share a row.
    /// </summary>
    public ObservableCollection<LiveTargetViewModel> Targets { get; } = [];

    /// <summary>True once sampling has produced anything, so a screen can give the targets block its
    /// own region without binding to the collection's count.</summary>
    public bool IsSampling => this.Targets.Count > 0;

    public void Apply(DiagnosticProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);

        this._completed = progress.CompletedStages;
        this._total = progress.TotalStages;

        switch (progress.Kind)
        {
            case DiagnosticProgressKind.StageStarted:
                // With 6 of 7 done this reads "Step 7 of 7"; the Math.Min keeps a start reported
                // after all 7 from reading "Step 8 of 7". With no total, only the stage name
                // shows.
                this.StepText = this._total > 0
                    ? "Step " + this._format.Number(Math.Min(this._completed + 1, this._total)) + " of " +
                      this._format.Number(this._total) + ": " + Wording.Stage(progress.Stage)
                    : Wording.Stage(progress.Stage);

                // A start without activity clears the previous stage's text rather than leaving it
                // stale.
                this.Activity = progress.Activity is { Length: > 0 } activity ? ReportFacts.Show(activity, 200) : null;

                // The All check stops a restarted stage from adding a second row.
                if (progress.Stage != DiagnosticStage.Analysis && this.Stages.All(s => s.Stage != progress.Stage))
                {
                    this.Stages.Add(new StageRowViewModel(progress.Stage));
                }

                this.Fraction = progress.Fraction;
                break;

            case DiagnosticProgressKind.StageCompleted:
                // Only a row still running for this stage is completed; if none matches, nothing
                // changes.
                this.Stages.FirstOrDefault(s => s.Stage == progress.Stage && s.IsRunning)?.Complete(progress.Status);
                this.Fraction = progress.Fraction;
                break;

            case DiagnosticProgressKind.Sample:
                // A sample report without a payload changes nothing.
                if (progress.Sample is { } sample)
                {
                    this.ApplySample(sample);
                }

                break;

            case DiagnosticProgressKind.LoadTransfer:
                if (progress.Sample is { BytesTransferred: { } transferred } at)
                {
                    // Any phase other than LoadedUpload is labelled Download.
                    var phase = at.Phase == SamplingPhase.LoadedUpload ? "Upload" : "Download";
                    this.LoadText = this._loadBytesPerDirection is { } allowed
                        ? phase + ": " + this._format.Bytes(transferred) + " of at most " +
                          this._format.Bytes(allowed) + " transferred"
                        : phase + ": " + this._format.Bytes(transferred) + " transferred";

                    // Unlike a stage start, an empty activity here keeps the previous text.
                    if (progress.Activity is { Length: > 0 } load)
                    {
                        this.Activity = ReportFacts.Show(load, 200);
                    }
                }

                break;
        }
    }

    private void ApplySample(SampleProgress sample)
    {
        var label = ReportFacts.Show(sample.TargetLabel, 120);
        var target = this.Targets.FirstOrDefault(t => t.Label == label);

        if (target is null)
        {
            target = new LiveTargetViewModel(label, this._format);
            this.Targets.Add(target);
            // IsSampling is computed, so it has to be announced by hand; the first new row is the
            // one that flips it to true.
            this.OnPropertyChanged(nameof(IsSampling));
        }

        target.Apply(sample);

        // Only the unloaded series belongs on the latency chart; a loaded round trip through a full
        // link is a different quantity and would distort the distribution the run is summarised by.
        if (sample.Phase == SamplingPhase.Idle)
        {
            // A lost sample passes a null round trip through to the chart.
            this.Chart.AddLive(label, sample.Taken, sample.RttMs);
        }

        // The run still owes this many samples across every destination, at one per interval.
        var remaining = Math.Max(0, sample.Planned - sample.Taken);
        var phase = sample.Phase == SamplingPhase.Idle ? "Sampling latency" : "Sampling latency " + Wording.PhaseName(sample.Phase);

        this.SamplingText = remaining > 0
            ? phase + ": " + this._format.Number(sample.Taken) + " of " + this._format.Number(sample.Planned) + " samples, about " +
              this._format.Seconds(this._interval * remaining) + " left (estimated)"
            : phase + ": " + this._format.Number(sample.Taken) + " of " + this._format.Number(sample.Planned) + " samples";

        // Move the bar with the samples. Samples are the great majority of the planned work, so a
        // bar that waits for stage boundaries sits still for most of the run and then lurches.
        if (this._total > 0 && sample.Planned > 0)
        {
            // With 2 of 7 stages done and 30 of 60 samples, this gives (2 + 0.5) / 7 ≈ 0.36. The
            // clamp keeps Taken above Planned from pushing past 1, and this value stands until the
            // next stage report sets the reported fraction again.
            this.Fraction = Math.Clamp((this._completed + (double)sample.Taken / sample.Planned) / this._total, 0.0, 1.0);
        }
    }
}

/*
 * Turns a stream of per-sample progress for one destination into the formatted strings a row
 * shows. Each call to Apply overwrites the counts and latest reading from the sample and counts a
 * sample as lost when it carries no round-trip time. It then raises change notifications for every
 * derived string, because none of them has a setter of its own.
 */
using NetDoctor.Contracts;
using NetDoctor.Presentation.Formatting;
using NetDoctor.Presentation.Mvvm;

namespace NetDoctor.Presentation.ViewModels;

/// <summary>
/// One destination being sampled, fed one delivered sample at a time. It is the per-row state the
/// front end actually watches accumulate: how far through, the latest reading, and what has been
/// lost — counted from the stream of samples rather than from a figure quoted by the provider.
/// </summary>
/// <remarks>
/// Everything in it is a formatted string, so a graphical front end binds a row to it directly and
/// a terminal writes <see cref="AccessibleText"/>, with no second path to a designed state.
/// </remarks>
public sealed class LiveTargetViewModel : ObservableObject
{
    /// <summary>
    /// The format is shared with the owning view model, so every row renders numbers and
    /// milliseconds the same way.
    /// </summary>
    public LiveTargetViewModel(string label, ValueFormat format)
    {
        ArgumentNullException.ThrowIfNull(label);
        ArgumentNullException.ThrowIfNull(format);

        this.Label = label;
        this._format = format;
    }

    private readonly ValueFormat _format;

    /// <summary>
    /// These hold only the latest sample's figures plus a loss tally kept here; nothing is
    /// accumulated except _lost.
    /// </summary>
    private int _taken;
    private int _planned;
    private int _lost;
    private double? _last;
    private SamplingPhase _phase;

    public string Label { get; }

    public string CountText =>
        this._format.Number(this._taken) + " of " + this._format.Number(this._planned) +
        " samples (" + Wording.PhaseName(this._phase) + ")";

    /// <summary>
    /// A lost sample sets _last to null, so after, say, three samples with the third lost, this
    /// reads "last sample lost"; before any sample it reads "waiting".
    /// </summary>
    public string LastText => this._last is { } last
        ? "last " + this._format.Milliseconds(last)
        : (this._taken > 0 ? "last sample lost" : "waiting");

    public string LostText => this._lost == 0
        ? "none lost"
        : this._format.Number(this._lost) + " lost";

    public string AccessibleText => this.Label + ": " + this.CountText + ", " + this.LastText + ", " + this.LostText;

    internal void Apply(SampleProgress sample)
    {
        // The reset happens before the loss check below, so a first sample of a new phase that is
        // lost leaves the tally at one, not zero.
        if (sample.Phase != this._phase)
        {
            // Loss is counted per phase: a new phase starts its own tally.
            this._phase = sample.Phase;
            this._lost = 0;
        }

        // Taken and Planned are copied as reported, so this row trusts the sender's counts rather
        // than counting calls itself.
        this._taken = sample.Taken;
        this._planned = sample.Planned;
        this._last = sample.RttMs;

        if (sample.RttMs is null)
        {
            this._lost++;
        }

        // Label never changes, so only the four computed strings need notifying.
        this.OnPropertyChanged(nameof(CountText));
        this.OnPropertyChanged(nameof(LastText));
        this.OnPropertyChanged(nameof(LostText));
        this.OnPropertyChanged(nameof(AccessibleText));
    }
}

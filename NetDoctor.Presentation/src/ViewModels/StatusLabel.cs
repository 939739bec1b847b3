/*
 * Pairs a status's display text with its tone, and prints as the text alone.
 * A few fixed labels carry a code that ReportFacts.Catalogue words as a sentence.
 */
namespace NetDoctor.Presentation.ViewModels;

/// <summary>A status reduced to the words a front end can say and the colour it can show.</summary>
/// <remarks>
/// The tone is the same value a terminal maps to ANSI, so a graphical front end colouring a block
/// can never score it differently from the console report.
/// </remarks>
public sealed record StatusLabel(string Text, Tone Tone)
{
    /// <summary>
    /// A stable key for the fixed labels below, which ReportFacts.Catalogue turns into a sentence;
    /// empty for a label built from a report's own values.
    /// </summary>
    public string Code { get; init; } = string.Empty;

    /// <summary>How far a measurement went, for a result that has no statistics of its own.</summary>
    public static StatusLabel Measured { get; } = new("Measured", Tone.Info) { Code = "measured" };
    public static StatusLabel Skipped { get; } = new("Skipped", Tone.Neutral) { Code = "skipped" };
    public static StatusLabel TimedOut { get; } = new("Stopped by the time limit", Tone.Warning) { Code = "timed-out" };
    public static StatusLabel Cancelled { get; } = new("Cancelled", Tone.Warning) { Code = "cancelled" };
    public static StatusLabel NotAttempted { get; } = new("Not attempted", Tone.Neutral) { Code = "not-attempted" };
    public static StatusLabel NotComparable { get; } = new("Not comparable", Tone.Neutral) { Code = "not-comparable" };

    public override string ToString() => this.Text;
}

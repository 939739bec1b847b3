/*
 * Builds the Finding and Verdict records the reasoning engines return, and adjusts a verdict's
 * confidence. Finding and Verdict drop repeated evidence and finding ids using a case-sensitive
 * ordinal comparison, and turn null alternatives or next steps into empty arrays. Lower steps High
 * down to Medium and anything else to Low, so Low stays Low. Min picks the confidence with the
 * smaller underlying enum value. ForCompletion takes a finished verdict and rewrites it when the
 * run stopped early.
 */
using NetDoctor.Contracts;

namespace NetDoctor.Core.Analysis;

/// <summary>Small helpers shared by the reasoning engines, so each engine stays readable.</summary>
internal static class VerdictBuilder
{
    /// <summary>Creates a finding, deduplicating its evidence references.</summary>
    public static Finding Finding(
        string code,
        FindingSeverity severity,
        ProblemArea area,
        EvidenceBasis basis,
        Confidence confidence,
        string title,
        string explanation,
        IEnumerable<string> evidence) => new()
    {
        Code = code,
        Severity = severity,
        Area = area,
        Basis = basis,
        Confidence = confidence,
        Title = title,
        Explanation = explanation,
        EvidenceIds = [.. evidence.Distinct(StringComparer.Ordinal)],
    };

    /// <summary>Creates a verdict, deduplicating its supporting findings.</summary>
    public static Verdict Verdict(
        VerdictOutcome outcome,
        VerdictKind kind,
        ProblemArea area,
        Confidence confidence,
        string headline,
        string explanation,
        IEnumerable<string> findings,
        IEnumerable<string>? alternatives = null,
        IEnumerable<string>? nextSteps = null) => new()
    {
        Outcome = outcome,
        Kind = kind,
        Area = area,
        Confidence = confidence,
        Headline = headline,
        Explanation = explanation,
        SupportingFindings = [.. findings.Distinct(StringComparer.Ordinal)],
        AlternativeExplanations = alternatives is null ? [] : [.. alternatives],
        NextSteps = nextSteps is null ? [] : [.. nextSteps],
    };

    /// <summary>Lowers the confidence by one step (used when part of the evidence is missing).</summary>
    public static Confidence Lower(Confidence confidence) => confidence switch
    {
        Confidence.High => Confidence.Medium,
        _ => Confidence.Low,
    };

    /// <summary>Lowers confidence to the level the available evidence can support.</summary>
    public static Confidence Min(Confidence a, Confidence b) => (Confidence)Math.Min((int)a, (int)b);

    /// <summary>
    /// Reinterprets a verdict for a run that did not finish, so a partial answer — which tests ran and what they
    /// found — is never presented as if every test had been able to confirm it. A healthy or inconclusive verdict
    /// turns into an inconclusive answer; the others keep their verdict and say why, and all but the adapter
    /// verdicts also lower their confidence.
    /// </summary>
    public static Verdict ForCompletion(
        Verdict verdict, DiagnosticCompletion completion, IReadOnlyCollection<string> unfinished)
    {
        ArgumentNullException.ThrowIfNull(verdict);

        // A completed run passes through unchanged, as the same instance.
        if (completion is DiagnosticCompletion.Completed)
        {
            return verdict;
        }

        // Any completion state other than Cancelled is worded as a time limit.
        string stop = completion is DiagnosticCompletion.Cancelled ? "was cancelled" : "reached its time limit";
        // Begins with a space so it can follow a sentence directly; it is empty when the
        // unfinished list is empty.
        string skipped = unfinished.Count > 0 ? $" These tests did not finish: {Engine.Text.List(unfinished)}." : string.Empty;

        // Healthy and Inconclusive are both replaced by a new low-confidence Inconclusive verdict
        // that keeps only the supporting findings. In the inconclusive case the original headline
        // is quoted with its final period trimmed, so 'No cause was found.' reads '(No cause was
        // found)'.
        bool inconclusive = verdict.Outcome is VerdictOutcome.Healthy or VerdictOutcome.Inconclusive;
        if (inconclusive)
        {
            return Verdict(
                VerdictOutcome.Inconclusive,
                VerdictKind.Inconclusive,
                ProblemArea.Unknown,
                Confidence.Low,
                $"The diagnosis {stop} before it finished, so there is no complete answer.",
                verdict.Outcome is VerdictOutcome.Healthy
                    ? $"Nothing wrong was found in the tests that finished, but the diagnosis {stop}.{skipped} Run it again to get a verdict."
                    : $"The tests that finished did not lead to a conclusion ({verdict.Headline.TrimEnd('.')}), and the diagnosis {stop}.{skipped} Run it again to get a verdict.",
                verdict.SupportingFindings,
                [],
                ["Run the diagnosis again and let it finish."]);
        }

        // These adapter kinds keep their confidence and alternatives; only the note is appended to
        // their explanation.
        bool adapterVerdict = verdict.Kind
            is VerdictKind.NoNetworkAdapter or VerdictKind.NotConnected;

        // Every other field, including outcome, kind, headline and next steps, is kept; confidence
        // drops one step, so High becomes Medium, and Medium or Low becomes Low.
        return verdict with
        {
            Confidence = adapterVerdict ? verdict.Confidence : Lower(verdict.Confidence),
            Explanation = $"{verdict.Explanation} Note: the diagnosis {stop}.{skipped}",
            AlternativeExplanations = adapterVerdict
                ? verdict.AlternativeExplanations
                : [.. verdict.AlternativeExplanations, "The tests that did not finish could have changed this conclusion."],
        };
    }
}

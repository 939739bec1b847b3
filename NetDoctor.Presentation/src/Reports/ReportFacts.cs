/*
 * Builds the fixed strings a report shows from a DiagnosticReport and its parts: targets, probe
 * methods, paths, latency figures, measurement labels, outcomes and the completion notice. Every
 * piece of report-supplied text passes through Show, which caps its length and yields an empty
 * string when DisplayText returns null. Guarded relies on IsUnfinished, so an Inconclusive
 * verdict on an incomplete run is shown as not finished instead of as a result. CompletionNotice
 * returns null for a complete run, so callers render no notice line at all.
 */
using System.Globalization;
using NetDoctor.Contracts;
using NetDoctor.Core;
using NetDoctor.Presentation.Formatting;
using NetDoctor.Presentation.ViewModels;

namespace NetDoctor.Presentation.Reports;

/// <summary>
/// The facts every report view renders, written exactly once.
///
/// Two assets write a report: the text exporter and the HTML result page. What a number,
/// a measurement or an outcome <i>is</i> has one form, and that form lives here. The two
/// renderers differ only in how they mark the result up, so no rule is written twice.
///
/// This is presentation, not intelligence: no rule is judged here, a percentage is
/// multiplied by one hundred and multiplying is not a diagnosis. The judgement was made,
/// stored and revalidated upstream, and this class renders what was found.
/// </summary>
public static class ReportFacts
{
    /// <summary>
    /// The report's own wording for <paramref name="text"/>, with anything that could
    /// change how text renders already replaced word for word.
    /// </summary>
    public static string Show(string text, int maximumLength = DisplayText.DefaultMaximumLength) =>
        DisplayText.Reveal(text, maximumLength) ?? string.Empty;

    /// <summary>
    /// A destination for the report's field rows, which name no socket: the IP literal
    /// with its port, the shape everything a reader compares results by uses.
    /// </summary>
    public static string Target(string target, int? port)
    {
        // The target is capped at 300 characters before the port is attached, so the cap can never
        // cut the port off.
        string shown = Show(target, 300);

        // A target without a port is returned exactly as Show produced it.
        if (port is not int value)
        {
            return shown;
        }

        // A colon that is not part of "://" is treated as an IPv6 literal and bracketed, so "a::b"
        // with port 53 becomes "[a::b]:53". Text containing "://" only gets ":53" appended.
        // Invariant culture keeps the port digits free of local formatting.
        return shown.Contains(':', StringComparison.Ordinal) &&
            !shown.Contains("://", StringComparison.Ordinal)
            ? string.Create(CultureInfo.InvariantCulture, $"[{shown}]:{value}")
            : string.Create(CultureInfo.InvariantCulture, $"{shown}:{value}");
    }

    /// <summary>
    /// A method the way a report words it. No transport beside it:
    /// <see cref="ProbeMethod" /> already is one.
    /// </summary>
    public static string Method(ProbeMethod method, int? port) =>
        method == ProbeMethod.IcmpEcho
            ? "ICMP echo (ping)"
            : port is int value
                ? string.Create(CultureInfo.InvariantCulture, $"TCP connection set-up to port {value}")
                : "TCP connection set-up";

    /// <summary>
    /// A probe path, in the report's own words: the binding as the one thing it names,
    /// and the next hop beside it for as long as there was one. The one rendering of a
    /// path, so no asset repeats its rule.
    /// </summary>
    public static string Path(ProbePath path)
    {
        // A null or empty adapter name falls back to the words "an adapter". A real name is capped
        // at 120 characters and then quoted.
        string adapter =
            path.AdapterName is { Length: > 0 } name ? "'" + Show(name, 120) + "'" : "an adapter";

        // Any binding other than the two named cases, including values outside the enum, is worded
        // as Windows' own routing choice.
        string route = path.Binding switch
        {
            PathBinding.BoundToAdapter => "bound to " + adapter,
            PathBinding.SystemResolver => "through the Windows resolver, which chooses servers and adapters itself",
            _ => "through " + adapter + ", as Windows routed it",
        };

        // The next hop is never added for SystemResolver, whose wording already leaves servers and
        // adapters to the resolver. For example, BoundToAdapter with the name "Wi-Fi" and the hop
        // "gw" reads "bound to 'Wi-Fi', via gw".
        if (path.Binding != PathBinding.SystemResolver
            && path.NextHop is { Length: > 0 } hop)
        {
            route += ", via " + Show(hop, 80);
        }

        return route;
    }

    /// <summary>
    /// The four figures together, "." rendered for the decimal mark.
    ///
    /// What the exporter prints, in the one sentence the other assets render as a row:
    /// a figure is one word wherever a report measured it, so no asset renders the
    /// same numbers in its own words.
    /// </summary>
    public static string Statistics(LatencyStatistics statistics, ValueFormat format)
    {
        // Both arguments are checked before any figure is formatted. Answered repeats the checks
        // because it can be called on its own.
        ArgumentNullException.ThrowIfNull(statistics);
        ArgumentNullException.ThrowIfNull(format);

        // Every figure goes through the given ValueFormat, so units and the decimal mark come from
        // one place. The received/sent pair is taken from Answered rather than worded again here.
        return $"median {format.Milliseconds(statistics.MedianMs)} · 95th percentile {format.Milliseconds(statistics.P95Ms)} · jitter {format.Milliseconds(statistics.JitterMs)} · loss {format.Percent(statistics.LossPercent)} · {Answered(statistics, format)}";
    }

    /// <summary>How many of the sent probes answered, two same-unit numbers with "." rendered.</summary>
    public static string Answered(LatencyStatistics statistics, ValueFormat format)
    {
        ArgumentNullException.ThrowIfNull(statistics);
        ArgumentNullException.ThrowIfNull(format);

        // Received comes first, so 8 received of 10 sent reads "8 of 10 answered".
        return format.Number(statistics.Received) + " of " + format.Number(statistics.Sent) + " answered";
    }

    /// <summary>
    /// What a latency test's summary <i>is</i>, never what it found: a measurement with
    /// nothing measured carries no statistics, and nothing measured must not read "0%".
    /// </summary>
    public static StatusLabel Measurement(LatencyStatistics? statistics)
    {
        // A null statistics object and zero probes sent both mean nothing was measured. Either one
        // gets a neutral label instead of a loss figure.
        if (statistics is null || statistics.Sent == 0)
        {
            return new StatusLabel("Not measured", Tone.Neutral);
        }

        // Probes were sent but none came back. This is the only danger tone this method gives.
        if (statistics.Received == 0)
        {
            return new StatusLabel("No replies", Tone.Danger);
        }

        // Fewer than ten replies marks a thin sample: 9 replies gives "Few samples" with a warning
        // tone, and 10 or more gives "Measured".
        return statistics.Received < 10
            ? new StatusLabel("Few samples", Tone.Warning)
            : new StatusLabel("Measured", Tone.Info);
    }

    /// <summary>
    /// Whether the diagnosis did not complete, or any of its tests did not finish.
    /// </summary>
    public static bool IsUnfinished(DiagnosticReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        // Either condition alone is enough. A run marked Completed that has a single Interrupted
        // test still counts as unfinished.
        return report.Completion != DiagnosticCompletion.Completed ||
            report.Tests.Any(test => test.Status == TestStatus.Interrupted);
    }

    /// <summary>
    /// What a report shows as its outcome, right on its way out. An outcome outside the
    /// vocabulary, or an unfinished diagnosis that reached none, names no connection:
    /// "Problem", said of a diagnosis that found nothing wrong and could not confirm a
    /// working connection, is false in the reader's world.
    /// </summary>
    public static StatusLabel Outcome(DiagnosticReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        VerdictOutcome outcome = report.Verdict.Outcome;

        // An outcome outside the enum is shown with Inconclusive wording; any other outcome,
        // finished or not, started or not, keeps its own.
        return Wording.Outcome(Enum.IsDefined(outcome) ? outcome : VerdictOutcome.Inconclusive);
    }

    /// <summary>
    /// A verdict that never stood for a connection that is not there.
    ///
    /// Computed where presentation consumes the result, the one place completion,
    /// verdict kind and problem area have all stabilised together, so it covers every
    /// generation path and every export format alike.
    /// </summary>
    public static DiagnosticReport Guarded(DiagnosticReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        // The report comes back unchanged unless its outcome is Inconclusive and a run that started
        // did not finish. In that case a copy is made with every verdict field replaced, so no
        // earlier headline, alternative explanations or next steps survive next to the Inconclusive
        // outcome.
        return report.Verdict.Outcome != VerdictOutcome.Inconclusive || !IsUnfinished(report)
            // A run that never started keeps the engine's own verdict: it says why, and what to do.
            || report.Completion is DiagnosticCompletion.NotStarted or DiagnosticCompletion.AdapterChanged
            ? report
            : report with
            {
                Verdict = report.Verdict with
                {
                    Outcome = VerdictOutcome.Inconclusive,
                    Kind = VerdictKind.Inconclusive,
                    Area = ProblemArea.Unknown,
                    Confidence = Confidence.Low,
                    Headline = "No complete answer: not every test finished, so a working connection cannot be confirmed.",
                    Explanation = "Nothing wrong was found in the tests that finished, but not every test finished, so NetDoctor does not report the connection as working.",
                    AlternativeExplanations = [],
                    NextSteps = ["Run the diagnosis again and let it finish."],
                },
            };
    }

    /// <summary>
    /// The line saying how the diagnosis ended, rendered with the one sentence every
    /// report carries — the honesty the whole product rests on: a task cut short never
    /// reads as anything but what it is.
    /// </summary>
    public static string? CompletionNotice(DiagnosticReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        // Completed yields no notice. A completion value not listed here gets the generic
        // not-confirmed sentence.
        string? core = report.Completion switch
        {
            DiagnosticCompletion.Completed => null,
            DiagnosticCompletion.Cancelled => "You stopped the diagnosis before it finished. The result shows only what was measured before: tests that did not finish are marked, and nothing that was not tested is reported as working.",
            DiagnosticCompletion.TimedOut => "The diagnosis reached its time limit before it finished. The result shows only what was measured before: tests that did not finish are marked, and nothing that was not tested is reported as working.",
            DiagnosticCompletion.NotStarted or DiagnosticCompletion.AdapterChanged => "The diagnosis could not start, so nothing was probed.",
            _ => "Not confirmed: the diagnosis did not finish, so a working connection cannot be confirmed.",
        };

        if (core is null)
        {
            return null;
        }

        // Detail text is appended after Show with its default 4096-character cap.
        if (report.CompletionDetail is { Length: > 0 } detail)
        {
            core += " " + Show(detail);
        }

        // An unfinished run whose verdict stayed Inconclusive also gets the not-confirmed sentence, so
        // the notice states outright that a working connection is unconfirmed.
        if (report.Verdict.Outcome == VerdictOutcome.Inconclusive &&
            report.Completion != DiagnosticCompletion.Completed)
        {
            core += " Not confirmed: the diagnosis did not finish, so a working connection cannot be confirmed.";
        }

        return core;
    }

    /// <summary>The name a result page gives a diagnosis of this kind.</summary>
    public static string ScenarioName(DiagnosticScenario scenario) =>
        scenario == DiagnosticScenario.Gaming ? "Gaming diagnosis" : "Internet diagnosis";

    /// <summary>
    /// The adapter a forced diagnosis tested, named against the inventory it resolved
    /// from, or still by where Windows would have sent traffic when that adapter no
    /// longer exists in it.
    /// </summary>
    public static string AdapterTested(DiagnosticReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        // No adapter id in the request means the probes followed Windows' routing instead of a
        // forced adapter.
        if (report.Request.Adapter.AdapterId is not { } adapterId)
        {
            return "Automatic (Windows' routing)";
        }

        // The id is matched without regard to case against the inventory, which may be null. A
        // missing inventory and a missing match both lead to the "no longer exists" wording.
        NetworkAdapter? adapter = report.Inventory?.Adapters.FirstOrDefault(
            a => string.Equals(a.Id, adapterId, StringComparison.OrdinalIgnoreCase));

        // The matched adapter's name is capped by Show and quoted. The unmatched id is capped at
        // 80 characters and shown unquoted.
        return adapter is not null
            ? "'" + Show(adapter.Name) + "' only (" + Wording.AdapterKindName(adapter.Kind) + "); every probe was bound to it"
            : "The adapter " + Show(adapterId, 80) + ", which no longer exists";
    }

    /// <summary>
    /// The sentence a report says for a fixed status label, keyed by its
    /// <see cref="StatusLabel.Code"/>, for a result that has no text of its own.
    /// </summary>
    public static class Catalogue
    {
        /// <summary>An unknown code gets the not-measured sentence, never an exception.</summary>
        public static string Statement(string code) => code switch
        {
            "measured" => "Latency under load was measured.",
            "skipped" => "Latency under load was not measured: the test was skipped.",
            "timed-out" => "Latency under load was cut short: the diagnosis reached its time limit while the test ran.",
            "cancelled" => "Latency under load was cut short: you stopped the diagnosis while the test ran.",
            "not-attempted" => "Latency under load was not measured: the test could not be attempted.",
            _ => "Latency under load was not measured.",
        };
    }
}

/*
 * Turns a finished DiagnosticReport into file content: Prepare makes a normalised copy, redacted
 * on request, and both the JSON and the text path start from that copy, so redaction always
 * happens before anything is written. Json wraps the prepared report in a versioned envelope that
 * records whether redaction was applied. Text passes it to ReportText.Write, which builds the
 * readable report line by line. FileName proposes a default name from the scenario and start time
 * only, and FormatOf maps a chosen path back to a format.
 */
using System.Globalization;
using System.Text;
using NetDoctor.Contracts;
using NetDoctor.Core;
using NetDoctor.Presentation.Formatting;
using NetDoctor.Presentation.Services;
using NetDoctor.Presentation.ViewModels;

namespace NetDoctor.Presentation.Reports;

using NetDoctor.Core.Engine;

/// <summary>The one preparation point for every report the product writes to a file.</summary>
public static class ReportExport
{
    public const string ToolName = "netdoctor-desktop";

    /// <summary>Apply the share-safe digest when it was asked for. On the unredacted copy
    /// Redaction.Applied must still be false: a full report is not share-safe and must say so.</summary>
    public static DiagnosticReport Prepare(DiagnosticReport report, bool redact)
    {
        ArgumentNullException.ThrowIfNull(report);

        // The with-expression builds a new record, so report itself is not changed here; the
        // request is normalised before redaction, so the redactor sees the normalised form.
        var guarded = ReportFacts.Guarded(report) with
        {
            Request = RequestNormalizer.ForReport(report.Request)
        };
        // With redact false the guarded copy comes back as it is, and nothing in it is marked as
        // share-safe.
        return redact ? ReportRedactor.Redact(guarded) : guarded;
    }

    /// <summary>Produce the file content for a diagnosis in the chosen format.</summary>
    public static string Create(DiagnosticReport report, ReportFormat format, bool redact,
        ValueFormat values, string toolVersion)
    {
        // Any format other than Json falls through to the text report.
        return format == ReportFormat.Json
            ? Json(report, redact, toolVersion)
            : Text(report, redact, values, toolVersion);
    }

    public static string Json(DiagnosticReport report, bool redact, string toolVersion)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(toolVersion);

        var prepared = Prepare(report, redact);
        // Schema version 1; Command is "gaming" only for the Gaming scenario and "diagnose" for
        // every other one; Error is always null on this path. The two description sentences also
        // appear word for word in ReportText.Write as separate literals, so an edit to one should
        // be made to both.
        return NetDoctorJson.Serialize(new ReportEnvelope(
            1,
            ToolName,
            toolVersion,
            prepared.Request.Scenario == DiagnosticScenario.Gaming ? "gaming" : "diagnose",
            prepared,
            null,
            new ReportRedaction(
                redact,
                redact
                    ? "Identifying details were removed: this computer's addresses, public addresses in its configuration, adapter identifiers, DNS suffixes and policy names, proxy settings, the endpoint you named and the addresses it resolved to, captive-portal hosts, the issuers of rejected certificates and a load test server other than the default are placeholders. Adapter names and descriptions are kept."
                    : "Full report: it contains this computer's addresses, gateway and DNS server addresses, adapter names, DNS suffixes and proxy settings. Review it before you share it.")));
    }

    public static string Text(DiagnosticReport report, bool redact, ValueFormat values, string toolVersion)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(toolVersion);

        // The redact flag goes through as well, so the text can say whether details were removed.
        return ReportText.Write(Prepare(report, redact), redact, values, toolVersion);
    }

    /// <summary>A default file name that carries no personal detail.</summary>
    public static string FileName(DiagnosticReport report, ReportFormat format)
    {
        ArgumentNullException.ThrowIfNull(report);

        // Non-gaming reports are named "internet" here, while the JSON envelope calls the same run
        // "diagnose".
        var scenario = report.Request.Scenario == DiagnosticScenario.Gaming ? "gaming" : "internet";
        // Converting to UTC before formatting keeps the local offset out of the stamp, which is
        // why the name can end in a literal Z; the invariant culture keeps the digits and
        // separators the same on every machine.
        var stamp = report.StartedUtc.UtcDateTime.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var extension = format == ReportFormat.Json ? "json" : "txt";
        // Only the scenario and the start time go into the name: no host, adapter or address.
        return $"netdoctor-{scenario}-{stamp}Z.{extension}";
    }

    public static ReportFormat FormatOf(string path)
    {
        // The comparison ignores case, so "report.JSON" gives Json; ".txt", any other extension or
        // none at all gives Text.
        return string.Equals(Path.GetExtension(path), ".json", StringComparison.OrdinalIgnoreCase)
            ? ReportFormat.Json
            : ReportFormat.Text;
    }

    /// <summary>
    /// Envelope for the JSON file; Result holds the already prepared, possibly redacted, report.
    /// </summary>
    internal sealed record ReportEnvelope(
        int SchemaVersion,
        string Tool,
        string ToolVersion,
        string Command,
        DiagnosticReport Result,
        object? Error,
        ReportRedaction Redaction);

    /// <summary>
    /// Applied is true only when redaction was requested, so an unredacted export never claims to
    /// be share-safe.
    /// </summary>
    internal sealed record ReportRedaction(bool Applied, string Description);
}

/// <summary>
/// Writes the readable report from a report that Prepare has already handled; it never redacts
/// anything itself.
/// </summary>
internal static class ReportText
{
    /// <summary>The diagnosis as a person reads it, with every external string neutralised first by
    /// the caller.</summary>
    public static string Write(DiagnosticReport report, bool redacted, ValueFormat format, string toolVersion)
    {
        // The local functions at the end all append to this one builder, so the order of the calls
        // below is the order of the lines in the file.
        var text = new StringBuilder();
        var verdict = report.Verdict;

        Line($"NetDoctor report: {ReportFacts.ScenarioName(report.Request.Scenario).ToLowerInvariant()}");
        Line($"NetDoctor desktop {toolVersion} (engine contract {report.ContractVersion.ToString(CultureInfo.InvariantCulture)})");
        Line($"Started {format.Timestamp(report.StartedUtc)}; took {format.Duration(report.FinishedUtc - report.StartedUtc)}.");
        Line($"Adapter tested: {ReportFacts.AdapterTested(report)}.");
        // Same two sentences as the JSON envelope's redaction description.
        Line(redacted
            ? "Identifying details were removed: this computer's addresses, public addresses in its configuration, adapter identifiers, DNS suffixes and policy names, proxy settings, the endpoint you named and the addresses it resolved to, captive-portal hosts, the issuers of rejected certificates and a load test server other than the default are placeholders. Adapter names and descriptions are kept."
            : "Full report: it contains this computer's addresses, gateway and DNS server addresses, adapter names, DNS suffixes and proxy settings. Review it before you share it.");
        Line("NetDoctor changed no settings.");

        Section("Result");
        // Text taken from the report passes through ReportFacts.Show before it is written.
        Line($"{ReportFacts.Outcome(report).Text}: {ReportFacts.Show(verdict.Headline)}");
        Line($"{Wording.ConfidenceWord(verdict.Confidence)}: {Wording.ConfidenceExplanation(verdict.Confidence)}");
        Line($"Where: {Wording.AreaExplanation(verdict.Area)}");
        Line(ReportFacts.Show(verdict.Explanation));
        // A null notice means the run finished, and then no "Did not finish" line is written.
        var notice = ReportFacts.CompletionNotice(report);
        if (notice != null)
        {
            Line($"Did not finish: {notice}");
        }

        // Each optional section, heading included, is left out completely when its list is empty.
        if (verdict.NextSteps.Count > 0)
        {
            Section("What you can do yourself");
            Line("NetDoctor changes no settings. These are steps you can take yourself.");
            Items(verdict.NextSteps);
        }

        if (verdict.AlternativeExplanations.Count > 0)
        {
            Section("Other possible explanations");
            Items(verdict.AlternativeExplanations);
        }

        if (report.Paths.Count > 0)
        {
            Section("Connection path");
            Items(report.Paths.Select(p => p.Explanation));
        }

        // The latency section appears only when the report carries gaming results.
        if (report.Gaming is { } gaming)
        {
            Section("Latency");
            // Without a measured adapter kind the "over ..." part is empty.
            var over = gaming.MeasuredOver is { } kind ? $" over {Wording.AdapterKindName(kind)}" : string.Empty;
            var tunnel = gaming.ThroughVpn ? ", through a VPN" : string.Empty;
            // "0.#" keeps at most one decimal in the culture's format: 12.34 becomes "12.3" and 10
            // becomes "10".
            Line($"Sampled for {gaming.SamplingSeconds.ToString("0.#", format.Culture)} s{over}{tunnel}.");
            Statistics("Router", gaming.Gateway);
            Statistics("Internet (fastest reference endpoint)", gaming.Internet);
            // The user endpoint row is written only when the request named an endpoint.
            if (report.Request.Gaming.Endpoint != null)
            {
                Statistics("The endpoint you named", gaming.UserEndpoint);
            }
            // A measured rise is reported; if loaded latency was requested but no rise exists, the
            // line says so; if it was never requested, nothing is written.
            if (gaming.LoadedLatencyIncreaseMs is { } rise)
            {
                Line($"- Under load, the median latency to the internet rose by {format.Milliseconds(rise)}.");
            }
            else if (report.Request.Gaming.LoadedLatency != null)
            {
                Line("- Latency under load was not measured; see the test 'Latency under load'.");
            }
            foreach (var load in report.Evidence.Load)
            {
                // The trailing period of ThroughputNote is removed and the note is lowercased so it
                // fits inside the parentheses.
                Line($"- Load test {Wording.LoadDirectionName(load.Direction).ToLowerInvariant()}: {format.Bytes(load.BytesTransferred)} in {format.Duration(TimeSpan.FromMilliseconds(load.DurationMs))}, {format.Megabits(load.ThroughputMbps)} ({Wording.ThroughputNote.TrimEnd('.').ToLowerInvariant()}); {Wording.StopReason(load.StopReason)}.");
            }
            Line(Wording.MeasurementMethodNote);
        }

        if (report.Findings.Count > 0)
        {
            Section("Findings");
            foreach (var finding in report.Findings)
            {
                Line($"- [{Wording.Severity(finding.Severity).Text} · {Wording.Basis(finding.Basis).Text} · {Wording.ConfidenceWord(finding.Confidence).ToLowerInvariant()}] {ReportFacts.Show(finding.Title, DisplayText.DefaultMaximumLength)}");
                Line($"  {ReportFacts.Show(finding.Explanation)}");
                if (finding.EvidenceIds.Count > 0)
                {
                    Line($"  Evidence: {string.Join(", ", finding.EvidenceIds.Select(id => ReportFacts.Show(id, 80)))}");
                }
            }
        }

        if (report.Tests.Count > 0)
        {
            Section("Tests");
            foreach (var test in report.Tests)
            {
                Line($"- [{Wording.TestStatusLabel(test.Status).Text}] {ReportFacts.Show(test.Title)}: {ReportFacts.Show(test.Summary)}");
            }
        }

        // This section is always written, even when no probe was sent.
        Section("Contacted");
        if (report.ProbesSent.Count == 0)
        {
            Line("Nothing was sent.");
        }
        else
        {
            // The total is the sum of every probe's ApproximateBytes: probes of 100, 200 and 300
            // bytes give 600 bytes, then format.Bytes formats it.
            Line($"About {format.Bytes(report.ProbesSent.Sum(p => p.ApproximateBytes))} in total, both directions. Data volumes are estimates: each probe is counted at a fixed size for its kind.");
            foreach (var probe in report.ProbesSent)
            {
                // The operator is shown only when it is a non-empty string; null and "" both give
                // nothing.
                var onWhose = probe.Operator is { Length: > 0 } op ? $" ({ReportFacts.Show(op, 60)})" : string.Empty;
                Line($"- {Wording.ProbeKindName(probe.Kind)} x{format.Number(probe.Count)} to {ReportFacts.Target(probe.Target, probe.Port)}{onWhose}, about {format.Bytes(probe.ApproximateBytes)}: {ReportFacts.Show(probe.Purpose)}");
            }
        }

        if (report.Limitations.Count > 0)
        {
            Section("What this diagnosis could not establish");
            Items(report.Limitations);
        }

        return text.ToString();

        // Every line ends in CRLF whatever the platform; calling Line with no argument writes an
        // empty line.
        void Line(string value = "") => text.Append(value).Append("\r\n");
        // A section is an empty line followed by its heading in upper case.
        void Section(string value)
        {
            Line();
            Line(value.ToUpperInvariant());
        }
        void Items(IEnumerable<string> items)
        {
            foreach (var item in items)
            {
                Line("- " + ReportFacts.Show(item));
            }
        }
        void Statistics(string label, LatencyStatistics statistics)
        {
            var measurement = ReportFacts.Measurement(statistics);
            // The property pattern fails both for null statistics and for zero received replies;
            // in either case the lowercased measurement text is written in place of the figures.
            Line(statistics is { Received: > 0 }
                ? $"- {label}: {ReportFacts.Statistics(statistics, format)}"
                : $"- {label}: {measurement.Text.ToLowerInvariant()}");
        }
    }
}

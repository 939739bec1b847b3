/*
 * The rules the window's copy, export and result rest on: what the redactor hides and keeps, the
 * JSON and text forms of an exported report and its file name, and the outcome labels, guarded
 * verdicts and completion notices for each verdict outcome and completion. Reports come from the
 * real engine over the test platform, then are altered where a rule needs another value.
 */
using System.Globalization;
using System.Text.Json;
using NetDoctor.Contracts;
using NetDoctor.Core;
using NetDoctor.Core.Engine;
using NetDoctor.Core.Platform;
using NetDoctor.Presentation.Formatting;
using NetDoctor.Presentation.Reports;
using NetDoctor.Presentation.Services;
using NetDoctor.Presentation.ViewModels;
using NetDoctor.Tests.Support;

namespace NetDoctor.Tests.Presentation;

/// <summary>
/// The engine's reports are built once in the Lazy fields and shared by every test. Tests change
/// only with-expression copies, so no test alters another's input.
/// </summary>
public sealed class ReportRulesTests
{
    /// <summary>
    /// Invariant culture and UTC keep exported text and names the same on any machine.
    /// </summary>
    private static readonly ValueFormat Format = new(CultureInfo.InvariantCulture, TimeZoneInfo.Utc);

    /// <summary>A home network with identifying settings, diagnosed for gaming with a named endpoint.</summary>
    private static readonly Lazy<Task<DiagnosticReport>> Identifying = new(() =>
    {
        var home = TestPlatform.Home();
        // Adds a DNS suffix to the Ethernet adapter so the redactor has a name to hide.
        var ethernet = TestPlatform.Ethernet() with { DnsSuffix = "home.example.net" };
        var platform = new TestPlatform
        {
            Configuration = home with
            {
                Adapters = [ethernet with { IPv4 = ethernet.IPv4 with { DnsServers = ["192.168.1.1", "1.1.1.1", "198.51.100.53"] } }],
                Proxy = new ProxyConfiguration { UserSettingsRead = true, ManualProxies = ["proxy.corp.example:8080"], BypassList = ["<local>"] },
            },
        };
        // The gaming request names adapter {E7} and the endpoint game.example.org on port 3074,
        // both of which the redactor must hide.
        return new NetDoctorEngine(platform).DiagnoseAsync(new DiagnosticRequest
        {
            Scenario = DiagnosticScenario.Gaming,
            Adapter = AdapterSelection.ForAdapter("{E7}"),
            Gaming = new GamingOptions { Endpoint = new UserEndpoint("game.example.org") { Port = 3074 } },
        });
    });

    /// <summary>
    /// A default request over the default test platform gives a report that the label and notice
    /// tests then reshape.
    /// </summary>
    private static readonly Lazy<Task<DiagnosticReport>> Healthy = new(() =>
        new NetDoctorEngine(new TestPlatform()).DiagnoseAsync(new DiagnosticRequest()));

    [Fact]
    public async Task RedactorHidesAddressesNamesAndTheUserTargetButKeepsTheRest()
    {
        var report = await Identifying.Value;
        // Serialized before redacting, to prove each hidden value was there and that Redact leaves
        // its input unchanged.
        var before = NetDoctorJson.Serialize(report);

        var redacted = ReportRedactor.Redact(report);
        var json = NetDoctorJson.Serialize(redacted);

        Assert.Equal(before, NetDoctorJson.Serialize(report));
        // Each value must appear before redaction and be absent after it in any letter case, so
        // its absence is the redactor's doing.
        foreach (var hidden in new[] { "192.168.1.10", "198.51.100.53", "{E7}", "home.example.net", "proxy.corp.example", "game.example.org", "192.0.2.80" })
        {
            Assert.Contains(hidden, before);
            Assert.DoesNotContain(hidden, json, StringComparison.OrdinalIgnoreCase);
        }
        Assert.Equal("[adapter 1]", redacted.Request.Adapter.AdapterId);
        Assert.Equal("[adapter 1]", redacted.Inventory!.Adapters[0].Id);
        Assert.Equal("[this computer's IPv4 address 1]", redacted.Inventory.Adapters[0].IPv4!.Addresses[0].Address);
        Assert.Equal(new[] { "192.168.1.1", "1.1.1.1", "[IPv4 address 1]" }, redacted.Inventory.Adapters[0].IPv4!.DnsServers);
        Assert.Equal("[DNS suffix 1]", redacted.Inventory.Adapters[0].DnsSuffix);
        Assert.Equal(new[] { "[proxy 1]" }, redacted.Inventory.Proxy!.ManualProxies);
        // Bypass entries such as <local> are kept; only the manual proxy is hidden.
        Assert.Equal(new[] { "<local>" }, redacted.Inventory.Proxy.BypassList);
        Assert.Equal("[the endpoint you named]", redacted.Request.Gaming.Endpoint!.Host);
        // The port is kept, though the host is hidden.
        Assert.Equal(3074, redacted.Request.Gaming.Endpoint.Port);
        // Names, descriptions, outcome, start time and probe count carry nothing to hide, so they
        // survive unchanged.
        Assert.Equal(report.Inventory!.Adapters[0].Name, redacted.Inventory.Adapters[0].Name);
        Assert.Equal(report.Inventory.Adapters[0].Description, redacted.Inventory.Adapters[0].Description);
        Assert.Equal(report.Verdict.Outcome, redacted.Verdict.Outcome);
        Assert.Equal(report.StartedUtc, redacted.StartedUtc);
        Assert.Equal(report.ProbesSent.Count, redacted.ProbesSent.Count);
    }

    [Theory]
    [InlineData("Traffic left from 192.168.1.10 today.", "Traffic left from [this computer's IPv4 address 1] today.")]
    [InlineData("192.168.1.100 and 10.192.168.1.10 are other hosts.", "192.168.1.100 and 10.192.168.1.10 are other hosts.")]
    [InlineData("Asked 198.51.100.53 for mail.home.example.net.", "Asked [IPv4 address 1] for mail.[DNS suffix 1].")]
    [InlineData("home.example.network is another name.", "home.example.network is another name.")]
    [InlineData("game.example.org answered from 192.0.2.80:3074", "[the endpoint you named] answered from [the endpoint you named]:3074")]
    [InlineData("Suffix 'home.examp...' was cut short.", "Suffix '[DNS suffix 1]' was cut short.")]
    [InlineData("Via PROXY.CORP.EXAMPLE:8080 on {E7}.", "Via [proxy 1] on [adapter 1].")]
    [InlineData("Ethernet through 192.168.1.1 and 1.1.1.1", "Ethernet through 192.168.1.1 and 1.1.1.1")]
    public async Task RedactorReplacesTokensInsideTextOnlyWhereThey(string text, string expected)
    {
        // The report's limitations become this one line, so Single reads the redacted text back.
        var report = await Identifying.Value with { Limitations = [text] };

        Assert.Equal(expected, Assert.Single(ReportRedactor.Redact(report).Limitations));
    }

    [Theory]
    [InlineData(false)]
    public async Task JsonExportIsAVersionedEnvelopeAroundThePreparedReport(bool redact)
    {
        var report = await Identifying.Value;

        // The version string passed in, 2.3.4, must appear as toolVersion in the envelope.
        using var document = JsonDocument.Parse(ReportExport.Create(report, ReportFormat.Json, redact, Format, "2.3.4"));
        var root = document.RootElement;

        Assert.Equal(1, root.GetProperty("schemaVersion").GetInt32());
        Assert.Equal("netdoctor-desktop", root.GetProperty("tool").GetString());
        Assert.Equal("2.3.4", root.GetProperty("toolVersion").GetString());
        Assert.Equal("gaming", root.GetProperty("command").GetString());
        // A report that was produced carries a null error.
        Assert.Equal(JsonValueKind.Null, root.GetProperty("error").ValueKind);
        Assert.Equal(redact, root.GetProperty("redaction").GetProperty("applied").GetBoolean());
        // The result is read back with the same serializer options that wrote it.
        var result = root.GetProperty("result").Deserialize<DiagnosticReport>(NetDoctorJson.Options)!;
        Assert.Equal(report.Verdict.Kind, result.Verdict.Kind);
        Assert.Equal(report.Tests.Select(t => t.Status), result.Tests.Select(t => t.Status));
        // The adapter id inside the result follows the redact flag.
        Assert.Equal(redact ? "[adapter 1]" : "{E7}", result.Request.Adapter.AdapterId);
    }

    [Theory]
    [InlineData(true)]
    public async Task TextExportWritesTheReportLineByLine(bool redact)
    {
        var report = await Identifying.Value;

        var text = ReportExport.Create(report, ReportFormat.Text, redact, Format, "2.3.4");
        // Lines are split on CRLF, and the next check shows no bare LF is left.
        var lines = text.Split("\r\n");

        Assert.Equal("NetDoctor report: gaming diagnosis", lines[0]);
        Assert.Equal("NetDoctor desktop 2.3.4 (engine contract 1)", lines[1]);
        Assert.DoesNotContain("\n", text.Replace("\r\n", string.Empty, StringComparison.Ordinal));
        // The outcome line is the Wording label, a colon and the verdict headline.
        Assert.Contains($"{Wording.Outcome(report.Verdict.Outcome).Text}: {report.Verdict.Headline}", lines);
        foreach (var heading in new[] { "RESULT", "LATENCY", "TESTS", "CONTACTED" })
        {
            Assert.Contains(heading, lines);
        }
        // The Identifying run completed, so no Did not finish line is written.
        Assert.DoesNotContain(lines, line => line.StartsWith("Did not finish", StringComparison.Ordinal));
        Assert.Equal(!redact, text.Contains("192.168.1.10", StringComparison.Ordinal));
        Assert.Equal(!redact, text.Contains("game.example.org", StringComparison.Ordinal));
        // The fifth line states whether identifying details were removed.
        Assert.Contains(redact ? "Identifying details were removed" : "Full report", lines[4], StringComparison.Ordinal);
    }

    [Fact]
    public async Task TextExportOfARunThatSentNothingSaysSo()
    {
        // Reshaped into a run that never started and has empty probe, test and finding lists.
        var report = await Healthy.Value with
        {
            Completion = DiagnosticCompletion.NotStarted,
            CompletionDetail = "Nothing could be read.",
            ProbesSent = [],
            Tests = [],
            Findings = [],
        };

        var lines = ReportExport.Text(report, redact: false, Format, "1").Split("\r\n");

        // An empty probe list is stated under CONTACTED rather than left blank.
        Assert.Equal("Nothing was sent.", lines[Array.IndexOf(lines, "CONTACTED") + 1]);
        Assert.Contains(lines, line => line.StartsWith("Did not finish: ", StringComparison.Ordinal) && line.EndsWith("Nothing could be read.", StringComparison.Ordinal));
        // Sections with nothing in them are left out entirely.
        Assert.DoesNotContain("FINDINGS", lines);
        Assert.DoesNotContain("TESTS", lines);
    }

    [Theory]
    [InlineData(DiagnosticScenario.General, ReportFormat.Json, "netdoctor-internet-20261215-230405Z.json")]
    [InlineData(DiagnosticScenario.Gaming, ReportFormat.Text, "netdoctor-gaming-20261215-230405Z.txt")]
    public async Task FileNameCarriesOnlyScenarioAndUtcStart(DiagnosticScenario scenario, ReportFormat format, string expected)
    {
        // 01:04:05 at +02:00 on 16 December is 23:04:05 UTC on 15 December, which gives the
        // 20261215-230405Z in the names.
        var report = await Identifying.Value with { StartedUtc = new DateTimeOffset(2026, 12, 16, 1, 4, 5, TimeSpan.FromHours(2)) };
        report = report with { Request = report.Request with { Scenario = scenario } };

        Assert.Equal(expected, ReportExport.FileName(report, format));
        // The format is read back from the extension regardless of case, here from an upper-case
        // path.
        Assert.Equal(format, ReportExport.FormatOf(Path.Combine("some", expected.ToUpperInvariant())));
    }

    /// <summary>
    /// The label follows the outcome alone: Failing stays Failing after a cancel, and the unknown
    /// value 99 falls back to Inconclusive with a neutral tone.
    /// </summary>
    [Theory]
    [InlineData(VerdictOutcome.Healthy, DiagnosticCompletion.Completed, "No problem found", Tone.Success)]
    [InlineData(VerdictOutcome.Degraded, DiagnosticCompletion.Completed, "Degraded", Tone.Warning)]
    [InlineData(VerdictOutcome.Failing, DiagnosticCompletion.Cancelled, "Failing", Tone.Danger)]
    [InlineData(VerdictOutcome.Inconclusive, DiagnosticCompletion.Completed, "Inconclusive", Tone.Neutral)]
    [InlineData(VerdictOutcome.Inconclusive, DiagnosticCompletion.TimedOut, "Inconclusive", Tone.Neutral)]
    [InlineData((VerdictOutcome)99, DiagnosticCompletion.Completed, "Inconclusive", Tone.Neutral)]
    public async Task OutcomeLabelFollowsTheVerdict(VerdictOutcome outcome, DiagnosticCompletion completion, string text, Tone tone)
    {
        var report = await Healthy.Value;
        report = report with { Completion = completion, Verdict = report.Verdict with { Outcome = outcome } };

        Assert.Equal(new StatusLabel(text, tone), ReportFacts.Outcome(report));
    }

    /// <summary>
    /// NotStarted and AdapterChanged share one notice, and an unknown completion starts with Not
    /// confirmed:.
    /// </summary>
    [Theory]
    [InlineData(DiagnosticCompletion.Completed, VerdictOutcome.Healthy, null)]
    [InlineData(DiagnosticCompletion.Cancelled, VerdictOutcome.Degraded, "You stopped the diagnosis before it finished.")]
    [InlineData(DiagnosticCompletion.TimedOut, VerdictOutcome.Failing, "The diagnosis reached its time limit before it finished.")]
    [InlineData(DiagnosticCompletion.NotStarted, VerdictOutcome.Failing, "The diagnosis could not start, so nothing was probed.")]
    [InlineData(DiagnosticCompletion.AdapterChanged, VerdictOutcome.Failing, "The diagnosis could not start, so nothing was probed.")]
    [InlineData((DiagnosticCompletion)99, VerdictOutcome.Failing, "Not confirmed:")]
    public async Task CompletionNoticeSaysHowTheDiagnosisEnded(DiagnosticCompletion completion, VerdictOutcome outcome, string? start)
    {
        var report = await Healthy.Value;
        report = report with { Completion = completion, CompletionDetail = "Detail.", Verdict = report.Verdict with { Outcome = outcome } };

        var notice = ReportFacts.CompletionNotice(report);
        // An Inconclusive verdict gets the same notice with one more sentence added.
        var inconclusive = ReportFacts.CompletionNotice(report with { Verdict = report.Verdict with { Outcome = VerdictOutcome.Inconclusive } });

        if (start is null)
        {
            Assert.Null(notice);
            Assert.Null(inconclusive);
            return;
        }
        Assert.StartsWith(start, notice, StringComparison.Ordinal);
        Assert.EndsWith(" Detail.", notice, StringComparison.Ordinal);
        Assert.Equal(notice + " Not confirmed: the diagnosis did not finish, so a working connection cannot be confirmed.", inconclusive);
    }

    /// <summary>
    /// Rows replaced: Inconclusive when cancelled, and Inconclusive after completing with an
    /// interrupted test. Rows kept: a completed run with no interrupted test, a Degraded verdict,
    /// and an AdapterChanged end.
    /// </summary>
    [Theory]
    [InlineData(VerdictOutcome.Inconclusive, DiagnosticCompletion.Cancelled, false, true)]
    [InlineData(VerdictOutcome.Inconclusive, DiagnosticCompletion.Completed, true, true)]
    [InlineData(VerdictOutcome.Inconclusive, DiagnosticCompletion.Completed, false, false)]
    [InlineData(VerdictOutcome.Degraded, DiagnosticCompletion.TimedOut, true, false)]
    [InlineData(VerdictOutcome.Inconclusive, DiagnosticCompletion.AdapterChanged, false, false)]
    public async Task AnUnfinishedInconclusiveVerdictIsReplacedByTheNoCompleteAnswerVerdict(
        VerdictOutcome outcome, DiagnosticCompletion completion, bool interruptedTest, bool replaced)
    {
        var report = await Healthy.Value;
        report = report with
        {
            Completion = completion,
            Verdict = report.Verdict with { Outcome = outcome },
            Tests = interruptedTest ? [report.Tests[0] with { Status = TestStatus.Interrupted }, .. report.Tests.Skip(1)] : report.Tests,
        };

        // When nothing is replaced, Guarded returns the very same instance, which the next line
        // tests by reference.
        var guarded = ReportFacts.Guarded(report);

        Assert.Equal(replaced, !ReferenceEquals(report, guarded));
        Assert.Equal(replaced, guarded.Verdict.Kind == VerdictKind.Inconclusive && guarded.Verdict.NextSteps.SequenceEqual(new[] { "Run the diagnosis again and let it finish." }));
        Assert.Equal(replaced ? VerdictOutcome.Inconclusive : outcome, guarded.Verdict.Outcome);
    }
}

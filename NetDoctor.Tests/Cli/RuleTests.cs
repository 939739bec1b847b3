/*
 * The rules the command line's answers rest on: the exit code each verdict and completion earns,
 * which adapters an --adapter value names, the progress lines ProgressWriter keeps, and what
 * HumanRenderer's report shows or holds back.
 */
using NetDoctor.Cli;
using NetDoctor.Contracts;

namespace NetDoctor.Tests.Cli;

/// <summary>
/// Checks the rules directly on NetDoctorApp's static helpers, ProgressWriter and HumanRenderer,
/// without running the engine.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// The two seconds between start and finish become "2 s" in the report's last lines; the
    /// verdict fields are fixed so only completion and outcome vary.
    /// </summary>
    private static DiagnosticReport Report(DiagnosticCompletion completion, VerdictOutcome outcome) => new()
    {
        ContractVersion = 1,
        Request = new DiagnosticRequest(),
        Completion = completion,
        StartedUtc = DateTimeOffset.UnixEpoch,
        FinishedUtc = DateTimeOffset.UnixEpoch.AddSeconds(2),
        Verdict = new Verdict
        {
            Outcome = outcome, Kind = VerdictKind.NoProblemFound, Area = ProblemArea.None, Confidence = Confidence.High,
            Headline = "The headline.", Explanation = "The explanation.",
        },
    };

    /// <summary>
    /// Completion is decided first: Cancelled gives 130 even when healthy, NotStarted and
    /// AdapterChanged give 3 whatever the verdict; a completed run maps Healthy 0, Failing 5,
    /// Degraded 6, Inconclusive 7, and TimedOut with Inconclusive also gives 7.
    /// </summary>
    [Theory]
    [InlineData(DiagnosticCompletion.Completed, VerdictOutcome.Healthy, 0)]
    [InlineData(DiagnosticCompletion.Completed, VerdictOutcome.Failing, 5)]
    [InlineData(DiagnosticCompletion.Completed, VerdictOutcome.Degraded, 6)]
    [InlineData(DiagnosticCompletion.Completed, VerdictOutcome.Inconclusive, 7)]
    [InlineData(DiagnosticCompletion.TimedOut, VerdictOutcome.Inconclusive, 7)]
    [InlineData(DiagnosticCompletion.Cancelled, VerdictOutcome.Healthy, 130)]
    [InlineData(DiagnosticCompletion.NotStarted, VerdictOutcome.Failing, 3)]
    [InlineData(DiagnosticCompletion.AdapterChanged, VerdictOutcome.Healthy, 3)]
    public void ExitCodeFollowsTheCompletionThenTheVerdict(DiagnosticCompletion completion, VerdictOutcome outcome, int code)
    {
        Assert.Equal(code, NetDoctorApp.ExitCodeFor(Report(completion, outcome)));
    }

    private static NetworkAdapter Adapter(string id, int index, string name) => new()
    {
        Id = id, InterfaceIndex = index, Name = name, Description = name, Kind = AdapterKind.Ethernet, KindBasis = "", Status = AdapterStatus.Connected,
    };

    /// <summary>
    /// "e7" matches {E7} without braces or case; "12" matches the id {12} rather than any index;
    /// "7" picks {W1} by index even though {12} is named "7"; "99" and "-7" match nothing.
    /// </summary>
    [Theory]
    [InlineData("e7", "{E7}")]
    [InlineData("{12}", "{12}")]
    [InlineData("12", "{12}")]
    [InlineData("7", "{W1}")]
    [InlineData("wi-fi", "{W1}")]
    [InlineData("ETHERNET", "{E7} {V1}")]
    [InlineData("99", "")]
    [InlineData("-7", "")]
    public void AdapterValueMatchesAnIdentifierThenAnIndexThenNames(string wanted, string ids)
    {
        // The adapters are chosen so one value can match more than one way: {12} has index 3 but
        // the name "7", and {W1} has index 7.
        NetworkAdapter[] adapters = [Adapter("{E7}", 5, "Ethernet"), Adapter("{W1}", 7, "Wi-Fi"), Adapter("{V1}", 9, "ethernet"), Adapter("{12}", 3, "7")];

        var matches = NetDoctorApp.MatchAdapters(adapters, wanted);

        Assert.Equal(ids, string.Join(' ', matches.Select(a => a.Id)));
    }

    /// <summary>
    /// Passing bytes makes the progress a LoadTransfer; otherwise it is a plain Sample.
    /// </summary>
    private static DiagnosticProgress Sample(string target, SamplingPhase phase, int taken, int planned = 25, long? bytes = null) => new()
    {
        Kind = bytes is null ? DiagnosticProgressKind.Sample : DiagnosticProgressKind.LoadTransfer,
        Stage = DiagnosticStage.IdleLatency, CompletedStages = 7, TotalStages = 13,
        Sample = new SampleProgress { TargetLabel = target, Phase = phase, Taken = taken, Planned = planned, BytesTransferred = bytes },
    };

    private static DiagnosticProgress Stage(DiagnosticStage stage, int completed) => new()
    {
        Kind = DiagnosticProgressKind.StageStarted, Stage = stage, CompletedStages = completed, TotalStages = 17,
    };

    [Fact]
    public void ProgressWritesALinePerStageEveryTenthSampleOfOneTargetAndEvery10MBUntilClosed()
    {
        var error = new StringWriter();
        var progress = new ProgressWriter(error);

        // With 2 stages completed the line shows [3/17]; with 17 completed the count stays at
        // [17/17] rather than going past the total.
        progress.Report(Stage(DiagnosticStage.Gateway, 2));
        progress.Report(Stage(DiagnosticStage.Analysis, 17));
        // A StageCompleted report writes no line.
        progress.Report(Stage(DiagnosticStage.Gateway, 3) with { Kind = DiagnosticProgressKind.StageCompleted });
        // Samples of gateway and quad9 are interleaved, but only gateway's 10, 20 and the final 25
        // are written; the quad9 line in the output comes from the loaded-download sample that
        // follows.
        for (var taken = 1; taken <= 25; taken++)
        {
            progress.Report(Sample("gateway", SamplingPhase.Idle, taken));
            progress.Report(Sample("quad9", SamplingPhase.Idle, taken));
        }
        progress.Report(Sample("quad9", SamplingPhase.LoadedDownload, 10));
        // Only crossings of a 10 MB step are written: 5 MB is skipped, 12 and 23.5 are written, 29
        // is still below 30, and 31 is written.
        foreach (var bytes in new long[] { 5_000_000, 12_000_000, 23_500_000, 29_000_000, 31_000_000 })
        {
            progress.Report(Sample("server", SamplingPhase.LoadedDownload, 0, 0, bytes));
        }
        // The upload's 10 MB is written, so the transfer count starts over with the new phase.
        progress.Report(Sample("server", SamplingPhase.LoadedUpload, 0, 0, 10_000_000));
        // After Close, further reports write nothing, as the Analysis stage report below shows.
        progress.Close();
        progress.Report(Stage(DiagnosticStage.Analysis, 16));

        // The final empty string is what splitting leaves after the trailing newline.
        Assert.Equal(
        [
            "  [3/17] Checking the default gateway...",
            "  [17/17] Drawing conclusions...",
            "        sampling gateway: 10/25",
            "        sampling gateway: 20/25",
            "        sampling gateway: 25/25",
            "        sampling quad9: 10/25",
            "        transferred 12 MB with server",
            "        transferred 23.5 MB with server",
            "        transferred 31 MB with server",
            "        transferred 10 MB with server",
            "",
        ], error.ToString().Split(Environment.NewLine));
    }

    /// <summary>
    /// Each probe counts as 100 bytes, so the two destinations left out of the terse list total
    /// about 200 bytes.
    /// </summary>
    private static ProbeActivity Probe(int i) => new()
    {
        Kind = ProbeKind.IcmpEcho, Scope = ProbeScope.PublicEndpoint, Target = $"192.0.2.{i}", Purpose = "reach it", Count = 1, ApproximateBytes = 100,
    };

    private static Finding Finding(FindingSeverity severity, string title) => new()
    {
        Code = title, Severity = severity, Area = ProblemArea.Dns, Basis = EvidenceBasis.Measured, Confidence = Confidence.Medium,
        Title = title, Explanation = "Why.",
    };

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ReportHoldsBackInformationalFindingsAndALongContactListUnlessVerbose(bool verbose)
    {
        // Ten probes, one Info finding, one Warning and one limitation exercise each part the
        // terse report cuts down.
        var report = Report(DiagnosticCompletion.Completed, VerdictOutcome.Degraded) with
        {
            Findings = [Finding(FindingSeverity.Info, "A detail"), Finding(FindingSeverity.Warning, "A warning")],
            ProbesSent = Enumerable.Range(1, 10).Select(Probe).ToList(),
            Limitations = ["A limitation."],
        };
        var output = new StringWriter();

        new HumanRenderer(output, verbose).Report(report);

        var lines = output.ToString().Split(Environment.NewLine);
        Assert.Equal("DEGRADED: The headline.", lines[0]);
        Assert.Contains("  Warning: A warning", lines);
        Assert.Equal(verbose, lines.Contains("  Info: A detail"));
        Assert.Equal(!verbose, lines.Contains("  (1 informational finding not shown; --verbose shows them.)"));
        // The terse report lists 8 destinations and summarises the remaining 2; verbose lists all
        // 10.
        Assert.Equal(verbose ? 10 : 8, lines.Count(l => l.StartsWith("  ICMP echo x1", StringComparison.Ordinal)));
        Assert.Equal(!verbose, lines.Contains("  and 2 more destinations (about 200 bytes); --verbose lists them."));
        Assert.Equal(verbose, lines.Contains("  - A limitation."));
        // In the terse report one more line follows the closing line before the trailing empty
        // element, hence ^3.
        Assert.Equal("Finished in 2 s. NetDoctor changed no settings.", lines[verbose ? ^2 : ^3]);
    }

    [Theory]
    [InlineData(DiagnosticCompletion.Cancelled, "Cancelled after 2 s; the results above are what was measured before.")]
    [InlineData(DiagnosticCompletion.TimedOut, "Stopped by the time limit after 2 s; the results above are what was measured before.")]
    [InlineData(DiagnosticCompletion.NotStarted, "The diagnosis did not start; nothing was probed.")]
    public void ReportOfAnUnfinishedRunNotesWhyAndSaysSoLast(DiagnosticCompletion completion, string last)
    {
        // CompletionDetail appears as a "Note:" line.
        var report = Report(completion, VerdictOutcome.Inconclusive) with { CompletionDetail = "The reason." };
        var output = new StringWriter();

        new HumanRenderer(output, verbose: true).Report(report);

        var lines = output.ToString().Split(Environment.NewLine);
        Assert.Contains("  Note: The reason.", lines);
        // The report has no ProbesSent, so the contact section says nothing was sent.
        Assert.Equal("Contacted: nothing was sent.", lines[^4]);
        Assert.Equal(last + " NetDoctor changed no settings.", lines[^2]);
    }
}

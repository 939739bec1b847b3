/*
 * Turns a DiagnosticReport and its parts into read-only display objects whose values are fixed in
 * their constructors. Free text from the report passes through ReportFacts.Show with a per-field
 * limit, and enum values are translated through Wording. Evidence items are built outside these
 * types and passed in, so the same item can appear under a test, a finding and an evidence group.
 * Each view model also offers an AccessibleText line that a screen reader can read as one string.
 */
using System.Globalization;
using NetDoctor.Contracts;
using NetDoctor.Core;
using NetDoctor.Presentation.Formatting;
using NetDoctor.Presentation.Reports;

namespace NetDoctor.Presentation.ViewModels;

/// <summary>The verdict: what was found, how sure the tool is, and what it blames.</summary>
public sealed class VerdictViewModel
{
    public VerdictViewModel(DiagnosticReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        var verdict = report.Verdict;

        Outcome = ReportFacts.Outcome(report);
        // Only Completed counts as finished. Every other completion value produces the "Did not
        // finish" chip and the extra text in AccessibleText.
        IsFinished = report.Completion == DiagnosticCompletion.Completed;
        Headline = ReportFacts.Show(verdict.Headline, DisplayText.DefaultMaximumLength);
        Explanation = ReportFacts.Show(verdict.Explanation, DisplayText.DefaultMaximumLength);
        ConfidenceTitle = Wording.ConfidenceWord(verdict.Confidence);
        ConfidenceExplanation = Wording.ConfidenceExplanation(verdict.Confidence);
        AreaTitle = Wording.AreaTitle(verdict.Area);
        AreaExplanation = Wording.AreaExplanation(verdict.Area);
        CompletionNotice = ReportFacts.CompletionNotice(report);
        Area = verdict.Area;
    }

    /// <summary>Main outcome, preserved exactly from the report.</summary>
    public StatusLabel Outcome { get; }

    public bool IsFinished { get; }

    /// <summary>The orthogonal state a warning chip carries, or null when the run finished.</summary>
    public StatusLabel? NotFinished => IsFinished ? null : new StatusLabel("Did not finish", Tone.Warning);

    public string Headline { get; }

    public string Explanation { get; }

    /// <summary>Confidence wording; never presented as a guarantee.</summary>
    public string ConfidenceTitle { get; }

    public string ConfidenceExplanation { get; }

    public ProblemArea Area { get; }

    public string AreaTitle { get; }

    public string AreaExplanation { get; }

    /// <summary>Why a partial or aborted run may leave the answer unproven, or null when it finished.</summary>
    public string? CompletionNotice { get; }

    /// <summary>The closing note on the result: the verdict is concluded, not measured.</summary>
    public string BasisNote =>
        "This answer is concluded from the measurements below; each finding says whether it was measured directly or inferred.";

    /// <summary>
    /// For an unfinished run the first sentence reads like "Result: &lt;outcome&gt;, did not
    /// finish."
    /// </summary>
    public string AccessibleText =>
        $"Result: {Outcome.Text}{(IsFinished ? string.Empty : ", did not finish")}. {Headline} " +
        $"{ConfidenceTitle}. Where: {AreaTitle}.";
}

/// <summary>One piece of evidence, already translated; technical detail lives in <see cref="Facts"/>.</summary>
public sealed class EvidenceItemViewModel
{
    public EvidenceItemViewModel(string id, string kind, string title, StatusLabel outcome, string detail, IReadOnlyList<string> facts)
    {
        Id = id;
        Kind = kind;
        Title = title;
        Outcome = outcome;
        Detail = detail;
        Facts = facts;
    }

    /// <summary>The identifier a verdict or finding cites.</summary>
    public string Id { get; }

    public string Kind { get; }

    public string Title { get; }

    public StatusLabel Outcome { get; }

    public string Detail { get; }

    /// <summary>Extended detail, kept out of the main reading flow.</summary>
    public IReadOnlyList<string> Facts { get; }

    public bool HasFacts => Facts.Count > 0;

    /// <summary>How the item is known: a test's own result, or a measurement.</summary>
    public string BasisText => Kind == "Test" ? "Test result" : "Measured";

    public string AccessibleText => $"{Kind}: {Title}. {Outcome.Text}. {Detail}";
}

/// <summary>One heading and its evidence items.</summary>
public sealed class EvidenceGroupViewModel
{
    public EvidenceGroupViewModel(string title, IReadOnlyList<EvidenceItemViewModel> items)
    {
        Title = title;
        Items = items;
    }

    public string Title { get; }

    public IReadOnlyList<EvidenceItemViewModel> Items { get; }

    /// <summary>The heading with its count, also used as the screen-reader heading text.</summary>
    public string Heading => Title + " (" + Items.Count.ToString(CultureInfo.CurrentCulture) + ")";
}

/// <summary>One executed test: its verdict, duration, and the measurements it rests on.</summary>
public sealed class TestRowViewModel
{
    public TestRowViewModel(TestResult test, IReadOnlyList<EvidenceItemViewModel> evidence, ValueFormat format)
    {
        ArgumentNullException.ThrowIfNull(test);
        ArgumentNullException.ThrowIfNull(format);

        Id = test.Id;
        Title = ReportFacts.Show(test.Title, 200);
        Status = Wording.TestStatusLabel(test.Status);
        Summary = ReportFacts.Show(test.Summary, DisplayText.DefaultMaximumLength);
        // A missing duration stays null rather than becoming zero. A recorded 1500 ms becomes a
        // 1.5-second TimeSpan before formatting.
        DurationText = test.DurationMs is { } duration ? format.Duration(TimeSpan.FromMilliseconds(duration)) : null;
        Evidence = evidence;
    }

    public string Id { get; }

    public string Title { get; }

    /// <summary>What the test established, phrased for its status.</summary>
    public StatusLabel Status { get; }

    public string Summary { get; }

    /// <summary>Null when the report recorded no duration.</summary>
    public string? DurationText { get; }

    /// <summary>What this test measured.</summary>
    public IReadOnlyList<EvidenceItemViewModel> Evidence { get; }

    public bool HasEvidence => Evidence.Count > 0;

    /// <summary>The expander's header, counting the observations.</summary>
    public string EvidenceHeader =>
        Evidence.Count == 1 ? "Show the observation" : "Show the " + Evidence.Count.ToString(CultureInfo.CurrentCulture) + " observations";

    public string AccessibleText => $"{Title}: {Status.Text}. {Summary}";
}

/// <summary>One ranked finding and the evidence that supports it.</summary>
public sealed class FindingViewModel
{
    public FindingViewModel(Finding finding, IReadOnlyList<EvidenceItemViewModel> evidence, bool supportsVerdict)
    {
        ArgumentNullException.ThrowIfNull(finding);

        Code = finding.Code;
        Title = ReportFacts.Show(finding.Title, 300);
        Explanation = ReportFacts.Show(finding.Explanation, DisplayText.DefaultMaximumLength);
        Severity = Wording.Severity(finding.Severity);
        Basis = Wording.Basis(finding.Basis);
        BasisExplanation = Wording.BasisExplanation(finding.Basis);
        ConfidenceText = Wording.ConfidenceWord(finding.Confidence);
        AreaText = Wording.AreaTitle(finding.Area);
        Evidence = evidence;
        SupportsVerdict = supportsVerdict;
    }

    public string Code { get; }

    public string Title { get; }

    public string Explanation { get; }

    public StatusLabel Severity { get; }

    /// <summary>Directly measured, or inferred from other measurements.</summary>
    public StatusLabel Basis { get; }

    public string BasisExplanation { get; }

    public string ConfidenceText { get; }

    public string AreaText { get; }

    /// <summary>True when the verdict cites this finding.</summary>
    public bool SupportsVerdict { get; }

    /// <summary>The evidence this finding rests on.</summary>
    public IReadOnlyList<EvidenceItemViewModel> Evidence { get; }

    public bool HasEvidence => Evidence.Count > 0;

    /// <summary>The expander's header, with the item count.</summary>
    public string EvidenceHeader =>
        Evidence.Count == 1 ? "Show the evidence (1 item)" : "Show the evidence (" + Evidence.Count.ToString(CultureInfo.CurrentCulture) + " items)";

    /// <summary>The basis, confidence, area and the verdict's support, as one line for each place that shows them.</summary>
    public string MetaText =>
        $"{Basis.Text} · {ConfidenceText} · {AreaText}{(SupportsVerdict ? " · supports the result" : string.Empty)}";

    public string AccessibleText => $"{Severity.Text}: {Title}. {MetaText}. {Explanation}";
}

/// <summary>One layer and the tests and notes that belong to it.</summary>
public sealed class LayerViewModel
{
    public LayerViewModel(string title, IReadOnlyList<TestRowViewModel> tests, IReadOnlyList<string> notes)
    {
        Title = title;
        Tests = tests;
        Notes = notes;
    }

    public string Title { get; }

    public IReadOnlyList<TestRowViewModel> Tests { get; }

    /// <summary>Notes about the layer, such as why it was not tested.</summary>
    public IReadOnlyList<string> Notes { get; }

    /// <summary>
    /// Lets the view hide the notes area when the layer has none.
    /// </summary>
    public bool HasNotes => Notes.Count > 0;
}

/// <summary>One IP-family connection path between this device and the game server.</summary>
public sealed class PathViewModel
{
    public PathViewModel(ConnectionPath path)
    {
        ArgumentNullException.ThrowIfNull(path);

        // Any family other than Ipv6 is shown as IPv4.
        Family = path.Family == IpFamily.IPv6 ? "IPv6" : "IPv4";
        // Available is good and NoDefaultRoute is an error. Every other status, including any added
        // later, gets the warning tone.
        Status = new StatusLabel(Wording.PathStatusName(path.Status), path.Status switch
        {
            PathStatus.Available => Tone.Success,
            PathStatus.NoDefaultRoute => Tone.Danger,
            _ => Tone.Warning,
        });
        Explanation = ReportFacts.Show(path.Explanation, DisplayText.DefaultMaximumLength);
        ThroughVpn = path.ThroughVpn;
        // Only UserSelected counts as the user's choice. Every other selection is attributed to Windows'
        // routing.
        Selection = path.Selection == PathSelection.UserSelected ? "chosen by you" : "chosen by Windows' routing";
    }

    public string Family { get; }

    public StatusLabel Status { get; }

    public string Explanation { get; }

    public bool ThroughVpn { get; }

    public string Selection { get; }
}

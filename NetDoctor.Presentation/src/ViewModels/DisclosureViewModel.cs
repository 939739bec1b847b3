/*
 * Turns an engine ProbeDisclosure into display-ready text before a diagnosis starts.
 * DisclosureViewModel does all of its work in its constructor. It builds one
 * DisclosureGroupViewModel per scope, each holding DisclosureItemViewModel entries, plus an
 * optional LoadDisclosureViewModel. Engine strings go through ReportFacts.Show and numbers through
 * the one ValueFormat passed in, so the probes and the load share the same formatting. Nothing
 * changes after construction, so a new disclosure needs a new instance, and FingerprintOf gives a
 * content key for comparing two disclosures.
 */
using System.Globalization;
using System.Text;
using NetDoctor.Contracts;
using NetDoctor.Core;
using NetDoctor.Presentation.Formatting;
using NetDoctor.Presentation.Reports;

namespace NetDoctor.Presentation.ViewModels;

/// <summary>
/// The read-only rendering of a <see cref="ProbeDisclosure"/>: what the engine itself decided a
/// diagnosis MAY touch, and no new intelligence. The engine's own text is shown fenced through
/// <see cref="ReportFacts.Show"/>, never paraphrased.
///
/// <see cref="ProbeKind.IcmpEcho"/> probes are left
/// out of the grouped listing; they still count towards <see cref="DestinationCount"/>.
/// </summary>
public sealed class DisclosureViewModel
{
    public DisclosureViewModel(ProbeDisclosure disclosure, ValueFormat format)
    {
        ArgumentNullException.ThrowIfNull(disclosure);
        ArgumentNullException.ThrowIfNull(format);
        Source = disclosure;
        // The fingerprint is built from the raw disclosure, not the formatted properties, so two
        // disclosures that would format alike can still differ here.
        Fingerprint = FingerprintOf(disclosure);
        // A null Problem and an empty Problem both leave Problem null, so CanRun is true; only a
        // non-empty string blocks the start.
        Problem = disclosure.Problem is { Length: > 0 } problem ? ReportFacts.Show(problem, DisplayText.DefaultMaximumLength) : null;
        // Pings are removed before grouping, so a scope whose probes are all pings gets no group
        // rather than an empty one. Groups follow the default ordering of the scope key. GroupBy
        // keeps first-seen order, so items inside a group stay in the order of disclosure.Probes.
        // Each probe becomes its own item, even when two share a kind.
        Groups = disclosure.Probes
            .Where(p => p.Kind is not ProbeKind.IcmpEcho)
            .GroupBy(p => p.Scope)
            .OrderBy(g => g.Key)
            .Select(g => new DisclosureGroupViewModel(
                g.Key,
                g.Select(p => new DisclosureItemViewModel(p, format)).ToList()))
            .ToList();
        // The ceiling is taken as given from MaximumProbeBytes and only formatted; it is not
        // summed from the probes.
        TotalText = Wording.DisclosureTotal(format.Bytes(disclosure.MaximumProbeBytes));
        Warnings = disclosure.Warnings.Select(w => ReportFacts.Show(w, DisplayText.DefaultMaximumLength)).ToList();
        Assurances = disclosure.Assurances.Select(a => ReportFacts.Show(a, DisplayText.DefaultMaximumLength)).ToList();
        Load = disclosure.Load is { } load ? new LoadDisclosureViewModel(load, format) : null;
        // Only whether BoundAdapterId is null matters; the id itself is never shown.
        BoundAdapterNote = disclosure.BoundAdapterId is null
            ? null
            : "Every probe below is bound to the adapter you chose.";
        // This counts every probe, pings included, as (Target, Port) tuples. For example, (a,53),
        // (a,53) and (a,443) give 2: one target on two ports counts twice, while repeats of one
        // pair count once.
        DestinationCount = disclosure.Probes.Select(p => (p.Target, p.Port)).Distinct().Count();
    }

    public ProbeDisclosure Source { get; }

    /// <summary>Changes whenever the disclosure's content changes, even if it would render identically.</summary>
    public string Fingerprint { get; }

    /// <summary>The <see cref="ProbeDisclosure.Problem"/> exactly, fenced; null when there is none.
    /// Non-null means the run this disclosure describes cannot start.</summary>
    public string? Problem { get; }

    /// <summary>Whether the Start button may run what this disclosure describes.</summary>
    public bool CanRun => Problem is null;

    /// <summary>The sub-phase list, grouped by scope in scope order.</summary>
    public IReadOnlyList<DisclosureGroupViewModel> Groups { get; }

    /// <summary>The engine's ceiling — never a count of sent probes.</summary>
    public string TotalText { get; }

    /// <summary>The engine's warnings, fenced; empty when there are none.</summary>
    public IReadOnlyList<string> Warnings { get; }

    public bool HasWarnings => Warnings.Count > 0;

    /// <summary>The engine's assurances, fenced: what a started probe will never do.</summary>
    public IReadOnlyList<string> Assurances { get; }

    /// <summary>The data-transfer load's disclosure; null when the selected simulation runs none.</summary>
    public LoadDisclosureViewModel? Load { get; }

    /// <summary>Non-null when, and only when, the selected scenario binds an adapter.</summary>
    public string? BoundAdapterNote { get; }

    /// <summary>How many distinct target and port pairs the probes name (the load's are not counted).</summary>
    public int DestinationCount { get; }

    /// <summary>The probe disclosure summary.</summary>
    public string Summary =>
        DestinationCount == 1
            ? "1 destination listed before the start"
            : $"{DestinationCount} destinations listed before the start";

    /// <summary>
    /// The scenario, bound adapter, problem, ceiling, every probe, the load, every warning and
    /// every assurance, in that order, as one string.
    /// </summary>
    public static string FingerprintOf(ProbeDisclosure disclosure)
    {
        // Fields are joined with '|' and each record ends with a newline. A null BoundAdapterId or
        // Problem appends nothing, so null and empty give the same text.
        ArgumentNullException.ThrowIfNull(disclosure);
        var fingerprint = new StringBuilder();
        fingerprint.Append(disclosure.Scenario).Append('|')
            .Append(disclosure.BoundAdapterId).Append('|')
            .Append(disclosure.Problem).Append('|')
            .Append(disclosure.MaximumProbeBytes.ToString(CultureInfo.InvariantCulture)).Append('\n');
        // Every probe is written, including the pings hidden from Groups, so a change to a ping
        // alters the fingerprint though not the listing.
        foreach (var probe in disclosure.Probes)
            fingerprint.Append(CultureInfo.InvariantCulture,
                $"{probe.Kind}|{probe.Scope}|{probe.Target}|{probe.Port}|{probe.Operator}|{probe.Condition}|{probe.MaximumCount}|{probe.Purpose}\n");
        // The duration is written as raw Ticks, so two limits that format to the same seconds
        // still differ.
        if (disclosure.Load is { } load)
            fingerprint.Append(CultureInfo.InvariantCulture,
                $"load|{load.Direction}|{load.DownloadUrl}|{load.UploadUrl}|{load.Operator}|{load.MaxDurationPerDirection.Ticks}|{load.MaxBytesPerDirection}|{load.MaxTotalBytes}|{load.UserInitiated}\n");
        // Warnings and assurances are appended raw, not through ReportFacts.Show, so the key follows
        // the engine's exact text.
        foreach (var warning in disclosure.Warnings)
            fingerprint.Append("warning|").Append(warning).Append('\n');
        foreach (var assurance in disclosure.Assurances)
            fingerprint.Append("assurance|").Append(assurance).Append('\n');
        return fingerprint.ToString();
    }
}

/// <summary>One sub-phase placement group.</summary>
public sealed class DisclosureGroupViewModel
{
    /// <summary>
    /// Title and Description depend only on the scope, so they come from Wording rather than from
    /// the items.
    /// </summary>
    public DisclosureGroupViewModel(ProbeScope scope, IReadOnlyList<DisclosureItemViewModel> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        Scope = scope;
        Title = Wording.ScopeTitle(scope);
        Description = Wording.ScopeDescription(scope);
        Items = items;
    }

    public ProbeScope Scope { get; }
    public string Title { get; }
    public string Description { get; }
    public IReadOnlyList<DisclosureItemViewModel> Items { get; }

    /// <summary>
    /// Items.Count picks the wording: exactly 1 gives "1 kind of probe", and any other count, 0
    /// included, gives the plural.
    /// </summary>
    public string AccessibleText =>
        $"{Title}: {Items.Count} {(Items.Count == 1 ? "kind of probe" : "kinds of probe")}. {Description}";
}

/// <summary>One planned probe, fenced as-is: nothing inferred, nothing paraphrased, nothing changed.</summary>
public sealed class DisclosureItemViewModel
{
    public DisclosureItemViewModel(PlannedProbe probe, ValueFormat format)
    {
        ArgumentNullException.ThrowIfNull(probe);
        ArgumentNullException.ThrowIfNull(format);
        Kind = Wording.ProbeKindName(probe.Kind);
        Target = ReportFacts.Target(probe.Target, probe.Port);
        // An empty operator name counts as none, which leaves Destination as the bare Target.
        Operator = probe.Operator is { Length: > 0 } operatorName ? ReportFacts.Show(operatorName, 80) : null;
        Purpose = ReportFacts.Show(probe.Purpose, DisplayText.DefaultMaximumLength);
        // Any condition other than WhenNeeded is treated as unconditional in Detail.
        OnlyIfNeeded = probe.Condition == ProbeCondition.WhenNeeded;
        // Only a count of exactly 1 reads "at most once". Every other value, 0 included, takes the
        // "up to … times" form, with the number rendered by format.Number.
        CountText = probe.MaximumCount == 1
            ? "at most once"
            : "up to " + format.Number(probe.MaximumCount) + " times";
    }

    public string Kind { get; }
    public string Target { get; }
    public string? Operator { get; }

    /// <summary>Target with provider, when the engine recorded one — one phrase for the eye and ear.</summary>
    public string Destination => Operator is null ? Target : Target + " (" + Operator + ")";

    public string Purpose { get; }
    public bool OnlyIfNeeded { get; }

    /// <summary>"at most once" or "up to 4 times". Never "each" or "both".</summary>
    public string CountText { get; }

    /// <summary>
    /// The conditional clause appears only for WhenNeeded probes; it makes the difference between a
    /// probe that always runs and one that may never run.
    /// </summary>
    public string Detail => OnlyIfNeeded
        ? $"{Kind}, {CountText}, only if an earlier test calls for it"
        : $"{Kind}, {CountText}";

    public string AccessibleText =>
        $"{Destination}. {Detail}. Purpose: {Purpose}.";
}

/// <summary>
/// The load's disclosure: direction, download and upload addresses, provider, and ceilings —
/// everything BEFORE consent.
/// </summary>
public sealed class LoadDisclosureViewModel
{
    public LoadDisclosureViewModel(LoadDisclosure load, ValueFormat format)
    {
        ArgumentNullException.ThrowIfNull(load);
        ArgumentNullException.ThrowIfNull(format);
        Source = load;
        Introduction = Wording.LoadIntroduction(load.Direction);
        DirectionText = Wording.LoadDirectionName(load.Direction);
        // One operator suffix is built once and added to both the download and upload lines,
        // because the load names a single operator.
        var viaOperator = load.Operator is { Length: > 0 } operatorName ? " (" + ReportFacts.Show(operatorName, 80) + ")" : string.Empty;
        // A load without a download URL leaves DownloadText null, and Lines then drops it; the
        // same holds for UploadText.
        DownloadText = load.DownloadUrl is { } downloadUrl
            ? "Download from " + ReportFacts.Show(downloadUrl, 300) + viaOperator
            : null;
        UploadText = load.UploadUrl is { } uploadUrl
            ? "Upload generated filler data to " + ReportFacts.Show(uploadUrl, 300) + viaOperator
            : null;
        // The per-direction and total limits are always spelled out together, whichever direction
        // the load runs.
        LimitsText =
            $"Each direction runs at most {format.Seconds(load.MaxDurationPerDirection)} and transfers at most {format.Bytes(load.MaxBytesPerDirection)}; at most {format.Bytes(load.MaxTotalBytes)} in total.";
        MaximumTotalText = format.Bytes(load.MaxTotalBytes);
    }

    public LoadDisclosure Source { get; }
    public string Introduction { get; }
    public string DirectionText { get; }
    public string? DownloadText { get; }
    public string? UploadText { get; }
    public string LimitsText { get; }
    public string MaximumTotalText { get; }
    public string AllowanceText => "On a metered or capped connection this counts against your data allowance.";
    public string StopText => "Stop (or Esc) ends the transfer at once.";
    public string WhenText => "It runs after the idle sampling, and only if a reference server answered while idle.";

    /// <summary>Every line, in the order a listing shows them.</summary>
    public IReadOnlyList<string> Lines => new[]
    {
        Introduction, DownloadText, UploadText, LimitsText, AllowanceText, WhenText, StopText,
    }.OfType<string>().ToList();
}

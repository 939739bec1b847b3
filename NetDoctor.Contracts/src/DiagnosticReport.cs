/*
 * Immutable record of one finished diagnosis, holding the request, start and finish times,
 * completion state and all collected results; lists default to empty and evidence to a new
 * instance.
 */
namespace NetDoctor.Contracts;

public sealed record DiagnosticReport
{
    public required int ContractVersion { get; init; }
    public required DiagnosticRequest Request { get; init; }
    public required DiagnosticCompletion Completion { get; init; }
    public string? CompletionDetail { get; init; }
    public required DateTimeOffset StartedUtc { get; init; }
    public required DateTimeOffset FinishedUtc { get; init; }
    public NetworkInventory? Inventory { get; init; }
    /// <summary>
    /// These defaults apply only when an initializer leaves the property unset; an explicit null
    /// assigned in an initializer replaces them.
    /// </summary>
    public IReadOnlyList<ConnectionPath> Paths { get; init; } = [];
    public IReadOnlyList<TestResult> Tests { get; init; } = [];
    public DiagnosticEvidence Evidence { get; init; } = new();
    public IReadOnlyList<Finding> Findings { get; init; } = [];
    public required Verdict Verdict { get; init; }
    public GamingSummary? Gaming { get; init; }
    public IReadOnlyList<ProbeActivity> ProbesSent { get; init; } = [];
    public IReadOnlyList<string> Limitations { get; init; } = [];
}

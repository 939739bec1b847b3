/*
 * Declares immutable records whose properties can only be set at construction; members marked
 * required must appear in the object initializer or the compiler rejects it, while the rest
 * default to null or empty. The records hold no logic and link to other data only through string
 * ids.
 */
namespace NetDoctor.Contracts;

public sealed record PlannedProbe
{
    public required ProbeKind Kind { get; init; }
    public required ProbeScope Scope { get; init; }
    public required string Target { get; init; }
    /// <summary>
    /// Null means no port was given.
    /// </summary>
    public int? Port { get; init; }
    public string? Operator { get; init; }
    public required string Purpose { get; init; }
    public required ProbeCondition Condition { get; init; }
    /// <summary>
    /// Stored as given; nothing here checks its range.
    /// </summary>
    public required int MaximumCount { get; init; }
}

public sealed record LoadDisclosure
{
    public required LoadDirection Direction { get; init; }
    public string? DownloadUrl { get; init; }
    public string? UploadUrl { get; init; }
    public string? Operator { get; init; }
    public required TimeSpan MaxDurationPerDirection { get; init; }
    public required long MaxBytesPerDirection { get; init; }
    /// <summary>
    /// The byte and duration limits are independent values, not checked against each other here.
    /// </summary>
    public required long MaxTotalBytes { get; init; }
    public required bool UserInitiated { get; init; }
}

public sealed record TestResult
{
    public required string Id { get; init; }
    public required DiagnosticStage Stage { get; init; }
    public required string Title { get; init; }
    public required TestStatus Status { get; init; }
    public required string Summary { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a result created without links reads as empty rather than
    /// null.
    /// </summary>
    public IReadOnlyList<string> ObservationIds { get; init; } = [];
    public double? DurationMs { get; init; }
}

public sealed record Finding
{
    public required string Code { get; init; }
    public required FindingSeverity Severity { get; init; }
    public required ProblemArea Area { get; init; }
    public required EvidenceBasis Basis { get; init; }
    public required Confidence Confidence { get; init; }
    public required string Title { get; init; }
    public required string Explanation { get; init; }
    /// <summary>
    /// Uses the same empty default as ObservationIds.
    /// </summary>
    public IReadOnlyList<string> EvidenceIds { get; init; } = [];
}

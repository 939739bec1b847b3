/*
 * Immutable progress messages for a running diagnosis: each reports the active stage and how many
 * of all stages are done, and may carry a timed sample's counts.
 */
namespace NetDoctor.Contracts;

public sealed record DiagnosticProgress
{
    public required DiagnosticProgressKind Kind { get; init; }
    public required DiagnosticStage Stage { get; init; }
    public required int CompletedStages { get; init; }
    public required int TotalStages { get; init; }
    public string? Activity { get; init; }
    public TestStatus? Status { get; init; }
    public SampleProgress? Sample { get; init; }

    /// <summary>
    /// Yields 0 when TotalStages is zero or negative, which avoids dividing by zero; otherwise the
    /// ratio is clamped to 0 through 1, so 3 of 8 gives 0.375 and 9 of 8 gives 1.
    /// </summary>
    public double Fraction =>
        TotalStages <= 0 ? 0 : Math.Clamp((double)CompletedStages / TotalStages, 0, 1);
}

public sealed record SampleProgress
{
    public required string TargetLabel { get; init; }
    public required SamplingPhase Phase { get; init; }
    public required int Taken { get; init; }
    public required int Planned { get; init; }
    public double? RttMs { get; init; }
    public long? BytesTransferred { get; init; }
}

/*
 * Immutable records for two kinds of finding: a probe of one target over a given path, with its
 * outcome and per-attempt timings, and a neighbour-table entry on an adapter.
 */
namespace NetDoctor.Contracts;

public sealed record ReachabilityObservation
{
    public required string Id { get; init; }
    public required ProbeMethod Method { get; init; }
    public required TargetRole Role { get; init; }
    public required string TargetLabel { get; init; }
    public required string Target { get; init; }
    public int? Port { get; init; }
    public required ProbePath Path { get; init; }
    public required ReachabilityOutcome Outcome { get; init; }
    /// <summary>
    /// One value per attempt in milliseconds; entries are nullable, so an attempt can be listed
    /// without a time.
    /// </summary>
    public required IReadOnlyList<double?> AttemptsMs { get; init; }
    public required string Detail { get; init; }
}

public sealed record NeighborObservation
{
    public required string Id { get; init; }
    public required string Address { get; init; }
    public required string AdapterId { get; init; }
    public required NeighborState State { get; init; }
    public required bool HardwareAddressKnown { get; init; }
}

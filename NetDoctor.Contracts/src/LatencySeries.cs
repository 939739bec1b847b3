/*
 * Immutable records for a timed series of round-trip measurements toward one target, holding each
 * sample and the statistics.
 */
namespace NetDoctor.Contracts;

public sealed record LatencySeries
{
    public required string Id { get; init; }
    public required TargetRole Role { get; init; }
    public required string TargetLabel { get; init; }
    public required string Target { get; init; }
    public int? Port { get; init; }
    public required ProbeMethod Method { get; init; }
    public required ProbePath Path { get; init; }
    public required SamplingPhase Phase { get; init; }
    public required double IntervalMs { get; init; }
    public required IReadOnlyList<LatencySample> Samples { get; init; }
    public required LatencyStatistics Statistics { get; init; }

    /// <summary>
    /// How long the load had been running when the series was taken, in milliseconds; 0 for a
    /// series taken without load.
    /// </summary>
    public double LoadedForMs { get; init; }
}

/// <summary>
/// RttMs is nullable, so a sample can carry its offset without a round-trip time.
/// </summary>
public sealed record LatencySample(double OffsetMs, double? RttMs);

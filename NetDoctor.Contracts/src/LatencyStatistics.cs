/*
 * Holds one window's latency summary. The sent and received counts, loss, spike count and longest
 * loss burst are always set, while every timing figure is nullable and may be absent.
 */
namespace NetDoctor.Contracts;

/// <summary>Represents latency statistics for one observation window.</summary>
public sealed record LatencyStatistics
{
    public required int Sent { get; init; }

    public required int Received { get; init; }

    public required double LossPercent { get; init; }

    public double? MinimumMs { get; init; }

    public double? MedianMs { get; init; }

    public double? MeanMs { get; init; }

    public double? P95Ms { get; init; }

    public double? MaximumMs { get; init; }

    public double? JitterMs { get; init; }

    public double? StandardDeviationMs { get; init; }

    public required int Spikes { get; init; }

    public required int LongestLossBurst { get; init; }
}

/*
 * Describes one bounded load run: its direction, server, bytes moved, elapsed time and why it
 * stopped.
 */
namespace NetDoctor.Contracts;

/// <summary>Represents one bounded load observation.</summary>
public sealed record LoadObservation
{
    public required string Id { get; init; }

    public required LoadDirection Direction { get; init; }

    public required string ServerHost { get; init; }

    public required long BytesTransferred { get; init; }

    public required double DurationMs { get; init; }

    /// <summary>
    /// Unlike the byte and duration fields, this one is nullable, so a run may carry no throughput
    /// figure.
    /// </summary>
    public double? ThroughputMbps { get; init; }

    public required LoadStopReason StopReason { get; init; }

    public required string Detail { get; init; }
}

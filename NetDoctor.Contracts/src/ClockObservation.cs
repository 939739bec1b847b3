/*
 * Immutable record comparing a server's clock with the local clock.
 */
namespace NetDoctor.Contracts;

public sealed record ClockObservation
{
    public required DateTimeOffset ServerTimeUtc { get; init; }
    public required DateTimeOffset LocalTimeUtc { get; init; }
    /// <summary>
    /// Stored as supplied, not derived from the two times here.
    /// </summary>
    public required double OffsetSeconds { get; init; }
    public required string SourceObservationId { get; init; }
}

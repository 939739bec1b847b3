/*
 * Declares immutable records for one adapter's traffic sample and one detected connection change,
 * plus a static class of fixed time and byte bounds. The records only carry data. Every required
 * property must be set in the object initializer, and records compare by value.
 */
namespace NetDoctor.Contracts;

/// <summary>Represents measured traffic for one adapter.</summary>
public sealed record TrafficObservation
{
    public required string Id { get; init; }

    public required string AdapterId { get; init; }

    public required double WindowMs { get; init; }

    public required long ReceivedBytes { get; init; }

    public required long SentBytes { get; init; }

    public required double ReceiveMbps { get; init; }

    public required double SendMbps { get; init; }
}

/// <summary>Represents one connection-shape change detected during local monitoring.</summary>
public sealed record ConnectionChangeObservation
{
    public required string Id { get; init; }

    public required ConnectionChangeKind Kind { get; init; }

    /// <summary>
    /// Unlike the other properties, this one is optional, so a change need not name an adapter and
    /// may hold null.
    /// </summary>
    public string? AdapterId { get; init; }

    public required string Detail { get; init; }
}

/// <summary>Defines the implemented safety limits.</summary>
public static class NetDoctorLimits
{
    /// <summary>
    /// TimeSpan cannot be a const, so these bounds are static readonly. Each default lies inside
    /// its range, for example 60 seconds between 5 seconds and 5 minutes.
    /// </summary>
    public static readonly TimeSpan DefaultGeneralTimeLimit = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan MaximumTimeLimit = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan MinimumTimeLimit = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan DefaultSamplingDuration = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan MinimumSamplingDuration = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan MaximumSamplingDuration = TimeSpan.FromSeconds(120);
    public static readonly TimeSpan DefaultSampleInterval = TimeSpan.FromMilliseconds(500);
    public static readonly TimeSpan MinimumSampleInterval = TimeSpan.FromMilliseconds(200);
    public static readonly TimeSpan MaximumSampleInterval = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan DefaultLoadDuration = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan MinimumLoadDuration = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan MaximumLoadDuration = TimeSpan.FromSeconds(30);
    /// <summary>
    /// The byte bounds are const, so their values are compiled into the code that uses them. The
    /// default of 100,000,000 lies between 5,000,000 and 1,000,000,000.
    /// </summary>
    public const long DefaultLoadBytes = 100_000_000;
    public const long MinimumLoadBytes = 5_000_000;
    public const long MaximumLoadBytes = 1_000_000_000;
}

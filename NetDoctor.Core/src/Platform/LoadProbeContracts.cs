/*
 * Records that describe a throughput test and its result. The test stops at whichever of MaxBytes
 * or MaxDuration it hits first. The load probe carries the same binding, family and proxy choices
 * as the web request.
 */
using NetDoctor.Contracts;

namespace NetDoctor.Core.Platform;

/// <summary>A throughput measurement: move data until a limit says stop.</summary>
public sealed record LoadProbe(Uri Url, LoadDirection Direction, long MaxBytes, TimeSpan MaxDuration)
{
    /// <summary>Parallel streams.</summary>
    public int Streams { get; init; } = 4;

    public ProbeBinding? Binding { get; init; }

    public IpFamily? Family { get; init; }

    /// <summary>
    /// Like the other tunnel list, it is null unless set, since it has no initializer.
    /// </summary>
    public IReadOnlyList<int>? TunnelInterfaces { get; init; }

    /// <summary>Whether the automatic proxy settings are used.</summary>
    public bool AutomaticProxy { get; init; } = true;
}

/// <summary>The outcome of a throughput measurement: bytes moved, time taken and why it stopped.</summary>
public sealed record LoadReply(long BytesTransferred, double DurationMs, LoadStopReason StopReason, string? Error = null)
{
    /// <summary>A response came back but the caller declined it.</summary>
    public bool Withheld { get; init; }
}

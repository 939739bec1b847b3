/*
 * Declares the boundary between the diagnosis and the operating system: a replaceable clock and
 * one interface for every network read and probe. Each probe method takes its own probe
 * description and returns a reply record, and the asynchronous ones accept a cancellation token.
 * The clock also provides delays and timeout sources, so a test replacement controls waiting as
 * well as the current time.
 */
using System.Net;
using NetDoctor.Contracts;

namespace NetDoctor.Core.Platform;

/// <summary>A clock that tests can replace with a deterministic implementation.</summary>
public interface IDiagnosticClock
{
    DateTimeOffset UtcNow { get; }

    long GetTimestamp();

    /// <summary>
    /// Takes a value returned by GetTimestamp on the same clock.
    /// </summary>
    TimeSpan GetElapsedTime(long startingTimestamp);

    Task Delay(TimeSpan delay, CancellationToken cancellationToken);

    CancellationTokenSource CreateTimeoutSource(TimeSpan delay);
}

/// <summary>Every system interaction used by the diagnostic engine.</summary>
public interface INetworkPlatform
{
    IDiagnosticClock Clock { get; }

    Task<PlatformConfiguration?> ReadConfigurationAsync(bool includeWirelessDetails, CancellationToken cancellationToken);

    RouteDecision? FindRoute(IPAddress destination, int? interfaceIndex);

    NeighborEntry FindNeighbor(IPAddress address, int interfaceIndex);

    InterfaceCounters? ReadCounters(int interfaceIndex);

    Task<ProbeReply?> PingAsync(PingProbe probe, CancellationToken cancellationToken);

    Task<ProbeReply?> ConnectAsync(TcpProbe probe, CancellationToken cancellationToken);

    Task<DnsReply?> QueryDnsAsync(DnsProbe probe, CancellationToken cancellationToken);

    Task<ProxyReply?> ResolveProxyAsync(Uri url, CancellationToken cancellationToken);

    Task<HttpReply?> SendHttpAsync(HttpProbe probe, CancellationToken cancellationToken);

    Task<LoadReply?> TransferAsync(LoadProbe probe, IProgress<long>? progress, CancellationToken cancellationToken);
}

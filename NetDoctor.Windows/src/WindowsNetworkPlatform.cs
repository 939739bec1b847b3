/*
 * Exposes the Windows readers and probers behind INetworkPlatform, and a factory builds the engine
 * over it. Most members check for null arguments and delegate to one static helper each. Only
 * configuration reading moves to the thread pool, and only ping gets an extra callback, which
 * reuses the route lookup to choose a source address.
 */
namespace NetDoctor.Windows;

using System.Net;
using NetDoctor.Contracts;
using NetDoctor.Core.Engine;
using NetDoctor.Core.Platform;

/// <summary>
/// Builds the engine for the host it is running on.
/// </summary>
public static class WindowsNetDoctorEngine
{
    /// <summary>An engine reading the live Windows networking state.</summary>
    public static INetDoctorEngine Create() => new NetDoctorEngine(new WindowsNetworkPlatform());
}

internal sealed class WindowsNetworkPlatform : INetworkPlatform
{
    /// <summary>
    /// One shared clock for every diagnosis on this platform.
    /// </summary>
    public IDiagnosticClock Clock => SystemDiagnosticClock.Instance;

    public Task<PlatformConfiguration?> ReadConfigurationAsync(
        bool includeWirelessDetails, CancellationToken cancellationToken)
    {
        // The token only keeps the read from starting; once running, it continues even if
        // WaitAsync below gives up, and the task is handed to Background.Observe.
        var work = Task.Run<PlatformConfiguration?>(() => ConfigurationReader.Read(includeWirelessDetails), cancellationToken);
        Background.Observe(work);
        // Lets the caller stop waiting on cancellation without waiting for the synchronous read to
        // finish.
        return work.WaitAsync(cancellationToken);
    }

    public RouteDecision? FindRoute(IPAddress destination, int? interfaceIndex)
    {
        ArgumentNullException.ThrowIfNull(destination);
        return RouteReader.FindRoute(destination, interfaceIndex);
    }

    public NeighborEntry FindNeighbor(IPAddress address, int interfaceIndex)
    {
        ArgumentNullException.ThrowIfNull(address);
        return RouteReader.FindNeighbor(address, interfaceIndex);
    }

    public InterfaceCounters? ReadCounters(int interfaceIndex) => RouteReader.ReadCounters(interfaceIndex);

    public Task<ProbeReply?> PingAsync(PingProbe probe, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(probe);
        // The pinger gets the best route's source address for a target and interface, or null when
        // there is no route or the lookup fails.
        return IcmpPinger.PingAsync(probe,
            (target, index) => RouteReader.FindRoute(target, index)?.SourceAddress,
            cancellationToken);
    }

    public Task<ProbeReply?> ConnectAsync(TcpProbe probe, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(probe);
        return TcpConnector.ConnectAsync(probe, cancellationToken);
    }

    public Task<DnsReply?> QueryDnsAsync(DnsProbe probe, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(probe);
        return DnsProber.QueryAsync(probe, cancellationToken);
    }

    public Task<ProxyReply?> ResolveProxyAsync(Uri url, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(url);
        return ProxyReader.ResolveAsync(url, cancellationToken);
    }

    public Task<HttpReply?> SendHttpAsync(HttpProbe probe, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(probe);
        return HttpProber.SendAsync(probe, cancellationToken);
    }

    public Task<LoadReply?> TransferAsync(
        LoadProbe probe, IProgress<long>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(probe);
        return LoadGenerator.TransferAsync(probe, progress, cancellationToken);
    }
}

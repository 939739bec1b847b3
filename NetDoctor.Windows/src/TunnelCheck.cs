/*
 * Guards the connections of an unbound web request or load test while a tunnel is up. Before each
 * connect, it asks Windows for the route to the address and lets the connect through only when
 * that route stays inside the tunnel interfaces, judged by TunnelGuard as the engine judges its
 * own probes. An address without a route is let through. It counts the addresses checked and
 * withheld, so the caller can tell a request that never left from one that failed.
 */
using System.Net;
using System.Net.Sockets;
using NetDoctor.Core.Inventory;
using NetDoctor.Core.Platform;

namespace NetDoctor.Windows;

/// <summary>
/// Refuses connects that Windows would route outside the tunnel.
/// </summary>
/// <param name="tunnelInterfaces">The interface indexes that count as inside.</param>
/// <param name="findRoute">The route lookup for an address and optional interface; null uses Windows' own.</param>
internal sealed class TunnelCheck(
    IReadOnlyList<int> tunnelInterfaces, Func<IPAddress, int?, RouteDecision?>? findRoute)
{
    private readonly Func<IPAddress, int?, RouteDecision?> _findRoute = findRoute ?? RouteReader.FindRoute;

    /// <summary>Changed with Interlocked, since several connections may be checked at once.</summary>
    private int _checked;
    private int _withheld;

    /// <summary>Whether at least one connect was checked and every one was withheld.</summary>
    public bool AllWithheld
    {
        get
        {
            var count = Volatile.Read(ref _checked);
            return count > 0 && Volatile.Read(ref _withheld) == count;
        }
    }

    /// <summary>Whether a connect to <paramref name="address"/> may go ahead.</summary>
    public bool Allows(IPAddress address)
    {
        Interlocked.Increment(ref _checked);
        // A scoped IPv6 address is routed by its own scope, as in the engine's check.
        var route = _findRoute(address,
            address.AddressFamily == AddressFamily.InterNetworkV6 && address.ScopeId != 0 ? (int)address.ScopeId : null);
        if (route is null || TunnelGuard.StaysInside(route, tunnelInterfaces))
        {
            return true;
        }
        Interlocked.Increment(ref _withheld);
        return false;
    }
}

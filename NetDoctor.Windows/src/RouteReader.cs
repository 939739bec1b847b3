/*
 * Asks the IP helper API about one destination at a time: the best route with its source address,
 * the neighbour cache entry for an address, and an interface's octet counters. Each call fills a
 * stack row and passes its address, hence the unsafe methods. IPv4-mapped IPv6 addresses are
 * unmapped first, so the lookup uses the IPv4 tables. TryFindRoute keeps "no route" (true with a
 * null decision) apart from a failed call (false).
 */
namespace NetDoctor.Windows;

using System.Net;
using NetDoctor.Contracts;
using NetDoctor.Core.Net;
using NetDoctor.Core.Platform;
using NetDoctor.Windows.Interop;

/// <summary>
/// The routing table, the neighbour cache and the interface counters.
/// </summary>
/// <remarks>
/// Routes are <i>asked</i>, not read wholesale. <c>GetBestRoute2</c> picks the route the system
/// would use for the destination, so the route reported is the route <i>used</i>.
/// </remarks>
internal static class RouteReader
{
    /// <summary>
    /// Collapses both "no route" and a failed call to null, so callers needing the difference must
    /// use TryFindRoute.
    /// </summary>
    public static RouteDecision? FindRoute(IPAddress destination, int? interfaceIndex)
        => TryFindRoute(destination, interfaceIndex, out var decision) ? decision : null;

    public static unsafe bool TryFindRoute(
        IPAddress destination, int? interfaceIndex, out RouteDecision? decision)
    {
        var address = SockaddrInet.From(destination.IsIPv4MappedToIPv6 ? destination.MapToIPv4() : destination);
        MibIpForwardRow2 row = default;
        SockaddrInet source = default;
        decision = null;

        // An interface index of 0 leaves the interface unconstrained and lets the system choose
        // among all of them.
        var result = IpHelper.GetBestRoute2(null, (uint)(interfaceIndex ?? 0), null, &address, 0, &row, &source);
        switch (result)
        {
            case IpHelper.ErrorNotFound:
            case IpHelper.ErrorNetworkUnreachable:
            case IpHelper.ErrorHostUnreachable:
                // No route is an answer, not a failure - and the one worth saying plainly.
                return true;
            case IpHelper.ErrorSuccess:
                var nextHop = row.NextHop.ToAddress();
                var prefix = row.DestinationPrefix.ToAddress();
                decision = new RouteDecision
                {
                    InterfaceIndex = (int)row.InterfaceIndex,
                    NextHop = nextHop is not null && !nextHop.IsUnspecified() ? nextHop : null,
                    SourceAddress = source.ToAddress() is { } s && !s.IsUnspecified() ? s : null,
                    RoutePrefix = prefix is null
                        ? null
                        : IpFacts.FormatPrefix(prefix, row.DestinationPrefixLength),
                };
                return true;
            default:
                // The call failed outright: no answer either way.
                return false;
        }
    }

    /// <returns>The interface's octet counters, or <see langword="null"/> when unreadable.</returns>
    public static unsafe InterfaceCounters? ReadCounters(int interfaceIndex)
    {
        MibIfRow2 row = default;
        row.InterfaceIndex = (uint)interfaceIndex;
        // The counters are unsigned 64-bit; clamping to long.MaxValue keeps a huge value from
        // wrapping negative in the cast.
        return IpHelper.GetIfEntry2(&row) == IpHelper.ErrorSuccess
            ? new InterfaceCounters(
                (long)Math.Min(row.InOctets, long.MaxValue), (long)Math.Min(row.OutOctets, long.MaxValue))
            : null;
    }

    public static unsafe NeighborEntry FindNeighbor(IPAddress address, int interfaceIndex)
    {
        var ip = address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
        MibIpNetRow2 row = default;
        row.Address = SockaddrInet.From(ip);
        row.InterfaceIndex = (uint)interfaceIndex;

        var result = IpHelper.GetIpNetEntry2(&row);
        // A missing entry is Absent, while any other failure is Unknown, so "not in the cache"
        // is not mistaken for "could not read".
        if (result == IpHelper.ErrorNotFound)
        {
            return NeighborEntry.Absent;
        }
        if (result != IpHelper.ErrorSuccess)
        {
            return new NeighborEntry(NeighborState.Unknown);
        }

        // Delay (3) is a stale entry whose confirmation has not started yet, so it maps to Stale
        // with Stale (4); any value outside 0-6 is reported as Unknown.
        var state = row.State switch
        {
            0 => NeighborState.Unreachable,
            1 => NeighborState.Incomplete,
            2 => NeighborState.Probing,
            3 or 4 => NeighborState.Stale,
            5 => NeighborState.Reachable,
            6 => NeighborState.Permanent,
            _ => NeighborState.Unknown,
        };

        // A MAC address counts only when the entry has one and the neighbour is neither
        // incomplete nor unreachable.
        var macIsAnswering = row.PhysicalAddressLength != 0 && state is not (NeighborState.Incomplete or NeighborState.Unreachable);
        return new NeighborEntry(state, macIsAnswering);
    }
}

/*
 * Judges whether a chosen route keeps traffic inside a tunnel, and grades how strongly an
 * adapter's kind points to a tunnel. Both are stateless checks over results from RouteSelector and
 * InventoryBuilder.
 */
using System.Net;
using NetDoctor.Contracts;
using NetDoctor.Core.Net;
using NetDoctor.Core.Platform;

namespace NetDoctor.Core.Inventory;

/// <summary>Determines when a connectivity probe remains inside a VPN or proxy path.</summary>
public static class TunnelGuard
{
    /// <summary>Verifies that a decision uses a tunnel interface or a prefix not also reachable outside it.</summary>
    public static bool StaysInside(RouteDecision decision, IReadOnlyCollection<int> tunnelInterfaces)
    {
        ArgumentNullException.ThrowIfNull(decision);
        ArgumentNullException.ThrowIfNull(tunnelInterfaces);
        // A decision on a listed tunnel interface counts as inside whatever its route.
        if (tunnelInterfaces.Contains(decision.InterfaceIndex))
        {
            return true;
        }
        IPAddress? nextHop = decision.NextHop;
        // A real gateway on a non-tunnel interface means the traffic leaves the tunnel.
        if (nextHop is not null && !IpFacts.IsUnspecified(nextHop))
        {
            return false;
        }
        string? prefix = decision.RoutePrefix;
        // Without a gateway, only a route longer than /1 counts as inside. A missing prefix, as in
        // the link-local fallback, or a /0 or /1 route gives false.
        return prefix is not null && RouteSelector.TryParsePrefix(prefix, out _, out int length) && length > 1;
    }

    /// <summary>Converts adapter kind and captured metadata into explicit tunnel evidence.</summary>
    public static TunnelEvidence EvidenceOf(NetworkAdapter? adapter) => adapter?.Kind switch
    {
        AdapterKind.Vpn when adapter.VpnProduct is not null => TunnelEvidence.Identified,
        AdapterKind.Vpn or AdapterKind.TransitionTunnel => TunnelEvidence.Possible,
        _ => TunnelEvidence.None
    };
}

/*
 * Turns a captured platform configuration into a NetworkInventory. Adapters are taken in
 * interface-index order, pseudo adapters are dropped, and each remaining adapter is classified and
 * given a status by StatusOf. Routes are kept only when their interface index maps to a kept
 * adapter and IsRelevant accepts the prefix, and each gets an effective metric from that adapter's
 * interface metric for the route's family. DNS policies, proxy and limitations pass through
 * unchanged.
 */
using System.Net;
using System.Net.Sockets;
using NetDoctor.Contracts;
using NetDoctor.Core.Net;
using NetDoctor.Core.Platform;

namespace NetDoctor.Core.Inventory;

/// <summary>Builds a sanitized inventory from captured platform facts.</summary>
public static class InventoryBuilder
{
    /// <summary>Creates a pure inventory from captured adapter, address, and route data.</summary>
    public static NetworkInventory Build(PlatformConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        List<NetworkAdapter> adapters = [];
        // Ordering by interface index makes the adapter list stable and decides which adapter wins
        // when two share an index in the route lookup below.
        foreach (AdapterFacts facts in configuration.Adapters.OrderBy(a => a.InterfaceIndex))
        {
            if (AdapterClassifier.IsPseudoAdapter(facts))
            {
                continue;
            }

            AdapterClassification classification = AdapterClassifier.Classify(facts);
            // Addresses are exposed only when IP is bound, and Wireless details only for adapters
            // classified as wireless. IsHardware needs a hardware flag of true (null counts as
            // false) and a kind of Ethernet, Wireless, VirtualSwitch or Loopback. A blank DNS
            // suffix is stored as null.
            adapters.Add(new NetworkAdapter
            {
                Id = facts.Id,
                InterfaceIndex = facts.InterfaceIndex,
                Name = facts.Name,
                Description = facts.Description,
                Kind = classification.Kind,
                KindBasis = classification.Basis,
                VpnProduct = classification.VpnProduct,
                IsHardware = facts.IsHardware == true && classification.Kind is AdapterKind.Ethernet or AdapterKind.Wireless
                    or AdapterKind.VirtualSwitch or AdapterKind.Loopback,
                Status = StatusOf(facts),
                ReceiveLinkSpeedBitsPerSecond = facts.ReceiveLinkSpeedBitsPerSecond,
                TransmitLinkSpeedBitsPerSecond = facts.TransmitLinkSpeedBitsPerSecond,
                Mtu = facts.Mtu,
                IPv4 = facts.IpBound ? facts.IPv4 : null,
                IPv6 = facts.IpBound ? facts.IPv6 : null,
                DnsSuffix = string.IsNullOrWhiteSpace(facts.DnsSuffix) ? null : facts.DnsSuffix,
                Wireless = classification.Kind == AdapterKind.Wireless ? facts.Wireless : null
            });
        }

        // Routes refer to adapters by interface index, and grouping keeps the first adapter per
        // index so duplicate indices don't throw. Routes on skipped pseudo adapters find no match
        // here and are dropped.
        Dictionary<int, NetworkAdapter> interfaces = adapters.GroupBy(a => a.InterfaceIndex)
            .ToDictionary(g => g.Key, g => g.First());
        List<RouteEntry> routes = [];
        foreach (RouteFacts facts in configuration.Routes)
        {
            if (!interfaces.TryGetValue(facts.InterfaceIndex, out NetworkAdapter? adapter) || !IsRelevant(facts))
            {
                continue;
            }

            IpFamily family = IpFacts.FamilyOf(facts.Prefix);
            // When the adapter has no configuration for the route's family, the interface metric
            // and EffectiveMetric stay null. For example, a route metric of 25 on an interface
            // metric of 10 gives an effective metric of 35.
            int? interfaceMetric = (family == IpFamily.IPv6 ? adapter.IPv6 : adapter.IPv4)?.InterfaceMetric;
            IPAddress? nextHop = IpFacts.IsUnspecified(facts.NextHop) ? null : facts.NextHop;
            routes.Add(new RouteEntry
            {
                Family = family,
                Destination = IpFacts.FormatPrefix(facts.Prefix, facts.PrefixLength),
                NextHop = nextHop is null ? null : IpFacts.Format(nextHop),
                AdapterId = adapter.Id,
                RouteMetric = facts.RouteMetric,
                InterfaceMetric = interfaceMetric,
                EffectiveMetric = interfaceMetric is { } interfaceCost ? facts.RouteMetric + interfaceCost : null,
                IsDefault = facts.PrefixLength == 0,
                Origin = facts.Origin
            });
        }

        // Routes sort by family, then default routes first, then lowest effective metric with
        // unknown metrics last, then destination text compared ordinally, so the order is fully
        // deterministic.
        return new NetworkInventory
        {
            CapturedUtc = configuration.CapturedUtc,
            Adapters = adapters,
            Routes = routes.OrderBy(r => r.Family).ThenByDescending(r => r.IsDefault)
                .ThenBy(r => r.EffectiveMetric ?? int.MaxValue).ThenBy(r => r.Destination, StringComparer.Ordinal).ToList(),
            DnsPolicies = configuration.DnsPolicies,
            Proxy = configuration.Proxy,
            Limitations = configuration.Limitations
        };
    }

    /// <summary>Maps operational and address facts to a complete, distinct adapter state.</summary>
    public static AdapterStatus StatusOf(AdapterFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        // An adapter that is up but has no bound IP is reported as NotConfiguredForIp before any media
        // check.
        if (facts.OperationalState == OperationalState.Up && !facts.IpBound)
        {
            return AdapterStatus.NotConfiguredForIp;
        }

        // An Up adapter counts as Connected unless its media is known to be disconnected; a null
        // media state counts as connected.
        return facts.OperationalState switch
        {
            OperationalState.Up => facts.MediaConnected != false ? AdapterStatus.Connected : AdapterStatus.Disconnected,
            OperationalState.Down or OperationalState.Dormant or OperationalState.LowerLayerDown
                => AdapterStatus.Disconnected,
            OperationalState.NotPresent => AdapterStatus.Disabled,
            _ => AdapterStatus.Unknown
        };
    }

    /// <summary>
    /// Keeps default routes and drops full-length host routes, loopback, multicast and link-local
    /// prefixes, so only routes for ordinary traffic reach the inventory.
    /// </summary>
    private static bool IsRelevant(RouteFacts route)
    {
        bool ipv6 = route.Prefix.AddressFamily == AddressFamily.InterNetworkV6;
        int bits = ipv6 ? 128 : 32;
        if (route.PrefixLength == 0)
        {
            return true;
        }
        if (route.PrefixLength >= bits)
        {
            return false;
        }

        byte[] bytes = route.Prefix.GetAddressBytes();
        if (ipv6)
        {
            // For IPv6 this excludes ff00::/8 multicast, fe80::/10 link-local (first byte FE with
            // the top two bits of the second byte equal to 10) and ::1.
            return bytes[0] != 0xFF && (bytes[0] != 0xFE || (bytes[1] & 0xC0) != 0x80) &&
                   !route.Prefix.Equals(IPAddress.IPv6Loopback);
        }
        return bytes[0] != 127 && bytes[0] < 224 && (bytes[0] != 169 || bytes[1] != 254);
    }
}

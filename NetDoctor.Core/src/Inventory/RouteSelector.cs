/*
 * Chooses the route, interface and source address for a destination from an inventory. Select
 * keeps only routes that meet four conditions: they are in the destination's family, they are on a
 * connected adapter, their prefix contains the destination, and SourceFor finds them a source
 * address. It then ranks these routes by longest prefix, then lowest metric, then lowest interface
 * index. TryParsePrefix reads back the prefix strings the builder formatted, and TunnelGuard also
 * uses it. Nothing is cached: each call rebuilds its adapter lookup.
 */
using System.Globalization;
using System.Net;
using NetDoctor.Contracts;
using NetDoctor.Core.Net;
using NetDoctor.Core.Platform;

namespace NetDoctor.Core.Inventory;

/// <summary>Selects an available route with deterministic precedence and inspectable tie breakers.</summary>
public static class RouteSelector
{
    /// <summary>Chooses source, interface, and next hop for a destination in the same family.</summary>
    public static RouteDecision? Select(NetworkInventory inventory, IPAddress destination, int? interfaceIndex = null)
    {
        ArgumentNullException.ThrowIfNull(inventory);
        ArgumentNullException.ThrowIfNull(destination);
        IpFamily family = IpFacts.FamilyOf(destination);
        // Adapter Ids are matched without regard to case, and ToDictionary throws if two adapters
        // share an Id under that comparison.
        Dictionary<string, NetworkAdapter> adapters = inventory.Adapters.ToDictionary(a => a.Id, StringComparer.OrdinalIgnoreCase);
        List<(RouteEntry Route, NetworkAdapter Adapter, int PrefixLength, IPAddress Source)> candidates = [];
        foreach (RouteEntry route in inventory.Routes)
        {
            if (route.Family != family || !adapters.TryGetValue(route.AdapterId, out NetworkAdapter? adapter) ||
                adapter.Status != AdapterStatus.Connected)
            {
                continue;
            }
            // An optional interface index limits the candidates to routes on that one adapter.
            if (interfaceIndex is { } requested && adapter.InterfaceIndex != requested)
            {
                continue;
            }
            if (!TryParsePrefix(route.Destination, out IPAddress? prefix, out int length) || prefix is null ||
                !IpFacts.PrefixContains(prefix, length, destination))
            {
                continue;
            }
            // A route is skipped when its adapter has no usable source address in this family.
            if (SourceFor(adapter, family) is not { } source)
            {
                continue;
            }
            candidates.Add((route, adapter, length, source));
        }

        if (candidates.Count == 0)
        {
            // When no route matches, a link-local destination can still be reached if the caller
            // names a connected interface. The first link-local address on that interface becomes
            // the source, and NextHop and RoutePrefix stay unset. In every other case the result
            // is null.
            if (IpFacts.ScopeOf(destination) == AddressScope.LinkLocal && interfaceIndex is { } scoped &&
                inventory.Adapters.FirstOrDefault(a => a.InterfaceIndex == scoped && a.Status == AdapterStatus.Connected)
                    is { } scopedAdapter && (family == IpFamily.IPv6 ? scopedAdapter.IPv6 : scopedAdapter.IPv4)
                    ?.Addresses.FirstOrDefault(a => a.Scope == AddressScope.LinkLocal) is { } linkLocal)
            {
                return new RouteDecision
                {
                    InterfaceIndex = scopedAdapter.InterfaceIndex,
                    SourceAddress = IpFacts.TryParse(linkLocal.Address)
                };
            }
            return null;
        }
        var winner = candidates.OrderByDescending(c => c.PrefixLength)
            .ThenBy(c => c.Route.EffectiveMetric ?? c.Route.RouteMetric)
            .ThenBy(c => c.Adapter.InterfaceIndex).First();
        return new RouteDecision
        {
            InterfaceIndex = winner.Adapter.InterfaceIndex,
            NextHop = IpFacts.TryParse(winner.Route.NextHop),
            SourceAddress = winner.Source,
            RoutePrefix = winner.Route.Destination
        };
    }

    /// <summary>Selects the best address typed for the requested family on an adapter.</summary>
    public static IPAddress? SourceFor(NetworkAdapter adapter, IpFamily family)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        IpConfiguration? configuration = family == IpFamily.IPv6 ? adapter.IPv6 : adapter.IPv4;
        // Preferred addresses come before the rest, and global addresses before non-global ones.
        // Within each tier the original order holds, and the first address that parses wins. The
        // result is null when none qualifies.
        return configuration?.Addresses.Where(IpFacts.IsUsable)
            .OrderBy(a => a.State != AddressState.Preferred ? 1 : 0)
            .ThenBy(a => a.Scope != AddressScope.Global ? 1 : 0)
            .Select(a => IpFacts.TryParse(a.Address)).FirstOrDefault(a => a is not null);
    }

    /// <summary>Parses a canonical address/length pair.</summary>
    public static bool TryParsePrefix(string text, out IPAddress? prefix, out int length)
    {
        prefix = IPAddress.None;
        length = 0;
        int slash = text.IndexOf('/', StringComparison.Ordinal);
        IPAddress? parsedAddress;
        int parsedLength;
        if (slash <= 0 || (parsedAddress = IpFacts.TryParse(text[..slash])) is null ||
            !int.TryParse(text.AsSpan(slash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out parsedLength))
        {
            return false;
        }
        prefix = parsedAddress;
        length = parsedLength;
        return true;
    }
}

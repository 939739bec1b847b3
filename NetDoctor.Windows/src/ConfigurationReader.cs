/*
 * Builds one snapshot of the machine's network configuration by merging two views of its
 * interfaces. The .NET interface list supplies IP addresses, gateways, name servers and DHCP data.
 * A native interface table keyed by GUID supplies hardware, filter and connector flags, link
 * speeds and media state. Per-family interface metrics come from a native table keyed by family
 * and index, and are attached to each family's configuration; routes, name resolution policy rules
 * and proxy settings are read afterwards. Every reader appends plain sentences to one shared
 * limitations list instead of failing, so a partial snapshot still comes back with notes on what
 * is missing.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Win32;
using NetDoctor.Contracts;
using NetDoctor.Core.Net;
using NetDoctor.Core.Platform;
using NetDoctor.Windows.Interop;

namespace NetDoctor.Windows;

/// <summary>Reads local adapter, route, DNS policy, proxy and interface metric data from Windows.</summary>
internal static partial class ConfigurationReader
{
    /// <summary>
    /// Site-local IPv6 range; name server entries inside it are removed from IPv6 configurations in
    /// Configuration.
    /// </summary>
    private static readonly IPNetwork SiteLocal = IPNetwork.Parse("fec0::/10");

    /// <summary>
    /// Builds adapters first, then reads routes, policies and proxy. When includeWirelessDetails is
    /// false, no wireless service is queried and wireless adapters only carry a NotRequested marker.
    /// </summary>
    public static PlatformConfiguration Read(bool includeWirelessDetails)
    {
        var limitations = new List<string>();

        // Native rows keyed by interface GUID. An interface missing here still gets an adapter,
        // with the row-only facts left null or zero.
        var tableRows = ReadInterfaces(limitations);
        var metrics = ReadMetrics();
        var adapters = new List<AdapterFacts>();
        // GUIDs already taken from the library enumeration. It skips repeated ids there and later
        // keeps the second loop from adding the same adapter twice.
        var seen = new HashSet<Guid>();

        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Interfaces whose id is not a GUID cannot be matched to a native row and are skipped,
            // as is any GUID already seen.
            if (!Guid.TryParse(nic.Id, out var guid) || !seen.Add(guid))
            {
                continue;
            }

            // row stays null when the table has no entry, and the pattern checks below then let
            // the interface through.
            tableRows.TryGetValue(guid, out var row);

            // Filter interfaces are not adapters of their own.
            if (row is { Filter: true })
            {
                continue;
            }

            // Software interfaces without any IP binding are not shown.
            if (row is { Hardware: false } &&
                !nic.Supports(NetworkInterfaceComponent.IPv4) &&
                !nic.Supports(NetworkInterfaceComponent.IPv6))
            {
                continue;
            }

            adapters.Add(Adapter(nic, guid, row, metrics));
        }

        // Adds hardware adapters with a connector that the library enumeration did not return,
        // only when the row's OperStatus is 1, which this code reports as Up. These carry no IP
        // configuration, so IpBound is false and IPv4, IPv6, Mtu and DnsSuffix stay unset; an
        // empty alias falls back to a fixed name.
        foreach (var row in tableRows.Values.Where(r =>
                     r.Hardware && r.Connector && !r.Filter &&
                     r.OperStatus == 1u &&
                     !seen.Contains(r.Guid)))
        {
            adapters.Add(new AdapterFacts
            {
                Id = Format(row.Guid),
                InterfaceIndex = (int)row.Index,
                Name = row.Alias.Length > 0 ? row.Alias : "Network adapter",
                Description = row.Description,
                InterfaceType = (int)row.Type,
                TunnelType = (int)row.TunnelType,
                PhysicalMedium = (int)row.Medium,
                IsHardware = true,
                ConnectorPresent = row.Connector,
                OperationalState = OperationalState.Up,
                MediaConnected = row.MediaConnectState == 1u,
                IpBound = false,
                ReceiveLinkSpeedBitsPerSecond = Speed(row.Receive),
                TransmitLinkSpeedBitsPerSecond = Speed(row.Transmit)
            });
        }

        // WirelessReader.Apply returns a list that replaces adapters and may append its own notes
        // to limitations.
        if (includeWirelessDetails)
        {
            adapters = WirelessReader.Apply(adapters, limitations);
        }
        else
        {
            // Wireless adapters are marked NotRequested rather than querying the
            // native wireless services on every request.
            adapters = adapters.Select(a => IsWireless(a)
                ? a with { Wireless = new WirelessDetails { Availability = WirelessDetailsAvailability.NotRequested } }
                : a).ToList();
        }

        // Object initializer members run in order, so CapturedUtc is taken before routes, policies
        // and proxy are read, and Limitations is assigned after those readers have added their
        // notes.
        return new PlatformConfiguration
        {
            CapturedUtc = DateTimeOffset.UtcNow,
            Adapters = adapters,
            Routes = ReadRoutes(limitations),
            DnsPolicies = ReadPolicies(limitations),
            Proxy = ProxyReader.Read(limitations),
            Limitations = limitations
        };
    }

    /// <summary>
    /// Merges one library interface with its optional native row. The row wins for index, type,
    /// medium, speeds and hardware flags. The library supplies name, description, status, addresses
    /// and the per-family indexes that look up metrics.
    /// </summary>
    private static AdapterFacts Adapter(
        NetworkInterface nic,
        Guid guid,
        IfRow? row,
        Dictionary<(AddressFamily, int), (int Metric, bool Automatic)> metrics)
    {
        var properties = nic.GetIPProperties();
        int v4Index = -1, v6Index = -1;
        bool? dhcp = null;
        int? mtu = null;

        // An index of -1 marks a family that is unsupported or whose properties threw; that
        // family's configuration is then null.
        if (nic.Supports(NetworkInterfaceComponent.IPv4))
        {
            try
            {
                var v4 = properties.GetIPv4Properties();
                v4Index = v4.Index;
                dhcp = v4.IsDhcpEnabled;
                // An MTU of 0 or less is treated as unknown.
                mtu = v4.Mtu > 0 ? v4.Mtu : null;
            }
            catch (NetworkInformationException)
            {
            }
        }

        if (nic.Supports(NetworkInterfaceComponent.IPv6))
        {
            try
            {
                var v6 = properties.GetIPv6Properties();
                v6Index = v6.Index;
                // The IPv6 MTU is used only when IPv4 gave none.
                mtu ??= v6.Mtu > 0 ? v6.Mtu : (int?)null;
            }
            catch (NetworkInformationException)
            {
            }
        }

        // Example: with no row, v4Index -1 and v6Index 12, the result is 12; with both indexes -1,
        // Math.Max yields 0.
        int index = row is not null ? (int)row.Index : (v4Index >= 0 ? v4Index : Math.Max(v6Index, 0));

        // Without a row, both link speeds fall back to nic.Speed, with a negative value turned
        // into 0 and then into null by Speed. OperationalState shifts the library's status down by
        // one and clamps it to 0–6, so Up (1) becomes 0 and LowerLayerDown (7) becomes 6.
        // MediaConnectState 1 gives true and 2 gives false; any other value, or a missing row,
        // gives null. The row MTU is a last resort, accepted only from 1 to 65535.
        var adapter = new AdapterFacts
        {
            Id = Format(guid),
            InterfaceIndex = index,
            Name = nic.Name,
            Description = nic.Description,
            InterfaceType = (int)(row?.Type ?? (uint)nic.NetworkInterfaceType),
            TunnelType = (int)(row?.TunnelType ?? 0),
            PhysicalMedium = (int)(row?.Medium ?? 0),
            IsHardware = row?.Hardware,
            ConnectorPresent = row?.Connector,
            OperationalState = (OperationalState)Math.Clamp((int)nic.OperationalStatus - 1, 0, 6),
            MediaConnected = row?.MediaConnectState switch
            {
                1u => true,
                2u => false,
                _ => (bool?)null
            },
            IpBound = true,
            ReceiveLinkSpeedBitsPerSecond = row is null ? Speed((ulong)Math.Max(0, nic.Speed)) : Speed(row.Receive),
            TransmitLinkSpeedBitsPerSecond = row is null ? Speed((ulong)Math.Max(0, nic.Speed)) : Speed(row.Transmit),
            Mtu = mtu ?? (row is { Mtu: > 0 and < 65536 } ? (int?)row.Mtu : null),
            IPv4 = v4Index < 0
                ? null
                : Configuration(IpFamily.IPv4, properties, dhcp,
                    metrics.TryGetValue((AddressFamily.InterNetwork, v4Index), out var v4Metric) ? v4Metric : null),
            IPv6 = v6Index < 0
                ? null
                : Configuration(IpFamily.IPv6, properties, null,
                    metrics.TryGetValue((AddressFamily.InterNetworkV6, v6Index), out var v6Metric) ? v6Metric : null),
            DnsSuffix = string.IsNullOrWhiteSpace(properties.DnsSuffix) ? null : properties.DnsSuffix
        };

        return adapter;
    }

    /// <summary>
    /// Builds one family's view from the shared properties object by filtering every list to that
    /// family's AddressFamily. Gateways and name servers are formatted and then deduplicated
    /// ignoring case, so text that differs only in letter case counts once.
    /// </summary>
    private static IpConfiguration Configuration(
        IpFamily family,
        IPInterfaceProperties properties,
        bool? dhcp,
        (int Metric, bool Automatic)? metric)
    {
        AddressFamily wanted = IpFacts.ToAddressFamily(family);

        var addresses = properties.UnicastAddresses
            .Where(a => a.Address.AddressFamily == wanted)
            .Select(Address)
            .ToList();

        // Addresses that IpFacts.IsUnspecified accepts are dropped before gateways are formatted.
        var gateways = properties.GatewayAddresses
            .Select(g => g.Address)
            .Where(a => a.AddressFamily == wanted && !IpFacts.IsUnspecified(a))
            .Select(IpFacts.Format)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Deprecated site-local IPv6 DNS placeholders are left out.
        var dns = properties.DnsAddresses
            .Where(a => a.AddressFamily == wanted &&
                        (wanted != AddressFamily.InterNetworkV6 || !SiteLocal.Contains(new IPAddress(a.GetAddressBytes()))))
            .Select(IpFacts.Format)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Only IPv4 reports a DHCP server, and only the first one is kept. IPv6 always gets an
        // empty sequence, so DhcpServer is null there, and Adapter also passes DhcpEnabled as null
        // for IPv6.
        var dhcpServers = family == IpFamily.IPv4
            ? properties.DhcpServerAddresses.Where(a => a.AddressFamily == wanted).Select(IpFacts.Format)
            : Array.Empty<string>();

        return new IpConfiguration
        {
            Family = family,
            Addresses = addresses,
            Gateways = gateways,
            DnsServers = dns,
            DhcpEnabled = dhcp,
            DhcpServer = dhcpServers.FirstOrDefault(),
            InterfaceMetric = metric?.Metric,
            AutomaticMetric = metric?.Automatic
        };
    }

    /// <summary>
    /// Converts one unicast entry. Any link-local address is labelled SelfAssigned whatever its reported
    /// prefix origin, and an origin or state outside the listed values maps to Unknown.
    /// </summary>
    private static IpAddressInfo Address(UnicastIPAddressInformation information)
    {
        var address = information.Address;
        var scope = IpFacts.ScopeOf(address);
        long? lifetime = null;
        // Only lifetimes from 1 to uint.MaxValue - 1 seconds are kept; 0 and anything at or above
        // uint.MaxValue become null. The lifetime also stays null when the platform cannot report
        // it.
        try
        {
            // Windows may report an effectively infinite sentinel.
            lifetime = information.AddressValidLifetime is > 0 and < uint.MaxValue ? information.AddressValidLifetime : null;
        }
        catch (PlatformNotSupportedException)
        {
        }

        var origin = scope == AddressScope.LinkLocal
            ? AddressOrigin.SelfAssigned
            : information.PrefixOrigin switch
            {
                PrefixOrigin.Manual => AddressOrigin.Manual,
                PrefixOrigin.Dhcp => AddressOrigin.Dhcp,
                PrefixOrigin.RouterAdvertisement => AddressOrigin.RouterAdvertisement,
                PrefixOrigin.WellKnown => AddressOrigin.WellKnown,
                PrefixOrigin.Other => AddressOrigin.Other,
                _ => AddressOrigin.Unknown
            };

        var state = information.DuplicateAddressDetectionState switch
        {
            DuplicateAddressDetectionState.Preferred => AddressState.Preferred,
            DuplicateAddressDetectionState.Deprecated => AddressState.Deprecated,
            DuplicateAddressDetectionState.Tentative => AddressState.Tentative,
            DuplicateAddressDetectionState.Duplicate => AddressState.Duplicate,
            DuplicateAddressDetectionState.Invalid => AddressState.Invalid,
            _ => AddressState.Unknown
        };

        return new IpAddressInfo
        {
            Address = IpFacts.Format(address),
            PrefixLength = information.PrefixLength,
            Origin = origin,
            State = state,
            Scope = scope,
            ValidLifetimeSeconds = lifetime
        };
    }

    /// <summary>
    /// Maps (family, interface index) to the interface metric and a flag for whether it is
    /// automatic. The native table is requested once per family. A failed call or a null table
    /// skips that family without a limitation note, and lookups for that family then simply miss.
    /// </summary>
    private static unsafe Dictionary<(AddressFamily, int), (int Metric, bool Automatic)> ReadMetrics()
    {
        var result = new Dictionary<(AddressFamily, int), (int Metric, bool Automatic)>();

        foreach (var (family, addrFamily) in new[] { ((ushort)AddressFamily.InterNetwork, AddressFamily.InterNetwork), ((ushort)AddressFamily.InterNetworkV6, AddressFamily.InterNetworkV6) })
        {
            if (IpHelper.GetIpInterfaceTable(family, out var table) != IpHelper.ErrorSuccess || table == null)
            {
                continue;
            }

            try
            {
                // Rows follow an 8-byte table header; each row is 168 bytes.
                var rows = (byte*)table + 8;
                for (uint i = 0; i < table->NumEntries; i++)
                {
                    var row = (MibIpInterfaceRow*)(rows + i * 168u);
                    // A later row with the same key overwrites an earlier one. The unsigned metric
                    // is capped at int.MaxValue before the cast, so it never wraps negative.
                    result[(addrFamily, (int)row->InterfaceIndex)] =
                        ((int)Math.Min(row->Metric, int.MaxValue), row->UseAutomaticMetric != 0);
                }
            }
            finally
            {
                // Freed in finally so the native table is released even if reading a row throws.
                IpHelper.FreeMibTable(table);
            }
        }

        return result;
    }

    /// <summary>
    /// Returns an empty list with one limitation note if the native call fails or returns null.
    /// </summary>
    private static unsafe List<RouteFacts> ReadRoutes(List<string> limitations)
    {
        var routes = new List<RouteFacts>();

        // Family 0 is the unspecified family, so IPv4 and IPv6 routes come back in one table.
        if (IpHelper.GetIpForwardTable2((ushort)AddressFamily.Unspecified, out var table) != IpHelper.ErrorSuccess || table == null)
        {
            limitations.Add("Windows did not provide its routing table; the path is taken from Windows' route decisions only.");
            return routes;
        }

        try
        {
            // Rows follow an 8-byte table header; each row is 104 bytes.
            var rows = (byte*)table + 8;
            for (uint i = 0; i < table->NumEntries; i++)
            {
                // Origin codes 0 to 3 map to the listed values and any other code becomes Other;
                // the metric is capped at int.MaxValue like interface metrics.
                var row = (MibIpForwardRow2*)(rows + i * 104u);
                // Rows whose destination cannot be turned into an address are skipped; a next hop
                // that cannot be converted is kept as null.
                var prefix = row->DestinationPrefix.ToAddress();
                if (prefix is null)
                {
                    continue;
                }

                // IPv6 prefixes are stored without their scope id.
                routes.Add(new RouteFacts
                {
                    Prefix = prefix.AddressFamily == AddressFamily.InterNetworkV6 && prefix.ScopeId != 0
                        ? new IPAddress(prefix.GetAddressBytes())
                        : prefix,
                    PrefixLength = row->DestinationPrefixLength,
                    NextHop = row->NextHop.ToAddress(),
                    InterfaceIndex = (int)row->InterfaceIndex,
                    RouteMetric = (int)Math.Min(row->Metric, int.MaxValue),
                    Origin = row->Origin switch
                    {
                        0 => RouteOrigin.Manual,
                        1 => RouteOrigin.WellKnown,
                        2 => RouteOrigin.Dhcp,
                        3 => RouteOrigin.RouterAdvertisement,
                        _ => RouteOrigin.Other
                    }
                });
            }
        }
        finally
        {
            IpHelper.FreeMibTable(table);
        }

        return routes;
    }

    /// <summary>
    /// Reads name resolution policy rules from the Group Policy location and from
    /// the DNS client service location, keeping the source of each rule apart.
    /// </summary>
    private static List<DnsPolicyRule> ReadPolicies(List<string> limitations)
    {
        // Both locations feed one list, with each rule tagged by the location it came from.
        var rules = new List<DnsPolicyRule>();
        foreach (var (path, source) in new[]
                 {
                     (@"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient\DnsPolicyConfig", DnsPolicySource.GroupPolicy),
                     (@"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters\DnsPolicyConfig", DnsPolicySource.Local)
                 })
        {
            try
            {
                // A missing key means that location has no rules, and it adds no limitation.
                using var root = Registry.LocalMachine.OpenSubKey(path);
                if (root is null)
                {
                    continue;
                }

                // At most 256 rule keys are read per location, in the order the registry returns
                // them.
                foreach (var name in root.GetSubKeyNames().Take(256))
                {
                    using var rule = root.OpenSubKey(name);
                    if (rule is null)
                    {
                        continue;
                    }

                    // Name may be a multi-string or a single string. Any other type yields no
                    // namespaces, and such a rule is dropped below.
                    string[] namespaces = rule.GetValue("Name") switch
                    {
                        string[] values => values,
                        string value => [value],
                        _ => []
                    };
                    var servers = (rule.GetValue("GenericDNSServers") as string ?? string.Empty)
                        .Split([';', ',', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Where(s => IpFacts.TryParse(s) is not null)
                        .ToArray();

                    // A rule with namespaces but no servers is still kept; only its first 32
                    // namespaces are stored.
                    if (namespaces.Length > 0)
                    {
                        rules.Add(new DnsPolicyRule
                        {
                            Namespaces = namespaces.Take(32).ToList(),
                            DnsServers = servers,
                            Source = source
                        });
                    }
                }
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                // The catch covers a whole location, so rules already added from it are kept, the
                // rest of that location is skipped, and the other location is still read.
                limitations.Add("Some name resolution policy rules could not be read.");
            }
        }

        return rules;
    }

    /// <summary>
    /// Produces the braced, upper-case GUID form, such as {XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX},
    /// for both library and table-only adapters.
    /// </summary>
    private static string Format(Guid guid) => guid.ToString("B").ToUpperInvariant();

    /// <summary>
    /// 0 and ulong.MaxValue both mean unknown and give null. Other values are capped at
    /// long.MaxValue, so 1,000,000,000 stays 1,000,000,000.
    /// </summary>
    private static long? Speed(ulong bitsPerSecond) =>
        bitsPerSecond is 0 or ulong.MaxValue ? null : (long)Math.Min(bitsPerSecond, long.MaxValue);

    /// <summary>
    /// True for IEEE 802.11 interfaces and for wireless LAN physical media (1, and native 802.11,
    /// 9): the adapters the WLAN service may have Wi-Fi details for, which a wireless WAN (8) is not.
    /// </summary>
    internal static bool IsWireless(AdapterFacts adapter) =>
        adapter.InterfaceType == (int)NetworkInterfaceType.Wireless80211 || adapter.PhysicalMedium is 1 or 9;

    /// <summary>
    /// One native interface table row as used here. Filter rows are never shown, and Hardware and
    /// Connector select the adapters the library missed. Transmit and Receive are raw bits per
    /// second that pass through Speed.
    /// </summary>
    private sealed record IfRow(
        uint Index,
        Guid Guid,
        string Alias,
        string Description,
        uint Type,
        uint TunnelType,
        uint Medium,
        bool Hardware,
        bool Filter,
        bool Connector,
        uint OperStatus,
        uint MediaConnectState,
        ulong Transmit,
        ulong Receive,
        uint Mtu);
}

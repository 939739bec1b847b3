/*
 * Defines immutable record types for one captured network snapshot: an inventory holds adapters,
 * routes, DNS policies, proxy settings and a list of limitations, each adapter may hold an IP
 * configuration per address family, and each configuration holds its addresses. Members marked
 * required must be set in the object initializer, and every property is init-only, so a built
 * snapshot cannot be changed afterwards.
 */
namespace NetDoctor.Contracts;

/// <summary>A local network state snapshot with limitations made explicit.</summary>
public sealed record NetworkInventory
{
    public required DateTimeOffset CapturedUtc { get; init; }
    public required IReadOnlyList<NetworkAdapter> Adapters { get; init; }
    public required IReadOnlyList<RouteEntry> Routes { get; init; }
    /// <summary>
    /// Optional collections default to an empty array, so readers can enumerate them without a null
    /// check unless a caller assigns null explicitly.
    /// </summary>
    public IReadOnlyList<DnsPolicyRule> DnsPolicies { get; init; } = [];
    public required ProxyConfiguration Proxy { get; init; }
    public IReadOnlyList<string> Limitations { get; init; } = [];
}

/// <summary>An interface with hardware identity and configured network state.</summary>
public sealed record NetworkAdapter
{
    public required string Id { get; init; }
    public required int InterfaceIndex { get; init; }
    public required string Name { get; init; }
    public required string Description { get; init; }
    public required AdapterKind Kind { get; init; }
    public required string KindBasis { get; init; }
    public string? VpnProduct { get; init; }
    public bool IsHardware { get; init; }
    public required AdapterStatus Status { get; init; }
    /// <summary>
    /// Null leaves a speed unrecorded, which differs from a recorded zero.
    /// </summary>
    public long? ReceiveLinkSpeedBitsPerSecond { get; init; }
    public long? TransmitLinkSpeedBitsPerSecond { get; init; }
    public int? Mtu { get; init; }
    /// <summary>
    /// A null value leaves that family with no configuration; a present one names its family in
    /// Family.
    /// </summary>
    public IpConfiguration? IPv4 { get; init; }
    public IpConfiguration? IPv6 { get; init; }
    public string? DnsSuffix { get; init; }
    public WirelessDetails? Wireless { get; init; }
}

/// <summary>Configured IP state for an adapter and address family.</summary>
public sealed record IpConfiguration
{
    public required IpFamily Family { get; init; }
    public IReadOnlyList<IpAddressInfo> Addresses { get; init; } = [];
    public IReadOnlyList<string> Gateways { get; init; } = [];
    public IReadOnlyList<string> DnsServers { get; init; } = [];
    /// <summary>
    /// Nullable flags keep an unknown value (null) apart from an explicit false.
    /// </summary>
    public bool? DhcpEnabled { get; init; }
    public string? DhcpServer { get; init; }
    public int? InterfaceMetric { get; init; }
    public bool? AutomaticMetric { get; init; }
}

/// <summary>A configured IP address with its IP Helper address classifications.</summary>
public sealed record IpAddressInfo
{
    public required string Address { get; init; }
    public required int PrefixLength { get; init; }
    public required AddressOrigin Origin { get; init; }
    public required AddressState State { get; init; }
    public required AddressScope Scope { get; init; }
    public long? ValidLifetimeSeconds { get; init; }
}

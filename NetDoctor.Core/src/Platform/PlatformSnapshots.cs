/*
 * Immutable records hold one snapshot of adapters, routes, neighbours and counters, and
 * InterfaceIndex links routes and route decisions back to an adapter.
 */
using System.Net;
using NetDoctor.Contracts;

namespace NetDoctor.Core.Platform;

public sealed record AdapterFacts
{
    /// <summary>
    /// Required members must be set in the object initializer, or the code does not compile.
    /// </summary>
    public required string Id { get; init; }
    public required int InterfaceIndex { get; init; }
    public required string Name { get; init; }
    public required string Description { get; init; }
    public required int InterfaceType { get; init; }
    public int TunnelType { get; init; }
    public int PhysicalMedium { get; init; }
    /// <summary>
    /// Nullable flags keep null apart from false.
    /// </summary>
    public bool? IsHardware { get; init; }
    public bool? ConnectorPresent { get; init; }
    public required OperationalState OperationalState { get; init; }
    public bool? MediaConnected { get; init; }
    /// <summary>
    /// Defaults to true, so a snapshot that never sets it counts the adapter as bound.
    /// </summary>
    public bool IpBound { get; init; } = true;
    public long? ReceiveLinkSpeedBitsPerSecond { get; init; }
    public long? TransmitLinkSpeedBitsPerSecond { get; init; }
    public int? Mtu { get; init; }
    /// <summary>
    /// Each snapshot gets fresh configuration objects unless the initializer supplies others.
    /// </summary>
    public IpConfiguration IPv4 { get; init; } = new() { Family = IpFamily.IPv4 };
    public IpConfiguration IPv6 { get; init; } = new() { Family = IpFamily.IPv6 };
    public string DnsSuffix { get; init; } = "";
    public WirelessDetails Wireless { get; init; } = new() { Availability = WirelessDetailsAvailability.NotRequested };
}

public sealed record RouteFacts
{
    public required IPAddress Prefix { get; init; }
    public required int PrefixLength { get; init; }
    public IPAddress? NextHop { get; init; }
    public required int InterfaceIndex { get; init; }
    public required int RouteMetric { get; init; }
    public RouteOrigin Origin { get; init; } = RouteOrigin.Unknown;
}

public sealed record RouteDecision
{
    public required int InterfaceIndex { get; init; }
    public IPAddress? NextHop { get; init; }
    public IPAddress? SourceAddress { get; init; }
    public string? RoutePrefix { get; init; }
}

public sealed record NeighborEntry(NeighborState State, bool HardwareAddressKnown = false)
{
    /// <summary>
    /// One shared instance, and record equality makes any entry with the same values compare equal
    /// to it.
    /// </summary>
    public static NeighborEntry Absent { get; } = new(NeighborState.Absent, false);
}

public sealed record InterfaceCounters(long ReceivedBytes, long SentBytes);

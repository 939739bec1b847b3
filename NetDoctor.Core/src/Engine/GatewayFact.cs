/*
 * Records one gateway check and condenses it in State. State ranks direct answers above neighbor
 * resolution: any ICMP or TCP reply makes the gateway Responding, whatever the neighbor table
 * says.
 */
using System.Net;
using NetDoctor.Contracts;

namespace NetDoctor.Core.Engine;

/// <summary>
/// What the gateway diagnosis found about one adapter's gateway over one address family:
/// discovery, neighbor resolution, ICMP and TCP-port reachability, and capability hints. Feeds the
/// LocalGateway decision node. <see cref="BlockedLocally"/> is a blocked probe's own verdict, kept
/// apart from the gateway's answers so that a Windows policy lock is not mistaken for a network fact.
/// </summary>
internal sealed record GatewayFact
{
    public required IpFamily Family { get; init; }

    public required NetworkAdapter Adapter { get; init; }

    public required IPAddress Gateway { get; init; }

    /// <summary>Not the route the discoverer chose; worth naming in a report.</summary>
    public required bool Alternate { get; init; }

    public required NeighborState Neighbor { get; init; }

    public required bool IcmpAnswered { get; init; }

    public required bool TcpAnswered { get; init; }

    public int? TcpPort { get; init; }

    public double? IcmpRttMs { get; init; }

    public bool BlockedLocally { get; init; }

    public required IReadOnlyList<string> EvidenceIds { get; init; }

    /// <summary>
    /// Neighbor states are tested in order. Unreachable or Incomplete gives Unreachable; Reachable,
    /// Stale, Probing or Unknown gives Silent; any other state falls through to NoReplies. Example:
    /// no replies with a Stale entry yields Silent, while an Incomplete entry with TcpAnswered yields
    /// Responding.
    /// </summary>
    public GatewayState State =>
        IcmpAnswered || TcpAnswered ? GatewayState.Responding
        : Neighbor is NeighborState.Unreachable or NeighborState.Incomplete ? GatewayState.Unreachable
        : Neighbor is NeighborState.Reachable or NeighborState.Stale or NeighborState.Probing or NeighborState.Unknown ? GatewayState.Silent
        : GatewayState.NoReplies;
}

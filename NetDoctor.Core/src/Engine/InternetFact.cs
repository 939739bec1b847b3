/*
 * Models public-endpoint reachability as per-address results grouped into one fact for each family
 * and path. Every aggregate property is worked out from the endpoint list on each read, so it
 * always agrees with that list and nothing is cached.
 */
using System.Net;
using NetDoctor.Contracts;
using NetDoctor.Core.Net;

namespace NetDoctor.Core.Engine;

/// <summary>One probed destination address and its behavior on this device.</summary>
internal sealed record EndpointResult
{
    public required PublicEndpoint Endpoint { get; init; }

    public required IPAddress Address { get; init; }

    public required ReachabilityObservation Tcp { get; init; }

    /// <summary>Null when no ICMP probe was made.</summary>
    public ReachabilityObservation? Icmp { get; init; }

    /// <summary>
    /// An ICMP answer counts even when TCP failed, so an address that only answers ping is still
    /// reached.
    /// </summary>
    public bool Reached => Tcp.Outcome is ReachabilityOutcome.Reached || Icmp?.Outcome is ReachabilityOutcome.Reached;

    public bool Rejected => Tcp.Outcome is ReachabilityOutcome.Refused;

    /// <summary>
    /// True only when an ICMP probe was made and did not connect while TCP did. An address with no
    /// ICMP probe never counts as ignored.
    /// </summary>
    public bool IcmpIgnored => Icmp is { Outcome: not ReachabilityOutcome.Reached } && Tcp.Outcome is ReachabilityOutcome.Reached;
}

/// <summary>
/// What the public-endpoint probes found over one address family and, when the
/// alternative-adapter comparison ran, over one adapter. The alternate path repeats these same
/// probes over a different adapter and path.
/// </summary>
internal sealed record InternetFact
{
    public required IpFamily Family { get; init; }

    public required bool Alternate { get; init; }

    public NetworkAdapter? Adapter { get; init; }

    public required IReadOnlyList<EndpointResult> Endpoints { get; init; }

    public int ReachedCount => Endpoints.Count(e => e.Reached);

    public bool AnyReached => ReachedCount > 0;

    /// <summary>
    /// An empty list gives false here and also false for AnyReached, so neither reports success
    /// when there were no probes.
    /// </summary>
    public bool AllReached => Endpoints.Count > 0 && ReachedCount == Endpoints.Count;

    /// <summary>A destination was withheld by a local filtering policy.</summary>
    public bool BlockedLocally => Endpoints.Any(e => e.Tcp.Outcome is ReachabilityOutcome.BlockedLocally);

    /// <summary>A network demarcation device actively refused a destination.</summary>
    public bool Rejected => Endpoints.Any(e => e.Rejected && !e.Reached);

    /// <summary>
    /// Lists each endpoint's TCP id, followed by its ICMP id when one exists, in endpoint order.
    /// Two endpoints where only one has an ICMP probe yield three ids.
    /// </summary>
    public IEnumerable<string> EvidenceIds =>
        Endpoints.SelectMany(e => e.Icmp is null ? new[] { e.Tcp.Id } : new[] { e.Tcp.Id, e.Icmp.Id });
}

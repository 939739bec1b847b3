namespace NetDoctor.Contracts;

/// <summary>
/// The path from this PC toward the internet for one address family. This is a policy fact: it
/// says where the route points and which routing decision Windows made, but not that any such
/// traffic was ever observed reaching anywhere.
/// </summary>
public sealed record ConnectionPath
{
    /// <summary>The address family this path serves. Bare endpoints are always IPv4 in v1, matching the probe contract.</summary>
    public required IpFamily Family { get; init; }

    /// <summary>How confident Windows is that a usable path exists.</summary>
    public required PathStatus Status { get; init; }

    /// <summary>The adapter the route points through, or <see langword="null"/> when no default route exists at all.</summary>
    public string? AdapterId { get; init; }

    /// <summary>The adapter's human-facing name (for example "Ethernet"), distinct from its address.</summary>
    public string? AdapterName { get; init; }

    /// <summary>The adapter's media/interface category when Windows reports one.</summary>
    public AdapterKind? AdapterKind { get; init; }

    /// <summary>The next-hop address on that adapter. Absent for on-link/direct-delivery paths and when no default route exists.</summary>
    public string? Gateway { get; init; }

    /// <summary>
    /// The local source address Windows would use toward the internet, when it could be determined.
    /// </summary>
    public string? SourceAddress { get; init; }

    /// <summary>
    /// Windows' effective path metric (route metric plus interface metric). Lower is preferred; it is
    /// a policy ordering, not a capacity or speed measurement. Absent when no default route exists.
    /// </summary>
    public int? EffectiveMetric { get; init; }

    /// <summary>Whether the present path is a VPN or tunnel adapter rather than a direct network interface.</summary>
    public required bool ThroughVpn { get; init; }

    /// <summary>Whether Windows selected this path or only knows about it without using it.</summary>
    public required PathSelection Selection { get; init; }

    /// <summary>
    /// The concrete address whose route was consulted for this result — the first public endpoint of an
    /// automatic/internet scenario, or the gaming user endpoint. <see langword="null"/> only for the
    /// default-route-list fallback, where the consulted command lists default routes without revealing
    /// the specific destination. Stating it makes the single-lookup limit explicit rather than implying
    /// the whole internet is covered by one lookup.
    /// </summary>
    public string? RouteLookupDestination { get; init; }

    /// <summary>
    /// One plain sentence saying what this path is, in the deterministic diagnostic vocabulary and
    /// without policy language the report must not repeat.
    /// </summary>
    public required string Explanation { get; init; }

    /// <summary>
    /// Other same-family default routes present but not in use, when any were confidently read.
    /// Empty both when the network is simple and when Windows declined to enumerate (active VPNs
    /// often require elevation); consult <see cref="Rendering.DiagnosticFrame.Omissions"/> to tell
    /// those two cases apart.
    /// </summary>
    public IReadOnlyList<RouteEntry> OtherDefaultRoutes { get; init; } = [];
}

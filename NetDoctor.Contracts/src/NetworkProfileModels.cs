/*
 * Immutable records carrying routing, DNS policy, proxy, wireless and planned-probe data, built
 * with object initializers in which required members must be set and the rest default to false,
 * null or empty.
 */
namespace NetDoctor.Contracts;

public sealed record RouteEntry
{
    public required IpFamily Family { get; init; }

    public required string Destination { get; init; }

    public string NextHop { get; init; } = string.Empty;

    public required string AdapterId { get; init; }

    public required int RouteMetric { get; init; }

    public int? InterfaceMetric { get; init; }

    /// <summary>
    /// This is held apart from RouteMetric and InterfaceMetric, and the record never derives it
    /// from them.
    /// </summary>
    public int? EffectiveMetric { get; init; }

    public required bool IsDefault { get; init; }

    /// <summary>
    /// Left out of an initializer, Origin stays RouteOrigin.Unknown.
    /// </summary>
    public RouteOrigin Origin { get; init; } = RouteOrigin.Unknown;
}

public sealed record DnsPolicyRule
{
    public required IReadOnlyList<string> Namespaces { get; init; }

    /// <summary>
    /// A rule may list namespaces with no servers.
    /// </summary>
    public IReadOnlyList<string> DnsServers { get; init; } = [];

    public required DnsPolicySource Source { get; init; }
}

public sealed record ProxyConfiguration
{
    /// <summary>
    /// Only this flag is required, so a reader can tell unread settings apart from empty ones.
    /// </summary>
    public required bool UserSettingsRead { get; init; }

    public bool AutoDetect { get; init; }

    public string? AutoConfigUrl { get; init; }

    public IReadOnlyList<string> ManualProxies { get; init; } = [];

    public IReadOnlyList<string> BypassList { get; init; } = [];

    public string? WinHttpProxy { get; init; }

    public bool EnvironmentProxySet { get; init; }
}

public sealed record WirelessDetails
{
    /// <summary>
    /// All measurements below stay null unless set.
    /// </summary>
    public required WirelessDetailsAvailability Availability { get; init; }

    public int? SignalQualityPercent { get; init; }

    public string? PhyType { get; init; }

    public string? Band { get; init; }

    public int? Channel { get; init; }

    public double? ReceiveRateMbps { get; init; }

    public double? TransmitRateMbps { get; init; }
}

public sealed record ProbeDisclosure
{
    public required DiagnosticScenario Scenario { get; init; }

    public string? BoundAdapterId { get; init; }

    public string? Problem { get; init; }

    public required IReadOnlyList<PlannedProbe> Probes { get; init; }

    /// <summary>
    /// No range is checked here.
    /// </summary>
    public required long MaximumProbeBytes { get; init; }

    public LoadDisclosure? Load { get; init; }

    public IReadOnlyList<string> Warnings { get; init; } = [];

    /// <summary>
    /// Required, unlike Warnings, though an empty list still satisfies it.
    /// </summary>
    public required IReadOnlyList<string> Assurances { get; init; }
}

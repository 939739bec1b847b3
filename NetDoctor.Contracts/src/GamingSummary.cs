namespace NetDoctor.Contracts;

/// <summary>
/// The diagnostic answer for a gaming session: where each kind of late loss happened, how loaded the
/// effective link is, and the mandatory caveat that a home router cannot see past the first carrier
/// hop. Every statistic's population is gateway + internet combined when VPN is present, so the
/// gateway leg and the internet legs are behaviorally comparable; the gateway leg additionally
/// remains the <see cref="UserEndpoint"/> path when local Wi-Fi evidence is present.
/// </summary>
public sealed record GamingSummary
{
    /// <summary>The gateway and LAN leg. In an internet session this is the gateway/LAN population for comparison with <see cref="Internet"/>.</summary>
    public LatencyStatistics? Gateway { get; init; }

    /// <summary>The combined first-public-endpoint leg. In a gaming session this is the <c>1.1.1.1</c>/<c>8.8.8.8</c> population for comparison with <see cref="Gateway"/>.</summary>
    public LatencyStatistics? Internet { get; init; }

    /// <summary>The real opponent/service endpoint, present only when the UDP target listener was verified.</summary>
    public LatencyStatistics? UserEndpoint { get; init; }

    /// <summary>The rise of the loaded median over the faster idle target, the proxy for queue buildup on an uncontrolled link.</summary>
    public double? LoadedLatencyIncreaseMs { get; init; }

    /// <summary>The media/interface category attributed to the diagnosed itinerary, when VPN/adapter evidence is coherent.</summary>
    public AdapterKind? MeasuredOver { get; init; }

    /// <summary>
    /// Whether the diagnosed itinerary includes a VPN/tunnel adapter. The active alias is secondary
    /// evidence; presence of a VPN-named/Wintun interface while the itinerary is not VPN is a caveat,
    /// not a verdict by itself.
    /// </summary>
    public required bool ThroughVpn { get; init; }

    /// <summary>The duration measured per stage, so a reader can weigh the statistics against their sample counts.</summary>
    public required double SamplingSeconds { get; init; }
}

namespace NetDoctor.Contracts;

/// <summary>
/// Preserves complete raw observations, including failures and absent categories.
/// </summary>
public sealed record DiagnosticEvidence
{
    /// <summary>
    /// Gets probe observations.
    /// </summary>
    public IReadOnlyList<ReachabilityObservation> Reachability { get; init; } = [];

    /// <summary>
    /// Gets gateway and neighbor observations.
    /// </summary>
    public IReadOnlyList<NeighborObservation> Neighbors { get; init; } = [];

    /// <summary>
    /// Gets DNS observations.
    /// </summary>
    public IReadOnlyList<DnsObservation> Dns { get; init; } = [];

    /// <summary>
    /// Gets HTTP and HTTPS observations.
    /// </summary>
    public IReadOnlyList<HttpObservation> Http { get; init; } = [];

    /// <summary>
    /// Gets WinHTTP proxy-resolution observations.
    /// </summary>
    public IReadOnlyList<ProxyResolutionObservation> ProxyResolutions { get; init; } = [];

    /// <summary>
    /// Gets latency series.
    /// </summary>
    public IReadOnlyList<LatencySeries> Latency { get; init; } = [];

    /// <summary>
    /// Gets loaded-latency observations.
    /// </summary>
    public IReadOnlyList<LoadObservation> Load { get; init; } = [];

    /// <summary>
    /// Gets adapter-rate observations.
    /// </summary>
    public IReadOnlyList<TrafficObservation> Traffic { get; init; } = [];

    /// <summary>
    /// Gets adapter, address, and route changes during measurement.
    /// </summary>
    public IReadOnlyList<ConnectionChangeObservation> Changes { get; init; } = [];

    /// <summary>
    /// Gets the system timestamp source.
    /// </summary>
    public ClockObservation? Clock { get; init; }
}

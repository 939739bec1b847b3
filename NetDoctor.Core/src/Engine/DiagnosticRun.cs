/*
 * Collects everything one diagnostic execution learns and decides, so that concurrent probes of a
 * stage can share it. Each address family gets one PathPlan in Plans. From these plans the run
 * derives which families are usable, which one is primary, and whether tunnel-guarding applies,
 * along with the interface set that guarding uses. Observations get ids from NextId and request
 * accounting goes into the ledger; a single lock serializes the counters, the observation lists'
 * additions and the ledger. Inventory must be assigned before any member that reads adapters or
 * routes is used, because it starts as null!.
 */
using System.Net;
using System.Net.Sockets;
using NetDoctor.Contracts;
using NetDoctor.Core.Platform;
using NetDoctor.Core.Inventory;
using NetDoctor.Core.Net;

namespace NetDoctor.Core.Engine;

/// <summary>
/// The plan for one address family: the interface, the literal gateway, and
/// the local source an ordinary connection may use.
/// </summary>
internal sealed record PathPlan
{
    public required IpFamily Family { get; init; }
    public required PathStatus Status { get; init; }
    public NetworkAdapter? Adapter { get; init; }
    public IPAddress? Gateway { get; init; }
    public IPAddress? Source { get; init; }
    public ProbeBinding? Binding { get; init; }

    /// <summary>
    /// False both when there is no adapter and when the adapter's Kind is anything other than Vpn.
    /// </summary>
    public bool ThroughVpn => Adapter?.Kind is AdapterKind.Vpn;

    /// <summary>What this interface's identity admits of being a tunnel.</summary>
    public TunnelEvidence Tunnel => TunnelGuard.EvidenceOf(Adapter);

    /// <summary>Whether this interface may be traffic through one — not whether it is.</summary>
    public bool MayBeTunnel => Tunnel != TunnelEvidence.None;

    /// <summary>The default gateway is present but outside the prefix; never used as a parent.</summary>
    public bool Withheld { get; init; }

    /// <summary>A plan the run may use to make an ordinary connection.</summary>
    public bool IsAvailable => Status == PathStatus.Available && !Withheld;
}

/// <summary>
/// Mutable state and IO for one diagnostic execution, shared across the
/// concurrent probes of the current stage.
/// </summary>
internal sealed class DiagnosticRun(
    DiagnosticRequest request,
    INetworkPlatform platform,
    IProgress<DiagnosticProgress>? progress,
    int totalStages,
    CancellationToken token)
{
    private readonly IProgress<DiagnosticProgress>? _progress = progress;
    /// <summary>
    /// One lock guards the id counters, the additions to the observation lists and the ledger, so
    /// numbering, recording and accounting never run in parallel with each other.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Ordinal comparison, so prefixes that differ only in case keep separate sequences.
    /// </summary>
    private readonly Dictionary<string, int> _counters = new(StringComparer.Ordinal);

    /// <summary>The accumulated count and bytes of one ledger key.</summary>
    private sealed class LedgerEntry
    {
        public string? Operator { get; init; }
        public required string Purpose { get; init; }
        public int Count { get; set; }
        public long Bytes { get; set; }
    }

    /// <summary>
    /// A null Port is its own key, distinct from every numbered port; Operator and Purpose are kept
    /// from the first Account call for a key and never updated.
    /// </summary>
    private readonly Dictionary<(
        ProbeKind Kind, ProbeScope Scope, string Target, int? Port
    ), LedgerEntry> _ledger = new();

    public DiagnosticRequest Request { get; } = request;
    public INetworkPlatform Platform { get; } = platform;
    public IDiagnosticClock Clock => Platform.Clock;
    public CancellationToken Token { get; } = token;
    public int TotalStages { get; } = totalStages;
    public int CompletedStages { get; set; }

    /// <summary>
    /// Unset until the inventory stage assigns it; TunnelInterfaces, LeavesOutsideTunnel,
    /// AdapterByIndex and PathTo all dereference it.
    /// </summary>
    public NetworkInventory Inventory { get; set; } = null!;
    /// <summary>
    /// Keyed by family, so the run holds at most one plan per family.
    /// </summary>
    public Dictionary<IpFamily, PathPlan> Plans { get; } = [];
    public NetworkAdapter? BoundAdapter { get; set; }
    public List<ConnectionPath> Paths { get; } = [];
    public List<TestResult> Tests { get; } = [];
    public List<Finding> Findings { get; } = [];
    public List<string> Limitations { get; } = [];
    public RunFacts Facts { get; } = new();

    public List<ReachabilityObservation> Reachability { get; } = [];
    public List<NeighborObservation> Neighbors { get; } = [];
    public List<DnsObservation> Dns { get; } = [];
    public List<HttpObservation> Http { get; } = [];
    public List<ProxyResolutionObservation> ProxyResolutions { get; } = [];
    public List<LatencySeries> Latency { get; } = [];
    public List<LoadObservation> Load { get; } = [];
    public List<TrafficObservation> Traffic { get; } = [];
    public List<ConnectionChangeObservation> Changes { get; } = [];

    public ClockObservation? ClockObservation { get; set; }

    /// <summary>
    /// Recomputed on every read and ordered by the IpFamily enum value, which decides which family
    /// becomes PrimaryPlan.
    /// </summary>
    public IEnumerable<PathPlan> AvailablePlans => Plans.Values
        .Where(p => p.IsAvailable)
        .OrderBy(p => p.Family);

    /// <summary>
    /// Null when no plan is available.
    /// </summary>
    public PathPlan? PrimaryPlan => AvailablePlans.FirstOrDefault();

    /// <summary>
    /// When any plan's default gateway was withheld, the primary plan's family;
    /// null for every run where nothing was withheld.
    /// </summary>
    public IpFamily? ConnectFamily =>
        Plans.Values.Any(p => p.Withheld) ? PrimaryPlan?.Family : null;

    /// <summary>
    /// Whether what the run measures may be a tunnel at all: only when no
    /// adapter is bound and some available plan may be a tunnel.
    /// </summary>
    public bool TunnelGuarded =>
        BoundAdapter is null && AvailablePlans.Any(p => p.MayBeTunnel);

    /// <summary>
    /// The interfaces the guard recalibrates across: the available plans with the
    /// strongest tunnel evidence, plus every connected VPN adapter whose evidence
    /// is at least as strong. Null when the run is not tunnel-guarded.
    /// </summary>
    public IReadOnlyList<int>? TunnelInterfaces
    {
        get
        {
            // The guard also makes sure AvailablePlans is non-empty before Max, which would throw
            // on an empty sequence.
            if (!TunnelGuarded)
                return null;

            // Max compares TunnelEvidence by enum order, so "strongest" means the highest-valued
            // evidence among the available plans.
            var strongest = AvailablePlans.Max(p => p.Tunnel);
            // Distinct collapses an interface that shows up both as a plan adapter and as a
            // connected VPN adapter.
            return AvailablePlans
                .Where(p => p.Tunnel == strongest)
                .Select(p => p.Adapter!.InterfaceIndex)
                .Concat(Inventory.Adapters
                    .Where(a => a.Kind is AdapterKind.Vpn
                        && a.Status == AdapterStatus.Connected
                        && TunnelGuard.EvidenceOf(a) >= strongest)
                    .Select(a => a.InterfaceIndex))
                .Distinct().ToList();
        }
    }

    /// <summary>
    /// Whether the route to an address leaves by an interface outside the tunnel
    /// set; a scoped IPv6 address is routed by its own scope. False when the run
    /// is not tunnel-guarded or no route is found.
    /// </summary>
    public bool LeavesOutsideTunnel(IPAddress target)
    {
        // Recomputed on each call from the current plans and inventory.
        var tunnels = TunnelInterfaces;
        if (tunnels is null)
            return false;

        // A link-local IPv6 address such as fe80::1%12 gets ifIndex 12, so its route is looked up
        // on that interface; IPv4 and unscoped IPv6 addresses are looked up with no interface.
        var ifIndex = target.AddressFamily == AddressFamily.InterNetworkV6 && target.ScopeId != 0
            ? (int?)target.ScopeId
            : null;
        // The platform's route lookup is tried first, and the inventory-based selector is used
        // only when it returns null.
        var route = Platform.FindRoute(target, ifIndex) ?? RouteSelector.Select(Inventory, target, ifIndex);
        // A missing route counts as not leaving the tunnel.
        return route is not null && !TunnelGuard.StaysInside(route, tunnels);
    }

    public bool PublicAllowed => Request.Probes.AllowPublicEndpoints;

    /// <summary>
    /// Numbering is per prefix and starts at 1: the first two "dns" calls return "dns-1" and
    /// "dns-2". The invariant culture keeps the digits unlocalized, and the lock keeps concurrent
    /// probes from drawing the same number.
    /// </summary>
    public string NextId(string prefix)
    {
        lock (_gate)
        {
            var next = _counters.TryGetValue(prefix, out var current) ? current + 1 : 1;
            _counters[prefix] = next;
            return $"{prefix}-{next.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        }
    }

    public ReachabilityObservation Add(ReachabilityObservation observation)
    {
        // Every non-ICMP method shares the "tcp" sequence. Any Id the caller set is replaced, and
        // because "with" yields a new record the caller must use the return value.
        observation = observation with { Id = NextId(observation.Method == ProbeMethod.IcmpEcho ? "icmp" : "tcp") };
        lock (_gate) Reachability.Add(observation);
        return observation;
    }

    public DnsObservation Add(DnsObservation observation)
    {
        observation = observation with { Id = NextId("dns") };
        lock (_gate) Dns.Add(observation);
        return observation;
    }

    public HttpObservation Add(HttpObservation observation)
    {
        observation = observation with { Id = NextId("http") };
        lock (_gate) Http.Add(observation);
        return observation;
    }

    public NeighborObservation Add(NeighborObservation observation)
    {
        observation = observation with { Id = NextId("neighbor") };
        lock (_gate) Neighbors.Add(observation);
        return observation;
    }

    public ProxyResolutionObservation Add(ProxyResolutionObservation observation)
    {
        observation = observation with { Id = NextId("proxy") };
        lock (_gate) ProxyResolutions.Add(observation);
        return observation;
    }

    /// <summary>
    /// Each Add overload draws from its own prefix, so ids are unique within a kind but restart at
    /// 1 for every kind.
    /// </summary>
    public LatencySeries Add(LatencySeries series)
    {
        series = series with { Id = NextId("series") };
        lock (_gate) Latency.Add(series);
        return series;
    }

    public LoadObservation Add(LoadObservation observation)
    {
        observation = observation with { Id = NextId("load") };
        lock (_gate) Load.Add(observation);
        return observation;
    }

    public TrafficObservation Add(TrafficObservation observation)
    {
        observation = observation with { Id = NextId("traffic") };
        lock (_gate) Traffic.Add(observation);
        return observation;
    }

    public ConnectionChangeObservation Add(ConnectionChangeObservation observation)
    {
        observation = observation with { Id = NextId("change") };
        lock (_gate) Changes.Add(observation);
        return observation;
    }

    /// <summary>
    /// Records one actual request under the coarse (kind, scope, target, port)
    /// key — count and approximate bytes only. Serialized, since the probes of
    /// one stage account concurrently.
    /// </summary>
    public void Account(
        ProbeKind kind,
        ProbeScope scope,
        string target,
        int? port,
        string? @operator,
        string purpose,
        long bytes)
    {
        // For example, two calls with the same key carrying 100 and then 200 bytes leave Count 2
        // and Bytes 300.
        lock (_gate)
        {
            var key = (kind, scope, target, port);
            if (_ledger.TryGetValue(key, out var entry))
            {
                entry.Count++;
                entry.Bytes += bytes;
            }
            else
            {
                _ledger[key] = new LedgerEntry
                {
                    Operator = @operator,
                    Purpose = purpose,
                    Count = 1,
                    Bytes = bytes,
                };
            }
        }
    }

    /// <summary>The run's accounting, ordered by scope, kind, target and port.</summary>
    public IReadOnlyList<ProbeActivity> Ledger()
    {
        lock (_gate)
        {
            // The snapshot is built and materialized inside the lock, so later Account calls do
            // not change the list it returns.
            return _ledger.Select(pair => new ProbeActivity
            {
                Kind = pair.Key.Kind,
                Scope = pair.Key.Scope,
                Target = pair.Key.Target,
                Port = pair.Key.Port,
                Operator = pair.Value.Operator,
                Purpose = pair.Value.Purpose,
                Count = pair.Value.Count,
                ApproximateBytes = pair.Value.Bytes,
            })
            .OrderBy(a => a.Scope)
            .ThenBy(a => a.Kind)
            .ThenBy(a => a.Target, StringComparer.Ordinal)
            .ThenBy(a => a.Port)
            .ToList();
        }
    }

    public void Report(DiagnosticProgress progress)
    {
        // No reporter is permitted to fault the analysis.
        try
        {
            // Does nothing when no reporter was supplied.
            _progress?.Report(progress);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns the first adapter with a matching index, or null when none matches.
    /// </summary>
    public NetworkAdapter? AdapterByIndex(int index) =>
        Inventory.Adapters.FirstOrDefault(a => a.InterfaceIndex == index);

    public ProbePath PathTo(IPAddress target, ProbeBinding? binding)
    {
        var ifIndex = target.AddressFamily == AddressFamily.InterNetworkV6 && target.ScopeId != 0
            ? (int?)target.ScopeId
            : null;
        // A binding's interface takes precedence over an IPv6 scope id; with no binding, fe80::1%7
        // resolves on interface 7.
        var bindingIndex = binding?.InterfaceIndex ?? ifIndex;
        var route = Platform.FindRoute(target, bindingIndex)
            ?? RouteSelector.Select(Inventory, target, bindingIndex);
        // When no route is found but an interface index is known, the adapter is still named from
        // that index; when neither exists, the adapter fields are null.
        var adapter = route is not null
            ? AdapterByIndex(route.InterfaceIndex)
            : bindingIndex.HasValue ? AdapterByIndex(bindingIndex.Value) : null;
        // The binding's source address wins over the route's. A next hop that IpFacts reports as
        // unspecified is left null rather than formatted.
        return new ProbePath
        {
            Binding = binding is null ? PathBinding.FollowsRouting : PathBinding.BoundToAdapter,
            AdapterId = adapter?.Id,
            AdapterName = adapter?.Name,
            SourceAddress = (binding?.SourceAddress ?? route?.SourceAddress) is { } source
                ? IpFacts.Format(source)
                : null,
            NextHop = route?.NextHop is { } next && !IpFacts.IsUnspecified(next) ? IpFacts.Format(next) : null,
        };
    }

    /// <summary>
    /// Null both when the family has no plan and when its plan carries no binding.
    /// </summary>
    public ProbeBinding? BindingFor(IpFamily family) =>
        Plans.TryGetValue(family, out var plan) ? plan.Binding : null;
}

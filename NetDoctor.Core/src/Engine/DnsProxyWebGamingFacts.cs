/*
 * Holds the measured facts of one network check as plain data, grouped by area: name resolution,
 * proxy set-up, web requests, and latency at rest and under load. The records take their values
 * through init-only properties, while the classes expose lists and setters to be filled. Every
 * derived property is recomputed on each read from the current contents, so it reflects whatever
 * was added before that read. Rules can then share one verdict without walking the observation
 * lists again.
 */
using System.Net;
using NetDoctor.Contracts;
using NetDoctor.Core.Net;
using NetDoctor.Core.Stages;

namespace NetDoctor.Core.Engine;

/// <summary>
///     What one configured nameserver answered for, recorded once and read by every rule.
/// </summary>
/// <remarks>
///     The nameserver is the first fact the engine can measure directly rather than inherit from the operating
///     system: every observation here was sent to this address and only to this address.
///     <para>
///         <see cref="Behavior" /> is the key the dead-end rule hangs on. A server can refuse, stay silent, or answer
///         plainly and wrongly — and those three read as "DNS is broken" to most readers while calling for three
///         different remedies, so the distinction is drawn here where the rule can use it.
///     </para>
/// </remarks>
internal sealed record ServerFact
{
    public required IPAddress Server { get; init; }
    public NetworkAdapter? Adapter { get; init; }
    /// <summary>
    /// Defaults to empty, so a server with no namespaces is neither policy-scoped nor covering all
    /// names.
    /// </summary>
    public IReadOnlyList<string> PolicyNamespaces { get; init; } = Array.Empty<string>();
    public required string Source { get; init; }
    /// <summary>
    /// Every derived verdict on this record, Behavior above all, is computed from this list alone.
    /// </summary>
    public required IReadOnlyList<DnsObservation> Observations { get; init; }

    /// <summary>
    ///     The server's overall behaviour, judged across every name that was asked of it.
    /// </summary>
    /// <remarks>
    ///     Any answer outranks any silence: a server that is silent for one hard name but answers for the rest has
    ///     not died, and calling it a dead end would be wrong. Refusal is kept apart from silence because the likely
    ///     cause is different — a refusal is a filtering tool at work, while silence is normally the network in the
    ///     way.
    /// </remarks>
    public ServerBehavior Behavior
    {
        // The checks run in a fixed order and the first match wins, so the order is the ranking.
        // An answer not marked wrong beats everything; a mismatched resolution comes next, then
        // refusal or unreachability. For example, one Answered observation with MatchesExpected
        // false plus one TimedOut fails the first check and matches the second, giving Mismatched.
        get
        {
            // The test MatchesExpected != false lets a null, meaning no expected answer was
            // recorded, count as a real answer; only an explicit false is held back.
            if (Observations.Any(o => o.Outcome is DnsOutcome.Answered or DnsOutcome.NameNotFound
                                      && o.MatchesExpected != false))
                return ServerBehavior.Answering;      // Answered or negative — either is a real answer
            // This line is reached only when every Answered observation was explicitly marked as
            // not matching, so any Answered seen here is a wrong answer.
            if (Observations.Any(o => o.Outcome == DnsOutcome.Answered)) return ServerBehavior.Mismatched;
            if (Observations.Any(o => o.Outcome is DnsOutcome.Refused or DnsOutcome.NetworkError)) return ServerBehavior.Refusing;
            // With an empty Observations list, none of the checks above match and this line
            // returns Silent.
            if (Observations.All(o => o.Outcome == DnsOutcome.TimedOut)) return ServerBehavior.Silent;
            return ServerBehavior.Failing;
        }
    }

    /// <summary>
    /// False both when Adapter is null and when its kind is anything but Vpn, because the
    /// null-conditional yields null, which never equals Vpn.
    /// </summary>
    public bool IsVpnServer => Adapter?.Kind == AdapterKind.Vpn;

    /// <summary>Scoped to particular namespaces, so it serves those names and no others — the deliberate trap.</summary>
    /// <remarks>
    ///     <para>
    ///         A server listed under <c>.</c> is still scoped in the general sense, but that scope is nothing, since
    ///         nothing on the system escapes the root; <see cref="CoversAllNames" /> names that case.
    ///     </para>
    /// </remarks>
    public bool IsPolicyScoped => PolicyNamespaces.Count > 0 && !PolicyNamespaces.Contains(".");

    /// <summary>Registered for every name — a dead upstream with no safety net.</summary>
    public bool CoversAllNames => PolicyNamespaces.Contains(".");

    /// <summary>
    ///     A resolver that exists only for names this system cannot see is excused from a report about the public
    ///     internet. Every caller reads it together with NetworkStages.IsScoped: a scoped server that answers
    ///     public names at all, if only to refuse them, is excused; a silent one is not.
    /// </summary>
    public bool ExcusedForPublicNames => Behavior != ServerBehavior.Silent;
}

/// <summary>
///     The name-resolution picture: the system resolver, each configured nameserver, and a control.
/// </summary>
/// <remarks>
///     Judged separately, because the useful finding is rarely "DNS is down" — it is which server is at fault. A
///     broken nameserver alongside a working one is a very different report from both being dead, and only per-server
///     probing can tell the two apart.
/// </remarks>
internal sealed class DnsFacts
{
    /// <summary>
    /// Observations sent through the system resolver; SystemWorks, SystemFailedEntirely,
    /// SystemIntercepted and SlowestSystemMs all read this list.
    /// </summary>
    public List<DnsObservation> System { get; } = new();

    /// <summary>One entry per configured nameserver — the data behind "servers behaved differently".</summary>
    public List<ServerFact> Servers { get; } = new();

    /// <summary>Well-known cross-check names; answers are expected, so a wrong one shows interception.</summary>
    public List<DnsObservation> Controls { get; } = new();

    /// <summary>Whether the system resolver was tested.</summary>
    public bool SystemTested { get; set; }

    /// <summary>
    ///     Whether the configured servers were tested directly.
    /// </summary>
    public bool ServersTested { get; set; }

    /// <summary>Whether the control names were tested; kept apart from <see cref="ServersTested" /> because the
    /// rules word the two differently.</summary>
    public bool ControlTested { get; set; }

    /// <summary>
    /// NameNotFound counts as working because a negative answer still proves the resolver replied.
    /// Unlike the per-server check, a mismatched answer also counts here.
    /// </summary>
    public bool SystemWorks => System.Any(o => o.Outcome is DnsOutcome.Answered or DnsOutcome.NameNotFound);
    /// <summary>
    /// Requires both SystemTested and a non-empty list, so an untested or empty resolver never
    /// reads as failed. For example, a tested resolver with a single TimedOut observation gives
    /// true.
    /// </summary>
    public bool SystemFailedEntirely => SystemTested && System.Count > 0 && !SystemWorks;

    /// <summary>The system resolver gave at least one answer that did not match the expected one.</summary>
    public bool SystemIntercepted => System.Any(o => o.MatchesExpected == false);

    /// <summary>The slowest real answer from the system resolver, in milliseconds.</summary>
    public double? SlowestSystemMs => System
        .Where(o => o.Outcome is DnsOutcome.Answered or DnsOutcome.NameNotFound)
        .Max(o => o.ElapsedMs);

    /// <summary>
    /// Stricter than the all-failed test below: only an Answered observation not marked wrong counts. A
    /// lone NameNotFound therefore makes neither ControlWorks nor ControlAllFailed true.
    /// </summary>
    public bool ControlWorks => Controls.Any(o => o.Outcome == DnsOutcome.Answered && o.MatchesExpected != false);

    /// <summary>
    /// Like SystemFailedEntirely, this needs the test to have run and at least one observation, so
    /// an empty list never reads as a failure.
    /// </summary>
    public bool ControlAllFailed => ControlTested && Controls.Count > 0
                                    && !Controls.Any(o => o.Outcome is DnsOutcome.Answered or DnsOutcome.NameNotFound);
}

/// <summary>
///     Proxy configuration facts.
/// </summary>
internal sealed class ProxyFacts
{
    public bool AnyConfigured { get; set; }
    /// <summary>
    /// Every proxy verdict below is an Any over this list, so one matching resolution is enough to
    /// set it.
    /// </summary>
    public List<ProxyResolutionObservation> Resolutions { get; } = new();
    /// <summary>
    /// A refused sign-in is counted as a script failure too, so ScriptSignInRefused true always
    /// implies ScriptFailed true. ScriptSignInWithheld is not counted here.
    /// </summary>
    public bool ScriptFailed => Resolutions.Any(r => r.Outcome is ProxyResolutionOutcome.ScriptFailed or ProxyResolutionOutcome.ScriptDownloadFailed
                                                      or ProxyResolutionOutcome.ScriptSignInRefused);
    public bool ScriptSignInRefused => Resolutions.Any(r => r.Outcome == ProxyResolutionOutcome.ScriptSignInRefused);
    public bool ProxyInUse => Resolutions.Any(r => r.Outcome == ProxyResolutionOutcome.Proxy);
    /// <summary>
    /// This is kept apart from ScriptFailed, so a blocked script fetch over HTTP is reported
    /// through this flag alone.
    /// </summary>
    public bool ScriptSignInWithheld => Resolutions.Any(r => r.Outcome == ProxyResolutionOutcome.ScriptSignInWithheld);
    public bool AutomaticNotEvaluated { get; set; }
    public bool ScriptNotEvaluated { get; set; }
}

/// <summary>
///     One site's result as the engine reads it: both requests, reduced to the comparison that indicts a proxy.
/// </summary>
/// <remarks>
///     <see cref="CredentialsOffered" /> is recorded because it changes what the result means. Captured at the probe
///     so the rule never re-derives platform facts it could not safely reproduce.
/// </remarks>
internal sealed record WebResult
{
    public required WebCheck Check { get; init; }

    /// <summary>What the request did over the path the system would have used.</summary>
    public required HttpObservation System { get; init; }

    /// <summary>What the same request did with no proxy at all; <c>null</c> when that probe was skipped.</summary>
    public HttpObservation? Direct { get; init; }

    /// <summary>
    /// Set at probe time and only carried here; nothing in this record derives or checks it.
    /// </summary>
    public bool CredentialsOffered { get; init; }

    /// <summary>
    ///     Whether a server presenting a proxy's 407 was verified with the trust root it would actually put to use.
    /// </summary>
    public bool ProxyTrusted { get; init; }

    /// <summary>
    /// Reads only the system-path request, requiring both a ProxyFailed outcome and status 407; the
    /// Direct probe is never consulted.
    /// </summary>
    public bool ProxyAuthenticationRequired =>
        System.Outcome == HttpOutcome.ProxyFailed && System.StatusCode == 407;
}

/// <summary>
///     Latency and loss facts.
/// </summary>
internal sealed record SeriesFact
{
    public required LatencySeries Series { get; init; }
    public required TargetRole Role { get; init; }
    public bool Alternate { get; init; }
    public NetworkAdapter? Adapter { get; init; }
    public PublicEndpoint? Endpoint { get; init; }
    public SampleTarget? Target { get; init; }
    /// <summary>
    /// Computed from Series on every read rather than stored, so it always matches the series it
    /// came from.
    /// </summary>
    public LatencyStatistics Stats => Series.Statistics;
}

/// <summary>Time under load — measured beside an identical quiet series and judged only against it.</summary>
internal sealed class GamingFacts
{
    /// <summary>
    /// Sampled is set independently of the lists, so it can be true even when no series was added.
    /// </summary>
    public bool Sampled { get; set; }
    public List<SeriesFact> Idle { get; } = new();
    public List<SeriesFact> Loaded { get; } = new();
    public TrafficObservation? Traffic { get; set; }

    /// <summary>Why the user's endpoint could not be measured, when it could not — carried through to the report.</summary>
    public string? UserEndpointProblem { get; set; }

    /// <summary>The address of the user's endpoint, when one is configured.</summary>
    public IPAddress? UserEndpointAddress { get; set; }

    public bool LoadRequested { get; set; }
    /// <summary>
    /// LoadRequested and LoadRan are kept separately, so a load that was asked for but did not run
    /// can be told apart from one never asked for.
    /// </summary>
    public bool LoadRan { get; set; }

    /// <summary>The quiet baseline the bufferbloat finding is measured against.</summary>
    public SeriesFact? IdleGateway => Idle.FirstOrDefault(s => s.Role == TargetRole.Gateway && !s.Alternate);
    /// <summary>
    /// Unlike IdleGateway, alternate series are not filtered out, and every match is returned in
    /// list order.
    /// </summary>
    public IEnumerable<SeriesFact> IdleReferences => Idle.Where(s => s.Role == TargetRole.ReferenceEndpoint);
    /// <summary>
    /// Takes only the first user-endpoint series and is null when none was added.
    /// </summary>
    public SeriesFact? IdleUser => Idle.FirstOrDefault(s => s.Role == TargetRole.UserEndpoint);
}

/*
 * Turns one finished DiagnosticReport into display-ready strings and lists. ContactedRowViewModel
 * formats each probe that was sent, and AdapterSummaryViewModel builds ipconfig-style lines for
 * one adapter. ReportViewModel's constructor fills every section in one pass. BuildLayers runs
 * last and reads the Tests, Paths and ProxyText already set on the instance, so those assignments
 * must stay ahead of it. Index is also built before the test rows and findings, because both
 * resolve their ids through it.
 */
using System.Globalization;
using NetDoctor.Contracts;
using NetDoctor.Core;
using NetDoctor.Presentation.Formatting;
using NetDoctor.Presentation.Reports;

namespace NetDoctor.Presentation.ViewModels;

/// <summary>One probe NetDoctor sent, for the display layer.</summary>
public sealed class ContactedRowViewModel
{
    /// <summary>Builds a contacted-connection row, formatting every volume with <paramref name="format"/>.</summary>
    public ContactedRowViewModel(ProbeActivity probe, ValueFormat format)
    {
        ArgumentNullException.ThrowIfNull(probe);
        ArgumentNullException.ThrowIfNull(format);
        // Every text field is computed once here and never changes afterwards, so a row reflects
        // the probe and format passed at construction.
        Kind = Wording.ProbeKindName(probe.Kind);
        Scope = Wording.ScopeTitle(probe.Scope);
        Target = ReportFacts.Target(probe.Target, probe.Port);
        // A null or empty operator both become null, which makes Destination fall back to the bare
        // target.
        Operator = probe.Operator is { Length: > 0 } op ? ReportFacts.Show(op, 80) : null;
        // The count is prefixed with x, so a probe repeated 3 times shows as x3 in the number
        // style of format.
        CountText = "x" + format.Number(probe.Count);
        BytesText = "about " + format.Bytes(probe.ApproximateBytes);
        Purpose = ReportFacts.Show(probe.Purpose, DisplayText.DefaultMaximumLength);
    }

    /// <summary>Exchange kind, display-safe.</summary>
    public string Kind { get; }
    /// <summary>Network scope, display-safe.</summary>
    public string Scope { get; }
    /// <summary>Target and port, display-safe.</summary>
    public string Target { get; }
    /// <summary>Operator or resolver label, when known.</summary>
    public string? Operator { get; }
    /// <summary>One-line destination with the operator label inline.</summary>
    public string Destination => Operator is null ? Target : Target + " (" + Operator + ")";
    /// <summary>Repeat count, formatted, e.g. x3.</summary>
    public string CountText { get; }
    /// <summary>Estimated bytes, both directions, formatted, e.g. about 3.1 KB.</summary>
    public string BytesText { get; }
    /// <summary>What NetDoctor asks on this connection.</summary>
    public string Purpose { get; }
    /// <summary>Full sentence for screen readers: kind, count, destination, bytes, purpose.</summary>
    public string AccessibleText => Kind + " " + CountText + " to " + Destination + ", " + BytesText + ": " + Purpose;
}

/// <summary>One adapter's configured state, the ipconfig-style view of the inventory.</summary>
public sealed class AdapterSummaryViewModel
{
    /// <summary>Builds an adapter summary.</summary>
    public AdapterSummaryViewModel(NetworkAdapter adapter)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        Name = ReportFacts.Show(adapter.Name, 200);
        // Non-hardware adapters get ", virtual" before the separator, giving text like "<kind>,
        // virtual · <status>", with the kind and status wording coming from Wording.
        KindAndStatus = Wording.AdapterKindName(adapter.Kind) + (adapter.IsHardware ? string.Empty : ", virtual") + " · " + Wording.AdapterStatusName(adapter.Status);
        Description = ReportFacts.Show(adapter.Description, 300);
        // Lines keeps insertion order: IPv4 lines, IPv6 lines, DNS suffix, VPN product, then
        // Wi-Fi.
        var lines = new List<string>();
        Add(lines, "IPv4", adapter.IPv4);
        Add(lines, "IPv6", adapter.IPv6);
        if (adapter.DnsSuffix is { Length: > 0 } suffix)
        {
            lines.Add("DNS suffix: " + ReportFacts.Show(suffix, 200));
        }

        if (adapter.VpnProduct is { Length: > 0 } vpn)
        {
            lines.Add("VPN product: " + ReportFacts.Show(vpn, 80));
        }

        // Wi-Fi detail is read only when its availability is Available; any other availability
        // adds no Wi-Fi line at all.
        if (adapter.Wireless is { Availability: WirelessDetailsAvailability.Available } wifi)
        {
            var parts = new List<string>();
            if (wifi.SignalQualityPercent is { } signal)
            {
                // The signal uses the current culture, while the address/prefix text in Add uses
                // the invariant culture.
                parts.Add(string.Create(CultureInfo.CurrentCulture, $"signal {signal} %"));
            }

            // OfType<string> drops a null PhyType or Band, so only the values that are present are
            // shown.
            parts.AddRange(new[] { wifi.PhyType, wifi.Band }.OfType<string>().Select(p => ReportFacts.Show(p, 30)));
            if (wifi.Channel is { } channel)
            {
                parts.Add(string.Create(CultureInfo.CurrentCulture, $"channel {channel}"));
            }

            // If every Wi-Fi value is missing, no empty "Wi-Fi: " line is added.
            if (parts.Count > 0)
            {
                lines.Add("Wi-Fi: " + string.Join(", ", parts));
            }
        }

        Lines = lines;
    }

    /// <summary>Adapter name, display-safe.</summary>
    public string Name { get; }
    /// <summary>Kind and operational status on one line.</summary>
    public string KindAndStatus { get; }
    /// <summary>Driver description, display-safe.</summary>
    public string Description { get; }
    /// <summary>IP, gateway, DNS and Wi-Fi detail, each already display-safe address/state text.</summary>
    public IReadOnlyList<string> Lines { get; }

    /// <summary>
    /// Appends up to three lines for one address family: the addresses, then a gateway line and a
    /// DNS line only when those lists are non-empty.
    /// </summary>
    private static void Add(List<string> lines, string family, IpConfiguration? configuration)
    {
        // A missing configuration adds nothing for that family, which is different from a
        // configuration with no addresses.
        if (configuration is null)
        {
            return;
        }

        // Each address is written invariantly as address/prefix, for example a /24 entry becomes
        // "<address>/24". An empty list shows "no address".
        var addresses = configuration.Addresses.Count == 0 ? "no address" : string.Join(", ", configuration.Addresses.Select(a => FormattableString.Invariant($"{ReportFacts.Show(a.Address, 60)}/{a.PrefixLength}")));
        lines.Add(family + ": " + addresses);
        if (configuration.Gateways.Count > 0)
        {
            lines.Add(family + " gateway: " + string.Join(", ", configuration.Gateways.Select(g => ReportFacts.Show(g, 60))));
        }

        if (configuration.DnsServers.Count > 0)
        {
            lines.Add(family + " DNS servers: " + string.Join(", ", configuration.DnsServers.Select(s => ReportFacts.Show(s, 60))));
        }
    }
}

/// <summary>The whole report, ready to render: verdict, tests by layer, findings, and connection evidence.</summary>
public sealed class ReportViewModel
{
    // Fixed diagnostic layers for the general scenario, each with the test ids it gathers.
    private static readonly (string Layer, string[] Roles)[] GeneralLayers =
    [
        ("Adapter and route", ["adapters", "path"]),
        ("Addresses and gateway", ["addressing", "gateway"]),
        ("DNS (name lookup)", ["dns.system", "dns.servers", "dns.control"]),
        ("Internet", ["internet.ip"]),
        ("Proxy", ["proxy"]),
        ("Web and sign-in pages", ["web.http", "web.https", "captivePortal"])
    ];

    /// <summary>
    /// Gaming runs use these layers instead of GeneralLayers. Proxy is absent here, so ProxyText is
    /// never attached to a layer in that scenario.
    /// </summary>
    private static readonly (string Layer, string[] Roles)[] GamingLayers =
    [
        ("Adapter and route", ["adapters", "path"]),
        ("Addresses and gateway", ["addressing", "gateway"]),
        ("DNS (name lookup)", ["dns.system"]),
        ("Internet", ["internet.ip"]),
        ("Wi-Fi", ["wifi"]),
        ("Latency", ["latency.idle", "latency.stability", "latency.adapters", "latency.endpoint", "latency.loaded"])
    ];

    /// <summary>Builds the report view from one report.</summary>
    public ReportViewModel(DiagnosticReport report, ValueFormat format)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(format);
        Source = report;
        Scenario = report.Request.Scenario;
        Index = new EvidenceIndex(report, format);
        // The displayed verdict, next steps and alternatives come from ReportFacts.Guarded. The
        // VerdictViewModel gets a copy of the report that carries that verdict in place of the
        // original.
        var verdict = ReportFacts.Guarded(report).Verdict;
        Verdict = new VerdictViewModel(report with { Verdict = verdict });
        NextSteps = [.. verdict.NextSteps.Select(s => ReportFacts.Show(s, DisplayText.DefaultMaximumLength))];
        Alternatives = [.. verdict.AlternativeExplanations.Select(s => ReportFacts.Show(s, DisplayText.DefaultMaximumLength))];
        Limitations = [.. report.Limitations.Select(s => ReportFacts.Show(s, DisplayText.DefaultMaximumLength))];
        Tests = [.. report.Tests.Select(t => new TestRowViewModel(t, Index.Resolve(t.ObservationIds), format))];
        // The supporting set is taken from report.Verdict and matched against finding codes with
        // ordinal comparison, so a finding is flagged only on an exact code match.
        var supporting = new HashSet<string>(report.Verdict.SupportingFindings, StringComparer.Ordinal);
        Findings = [.. report.Findings.Select(f => new FindingViewModel(f, Index.Resolve(f.EvidenceIds), supporting.Contains(f.Code)))];
        Paths = [.. report.Paths.Select(p => new PathViewModel(p))];
        Contacted = [.. report.ProbesSent.Select(p => new ContactedRowViewModel(p, format))];
        // Destinations are distinct (Target, Port) pairs, so two probes to one target and port
        // plus one probe elsewhere count as 2 destinations, while bytes sum over all three.
        ContactedTotal = report.ProbesSent.Count == 0
            ? "Nothing was sent."
            : "About " + format.Bytes(report.ProbesSent.Sum(p => p.ApproximateBytes)) + " in total, both directions, to "
                + format.Count(report.ProbesSent.Select(p => (p.Target, p.Port)).Distinct().Count(), "destination", "destinations")
                + ". Data volumes are estimates: each probe is counted at a fixed size for its kind.";
        // A null inventory yields an empty list. Loopback and tunnel adapters are always left out.
        Adapters = [.. report.Inventory?.Adapters.Where(a => a.Kind is not AdapterKind.Loopback and not AdapterKind.TransitionTunnel).Select(a => new AdapterSummaryViewModel(a)) ?? []];
        ProxyText = report.Inventory?.Proxy is { } proxy ? DescribeProxy(proxy) : null;
        Layers = BuildLayers(report);
        // Each DNS policy rule becomes one line: namespaces A and B with no servers under Group
        // Policy read "A, B → no servers (Group Policy)". Any other source reads "local".
        PolicyLines = [.. report.Inventory?.DnsPolicies.Select(r => FormattableString.Invariant($"{string.Join(", ", r.Namespaces.Select(n => ReportFacts.Show(n, 200)))} → {(r.DnsServers.Count > 0 ? string.Join(", ", r.DnsServers.Select(s => ReportFacts.Show(s, 60))) : "no servers")} ({(r.Source == DnsPolicySource.GroupPolicy ? "Group Policy" : "local")})")) ?? []];
        // Only gaming runs get a gaming view. Every other scenario leaves Gaming null.
        Gaming = Scenario == DiagnosticScenario.Gaming ? new GamingResultViewModel(report, format) : null;
        // Duration is FinishedUtc minus StartedUtc, formatted by format.Duration.
        TimingText = ReportFacts.ScenarioName(Scenario) + " started " + format.Timestamp(report.StartedUtc) + ", took " + format.Duration(report.FinishedUtc - report.StartedUtc) + ".";
        AdapterText = "Adapter tested: " + ReportFacts.AdapterTested(report) + ".";
        StartedClock = format.ClockTime(report.StartedUtc);
    }

    /// <summary>The underlying report, for the plain-text transcript.</summary>
    public DiagnosticReport Source { get; }
    /// <summary>Which diagnostic ran, so the header can say so before the verdict is read.</summary>
    public DiagnosticScenario Scenario { get; }
    /// <summary>Resolver from a reference token to its display-safe value.</summary>
    public EvidenceIndex Index { get; }
    /// <summary>The verdict.</summary>
    public VerdictViewModel Verdict { get; }
    /// <summary>Steps the tested person can take, display-safe.</summary>
    public IReadOnlyList<string> NextSteps { get; }
    /// <summary>True when there is anything to do, so the section can be hidden otherwise.</summary>
    public bool HasNextSteps => NextSteps.Count > 0;
    /// <summary>States that no settings are changed, for the next-steps section.</summary>
    public string NoChangesNote => "NetDoctor changes no settings. These are steps you can take yourself.";
    /// <summary>Causes that would also fit.</summary>
    public IReadOnlyList<string> Alternatives { get; }
    /// <summary>True when there are alternatives to show.</summary>
    public bool HasAlternatives => Alternatives.Count > 0;
    /// <summary>Limits of this run, display-safe.</summary>
    public IReadOnlyList<string> Limitations { get; }
    /// <summary>The test catalogue: one row per test that ran this time.</summary>
    public IReadOnlyList<TestRowViewModel> Tests { get; }
    /// <summary>Findings by impact; empty when all checks passed.</summary>
    public IReadOnlyList<FindingViewModel> Findings { get; }
    /// <summary>True when there are findings.</summary>
    public bool HasFindings => Findings.Count > 0;
    /// <summary>Resolved connection paths.</summary>
    public IReadOnlyList<PathViewModel> Paths { get; }
    /// <summary>The diagnostic layers in a fixed order, each with its own tests and transcript items.</summary>
    public IReadOnlyList<LayerViewModel> Layers { get; }
    /// <summary>Every probe sent, with the count, volume and plain reason.</summary>
    public IReadOnlyList<ContactedRowViewModel> Contacted { get; }
    /// <summary>Total estimated volume in both directions and the number of destinations, or a line saying nothing was sent.</summary>
    public string ContactedTotal { get; }
    /// <summary>Adapters other than loopback and tunnels, with addresses, gateway and Wi-Fi state: the ipconfig-style view of the configuration.</summary>
    public IReadOnlyList<AdapterSummaryViewModel> Adapters { get; }
    /// <summary>Proxy configuration sentence for the transcript; null when inventory is absent.</summary>
    public string? ProxyText { get; }
    /// <summary>Device DNS policy rules that override the internal resolver for named namespaces.</summary>
    public IReadOnlyList<string> PolicyLines { get; }
    /// <summary>True when a DNS policy redirects some names away from the internal resolver.</summary>
    public bool HasPolicies => PolicyLines.Count > 0;
    /// <summary>The gaming view model when this is a gaming run; null for Internet access help.</summary>
    public GamingResultViewModel? Gaming { get; }
    /// <summary>The start time and duration line for the transcript.</summary>
    public string TimingText { get; }
    /// <summary>Line naming the adapter tested.</summary>
    public string AdapterText { get; }
    /// <summary>Clock time for the header.</summary>
    public string StartedClock { get; }

    /// <summary>
    /// Builds the layers in a fixed order: the scenario's definitions, then an always-present VPN
    /// layer, then "Other tests" for any test whose id no definition lists.
    /// </summary>
    private List<LayerViewModel> BuildLayers(DiagnosticReport report)
    {
        var definitions = Scenario == DiagnosticScenario.Gaming ? GamingLayers : GeneralLayers;
        var layers = new List<LayerViewModel>();
        var shown = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (layer, roles) in definitions)
        {
            // Tests are matched by exact ordinal id. A test keeps its Tests order within the
            // layer, not the order of the roles array.
            var tests = Tests.Where(t => roles.Contains(t.Id, StringComparer.Ordinal)).ToList();
            // Recording every id shown here is what lets the "Other tests" layer later pick up
            // only the unclaimed tests.
            shown.UnionWith(tests.Select(t => t.Id));
            var evidence = new List<string>();
            // Evidence is attached by comparing layer titles as strings, so renaming a title in
            // the definitions silently drops its path or proxy evidence.
            if (layer == "Adapter and route")
            {
                evidence.AddRange(Paths.Select(p => p.Explanation));
            }

            if (layer == "Proxy" && ProxyText is { } proxy)
            {
                evidence.Add(proxy);
            }

            // A layer with neither tests nor evidence is skipped. If no proxy test ran and there
            // is no proxy text, for example, no Proxy layer appears.
            if (tests.Count > 0 || evidence.Count > 0)
            {
                layers.Add(new LayerViewModel(layer, tests, evidence));
            }
        }

        // The VPN layer is cases, not one test: any path through a tunnel or a VPN problem finding.
        var vpn = Paths.Where(p => p.ThroughVpn).Select(p => p.Family + ": internet traffic goes through a VPN adapter.").ToList();
        // VPN titles come from the report's findings directly, not from the FindingViewModel list,
        // and follow the lines for paths that go through a VPN.
        vpn.AddRange(report.Findings.Where(f => f.Area == ProblemArea.Vpn).Select(f => ReportFacts.Show(f.Title, 300)));
        // The fallback sentence ensures the VPN layer is never empty, which is why it is added
        // unconditionally below.
        if (vpn.Count == 0)
        {
            vpn.Add("NetDoctor found no VPN adapter carrying internet traffic.");
        }

        layers.Add(new LayerViewModel("VPN", [], vpn));

        // Any test id not claimed by a layer still appears, so new tests are never hidden from the
        // report.
        var extra = Tests.Where(t => !shown.Contains(t.Id)).ToList();
        if (extra.Count > 0)
        {
            layers.Add(new LayerViewModel("Other tests", extra, []));
        }

        return layers;
    }

    /// <summary>
    /// Collects every proxy setting that is present into one sentence: manual proxy P with
    /// automatic detection gives "Proxy settings: manual proxy P; automatic detection on."
    /// </summary>
    private static string DescribeProxy(ProxyConfiguration proxy)
    {
        var parts = new List<string>();
        if (!proxy.UserSettingsRead)
        {
            // An unreadable user setting is reported as one part alongside any others, so the
            // sentence can both say the settings could not be read and list what was found.
            parts.Add("your proxy settings could not be read");
        }

        if (proxy.ManualProxies.Count > 0)
        {
            parts.Add("manual proxy " + string.Join(", ", proxy.ManualProxies.Select(p => ReportFacts.Show(p, 120))));
        }

        if (proxy.AutoConfigUrl is { } pac)
        {
            parts.Add("configuration script " + ReportFacts.Show(pac, 300));
        }

        if (proxy.AutoDetect)
        {
            parts.Add("automatic detection on");
        }

        if (proxy.WinHttpProxy is { } machine)
        {
            parts.Add("Windows service proxy " + ReportFacts.Show(machine, 120));
        }

        if (proxy.EnvironmentProxySet)
        {
            parts.Add("proxy environment variables set");
        }

        // With no parts at all, the text states that connections are direct.
        return parts.Count == 0 ? "Proxy settings: none (direct connections)." : "Proxy settings: " + string.Join("; ", parts) + ".";
    }
}

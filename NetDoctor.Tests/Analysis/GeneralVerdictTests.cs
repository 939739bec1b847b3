/*
 * Checks the verdicts the general analyzer decides, each through a whole NetDoctorEngine run over
 * TestPlatform: one test per verdict family, whose cases are set up so that the analyzer takes a
 * different branch for each. Every case checks the verdict's outcome and kind and the findings it
 * cites, which must be among the report's findings.
 */
using System.Net;
using NetDoctor.Contracts;
using NetDoctor.Core.Engine;
using NetDoctor.Core.Net;
using NetDoctor.Core.Platform;
using NetDoctor.Tests.Support;

namespace NetDoctor.Tests.Analysis;

public sealed class GeneralVerdictTests
{
    private static readonly ProbeReply NoReply = new(ReachabilityOutcome.NoReply);
    private static readonly ProbeReply Reached = new(ReachabilityOutcome.Reached, 20);
    private static readonly HttpReply NotConnected = new() { Failure = HttpFailure.Connection };
    private static readonly DnsReply TimedOut = new(DnsOutcome.TimedOut, [], null);
    private static readonly IPAddress WifiGateway = IPAddress.Parse("10.0.0.1");

    [Fact]
    public async Task HealthyNetworkHasNoProblem()
    {
        var report = await Verdicts.Run(new TestPlatform());

        Verdicts.Expect(report, VerdictOutcome.Healthy, VerdictKind.NoProblemFound);
        Assert.Empty(report.Findings);
    }

    [Fact]
    public async Task AdapterLayerFailuresAreNamedByLayer()
    {
        var none = new TestPlatform { Configuration = TestPlatform.Home() with { Adapters = [], Routes = [] } };
        Verdicts.Expect(await Verdicts.Run(none), VerdictOutcome.Failing, VerdictKind.NoNetworkAdapter, "adapters-none");

        var unplugged = TestPlatform.Ethernet() with { OperationalState = OperationalState.Down, MediaConnected = false };
        var down = new TestPlatform { Configuration = TestPlatform.Home() with { Adapters = [unplugged] } };
        Verdicts.Expect(await Verdicts.Run(down), VerdictOutcome.Failing, VerdictKind.NotConnected, "adapters-none-connected");

        // Only the self-assigned address Windows gives itself when no DHCP server answers.
        var selfAssigned = TestPlatform.Ethernet() with
        {
            IPv4 = new IpConfiguration
            {
                Family = IpFamily.IPv4,
                Addresses = [new IpAddressInfo { Address = "169.254.7.9", PrefixLength = 16, Origin = AddressOrigin.SelfAssigned, State = AddressState.Preferred, Scope = AddressScope.LinkLocal }],
            },
        };
        var noAddress = new TestPlatform { Configuration = TestPlatform.Home() with { Adapters = [selfAssigned], Routes = [] } };
        Verdicts.Expect(await Verdicts.Run(noAddress), VerdictOutcome.Failing, VerdictKind.NoValidAddress, "address-dhcp-no-answer");

        // The configuration cannot be read: nothing starts, and there is no adapter list to choose from.
        var unread = await Verdicts.Run(new TestPlatform { Configuration = null });
        Assert.Equal(DiagnosticCompletion.NotStarted, unread.Completion);
        Assert.Equal(["Run the diagnosis again."], unread.Verdict.NextSteps);
    }

    [Fact]
    public async Task SilentGatewayIsJudgedByTheLinkAndWhatLiesBeyondIt()
    {
        // Nothing answers and the router's hardware address is unknown: the router is down.
        var dead = new TestPlatform { Ping = _ => NoReply, Connect = _ => NoReply, Http = _ => NotConnected };
        Verdicts.Expect(await Verdicts.Run(new Unresolved(dead)), VerdictOutcome.Failing, VerdictKind.GatewayUnreachable, "gateway-unreachable");

        // Pings that could not leave for want of a route are recorded as such, not as an error.
        var unrouted = await Verdicts.Run(new TestPlatform { Ping = probe => probe.Target.Equals(TestPlatform.Gateway) ? new ProbeReply(ReachabilityOutcome.NoRoute) : Reached });
        Assert.Equal(ReachabilityOutcome.NoRoute, unrouted.Evidence.Reachability.First(r => r.Role == TargetRole.Gateway && r.Method == ProbeMethod.IcmpEcho).Outcome);

        // The same, while the router of a second adapter (Wi-Fi, higher metric) answers.
        var wifi = TestPlatform.Ethernet("{W9}", 7, "Wi-Fi", "10.0.0.20") with { InterfaceType = 71, PhysicalMedium = 9 };
        wifi = wifi with { IPv4 = wifi.IPv4 with { Gateways = [WifiGateway.ToString()], DnsServers = [WifiGateway.ToString()] } };
        var home = TestPlatform.Home(wifi);
        var twoRoutes = home with { Routes = [.. home.Routes, new RouteFacts { Prefix = IPAddress.Any, PrefixLength = 0, NextHop = WifiGateway, InterfaceIndex = 7, RouteMetric = 50 }] };
        var other = new TestPlatform
        {
            Configuration = twoRoutes, Connect = _ => NoReply, Http = _ => NotConnected,
            Ping = probe => probe.Target.Equals(WifiGateway) ? Reached : NoReply,
        };
        Verdicts.Expect(await Verdicts.Run(new Unresolved(other)), VerdictOutcome.Failing, VerdictKind.RouteSelectionProblem, "gateway-unreachable");

        // A router present on the link that ignores probes to itself but forwards traffic.
        var filtering = new TestPlatform
        {
            Ping = probe => probe.Target.Equals(TestPlatform.Gateway) ? NoReply : Reached,
            Connect = probe => probe.Target.Address.Equals(TestPlatform.Gateway) ? NoReply : Reached,
        };
        var report = await Verdicts.Run(filtering);
        Verdicts.Expect(report, VerdictOutcome.Healthy, VerdictKind.NoProblemFound);
        Assert.Contains(report.Findings, f => f.Code == "gateway-ignores-ping");

        // Unresolved on the link, yet the internet was reached through it: its failed test is passed.
        report = await Verdicts.Run(new Unresolved(filtering));
        Verdicts.Expect(report, VerdictOutcome.Healthy, VerdictKind.NoProblemFound);
        Assert.Equal(TestStatus.Passed, report.Tests.Single(t => t.Id == "gateway").Status);
    }

    [Fact]
    public async Task FailingNameResolutionIsPlacedWhereItFails()
    {
        // The router's DNS service and the Windows resolver are silent; the public controls answer.
        var router = new TestPlatform { Dns = probe => probe.Server is null || probe.Server.Equals(TestPlatform.Gateway) ? TimedOut : TestPlatform.Answer(probe) };
        var report = await Verdicts.Run(router);
        Verdicts.Expect(report, VerdictOutcome.Failing, VerdictKind.DnsFailure, "dns-configured-servers-not-answering", "dns-control-answers");
        Assert.Equal(ProblemArea.Dns, report.Verdict.Area);
        // A server that only timed out is told as silent, not as one answering with failures.
        Assert.Contains("did not answer", report.Tests.Single(t => t.Id == "dns.servers").Summary);
        // The Windows resolver is accounted as the configured servers it uses, the controls as public endpoints.
        Assert.Contains(report.ProbesSent, p => p.Kind == ProbeKind.DnsQuery && p.Scope == ProbeScope.ConfiguredDnsServer && p.Target.StartsWith("Windows resolver"));
        Assert.Contains(report.ProbesSent, p => p.Kind == ProbeKind.DnsQuery && p.Scope == ProbeScope.PublicEndpoint && p.Target == ProbeCatalog.ControlResolvers[0].IPv4.ToString());

        // The controls are silent too, while connections by IP address work.
        report = await Verdicts.Run(new TestPlatform { Dns = _ => TimedOut });
        Verdicts.Expect(report, VerdictOutcome.Failing, VerdictKind.DnsFailure, "dns-traffic-blocked");
        Assert.Equal(ProblemArea.LocalNetwork, report.Verdict.Area);

        // The configured server answers direct queries; only the Windows resolver fails.
        report = await Verdicts.Run(new TestPlatform { Dns = probe => probe.Server is null ? TimedOut : TestPlatform.Answer(probe) });
        Verdicts.Expect(report, VerdictOutcome.Failing, VerdictKind.DnsFailure, "dns-windows-resolver-failing");
        Assert.Equal(ProblemArea.ThisDevice, report.Verdict.Area);
    }

    [Fact]
    public async Task InternetUnreachableByAddressIsTold()
    {
        // The router answers; no reference endpoint and no website does.
        var cut = new TestPlatform
        {
            Ping = probe => IsReference(probe.Target) ? NoReply : Reached,
            Connect = probe => IsReference(probe.Target.Address) ? NoReply : Reached,
            Http = _ => NotConnected,
        };
        var report = await Verdicts.Run(cut);
        Verdicts.Expect(report, VerdictOutcome.Failing, VerdictKind.InternetUnreachable, "internet-unreachable");
        Assert.Equal(ProblemArea.Upstream, report.Verdict.Area);

        // Connections are reset on the way, which does not clear the local network.
        cut.Connect = probe => IsReference(probe.Target.Address) ? new ProbeReply(ReachabilityOutcome.Refused) : Reached;
        report = await Verdicts.Run(cut);
        Verdicts.Expect(report, VerdictOutcome.Failing, VerdictKind.InternetUnreachable, "internet-unreachable", "internet-connections-reset");
        Assert.Equal(ProblemArea.LocalNetwork, report.Verdict.Area);

        // Websites still load directly: only the reference endpoints are blocked.
        cut.Http = TestPlatform.Expected;
        Verdicts.Expect(await Verdicts.Run(cut), VerdictOutcome.Degraded, VerdictKind.ProxyFailure, "reference-endpoints-blocked");
    }

    [Fact]
    public async Task WebFailuresWhileNamesAndAddressesWork()
    {
        var https = new TestPlatform { Http = probe => probe.Url.Scheme == "https" ? NotConnected : TestPlatform.Expected(probe) };
        Verdicts.Expect(await Verdicts.Run(https), VerdictOutcome.Failing, VerdictKind.SecureWebFailure, "web-https-failing");

        var intercepted = new HttpReply { Failure = HttpFailure.Tls, CertificateProblems = [CertificateProblem.Untrusted], CertificateIssuer = "Inspecting CA" };
        var tls = new TestPlatform { Http = probe => probe.Url.Scheme == "https" ? intercepted : TestPlatform.Expected(probe) };
        Verdicts.Expect(await Verdicts.Run(tls), VerdictOutcome.Failing, VerdictKind.SecureWebFailure, "tls-untrusted-issuer");

        // Every request through the proxy fails, the same request made directly works.
        var proxyDown = new HttpReply { Failure = HttpFailure.Proxy, ProxyUsed = "proxy.example:8080" };
        var proxy = new TestPlatform { Http = probe => probe.ProxyMode == ProxyMode.System ? proxyDown : TestPlatform.Expected(probe) };
        Verdicts.Expect(await Verdicts.Run(proxy), VerdictOutcome.Failing, VerdictKind.ProxyFailure, "proxy-failing");

        var signIn = new HttpReply { Failure = HttpFailure.None, StatusCode = 302, Location = "http://login.hotspot.example/" };
        var captive = new TestPlatform { Http = probe => probe.Url.Scheme == "https" ? NotConnected : signIn };
        Verdicts.Expect(await Verdicts.Run(captive), VerdictOutcome.Failing, VerdictKind.CaptivePortal, "captive-portal");
    }

    [Fact]
    public async Task PartialTroubleIsDegradedOrPartial()
    {
        bool V6(IPAddress address) => address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6;

        var v6Down = new TestPlatform { Configuration = DualStack(), Ping = probe => V6(probe.Target) ? NoReply : Reached, Connect = probe => V6(probe.Target.Address) ? NoReply : Reached };
        Verdicts.Expect(await Verdicts.Run(v6Down), VerdictOutcome.Degraded, VerdictKind.Ipv6Degraded, "ipv6-not-working");

        var v4Down = new TestPlatform
        {
            Configuration = DualStack(),
            Ping = probe => IsReference(probe.Target) && !V6(probe.Target) ? NoReply : Reached,
            Connect = probe => IsReference(probe.Target.Address) && !V6(probe.Target.Address) ? NoReply : Reached,
        };
        Verdicts.Expect(await Verdicts.Run(v4Down), VerdictOutcome.Failing, VerdictKind.PartialConnectivity, "ipv4-not-working");

        var plainHttp = new TestPlatform { Http = probe => probe.Url.Scheme == "http" ? NotConnected : TestPlatform.Expected(probe) };
        Verdicts.Expect(await Verdicts.Run(plainHttp), VerdictOutcome.Degraded, VerdictKind.PartialConnectivity, "web-http-failing");

        var slowDns = new TestPlatform { Dns = probe => TestPlatform.Answer(probe) with { ElapsedMs = 1500 } };
        Verdicts.Expect(await Verdicts.Run(slowDns), VerdictOutcome.Degraded, VerdictKind.DnsDegraded, "dns-slow");
    }

    private static bool IsReference(IPAddress address) =>
        ProbeCatalog.ReferenceEndpoints.Any(e => e.IPv4.Equals(address) || e.IPv6.Equals(address));

    /// <summary>The home network with a global IPv6 address and an IPv6 default route beside IPv4.</summary>
    private static PlatformConfiguration DualStack()
    {
        var home = TestPlatform.Home();
        var ethernet = TestPlatform.Ethernet() with
        {
            IPv6 = new IpConfiguration
            {
                Family = IpFamily.IPv6,
                Addresses = [new IpAddressInfo { Address = "2001:db8:1::10", PrefixLength = 64, Origin = AddressOrigin.RouterAdvertisement, State = AddressState.Preferred, Scope = AddressScope.Global }],
                Gateways = ["fe80::1"],
            },
        };
        return home with
        {
            Adapters = [ethernet],
            Routes = [.. home.Routes, new RouteFacts { Prefix = IPAddress.IPv6Any, PrefixLength = 0, NextHop = IPAddress.Parse("fe80::1"), InterfaceIndex = 5, RouteMetric = 25 }],
        };
    }

    /// <summary>TestPlatform, except that Windows cannot resolve the home gateway's hardware address.</summary>
    private sealed class Unresolved(TestPlatform inner) : INetworkPlatform
    {
        public IDiagnosticClock Clock => inner.Clock;
        public NeighborEntry FindNeighbor(IPAddress address, int interfaceIndex) =>
            address.Equals(TestPlatform.Gateway) ? new NeighborEntry(NeighborState.Incomplete) : inner.FindNeighbor(address, interfaceIndex);
        public Task<PlatformConfiguration?> ReadConfigurationAsync(bool includeWirelessDetails, CancellationToken cancellationToken) => inner.ReadConfigurationAsync(includeWirelessDetails, cancellationToken);
        public RouteDecision? FindRoute(IPAddress destination, int? interfaceIndex) => inner.FindRoute(destination, interfaceIndex);
        public InterfaceCounters? ReadCounters(int interfaceIndex) => inner.ReadCounters(interfaceIndex);
        public Task<ProbeReply?> PingAsync(PingProbe probe, CancellationToken cancellationToken) => inner.PingAsync(probe, cancellationToken);
        public Task<ProbeReply?> ConnectAsync(TcpProbe probe, CancellationToken cancellationToken) => inner.ConnectAsync(probe, cancellationToken);
        public Task<DnsReply?> QueryDnsAsync(DnsProbe probe, CancellationToken cancellationToken) => inner.QueryDnsAsync(probe, cancellationToken);
        public Task<ProxyReply?> ResolveProxyAsync(Uri url, CancellationToken cancellationToken) => inner.ResolveProxyAsync(url, cancellationToken);
        public Task<HttpReply?> SendHttpAsync(HttpProbe probe, CancellationToken cancellationToken) => inner.SendHttpAsync(probe, cancellationToken);
        public Task<LoadReply?> TransferAsync(LoadProbe probe, IProgress<long>? progress, CancellationToken cancellationToken) => inner.TransferAsync(probe, progress, cancellationToken);
    }
}

/// <summary>Runs a diagnosis and checks the verdict it ends in.</summary>
internal static class Verdicts
{
    public static Task<DiagnosticReport> Run(INetworkPlatform platform, DiagnosticRequest? request = null) =>
        new NetDoctorEngine(platform).DiagnoseAsync(request ?? new DiagnosticRequest());

    /// <summary>The outcome and kind, and exactly the findings cited, each of which the report holds.</summary>
    public static void Expect(DiagnosticReport report, VerdictOutcome outcome, VerdictKind kind, params string[] findings)
    {
        Assert.Equal(DiagnosticCompletion.Completed, report.Completion);
        Assert.Equal((outcome, kind), (report.Verdict.Outcome, report.Verdict.Kind));
        Assert.Equal(findings, report.Verdict.SupportingFindings);
        Assert.All(findings, code => Assert.Contains(report.Findings, f => f.Code == code));
    }
}

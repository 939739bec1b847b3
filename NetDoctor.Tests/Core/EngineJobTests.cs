/*
 * The engine's jobs over the test platform: the adapter inventory, the probe disclosure for a
 * general and a gaming request, a gaming run whose loaded stage transfers in both directions (and
 * one without the user's consent), the grading of latency under load, and the JSON round trip of
 * the reports a run produces.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using NetDoctor.Contracts;
using NetDoctor.Core;
using NetDoctor.Core.Net;
using NetDoctor.Core.Platform;
using NetDoctor.Tests.Support;

namespace NetDoctor.Tests.Core;

/// <summary>
/// Runs the engine against TestPlatform and checks its inventory, disclosures, reports and JSON,
/// including that describing and inventory send nothing.
/// </summary>
public sealed class EngineJobTests
{
    /// <summary>
    /// consent becomes LoadedLatency.UserInitiated, and every request built here asks for both
    /// directions.
    /// </summary>
    private static DiagnosticRequest Gaming(bool consent, UserEndpoint? endpoint = null) => new()
    {
        Scenario = DiagnosticScenario.Gaming,
        Gaming = new GamingOptions
        {
            Endpoint = endpoint,
            LoadedLatency = new LoadedLatencyOptions { UserInitiated = consent, Direction = LoadDirection.Both },
        },
    };

    [Fact]
    public async Task InventoryTurnsConfigurationIntoAdaptersRoutesProxyAndLimitations()
    {
        // The Ethernet copy gets interface metric 10; the other adapters differ in interface type,
        // operational state and description, which is what the inventory classifies on.
        var ethernet = TestPlatform.Ethernet();
        var platform = new TestPlatform();
        platform.Configuration = TestPlatform.Home() with
        {
            Adapters =
            [
                ethernet with { IPv4 = ethernet.IPv4 with { InterfaceMetric = 10 } },
                TestPlatform.Ethernet("{W1}", 7, "Wi-Fi") with { InterfaceType = 71, OperationalState = OperationalState.Down },
                TestPlatform.Ethernet("{VPN}", 12, "wg0", "10.8.0.2") with { Description = "WireGuard Tunnel", InterfaceType = 53 },
                TestPlatform.Ethernet("{KD}", 3, "Debug") with { Description = "Microsoft Kernel Debug Network Adapter" },
            ],
            Routes =
            [
                InventoryRuleTests.Route("192.168.1.0", 24, "0.0.0.0", 5, 256),
                InventoryRuleTests.Route("0.0.0.0", 0, "0.0.0.0", 12, 5),
                InventoryRuleTests.Route("0.0.0.0", 0, "192.168.1.1", 5, 25),
                InventoryRuleTests.Route("192.168.1.10", 32, null, 5, 256),
                InventoryRuleTests.Route("169.254.0.0", 16, null, 5, 256),
                InventoryRuleTests.Route("10.0.0.0", 8, null, 3, 1),
            ],
            Proxy = new ProxyConfiguration { UserSettingsRead = true, AutoDetect = true, ManualProxies = ["proxy.example:8080"] },
            Limitations = ["Wi-Fi details were not read."],
        };

        var inventory = await TestPlatform.Engine(platform).GetInventoryAsync();

        // The kernel debug adapter is a pseudo adapter: gone, and its route with it.
        Assert.Equal(
            [("{E7}", AdapterKind.Ethernet, AdapterStatus.Connected), ("{W1}", AdapterKind.Wireless, AdapterStatus.Disconnected), ("{VPN}", AdapterKind.Vpn, AdapterStatus.Connected)],
            inventory.Adapters.Select(a => (a.Id, a.Kind, a.Status)));
        // VpnProduct is taken from the description "WireGuard Tunnel".
        Assert.Equal("WireGuard", inventory.Adapters[2].VpnProduct);
        // Default routes first, the known effective metric (25 + 10) before the unknown one; host
        // and link-local routes are dropped and an unspecified next hop is none.
        Assert.Equal(
            [("0.0.0.0/0", "192.168.1.1", "{E7}", (int?)35), ("0.0.0.0/0", null, "{VPN}", null), ("192.168.1.0/24", null, "{E7}", 266)],
            inventory.Routes.Select(r => (r.Destination, (string?)r.NextHop, r.AdapterId, r.EffectiveMetric)));
        // The proxy settings and limitations pass through the inventory unchanged.
        Assert.Equal(platform.Configuration.Proxy, inventory.Proxy);
        Assert.Equal(["Wi-Fi details were not read."], inventory.Limitations);
        Assert.Empty(platform.Sent);
    }

    [Fact]
    public async Task GeneralDisclosureListsLocalDnsPublicAndWebProbesWithoutSendingAny()
    {
        var platform = new TestPlatform();

        // A default DiagnosticRequest is the general scenario.
        var disclosure = await TestPlatform.Engine(platform).DescribeProbesAsync(new DiagnosticRequest());

        var probes = disclosure.Probes.Select(p => (p.Kind, p.Scope, p.Target, p.Port)).ToList();
        Assert.Contains((ProbeKind.IcmpEcho, ProbeScope.LocalNetwork, "192.168.1.1", null), probes);
        Assert.Contains((ProbeKind.DnsQuery, ProbeScope.ConfiguredDnsServer, "192.168.1.1", 53), probes);
        // Every reference endpoint is disclosed both as a TCP connect to port 443 and as a ping to
        // its IPv4 address.
        foreach (var reference in ProbeCatalog.ReferenceEndpoints)
        {
            Assert.Contains((ProbeKind.TcpConnect, ProbeScope.PublicEndpoint, reference.IPv4.ToString(), 443), probes);
            Assert.Contains((ProbeKind.IcmpEcho, ProbeScope.PublicEndpoint, reference.IPv4.ToString(), null), probes);
        }
        // The control resolvers appear in catalog order and only as WhenNeeded.
        Assert.Equal(
            ProbeCatalog.ControlResolvers.Select(r => (r.IPv4.ToString(), ProbeCondition.WhenNeeded)),
            disclosure.Probes.Where(p => p.Purpose == "control comparison for DNS").Select(p => (p.Target, p.Condition)));
        Assert.Equal(
            ProbeCatalog.GeneralWebChecks.Select(c => c.Url.ToString()),
            disclosure.Probes.Where(p => p.Kind is ProbeKind.HttpRequest or ProbeKind.HttpsRequest).Select(p => p.Target));
        Assert.DoesNotContain(disclosure.Probes, p => p.Scope is ProbeScope.LoadTest or ProbeScope.UserSpecified);
        Assert.Null(disclosure.Load);
        Assert.NotEmpty(disclosure.Assurances);
        Assert.Empty(platform.Sent);
    }

    [Fact]
    public async Task GamingDisclosureListsUserTargetAndLoadTest()
    {
        var platform = new TestPlatform();
        // The endpoint is a host name with port 27015, so it has to be resolved and can be tried
        // over TCP.
        var request = Gaming(consent: true, new UserEndpoint("game.example.net") { Port = 27015 });

        var disclosure = await TestPlatform.Engine(platform).DescribeProbesAsync(request);

        var probes = disclosure.Probes.Select(p => (p.Kind, p.Scope, p.Target, p.Port, p.Condition)).ToList();
        // The endpoint's name goes through the Windows resolver, so that query carries no server
        // address and no port.
        Assert.Contains((ProbeKind.DnsQuery, ProbeScope.ConfiguredDnsServer, "Windows resolver (your endpoint)", null, ProbeCondition.Always), probes);
        Assert.Contains((ProbeKind.IcmpEcho, ProbeScope.UserSpecified, "game.example.net", null, ProbeCondition.Always), probes);
        Assert.Contains((ProbeKind.TcpConnect, ProbeScope.UserSpecified, "game.example.net", 27015, ProbeCondition.WhenNeeded), probes);
        Assert.Equal(
            [(ProbeKind.LoadDownload, "https://speed.cloudflare.com/__down"), (ProbeKind.LoadUpload, "https://speed.cloudflare.com/__up")],
            disclosure.Probes.Where(p => p.Scope == ProbeScope.LoadTest).Select(p => (p.Kind, p.Target)));
        // Gaming leaves out the web checks and the control resolvers.
        Assert.DoesNotContain(disclosure.Probes, p => p.Kind is ProbeKind.HttpRequest or ProbeKind.HttpsRequest || p.Purpose == "control comparison for DNS");
        // The gateway is pinged 3 times, plus 60 idle samples (30 s / 0.5 s), plus (10 s / 0.5 s + 1)
        // loaded samples in each of two directions.
        Assert.Equal(3 + 60 + 42, disclosure.Probes.Single(p => p.Kind == ProbeKind.IcmpEcho && p.Scope == ProbeScope.LocalNetwork).MaximumCount);
        var load = Assert.IsType<LoadDisclosure>(disclosure.Load);
        // The load ceiling is DefaultLoadBytes once per direction, so Both doubles it.
        Assert.Equal((LoadDirection.Both, "Cloudflare", 2 * NetDoctorLimits.DefaultLoadBytes, true), (load.Direction, load.Operator, load.MaxTotalBytes, load.UserInitiated));
        // The load's own bytes are disclosed in Load, not in the probe byte ceiling.
        Assert.Equal(
            disclosure.Probes.Where(p => p.Scope != ProbeScope.LoadTest)
                .Sum(p => p.MaximumCount * ProbeCatalog.ApproximateBytes(p.Kind) * (p.Kind == ProbeKind.DnsQuery ? 2 : 1)),
            disclosure.MaximumProbeBytes);
        Assert.Empty(platform.Sent);
    }

    [Fact]
    public async Task GamingRunTransfersDownloadThenUploadAndRecordsLoadedLatency()
    {
        var platform = new TestPlatform();
        // The collector keeps the LoadTransfer progress so each direction's highest byte count can
        // be checked.
        var progress = new Collector();

        var report = await TestPlatform.Engine(platform).DiagnoseAsync(Gaming(consent: true), progress);

        // The default download URL asks for a quarter of the byte limit per stream.
        Assert.Equal(
            [(LoadDirection.Download, "https://speed.cloudflare.com/__down?bytes=25000000"), (LoadDirection.Upload, "https://speed.cloudflare.com/__up")],
            platform.Sent.OfType<LoadProbe>().Select(p => (p.Direction, p.Url.ToString())));
        Assert.Equal([LoadDirection.Download, LoadDirection.Upload], report.Evidence.Load.Select(l => l.Direction));
        // Each direction records 8,000,000 bytes, and the highest progress report for its phase
        // shows the same total.
        Assert.All(report.Evidence.Load, l => Assert.Equal(8_000_000, l.BytesTransferred));
        foreach (var phase in new[] { SamplingPhase.LoadedDownload, SamplingPhase.LoadedUpload })
        {
            var series = report.Evidence.Latency.Where(s => s.Phase == phase).ToList();
            // Each loaded phase has one gateway series and two reference-endpoint series.
            Assert.Equal([TargetRole.Gateway, TargetRole.ReferenceEndpoint, TargetRole.ReferenceEndpoint], series.Select(s => s.Role));
            // How many rounds fit beside a transfer varies with thread timing over the virtual clock.
            Assert.All(series, s => Assert.True(s.LoadedForMs > 0));
            var transfers = progress.Items.Where(p => p.Kind == DiagnosticProgressKind.LoadTransfer && p.Sample!.Phase == phase).ToList();
            Assert.Equal(8_000_000, transfers.Max(p => p.Sample!.BytesTransferred));
        }
        var loaded = report.Tests.Single(t => t.Id == "latency.loaded");
        Assert.Equal(TestStatus.Passed, loaded.Status);
        // The loaded test's observation ids include every load observation.
        Assert.Subset(loaded.ObservationIds.ToHashSet(), report.Evidence.Load.Select(l => l.Id).ToHashSet());
        // With the default replies loaded pings answer as fast as idle ones, so the increase is 0.
        Assert.Equal(0, report.Gaming!.LoadedLatencyIncreaseMs);
        Assert.Contains(report.ProbesSent, p => p.Kind == ProbeKind.LoadUpload && p.Scope == ProbeScope.LoadTest);
    }

    [Fact]
    public async Task GamingRunWithoutConsentSendsNoTransfer()
    {
        var platform = new TestPlatform();

        var report = await TestPlatform.Engine(platform).DiagnoseAsync(Gaming(consent: false));

        Assert.Empty(platform.Sent.OfType<LoadProbe>());
        Assert.Empty(report.Evidence.Load);
        Assert.DoesNotContain(report.Evidence.Latency, s => s.Phase != SamplingPhase.Idle);
        Assert.Equal(TestStatus.NotPermitted, report.Tests.Single(t => t.Id == "latency.loaded").Status);
        Assert.DoesNotContain(report.ProbesSent, p => p.Scope == ProbeScope.LoadTest);
    }

    /// <summary>
    /// A rise of 10 ms passes, 30 warns and 100 fails; with no transfer the test is Inconclusive
    /// and no increase is reported.
    /// </summary>
    [Theory]
    [InlineData(10, true, TestStatus.Passed)]
    [InlineData(30, true, TestStatus.Warning)]
    [InlineData(100, true, TestStatus.Failed)]
    [InlineData(0, false, TestStatus.Inconclusive)]
    public async Task LoadedLatencyIsGradedByTheRiseAtTheBestReference(int riseMs, bool transfers, TestStatus expected)
    {
        var platform = new TestPlatform();
        // The first transfer sets the flag, and pings read it from other threads, hence Volatile
        // reads and writes.
        var loading = false;
        // The references answer riseMs slower once a transfer has started; the gateway stays at 2 ms.
        platform.Ping = probe => new ProbeReply(ReachabilityOutcome.Reached,
            probe.Target.Equals(TestPlatform.Gateway) ? 2 : Volatile.Read(ref loading) ? 20 + riseMs : 20);
        platform.Transfer = probe =>
        {
            Volatile.Write(ref loading, true);
            // A null reply stands for a transfer that produced nothing, which leaves the grade
            // Inconclusive.
            return transfers ? new LoadReply(8_000_000, 2000, LoadStopReason.Completed) : null;
        };

        var report = await TestPlatform.Engine(platform).DiagnoseAsync(Gaming(consent: true));

        Assert.Equal(expected, report.Tests.Single(t => t.Id == "latency.loaded").Status);
        // The references go from 20 ms to 20 + riseMs while the gateway stays at 2 ms, so the
        // reported increase equals riseMs.
        Assert.Equal(transfers ? riseMs : null, report.Gaming!.LoadedLatencyIncreaseMs);
    }

    [Theory]
    [InlineData(DiagnosticScenario.General)]
    [InlineData(DiagnosticScenario.Gaming)]
    public async Task ReportMakesTheJsonRoundTrip(DiagnosticScenario scenario)
    {
        var platform = new TestPlatform();
        // A proxy is set so the proxy fields are also carried through the round trip.
        platform.Configuration = TestPlatform.Home() with { Proxy = new ProxyConfiguration { UserSettingsRead = true, AutoDetect = true } };
        var request = scenario == DiagnosticScenario.Gaming
            ? Gaming(consent: true, new UserEndpoint("game.example.net"))
            : new DiagnosticRequest();
        var report = await TestPlatform.Engine(platform).DiagnoseAsync(request);

        // Serialize must match SerializeToNode under the same options; deserializing and
        // serializing again must reproduce the same text; and the JSON must be a single line.
        var json = NetDoctorJson.Serialize(report);
        var node = JsonSerializer.SerializeToNode(report, NetDoctorJson.Options)!;
        var back = node.Deserialize<DiagnosticReport>(NetDoctorJson.Options)!;

        Assert.True(JsonNode.DeepEquals(JsonNode.Parse(json), node));
        Assert.Equal(json, NetDoctorJson.Serialize(back));
        Assert.DoesNotContain('\n', json);
    }

    /// <summary>Collects progress reports as they come, from whichever thread.</summary>
    private sealed class Collector : IProgress<DiagnosticProgress>
    {
        /// <summary>
        /// Every read and write takes the list's lock, and Items hands out a copy, so a test can
        /// enumerate it while reports are still arriving.
        /// </summary>
        private readonly List<DiagnosticProgress> _items = new();

        public IReadOnlyList<DiagnosticProgress> Items { get { lock (_items) return _items.ToList(); } }

        public void Report(DiagnosticProgress value) { lock (_items) _items.Add(value); }
    }
}

/*
 * Checks the gaming analyzer's instability and queueing verdicts through whole gaming runs over
 * TestPlatform. Ping answers come from a function of the target, of whether a load transfer has
 * started (tracked by wrapping TestPlatform's Transfer) and of how often that target was pinged,
 * so a test can make the router, the reference endpoints or the loaded phase unsteady or slow.
 */
using System.Collections.Concurrent;
using System.Net;
using NetDoctor.Contracts;
using NetDoctor.Core.Platform;
using NetDoctor.Tests.Support;

namespace NetDoctor.Tests.Analysis;

public sealed class GamingVerdictTests
{
    private static readonly DiagnosticRequest Idle = new() { Scenario = DiagnosticScenario.Gaming };
    private static readonly DiagnosticRequest Loaded = Idle with
    {
        Gaming = new GamingOptions { LoadedLatency = new LoadedLatencyOptions { UserInitiated = true, Direction = LoadDirection.Both } },
    };

    [Fact]
    public async Task InstabilityFromTheRouterOnIsLocal()
    {
        // Every second reply to the router and to the references is 40 ms late.
        static double Unsteady(bool router, bool loading, int count) => (router ? 2 : 20) + count % 2 * 40;

        var wired = await Verdicts.Run(Sampled(Unsteady), Idle);
        Verdicts.Expect(wired, VerdictOutcome.Failing, VerdictKind.LocalNetworkInstability, "gaming-local-instability");

        var wifi = Sampled(Unsteady);
        wifi.Configuration = TestPlatform.Home() with { Adapters = [TestPlatform.Ethernet(name: "Wi-Fi") with { InterfaceType = 71, PhysicalMedium = 9 }] };
        Verdicts.Expect(await Verdicts.Run(wifi, Idle), VerdictOutcome.Failing, VerdictKind.LocalWirelessInstability, "gaming-local-instability");
    }

    [Fact]
    public async Task InstabilityOnlyBeyondASteadyRouterIsUpstream()
    {
        var report = await Verdicts.Run(Sampled((router, loading, count) => router ? 2 : 20 + count % 2 * 40), Idle);

        Verdicts.Expect(report, VerdictOutcome.Failing, VerdictKind.UpstreamInstability, "gaming-upstream-instability");
        Assert.Equal(ProblemArea.Upstream, report.Verdict.Area);
    }

    [Fact]
    public async Task LatencyRisingUnderLoadIsQueueing()
    {
        // The references go from 20 ms to 200 ms while the transfers run; the router stays at 2 ms.
        var report = await Verdicts.Run(Sampled((router, loading, count) => router ? 2 : loading ? 200 : 20), Loaded);
        Verdicts.Expect(report, VerdictOutcome.Failing, VerdictKind.QueueingUnderLoad, "gaming-queueing-under-load");
        Assert.Equal(ProblemArea.Upstream, report.Verdict.Area);

        // The router rises as well, so the queue is on the local side.
        report = await Verdicts.Run(Sampled((router, loading, count) => loading ? (router ? 60 : 200) : router ? 2 : 20), Loaded);
        Verdicts.Expect(report, VerdictOutcome.Failing, VerdictKind.QueueingUnderLoad, "gaming-queueing-under-load");
        Assert.Equal(ProblemArea.LocalNetwork, report.Verdict.Area);

        // Latency that stays where it was under load is no queueing.
        report = await Verdicts.Run(Sampled((router, loading, count) => router ? 2 : 20), Loaded);
        Verdicts.Expect(report, VerdictOutcome.Healthy, VerdictKind.NoProblemFound);
    }

    /// <summary>
    /// A home network whose ping round trips come from rtt(to the router?, transfer started?, how
    /// many earlier pings that target had).
    /// </summary>
    private static TestPlatform Sampled(Func<bool, bool, int, double> rtt)
    {
        var loading = false;
        var pings = new ConcurrentDictionary<IPAddress, int>();
        var platform = new TestPlatform();
        var transfer = platform.Transfer;
        platform.Transfer = probe =>
        {
            loading = true;
            return transfer(probe);
        };
        platform.Ping = probe => new ProbeReply(ReachabilityOutcome.Reached,
            rtt(probe.Target.Equals(TestPlatform.Gateway), loading, pings.AddOrUpdate(probe.Target, 0, (_, count) => count + 1)));
        return platform;
    }
}

/*
 * Checks that LatencyBaseline calls its probe twice, mapping the first payload to the gateway and
 * the second to the external host.
 */
using NetDoctor.Contracts;
using NetDoctor.Core.Execution;
using NetDoctor.Core.Stages;
using System.Net;

namespace NetDoctor.Core.Tests;

public sealed class LatencyBaselineTests
{
    [Fact]
    public async Task LatencyBaselineRequiresBothProbes()
    {
        var stable = new LatencyStatistics(3, 3, 0, 10, 10, 12, 0, 0.0);
        var first = new LatencyBaselinePayload(new LatencyProbeResult(IPAddress.Any, stable, "ok"));
        var second = new LatencyBaselinePayload(new LatencyProbeResult(IPAddress.IPv6Any, stable, "ok"));
        // Distinct addresses on the two payloads make a swapped call order detectable.
        var baseline = new LatencyBaseline(new SequenceProbe(first, second));

        var result = await baseline.ExecuteAsync(new EngineContext(DoctorMode.ReportOnly), CancellationToken.None);

        Assert.Equal(ModuleOutcome.Success, result.Status);
        Assert.Equal(IPAddress.Any, ((LatencyBaselinePayloadSet)result.Payload!).GatewayAddress);
        Assert.Equal(IPAddress.IPv6Any, ((LatencyBaselinePayloadSet)result.Payload).ExternalAddress);
    }

    private sealed class SequenceProbe(params LatencyBaselinePayload[] payloads) : IEngineModule
    {
        /// <summary>
        /// Advances on every call, so a third call with two payloads throws an index error.
        /// </summary>
        private int _index;
        public Task<ModuleResult> ExecuteAsync(EngineContext context, CancellationToken cancellationToken) =>
            Task.FromResult(new ModuleResult(ModuleOutcome.Success, "probe", payloads[_index++]));
    }
}

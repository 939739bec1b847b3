/*
 * Measures a latency baseline by running one probe module twice, taking the first result as the
 * gateway and the second as the external host. Each result is then rated against its own jitter
 * limit. A failed or unusable probe result ends the run early. Otherwise the run succeeds, and
 * degradation shows only in the summary text and the per-target severities.
 */
using NetDoctor.Contracts;
using NetDoctor.Core.Execution;
using System.Net;

namespace NetDoctor.Core.Stages;

public sealed class LatencyBaseline(
    IEngineModule probe,
    double? gatewayJitterThresholdMs = null,
    double externalJitterThresholdMs = GamingThresholds.NoticeableJitterMs) : IEngineModule
{
    /// <summary>
    /// A null gateway limit falls back to the wireless gateway limit of 10 ms, so a tighter wired
    /// limit must be passed explicitly.
    /// </summary>
    private readonly double _gatewayJitterThresholdMs = gatewayJitterThresholdMs ?? GamingThresholds.WirelessGatewayJitterMs;

    public async Task<ModuleResult> ExecuteAsync(EngineContext context, CancellationToken cancellationToken)
    {
        // The same probe instance serves both targets, so call order alone decides which result is
        // the gateway and which is external.
        var gateway = await probe.ExecuteAsync(context, cancellationToken);
        // A non-success gateway result is returned unchanged, and the external probe is never run.
        if (gateway.Status != ModuleOutcome.Success) return gateway;
        if (gateway.Payload is not LatencyBaselinePayload gatewayPayload || !gatewayPayload.Target.HasValue)
            return new ModuleResult(ModuleOutcome.Failed, "Gateway probe did not provide a deterministic target.");

        var external = await probe.ExecuteAsync(context, cancellationToken);
        if (external.Status != ModuleOutcome.Success) return external;
        if (external.Payload is not LatencyBaselinePayload externalPayload || !externalPayload.Target.HasValue)
            return new ModuleResult(ModuleOutcome.Failed, "External probe did not provide a deterministic target.");

        var gatewaySeverity = gatewayPayload.Statistics.GetSeverity(gatewayPayload.Target.Value, _gatewayJitterThresholdMs);
        var externalSeverity = externalPayload.Statistics.GetSeverity(externalPayload.Target.Value, externalJitterThresholdMs);
        var gatewayFailed = GamingThresholds.IsLossy(gatewayPayload.Statistics) ||
            GamingThresholds.IsUnstable(gatewayPayload.Statistics, _gatewayJitterThresholdMs);
        var externalFailed = GamingThresholds.IsLossy(externalPayload.Statistics) ||
            GamingThresholds.IsUnstable(externalPayload.Statistics, externalJitterThresholdMs);

        // Gateway trouble takes precedence: if both links fail the limits, only the gateway
        // message is reported.
        var summary = gatewayFailed
            ? "Local/gateway baseline unstable"
            : externalFailed ? "External baseline degraded" : "Baseline stable";
        // The outcome is Success even when a link failed the limits.
        return new ModuleResult(ModuleOutcome.Success, summary, new LatencyBaselinePayloadSet(
            gatewayPayload.Target ?? IPAddress.None,
            gatewayPayload.Statistics,
            gatewaySeverity,
            externalPayload.Target ?? IPAddress.None,
            externalPayload.Statistics,
            externalSeverity));
    }
}

public sealed record LatencyBaselinePayloadSet(
    IPAddress GatewayAddress,
    LatencyStatistics GatewayStatistics,
    BaselineSeverity GatewaySeverity,
    IPAddress ExternalAddress,
    LatencyStatistics ExternalStatistics,
    BaselineSeverity ExternalSeverity);

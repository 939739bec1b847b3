/*
 * Holds gaming-oriented limits for jitter, load increase and background traffic, and decides
 * whether latency statistics count as lossy or unstable.
 */
using NetDoctor.Contracts;

namespace NetDoctor.Core.Stages;

internal static class GamingThresholds
{
    public const double NoticeableJitterMs = 10;
    public const double HighJitterMs = 20;
    public const double WiredGatewayJitterMs = 5;
    public const double WirelessGatewayJitterMs = 10;
    public const double LoadIncreaseMs = 30;
    public const double SevereLoadIncreaseMs = 100;
    public const double BackgroundMbps = 1;

    public static bool IsLossy(LatencyStatistics stats)
    {
        ArgumentNullException.ThrowIfNull(stats);
        // Both conditions must hold: 1 lost of 10 (10%) is not lossy, nor is 2 lost of 200 (1%),
        // but 2 lost of 50 (4%) is.
        return stats.Sent - stats.Received >= 2 && stats.LossPercent >= 2;
    }

    public static bool IsUnstable(LatencyStatistics stats, double jitterThreshold)
    {
        ArgumentNullException.ThrowIfNull(stats);
        // Missing jitter counts as 0, so only loss or three or more spikes can mark such
        // statistics unstable.
        return IsLossy(stats) || stats.JitterMs.GetValueOrDefault() >= jitterThreshold || stats.Spikes >= 3;
    }
}

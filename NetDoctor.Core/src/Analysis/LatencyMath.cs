/*
 * Turns a run of ping samples, where a null round trip marks a lost reply, into one rounded
 * summary. Compute counts sent and lost samples and the longest run of consecutive losses. When
 * any reply arrived, it also derives the median, mean, population standard deviation, nearest-rank
 * 95th percentile, jitter and spikes from the received values. Median expects ascending input, so
 * every caller sorts first.
 */
using NetDoctor.Contracts;

namespace NetDoctor.Core.Analysis;

/// <summary>Computes latency summaries from raw samples.</summary>
public static class LatencyMath
{
    /// <summary>
    /// Deviations below this many milliseconds above the median are not counted as spikes, even when steady
    /// network timing makes the sample spread nearly zero.
    /// </summary>
    public const double SpikeFloorMs = 30;

    /// <summary>
    /// Summarises latency samples. A spike is a reply whose round trip time exceeds the median by more than the
    /// larger of <see cref="SpikeFloorMs"/> and three median absolute deviations; the median absolute deviation is
    /// robust to the very spikes it measures, unlike the standard deviation, which grows with them.
    /// </summary>
    public static LatencyStatistics Compute(IReadOnlyList<LatencySample> samples)
    {
        ArgumentNullException.ThrowIfNull(samples);

        int sent = samples.Count;
        // Kept in arrival order with the losses skipped: jitter compares neighbours in this order,
        // so the replies on either side of a gap count as adjacent.
        double[] values = [.. samples.Where(s => s.RttMs is not null).Select(s => s.RttMs!.Value)];

        int longestLossBurst = 0, currentLossBurst = 0;
        foreach (LatencySample sample in samples)
        {
            // A loss extends the current run and a reply resets it; for lost, lost, reply, lost
            // the longest burst is 2.
            currentLossBurst = sample.RttMs is null ? currentLossBurst + 1 : 0;
            longestLossBurst = Math.Max(longestLossBurst, currentLossBurst);
        }

        // Example: 10 sent and 7 replies give 30 percent; an empty input reports 0 rather than
        // dividing by zero.
        double loss = sent == 0 ? 0 : (sent - values.Length) * 100.0 / sent;
        if (values.Length == 0)
        {
            return new LatencyStatistics
            {
                Sent = sent,
                Received = 0,
                LossPercent = Round(loss),
                Spikes = 0,
                LongestLossBurst = longestLossBurst,
            };
        }

        double[] sorted = [.. values.Order()];
        double median = Median(sorted);
        double mean = values.Average();
        double variance = values.Sum(value => (value - mean) * (value - mean)) / values.Length;
        double medianAbsoluteDeviation = Median([.. values.Select(value => Math.Abs(value - median)).Order()]);
        // Example: a median of 20 ms with a median absolute deviation of 5 gives max(30, 15), so
        // only replies above 50 ms count; with a deviation of 15 the threshold rises to 65 ms.
        double spikeThreshold = median + Math.Max(SpikeFloorMs, 3 * medianAbsoluteDeviation);
        double? jitter = null;
        if (values.Length >= 2)
        {
            double total = 0;
            for (int index = 1; index < values.Length; index++)
            {
                total += Math.Abs(values[index] - values[index - 1]);
            }

            jitter = total / (values.Length - 1);
        }

        // The 95th percentile uses nearest rank: 20 replies give index ceil(19) − 1 = 18, the 19th
        // fastest; a single reply gives index 0.
        return new LatencyStatistics
        {
            Sent = sent,
            Received = values.Length,
            LossPercent = Round(loss),
            MinimumMs = Round(sorted[0]),
            MedianMs = Round(median),
            MeanMs = Round(mean),
            P95Ms = Round(sorted[Math.Max(0, (int)Math.Ceiling(0.95 * sorted.Length) - 1)]),
            MaximumMs = Round(sorted[^1]),
            JitterMs = jitter is null ? null : Round(jitter.Value),
            StandardDeviationMs = Round(Math.Sqrt(variance)),
            Spikes = values.Count(value => value > spikeThreshold),
            LongestLossBurst = longestLossBurst,
        };
    }

    /// <summary>Returns the median of an already sorted (ascending) sequence; zero for an empty one.</summary>
    public static double Median(IReadOnlyList<double> sorted)
    {
        ArgumentNullException.ThrowIfNull(sorted);

        if (sorted.Count == 0)
        {
            return 0;
        }

        int middle = sorted.Count / 2;
        // Even counts average the two middle values: 1, 2, 3, 4 gives (2 + 3) / 2 = 2.5.
        return sorted.Count % 2 is 1 ? sorted[middle] : (sorted[middle - 1] + sorted[middle]) / 2;
    }

    /// <summary>Rounds a millisecond value to two decimals — precision the measurement cannot claim anyway.</summary>
    public static double Round(double value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}

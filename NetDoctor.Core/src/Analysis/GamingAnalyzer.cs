/*
 * Turns a run's recorded gaming-latency facts into one verdict and adds findings to the run along
 * the way. Analyze first handles two cases on its own: it defers to an earlier connectivity
 * verdict, or it reports that no sampling took place. Otherwise it builds a Facts snapshot. Its
 * constructor classifies the adapter, gateway, references and path changes, and through LoadOf the
 * idle-versus-loaded comparison. AddFindings then appends findings to run.Findings, and Analyze
 * walks a fixed chain of cases and returns the first that matches. Healthy comes last and reads
 * back findings that AddFindings wrote, so AddFindings must run before it.
 */
using NetDoctor.Contracts;
using NetDoctor.Core.Engine;
using NetDoctor.Core.Stages;

namespace NetDoctor.Core.Analysis;

/// <summary>Diagnosis of a connection's suitability for gaming.</summary>
/// <remarks>
/// Separate from <see cref="GeneralAnalyzer"/> because none of its thresholds describe slow <em>responses</em>: an online game
/// needs <em>steady</em> latency, so packet loss, large jitter and short latency spikes matter far more than a high
/// average. Like that analyzer, the logic here works only on recorded facts, so every branch is reachable by a test
/// without touching the network.
/// </remarks>
internal static class GamingAnalyzer
{
    /// <summary>
    /// Checks run in a fixed priority order and the first match wins, so earlier cases hide later
    /// ones. For example, a run with both a connection change and unstable references reports only
    /// the change. The general verdict is returned unchanged when it needs follow-up, and extended
    /// when it found a problem but latency was steady.
    /// </summary>
    public static Verdict Analyze(DiagnosticRun run, Verdict general)
    {
        GamingFacts latency = run.Facts.Gaming;

        // A connectivity problem found earlier makes every number meaningless as a latency complaint: a connection that
        // times out is not a steady one. The diagnosis keeps its own framing but says why no gaming advice is possible.
        if (general.Outcome == VerdictOutcome.Failing)
        {
            // Each caveat begins with a space because it is joined straight onto the existing
            // explanation.
            string caveat = latency.Sampled
                ? " This connectivity problem matters more than any latency measurement."
                : " Latency was not measured, because the connection itself is not working.";
            // The record copy keeps the general outcome, kind, area and steps; only the
            // explanation grows.
            return general with { Explanation = general.Explanation + caveat };
        }

        if (!latency.Sampled)
        {
            // Without permission to contact public endpoints no sampling is possible, so the only
            // useful step is to permit them rather than simply retry.
            if (!run.PublicAllowed)
            {
                return VerdictBuilder.Verdict(
                    VerdictOutcome.Inconclusive, VerdictKind.Inconclusive, ProblemArea.Unknown, Confidence.Low,
                    "Latency could not be measured without contacting public endpoints.",
                    "The gaming diagnosis measures latency to public reference endpoints, which the request did not permit.",
                    Array.Empty<string>(), Array.Empty<string>(), new[] { "Run the gaming diagnosis with public endpoints permitted." });
            }

            return VerdictBuilder.Verdict(
                VerdictOutcome.Inconclusive, VerdictKind.Inconclusive, ProblemArea.Unknown, Confidence.Low,
                "Latency could not be measured.",
                "No sampling took place, so there is no evidence about latency, jitter or loss.",
                Array.Empty<string>(), Array.Empty<string>(), new[] { "Run the gaming diagnosis again." });
        }

        // The Facts constructor computes every classification, including the load result, once.
        // AddFindings runs before any verdict is chosen, so even the early path-change return
        // leaves the full set of findings on the run.
        Facts f = new(run);
        AddFindings(run, f);

        // Stays empty when no reference was sampled, because Best is null when every reference had
        // zero probes sent.
        string idle = f.Best is null ? string.Empty : IdleSentence(f.Gateway, f.Best);
        List<string> alternatives = new();
        // Receive and send rates are summed against 1 Mbps, the same threshold as the
        // background-traffic finding. For example, 0.6 down plus 0.5 up gives 1.1 and counts.
        if (latency.Traffic is { } heavy && heavy.ReceiveMbps + heavy.SendMbps >= GamingThresholds.BackgroundMbps)
        {
            alternatives.Add($"Other traffic on this computer ({Text.Mbps(heavy.ReceiveMbps)} down, {Text.Mbps(heavy.SendMbps)} up during the test) may have affected the measurements; which program caused it is not known.");
        }

        // The connection changed while being measured: that is the first thing to say, because every statistic that
        // follows was computed across the change.
        if (f.PathChanges.Length > 0)
        {
            // Only a lost network or shifted traffic raises confidence to Likely; any other change
            // kind stays at Possible.
            bool collapsed = f.PathChanges.Any(c => c.Kind is ConnectionChangeKind.AdapterDisconnected or ConnectionChangeKind.DefaultRouteChanged);
            // Trim removes the trailing space left when the idle sentence is empty.
            return VerdictBuilder.Verdict(
                VerdictOutcome.Failing, f.Wireless ? VerdictKind.LocalWirelessInstability : VerdictKind.LocalNetworkInstability, ProblemArea.LocalNetwork,
                collapsed ? Confidence.Medium : Confidence.Low,
                collapsed
                    ? "The connection dropped or switched adapters during the test, which causes disconnects and rubber-banding."
                    : "The connection changed during the test.",
                $"{string.Join(" ", f.PathChanges.Select(c => c.Detail))} {idle}".Trim(),
                new[] { "gaming-connection-changed" }, alternatives,
                f.Wireless ? GamingSteps.Wireless : GamingSteps.Wired);
        }

        // Instability that already starts at the router explains every unsteady endpoint beyond it.
        if (f.GatewayUnstable && f.AllReferencesUnstable)
        {
            // Gateway is non-null here because GatewayUnstable requires GatewayMeasured, which
            // requires the gateway to have at least one reply.
            string shape = $"Latency was already unsteady at the router, one hop away ({Stats(f.Gateway!)}), "
                         + $"and every reference endpoint beyond it was unsteady too ({Text.List(f.UnstableReferences.Select(s => $"{s.Series.TargetLabel}: {Stats(s)}"))}).";
            if (f.Wireless)
            {
                // The signal sentence is left out when no signal quality is recorded for the
                // wireless adapter.
                int? quality = f.Physical?.Wireless?.SignalQualityPercent;
                string signal = quality is { } q ? $" Wi-Fi signal quality was {q}%." : string.Empty;
                // WiredSteady is an idle Ethernet series that replied and stayed steady. Citing it
                // strengthens the case that the Wi-Fi link, not the router, is unsteady.
                string steady = f.WiredSteady is { } wired ? $" Over Ethernet ({Text.Name(wired.Adapter)}), the local link was steady ({Stats(wired)})." : string.Empty;
                return VerdictBuilder.Verdict(
                    VerdictOutcome.Failing, VerdictKind.LocalWirelessInstability, ProblemArea.LocalNetwork, f.LocalConfidence,
                    "Your Wi-Fi link is unstable, which can cause ping spikes and packet loss in games.",
                    $"{shape}{signal}{steady} Instability that starts on the first hop points to the Wi-Fi link: interference, "
                        + "distance or other devices sharing the airtime.",
                    new[] { "gaming-local-instability" },
                    alternatives.Concat(new[] { "A busy or overloaded router can also delay traffic on the local network." }),
                    GamingSteps.Wireless);
            }

            // Wireless and Cellular both compare the same adapter kind, so at most one of them is
            // true and this branch is reached only for a mobile link.
            if (f.Cellular)
            {
                return VerdictBuilder.Verdict(
                    VerdictOutcome.Failing, VerdictKind.LocalNetworkInstability, ProblemArea.LocalNetwork, f.LocalConfidence,
                    "Your mobile connection is unstable from its first hop, which can cause ping spikes and packet loss in games.",
                    $"{shape} Instability that starts on the first hop points to the mobile link: signal strength or a busy cell.",
                    new[] { "gaming-local-instability" }, alternatives, GamingSteps.Cellular);
            }

            // Fallback for wired adapters and for any adapter kind that is neither Wi-Fi nor
            // cellular, including no identified physical adapter.
            return VerdictBuilder.Verdict(
                VerdictOutcome.Failing, VerdictKind.LocalNetworkInstability, ProblemArea.LocalNetwork, f.LocalConfidence,
                "Your local network is unstable, which can cause ping spikes and packet loss in games.",
                $"{shape} Instability that starts on the first hop points to the local network: the cable, a switch, or the router itself.",
                new[] { "gaming-local-instability" }, alternatives.Concat(new[] { "The router may be overloaded by other devices' traffic." }), GamingSteps.Wired);
        }

        // Queueing can hold even when Best is null, because Increase comes from
        // GamingStages.LoadedIncrease rather than from the loaded series. The pattern keeps the
        // idle baseline in the explanation non-null; without a best reference this case is
        // skipped.
        if (f.Load.Queueing && f.Best is { } bestLoaded)
        {
            LoadResult load = f.Load;
            // Every load burst is named by its duration and its direction's enum name in lower
            // case. With no bursts recorded, the text falls back to "the transfer".
            LoadObservation[] bursts = run.Load.ToArray();
            string during = bursts.Length == 0
                ? "the transfer"
                : Text.List(bursts.Select(l => $"the {Text.Seconds(TimeSpan.FromMilliseconds(l.DurationMs))} {l.Direction.ToString().ToLowerInvariant()}"));
            // Increase is null when no idle and loaded medians could be compared, and then no rise
            // sentence is written.
            string increase = load.Increase is { } d
                ? $" During {during} it rose to {Text.Ms(load.LoadedReference?.Stats.MedianMs)}, an increase of {Text.Ms(d)}."
                : string.Empty;
            // LoadOf orders lossy loaded series first, so when LoadedLoss is true the reported
            // reference is a lossy one.
            string newLoss = load.LoadedLoss && load.LoadedReference is { } loaded
                ? $" During {during}, {Text.LossOf(loaded.Stats)} of the probes to it went unanswered."
                : string.Empty;
            // A steady router's change is clamped at zero, so a router that answered faster under
            // load is reported as changing by 0 rather than by a negative amount.
            string router = load.Router switch
            {
                RouterUnderLoad.Steady => $" Latency to the router stayed low (it changed by {Text.Ms(Math.Max(0, load.RouterIncrease ?? 0))}), so the queue builds up beyond it: at the router's internet connection, the modem or the provider.",
                RouterUnderLoad.Rose => $" Latency to the router also rose (by {Text.Ms(load.RouterIncrease)}), so the queue builds up on the local link{(f.Wireless ? " (Wi-Fi)" : string.Empty)} or in the router.",
                _ => " The router was not measured under load, so where the queue builds up cannot be told.",
            };
            // Where the queue builds decides the area: a rise at the router places it on the local
            // side, a steady router places it beyond, and an unmeasured router leaves it unknown.
            ProblemArea area = load.Router switch
            {
                RouterUnderLoad.Rose => ProblemArea.LocalNetwork,
                RouterUnderLoad.Steady => ProblemArea.Upstream,
                _ => ProblemArea.Unknown,
            };

            // Confidence comes from LoadOf, which already stays at Possible when the path goes
            // through a VPN. The extra alternative tells the user how to separate the VPN's queue
            // from the link's.
            return VerdictBuilder.Verdict(
                VerdictOutcome.Failing, VerdictKind.QueueingUnderLoad, area, load.Confidence,
                "Your connection responds normally when idle, but latency rises substantially during network activity.",
                $"Idle, the median latency to the {bestLoaded.Series.TargetLabel} was {Text.Ms(bestLoaded.Stats.MedianMs)}{Jitter(bestLoaded.Stats, " (jitter ", ")")}.{increase}{newLoss}{router} "
                + "Queueing under load may be contributing to gaming lag whenever the connection is busy.",
                new[] { "gaming-queueing-under-load" },
                f.Vpn ? alternatives.Concat(new[] { "The VPN can add queueing of its own; repeat the test with it disconnected to compare." }) : alternatives,
                GamingSteps.Queueing);
        }

        // Distinct from the unsteady-local case: here traffic provably passes the router normally, and instability starts
        // further away.
        if (f.AllReferencesUnstable && f.GatewayMeasured)
        {
            // Reached only when the gateway replied and was not unsteady while every reference was
            // unsteady, because the unsteady-gateway case returned earlier. The gateway is
            // therefore non-null.
            string shape = $"Your router responded consistently ({Stats(f.Gateway!)}), "
                         + $"but {(f.UnstableReferences.Length > 1 ? "every reference endpoint" : "the reference endpoint")} beyond it was unstable during the test "
                         + $"({Text.List(f.UnstableReferences.Select(s => $"{s.Series.TargetLabel}: {Stats(s)}"))}).";
            // With a VPN the provider's part of the path cannot be told apart from the VPN's, so
            // this branch takes precedence over the provider verdict.
            if (f.Vpn)
            {
                return VerdictBuilder.Verdict(
                    VerdictOutcome.Failing, VerdictKind.VpnPathInstability, ProblemArea.Vpn, f.UpstreamConfidence,
                    "Latency beyond your router is unstable, and your traffic goes through a VPN that may be contributing.",
                    $"{shape} All internet traffic goes through the VPN {Text.Name(run.PrimaryPlan.Adapter)}, so the instability lies somewhere on the VPN "
                        + "path: the VPN server, the route to it, or your internet connection beneath it. The exact source cannot be identified.",
                    new[] { "gaming-upstream-instability", "path-through-vpn" }, alternatives.Concat(new[] { "Your internet provider's connection beneath the VPN may be the unstable part." }), GamingSteps.Vpn);
            }

            // With more than one unstable reference, confidence is Possible and all upstream steps
            // are listed. With only one, which here means the only reference, confidence is
            // Unlikely and only the first two steps are given.
            return VerdictBuilder.Verdict(
                VerdictOutcome.Failing, VerdictKind.UpstreamInstability, ProblemArea.Upstream, f.UpstreamConfidence,
                "Your local network is steady, but latency to internet endpoints was unstable during the test.",
                $"{shape} This suggests instability beyond your local network, although the exact source cannot be identified: it may be the router's "
                    + "internet connection, the provider's network or the route to these endpoints.",
                new[] { "gaming-upstream-instability" }, alternatives.Concat(new[] { "Congestion at busy times of day can cause this; repeat the test at another time." }),
                f.UpstreamConfidence == Confidence.Medium ? GamingSteps.Upstream : GamingSteps.Upstream.Take(2));
        }

        // The combinations left here are the ones where the router could not be measured, so the
        // start of the instability cannot be located.
        if (f.AllReferencesUnstable)
        {
            return VerdictBuilder.Verdict(
                VerdictOutcome.Failing, VerdictKind.UnlocatedInstability, ProblemArea.Unknown, Confidence.Low,
                "Latency to the internet is unstable, but where it starts cannot be determined.",
                $"The reference endpoints showed instability ({Text.List(f.UnstableReferences.Select(s => $"{s.Series.TargetLabel}: {Stats(s)}"))}), "
                    + "but the router could not be measured, so the local network cannot be compared with the path beyond it.",
                new[] { "gaming-unlocated-instability" },
                alternatives.Concat(new[] { "The local network (Wi-Fi or cable) may be the cause.", "The internet connection beyond the router may be the cause." }),
                f.Wireless ? GamingSteps.Wireless : GamingSteps.Upstream.Take(2));
        }

        // Some but not all references are unstable here. The unstable ones are compared with a
        // steady one measured at the same time.
        if (f.UnstableReferences.Length > 0)
        {
            // Except cannot leave an empty sequence here, because not every reference is unstable,
            // so First always finds a steady reference.
            SeriesFact steady = f.References.Except(f.UnstableReferences).First();
            bool one = f.UnstableReferences.Length == 1;
            return VerdictBuilder.Verdict(
                VerdictOutcome.Failing, VerdictKind.DestinationSpecific, ProblemArea.RemoteDestination, Confidence.Low,
                $"Your connection looks steady; only {(one ? "one reference endpoint" : "some reference endpoints")} showed instability.",
                $"The {Text.List(f.UnstableReferences.Select(s => $"{s.Series.TargetLabel} ({Stats(s)})"))} {(one ? "was" : "were")} unsteady, "
                + $"while the {steady.Series.TargetLabel} was steady ({Stats(steady)}) at the same time. That points to the route to {(one ? "that one destination" : "those destinations")} rather than to your connection."
                + (f.GatewayUnstable ? " The router also answered irregularly, but a steady endpoint beyond it shows traffic passes through it normally." : string.Empty),
                new[] { "gaming-destination-instability" }, alternatives,
                new[] { "If one particular game server lags while others do not, the problem is likely on that server's network or route." });
        }

        // The user's endpoint is judged with the same threshold of 20 as the references, and only
        // when no reference was unstable. Instability shared with the references was already
        // handled above.
        if (latency.IdleUser is { } named
            && GamingThresholds.IsUnstable(named.Stats, GamingThresholds.HighJitterMs)
            && f.UnstableReferences.Length == 0)
        {
            return VerdictBuilder.Verdict(
                VerdictOutcome.Failing, VerdictKind.DestinationSpecific, ProblemArea.RemoteDestination, Confidence.Low,
                "Your connection looks steady; the endpoint you named is not.",
                $"The reference endpoints were steady ({Text.List(f.References.Select(s => $"{s.Series.TargetLabel}: {Stats(s)}"))}), but "
                    + $"{named.Series.TargetLabel} was not ({Stats(named)}). That points to that endpoint or the route to it. NetDoctor cannot confirm it is the server your game uses during a match.",
                new[] { "gaming-endpoint-instability" }, alternatives,
                new[] { "Try another server region in the game, if it offers one.", "Repeat the test later: routes to distant servers change over the day." });
        }

        // Nothing gaming-specific was found, so a general verdict that needs follow-up is returned
        // unchanged.
        if (general.Outcome == VerdictOutcome.Inconclusive)
        {
            return general;
        }

        if (general.Outcome == VerdictOutcome.Degraded)
        {
            // Latency was steady, but the general problem still stands, so its verdict is kept and
            // extended; Trim drops the trailing space when the idle sentence is empty.
            return general with { Explanation = (general.Explanation + " Latency itself was steady during the test. " + idle).Trim() };
        }

        // Only outcomes other than connectivity problem, follow-up or problem found reach the
        // healthy verdict.
        return Healthy(run, f, idle, alternatives);
    }

    /// <summary>
    /// Builds the healthy verdict and lowers confidence as the evidence weakens. It starts at
    /// Likely. It drops to Possible for any alternative, an interrupted gaming stage, any irregular
    /// reference, fewer than 20 samples, or a load run with no comparable medians. It drops to
    /// Unlikely below 10 samples. For example, 15 samples with nothing irregular give Possible, and
    /// 8 samples give Unlikely whatever else was seen.
    /// </summary>
    private static Verdict Healthy(DiagnosticRun run, Facts f, string idle, List<string> alternatives)
    {
        GamingFacts latency = run.Facts.Gaming;
        bool interrupted = run.Facts.Interrupted.Contains(DiagnosticStage.IdleLatency);
        string duration = Text.Seconds(run.Request.Gaming.SamplingDuration);

        // Reads back the informational findings that AddFindings added and folds their
        // explanations into the healthy text. Only these four codes are included.
        string findings = string.Join(" ", run.Findings
            .Where(static finding => finding.Code is "gaming-gateway-ping-deprioritized" or "gaming-isolated-loss" or "gaming-endpoint-no-response" or "gaming-other-adapter-changed")
            .Select(static finding => finding.Explanation));

        // The sample count is the number of probes sent to the best reference, and 0 when there is
        // none, which forces Unlikely.
        int samples = f.Best?.Stats.Sent ?? 0;
        // This bar is lower than the instability test: jitter of 10 or more, any spike, or any
        // lost probe lists a reference. For example, 49 replies to 50 probes appears here even
        // when the reference was not judged unstable.
        string[] irregular = f.References
            .Where(static s => s.Stats.JitterMs >= GamingThresholds.NoticeableJitterMs || s.Stats.Spikes > 0 || s.Stats.Received < s.Stats.Sent)
            .Select(static s => s.Series.TargetLabel + ": " + Stats(s) + (s.Stats.Spikes > 0 ? ", " + Text.Count(s.Stats.Spikes, "spike") : string.Empty))
            .ToArray();

        // Nothing is said about load when it did not run. A drop in loaded latency is clamped and
        // reported as a change of 0.
        string loaded = !f.Load.Ran
            ? string.Empty
            : f.Load.Increase is { } change
                ? " Under load, median latency changed by " + Text.Ms(Math.Max(0, change)) + "."
                : " Latency under load could not be compared with idle latency.";

        Confidence confidence = Confidence.Medium;
        if (alternatives.Count > 0 || interrupted || irregular.Length > 0 || samples < 20 || (f.Load.Ran && f.Load.Increase is null))
        {
            confidence = Confidence.Low;
        }

        if (samples < 10)
        {
            confidence = Confidence.Low;
        }

        // The wording differs depending on whether anything irregular was listed, so a steady run
        // does not mention irregularities at all.
        string summary = irregular.Length > 0
            ? $" Over {duration} of sampling, minor irregularities were measured ({Text.List(irregular)}), below the levels that usually affect games."
            : " Over " + duration + " of sampling there were no loss bursts, high jitter or repeated spikes.";

        // Only findings of Warning severity or above are attached by code. The informational
        // findings appear in the explanation text instead.
        return VerdictBuilder.Verdict(
            VerdictOutcome.Healthy, VerdictKind.NoProblemFound, ProblemArea.None, confidence,
            "No latency, jitter or packet-loss problem was measured during the test.",
            idle + summary + loaded + (findings.Length > 0 ? " " + findings : string.Empty)
                + (samples < 20
                    ? " Only " + Text.Count(samples, "sample") + " per target were taken, which says little about occasional problems."
                    : " Problems that come and go may not appear in a short test."),
            run.Findings.Where(static finding => finding.Severity >= FindingSeverity.Warning).Select(static finding => finding.Code),
            alternatives,
            latency.LoadRan ? GamingSteps.Healthy : GamingSteps.Healthy.Concat(new[] { GamingSteps.TryLoaded }).ToArray());
    }

    /// <summary>
    /// Summarises the loaded-latency comparison. Only loaded reference-role series for the same
    /// target as Best, with at least one probe sent, are compared, so idle and loaded figures
    /// describe the same endpoint. With no best reference the loaded set is empty, so neither loss
    /// nor a loaded reference can be reported.
    /// </summary>
    private static LoadResult LoadOf(DiagnosticRun run, SeriesFact? best, SeriesFact? gateway, bool vpn)
    {
        GamingFacts latency = run.Facts.Gaming;
        if (!latency.LoadRan)
        {
            return new LoadResult { Ran = false, Router = RouterUnderLoad.NotMeasured };
        }

        // If no burst moved any bytes, Queueing stays false even with a large latency rise,
        // because the load never actually exercised the link.
        bool dataMoved = run.Load.Any(static l => l.BytesTransferred > 0);
        SeriesFact[] loaded = best is null
            ? Array.Empty<SeriesFact>()
            : latency.Loaded.Where(s => s.Role == TargetRole.ReferenceEndpoint && s.Series.Target == best.Series.Target && s.Stats.Sent > 0).ToArray();
        bool loadedLoss = loaded.Any(static s => GamingThresholds.IsLossy(s.Stats));
        // Lossy series sort first, then the highest median. A missing median sorts as the maximum,
        // so a non-lossy series without a median is chosen ahead of one with a number.
        SeriesFact? reference = loaded
            .OrderByDescending(static s => GamingThresholds.IsLossy(s.Stats))
            .ThenByDescending(static s => s.Stats.MedianMs ?? double.MaxValue)
            .FirstOrDefault();
        // The rise comes from GamingStages.LoadedIncrease on the gaming facts, not from the series
        // filtered above, so it can exist even when that set is empty.
        double? increase = GamingStages.LoadedIncrease(latency);
        // The weakest loaded series sets this count. It is 0 when nothing was loaded, and that
        // blocks Likely confidence.
        int fewestReplies = loaded.Length == 0 ? 0 : loaded.Min(static s => s.Stats.Received);

        RouterUnderLoad router = RouterUnderLoad.NotMeasured;
        double? routerIncrease = null;
        // A router rise needs an idle gateway median as the baseline. Without one the router stays
        // NotMeasured.
        if (gateway?.Stats.MedianMs is { } baseline)
        {
            // Only loaded gateway series with a median and at least 3 replies count. Each rise is
            // the loaded median minus the idle baseline.
            double[] rises = latency.Loaded
                .Where(static s => s.Role == TargetRole.Gateway && s.Stats.MedianMs.HasValue && s.Stats.Received >= 3)
                .Select(s => s.Stats.MedianMs!.Value - baseline)
                .ToArray();
            if (rises.Length > 0)
            {
                // The largest rise is used. For example, a baseline of 3 with loaded medians of 5
                // and 28 gives rises of 2 and 25; 25 is at least 20, so the router counts as Rose.
                // A largest rise below 20, including a negative one, counts as Steady.
                routerIncrease = LatencyMath.Round(rises.Max());
                router = routerIncrease >= 20 ? RouterUnderLoad.Rose : RouterUnderLoad.Steady;
            }
        }

        // Likely needs a rise of at least 100, at least 5 replies in every loaded series, data
        // actually moved, and no VPN. A null rise makes the comparison false. For example, a rise
        // of 120 with one series answering only 4 times gives Possible.
        Confidence confidence = increase >= GamingThresholds.SevereLoadIncreaseMs && fewestReplies >= 5 && dataMoved && !vpn ? Confidence.Medium : Confidence.Low;

        return new LoadResult
        {
            Ran = true,
            DataMoved = dataMoved,
            Increase = increase,
            LoadedReference = reference,
            LoadedLoss = loadedLoss,
            Router = router,
            RouterIncrease = routerIncrease,
            Confidence = confidence,
        };
    }

    /// <summary>
    /// Appends findings to run.Findings that mirror the cases Analyze chooses from, plus
    /// informational ones that never change the verdict. Each finding carries the ids of the series
    /// or observations it rests on. It reads only the precomputed Facts, so its classifications
    /// match the verdict's.
    /// </summary>
    private static void AddFindings(DiagnosticRun run, Facts f)
    {
        GamingFacts latency = run.Facts.Gaming;
        SeriesFact? gateway = f.Gateway;
        SeriesFact[] references = f.References;
        SeriesFact[] unstable = f.UnstableReferences;

        // The last condition also requires at least one reference, so a run with no references
        // never claims the router merely deprioritises pings.
        if (f.GatewayUnstable && !f.AllReferencesUnstable && references.Any(r => !unstable.Contains(r)))
        {
            run.Findings.Add(VerdictBuilder.Finding(
                "gaming-gateway-ping-deprioritized", FindingSeverity.Info, ProblemArea.None, EvidenceBasis.Inferred, Confidence.Low,
                "The router answers pings irregularly, but forwards traffic steadily",
                "Pings to the router were irregular (" + Stats(gateway!) + "), but at least one endpoint beyond it was steady at the same time. Routers often answer pings addressed to themselves last, so this is not a fault.",
                new[] { gateway!.Series.Id }.Concat(references.Select(static r => r.Series.Id))));
        }

        // These three branches match the local, upstream and unlocated verdict cases, chosen by
        // whether the gateway was unstable, measured or missing.
        if (f.AllReferencesUnstable)
        {
            if (f.GatewayUnstable)
            {
                run.Findings.Add(VerdictBuilder.Finding(
                    "gaming-local-instability", FindingSeverity.Problem, ProblemArea.LocalNetwork, EvidenceBasis.Inferred, f.LocalConfidence,
                    "Instability starts on the local network",
                    "The router was unsteady (" + Stats(gateway!) + ") and every reference endpoint beyond it was unsteady too.",
                    new[] { gateway!.Series.Id }.Concat(unstable.Select(static r => r.Series.Id))));
            }
            else if (f.GatewayMeasured)
            {
                // The area follows the VPN flag, just as the verdict switches between the VPN and
                // provider cases.
                run.Findings.Add(VerdictBuilder.Finding(
                    "gaming-upstream-instability", FindingSeverity.Problem, f.Vpn ? ProblemArea.Vpn : ProblemArea.Upstream, EvidenceBasis.Inferred, f.UpstreamConfidence,
                    "Instability starts beyond the router",
                    $"The router was steady ({Stats(gateway!)}), but {Text.List(unstable.Select(static s => s.Series.TargetLabel + " (" + Stats(s) + ")"))} {(unstable.Length == 1 ? "was" : "were")} not.",
                    new[] { gateway!.Series.Id }.Concat(unstable.Select(static r => r.Series.Id))));
            }
            else
            {
                run.Findings.Add(VerdictBuilder.Finding(
                    "gaming-unlocated-instability", FindingSeverity.Problem, ProblemArea.Unknown, EvidenceBasis.Inferred, Confidence.Low,
                    "Instability whose origin cannot be located",
                    "The reference endpoints were unsteady, but the router could not be measured, so the local network cannot be compared with the path beyond it.",
                    unstable.Select(static r => r.Series.Id)));
            }
        }
        else if (unstable.Length > 0)
        {
            // Instability towards a single destination is only a Warning, because a steady
            // reference shows the connection itself carries traffic normally.
            run.Findings.Add(VerdictBuilder.Finding(
                "gaming-destination-instability", FindingSeverity.Warning, ProblemArea.RemoteDestination, EvidenceBasis.Inferred, Confidence.Low,
                "Instability towards one destination",
                Text.List(unstable.Select(static s => s.Series.TargetLabel + " (" + Stats(s) + ")")) + " " + (unstable.Length == 1 ? "was" : "were") + " unsteady while another reference endpoint was steady.",
                references.Select(static r => r.Series.Id)));
        }

        // Same condition as the named-endpoint verdict in Analyze, so the finding and the verdict
        // always appear together.
        if (latency.IdleUser is { } named && GamingThresholds.IsUnstable(named.Stats, GamingThresholds.HighJitterMs) && unstable.Length == 0)
        {
            run.Findings.Add(VerdictBuilder.Finding(
                "gaming-endpoint-instability", FindingSeverity.Problem, ProblemArea.RemoteDestination, EvidenceBasis.Inferred, Confidence.Low,
                "The endpoint you named is unsteady",
                Capitalize(named.Series.TargetLabel) + " was unsteady (" + Stats(named) + ") while the reference endpoints were steady.",
                new[] { named.Series.Id }.Concat(references.Select(static r => r.Series.Id))));
        }

        // The area follows the same mapping from router behaviour as the queueing verdict.
        if (f.Load.Queueing)
        {
            ProblemArea area = f.Load.Router switch
            {
                RouterUnderLoad.Rose => ProblemArea.LocalNetwork,
                RouterUnderLoad.Steady => ProblemArea.Upstream,
                _ => ProblemArea.Unknown,
            };
            // The evidence lists every load burst and every loaded series, not just the reference
            // quoted in the explanation.
            run.Findings.Add(VerdictBuilder.Finding(
                "gaming-queueing-under-load", FindingSeverity.Problem, area, EvidenceBasis.Inferred, f.Load.Confidence,
                "Latency rises under load",
                f.Load.Increase is { } rise
                    ? "Median latency to the reference endpoint rose by " + Text.Ms(rise) + " while the connection was busy."
                    : "The reference endpoint stopped answering reliably while the connection was busy.",
                run.Load.Select(static l => l.Id).Concat(latency.Loaded.Select(static s => s.Series.Id))));
        }

        // Picks the first idle series that lost exactly one probe and was not judged lossy, for
        // example 49 replies to 50 probes. Later series with a single loss are not reported.
        SeriesFact? single = latency.Idle.FirstOrDefault(static s => s.Stats.Sent - s.Stats.Received == 1 && !GamingThresholds.IsLossy(s.Stats));
        if (single is not null)
        {
            run.Findings.Add(VerdictBuilder.Finding(
                "gaming-isolated-loss", FindingSeverity.Info, ProblemArea.None, EvidenceBasis.Measured, Confidence.Medium,
                "A single lost probe",
                $"One of {single.Stats.Sent} probes to the {single.Series.TargetLabel} got no reply. A single loss is too little to indicate a problem.",
                new[] { single.Series.Id }));
        }

        // Uses the same summed 1 Mbps threshold that adds the matching alternative in Analyze.
        if (latency.Traffic is { } traffic && traffic.ReceiveMbps + traffic.SendMbps >= GamingThresholds.BackgroundMbps)
        {
            run.Findings.Add(VerdictBuilder.Finding(
                "gaming-background-traffic", FindingSeverity.Warning, ProblemArea.ThisDevice, EvidenceBasis.Measured, Confidence.Medium,
                "Other traffic during the test",
                $"While latency was sampled, this computer's adapter carried about {Text.Mbps(traffic.ReceiveMbps)} down and {Text.Mbps(traffic.SendMbps)} up besides NetDoctor's own probes. Downloads, updates, streaming or cloud sync can raise latency; which program it was is not known.",
                new[] { traffic.Id }));
        }

        if (f.PathChanges.Length > 0)
        {
            run.Findings.Add(VerdictBuilder.Finding(
                "gaming-connection-changed", FindingSeverity.Problem, ProblemArea.LocalNetwork, EvidenceBasis.Measured, Confidence.Medium,
                "The connection changed during the test",
                string.Join(" ", f.PathChanges.Select(static c => c.Detail)),
                f.PathChanges.Select(static c => c.Id)));
        }

        // Changes that GamingStages.IsPathChange rejected are reported only as information,
        // because they did not affect the measured path.
        ConnectionChangeObservation[] otherChanges = run.Changes.Except(f.PathChanges).ToArray();
        if (otherChanges.Length > 0)
        {
            run.Findings.Add(VerdictBuilder.Finding(
                "gaming-other-adapter-changed", FindingSeverity.Info, ProblemArea.None, EvidenceBasis.Measured, Confidence.Medium,
                "Another adapter changed during the test",
                string.Join(" ", otherChanges.Select(static c => c.Detail)) + " That adapter did not carry the measured traffic.",
                otherChanges.Select(static c => c.Id)));
        }

        // Signal quality below 50 is the same cut that raises LocalConfidence for Wi-Fi.
        if (f.Wireless && f.Physical?.Wireless?.SignalQualityPercent is { } quality && quality < 50)
        {
            run.Findings.Add(VerdictBuilder.Finding(
                "gaming-wifi-weak-signal", FindingSeverity.Problem, ProblemArea.LocalNetwork, EvidenceBasis.Measured, Confidence.Medium,
                "Weak Wi-Fi signal",
                $"Windows reports a Wi-Fi signal quality of {quality}%. A weak signal causes retransmissions, which add latency spikes and loss.",
                new[] { "wifi" }));
        }

        // Fires only on Wi-Fi, when some Ethernet adapter exists but is not up.
        if (f.Wireless && run.Inventory.Adapters.Any(static a => a.Kind == AdapterKind.Ethernet && a.Status != AdapterStatus.Connected))
        {
            run.Findings.Add(VerdictBuilder.Finding(
                "gaming-ethernet-available", FindingSeverity.Info, ProblemArea.None, EvidenceBasis.Measured, Confidence.Medium,
                "An Ethernet adapter is available",
                "This computer has an Ethernet adapter that is not connected. For games, a cable to the router usually gives steadier latency than Wi-Fi.",
                new[] { "adapters" }));
        }

        if (f.Vpn)
        {
            run.Findings.Add(VerdictBuilder.Finding(
                "gaming-through-vpn", FindingSeverity.Warning, ProblemArea.Vpn, EvidenceBasis.Measured, Confidence.Medium,
                "Game traffic would go through a VPN",
                "The measured path goes through a VPN. A VPN adds the detour to its server to every packet, and its server's load and location affect latency. Comparing with the VPN disconnected shows how much it adds.",
                new[] { "path" }));
        }

        // The recorded problem text is passed through unchanged as the explanation.
        if (latency.UserEndpointProblem is { } problem)
        {
            run.Findings.Add(VerdictBuilder.Finding(
                "gaming-endpoint-no-response", FindingSeverity.Info, ProblemArea.Unknown, EvidenceBasis.Measured, Confidence.Medium,
                "Your endpoint could not be measured",
                problem,
                new[] { "latency.endpoint" }));
        }
    }

    /// <summary>
    /// The router part is included only when the gateway replied at least once, so a silent router
    /// is left out rather than described as lost.
    /// </summary>
    private static string IdleSentence(SeriesFact? gateway, SeriesFact best)
    {
        string router = gateway?.Stats is { Received: > 0 } ? "to your router " + Stats(gateway) + "; " : string.Empty;
        return $"Idle latency {router}to the {best.Series.TargetLabel} {Stats(best)}.";
    }

    /// <summary>
    /// Formats one series as its median, optional jitter and loss. When there are no replies it
    /// names only the probe count, since no median exists.
    /// </summary>
    private static string Stats(SeriesFact series)
    {
        LatencyStatistics stats = series.Stats;
        if (stats.Received == 0)
        {
            return "no reply to any of " + Text.Count(stats.Sent, "probe");
        }

        // A series with no lost probes says "no loss" instead of a zero loss figure.
        string loss = stats.Sent - stats.Received == 0 ? "no loss" : Text.LossOf(stats) + " lost";
        return $"median {Text.Ms(stats.MedianMs)}{Jitter(stats, ", jitter ", string.Empty)}, {loss}";
    }

    /// <summary>
    /// When jitter is null the prefix and suffix are dropped too, which is why callers pass the
    /// surrounding punctuation in here.
    /// </summary>
    private static string Jitter(LatencyStatistics stats, string prefix, string suffix)
    {
        return stats.JitterMs is { } jitter ? prefix + Text.Ms(jitter) + suffix : string.Empty;
    }

    /// <summary>
    /// Upper-cases only the first character with invariant culture; an empty string is returned as
    /// it is.
    /// </summary>
    private static string Capitalize(string text)
    {
        return text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
    }

    // ── fact-derived values ────────────────────────────────────────────────────────────────────────────────────────

    /// <summary>What the loaded-latency comparison found, in terms round trips alone can express.</summary>
    private sealed record LoadResult
    {
        /// <summary>Whether loaded samples exist at all.</summary>
        public bool Ran { get; init; }

        /// <summary>Whether the load moved any real data.</summary>
        public bool DataMoved { get; init; }

        /// <summary>Median round-trip rise from the idle figure to the loaded one, in milliseconds.</summary>
        public double? Increase { get; init; }

        /// <summary>The loaded sample of the reference shown in the explanation.</summary>
        public SeriesFact? LoadedReference { get; init; }

        /// <summary>Whether a loaded sample of the reference was lossy.</summary>
        public bool LoadedLoss { get; init; }

        /// <summary>What the run's own router measurements under load showed.</summary>
        public RouterUnderLoad Router { get; init; }

        /// <summary>Router round-trip rise, for the explanation. <c>null</c> when the router was not measured under load.</summary>
        public double? RouterIncrease { get; init; }

        /// <summary>Whether the run's loaded measurements clear the bar for naming queueing.</summary>
        public bool Queueing => Ran && DataMoved && (Increase is { } d && d >= GamingThresholds.LoadIncreaseMs || LoadedLoss);

        /// <summary>How confident the queueing finding is.</summary>
        public Confidence Confidence { get; init; }
    }

    /// <summary>
    /// Computed once per analysis and shared by AddFindings and every branch of Analyze, so both
    /// classify the run the same way. The gateway's jitter threshold is 10 on Wi-Fi or cellular and
    /// 5 otherwise, while references always use 20.
    /// </summary>
    private sealed class Facts
    {
        public Facts(DiagnosticRun run)
        {
            GamingFacts latency = run.Facts.Gaming;
            Physical = GamingStages.PhysicalAdapter(run);
            Wireless = Physical?.Kind == AdapterKind.Wireless;
            Cellular = Physical?.Kind == AdapterKind.Cellular;
            Vpn = run.PrimaryPlan?.ThroughVpn == true;
            // Wireless links get a looser gateway threshold, so ordinary radio jitter alone does
            // not mark the router unstable.
            double unstableJitterMs = Wireless || Cellular ? GamingThresholds.WirelessGatewayJitterMs : GamingThresholds.WiredGatewayJitterMs;

            Gateway = latency.IdleGateway;
            // References with no probes sent are dropped, so they count neither as steady nor as
            // unstable.
            References = latency.IdleReferences.Where(static s => s.Stats.Sent > 0).ToArray();
            Best = GamingStages.BestReference(References);
            // The lifted comparison is false when the gateway or its statistics are null, so a
            // missing gateway counts as not measured.
            GatewayMeasured = Gateway?.Stats?.Received > 0;
            GatewayUnstable = GatewayMeasured && GamingThresholds.IsUnstable(Gateway!.Stats, unstableJitterMs);
            UnstableReferences = References.Where(static s => GamingThresholds.IsUnstable(s.Stats, GamingThresholds.HighJitterMs)).ToArray();
            // Requires at least one reference, so an empty list is never treated as "all
            // unstable".
            AllReferencesUnstable = References.Length > 0 && UnstableReferences.Length == References.Length;
            PathChanges = run.Changes.Where(c => GamingStages.IsPathChange(run, c)).ToArray();

            // Looks for an alternate idle series taken over Ethernet. It counts as WiredSteady
            // only if it replied and passed the strict threshold of 5.
            SeriesFact? idleSteady = latency.Idle.FirstOrDefault(static s => s.Alternate && s.Adapter?.Kind == AdapterKind.Ethernet);
            WiredSteady = idleSteady is not null && idleSteady.Stats.Received > 0
                && !GamingThresholds.IsUnstable(idleSteady.Stats, GamingThresholds.WiredGatewayJitterMs) ? idleSteady : null;

            int? quality = Wireless ? Physical?.Wireless?.SignalQualityPercent : null;
            // Likely only for Wi-Fi with either a signal below 50 or a steady wired comparison,
            // and more than one reference. A null quality makes the comparison false.
            LocalConfidence = Wireless && (quality < 50 || WiredSteady is not null) && References.Length > 1
                ? Confidence.Medium
                : Confidence.Low;
            // Several unstable references make upstream instability Possible; a single one leaves
            // it Unlikely.
            UpstreamConfidence = UnstableReferences.Length > 1 ? Confidence.Medium : Confidence.Low;
            // Computed last because LoadOf needs Best, Gateway and Vpn, which are set above.
            Load = LoadOf(run, Best, Gateway, Vpn);
        }

        public NetworkAdapter? Physical { get; }
        public bool Wireless { get; }
        public bool Cellular { get; }
        public bool Vpn { get; }
        public SeriesFact? Gateway { get; }
        public SeriesFact[] References { get; }
        public SeriesFact? Best { get; }
        public bool GatewayMeasured { get; }
        public bool GatewayUnstable { get; }
        public SeriesFact[] UnstableReferences { get; }
        public bool AllReferencesUnstable { get; }
        public ConnectionChangeObservation[] PathChanges { get; }
        public SeriesFact? WiredSteady { get; }
        public Confidence LocalConfidence { get; }
        public Confidence UpstreamConfidence { get; }
        public LoadResult Load { get; }
    }

    /// <summary>
    /// NotMeasured also covers runs where the gateway had no idle median or no loaded gateway
    /// series had at least 3 replies.
    /// </summary>
    private enum RouterUnderLoad
    {
        NotMeasured,
        Steady,
        Rose,
    }
}

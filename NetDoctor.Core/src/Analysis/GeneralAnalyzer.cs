/*
 * Turns a diagnostic run's recorded adapters, routes, probe plans and gateway results into
 * findings appended to run.Findings, then hands the run to Decide for the verdict. AddFindings
 * runs its passes in a fixed order, so later passes can read the findings earlier ones have
 * already added. The path pass works from the adapter inventory and the per-family probe plans.
 * The gateway pass pairs each gateway result with the internet result of the same family. Every
 * finding carries a stable identifier, severity, problem area, evidence basis and confidence
 * alongside its user-facing text.
 */
using NetDoctor.Contracts;
using NetDoctor.Core.Engine;
using NetDoctor.Core.Inventory;
using NetDoctor.Core.Stages;

namespace NetDoctor.Core.Analysis;

/// <summary>
/// Interprets the measurements of a diagnostic run.
/// </summary>
internal static partial class GeneralAnalyzer
{
    private const double ClockSkewSeconds = 300d;

    /// <summary>
    /// Decide is called only after every pass has written to the run, so it sees the complete set
    /// of findings.
    /// </summary>
    public static Verdict Analyze(DiagnosticRun run)
    {
        AddFindings(run);
        return Decide(run);
    }

    /// <summary>
    /// Derives the diagnosis in ordered passes rather than a single sweep. Later passes read what
    /// earlier ones decided, and the headline is chosen last.
    /// </summary>
    public static void AddFindings(DiagnosticRun run)
    {
        // Path findings come first and RefineGatewayTest comes last, after the internet and web
        // results have been turned into findings.
        AddPathFindings(run);
        AddGatewayFindings(run);
        AddDnsFindings(run);
        AddInternetFindings(run);
        AddWebFindings(run);
        RefineGatewayTest(run);
    }

    private static void AddPathFindings(DiagnosticRun run)
    {
        // Holds only relevant adapters that are up with an IP configuration. The Wi-Fi check below
        // searches it for a wired rival, and the split-tunnel check searches it for connected
        // VPNs.
        var adapters = ConfigurationStages.Relevant(run.Inventory).Where(a => a.Status == AdapterStatus.Connected).ToArray();

        // Adapters that are up without IP get one information finding each, with no problem area,
        // because this state is expected for an adapter shared with a virtual switch.
        foreach (var adapter in ConfigurationStages.Relevant(run.Inventory).Where(a => a.Status == AdapterStatus.NotConfiguredForIp))
        {
            run.Findings.Add(VerdictBuilder.Finding(
                "adapter-not-configured-for-ip", FindingSeverity.Info, ProblemArea.None, EvidenceBasis.Measured, Confidence.High,
                title: "Adapter used by a virtual switch",
                explanation: $"{Text.Name(adapter)} is up but has no IP configuration of its own. " +
                             "This is normal when it is shared with a Hyper-V or other virtual switch, " +
                             "whose virtual adapter then carries the traffic.",
                evidence: ["adapters"]));
        }

        // Set when probes were bound to a chosen adapter; the note warns that results may not
        // match what applications experience.
        if (run.BoundAdapter is { } chosen)
        {
            run.Findings.Add(VerdictBuilder.Finding(
                "path-user-selected", FindingSeverity.Info, ProblemArea.None, EvidenceBasis.Measured, Confidence.High,
                title: "Adapter selected for the test",
                explanation: $"Probes were bound to {Text.Name(chosen)} as requested, regardless of how Windows " +
                             "routes traffic. Results describe that adapter, which may differ from what " +
                             "applications experience.",
                evidence: ["path"]));
        }

        // Handles each family that could be probed. Each plan can add a VPN note, a virtual switch
        // note and, when unbound, route comparisons.
        foreach (var plan in run.AvailablePlans)
        {
            var adapter = plan.Adapter;
            var family = Text.Family(plan.Family);

            if (plan.ThroughVpn)
            {
                run.Findings.Add(VerdictBuilder.Finding(
                    "path-through-vpn", FindingSeverity.Info, ProblemArea.Vpn, EvidenceBasis.Measured, Confidence.High,
                    title: "Internet traffic goes through a VPN",
                    explanation: $"Windows routes {family} internet traffic through the VPN adapter " +
                                 $"{Text.Name(adapter)}{(adapter.VpnProduct is null ? string.Empty : $" ({adapter.VpnProduct})")}. " +
                                 "Every result describes the path through the VPN, including the VPN server's location and capacity.",
                    evidence: ["path"]));
            }

            if (adapter.Kind == AdapterKind.VirtualSwitch)
            {
                run.Findings.Add(VerdictBuilder.Finding(
                    "path-virtual-switch", FindingSeverity.Info, ProblemArea.None, EvidenceBasis.Measured, Confidence.High,
                    title: "Traffic uses a virtual switch adapter",
                    explanation: $"{family} internet traffic leaves through {Text.Name(adapter)}, a virtual " +
                                 "switch adapter. With an external Hyper-V switch this is expected: it " +
                                 "shares the physical adapter.",
                    evidence: ["path"]));
            }

            var routes = ConfigurationStages.DefaultRoutes(run.Inventory, plan.Family);
            // Route comparisons are made only for plans without a binding, because their
            // explanations assume Windows chose the adapter by route metric.
            if (plan.Binding is null)
            {
                // Fires when the plan's adapter is wireless and some up wired adapter also owns
                // one of this family's default routes. Only the first such wired adapter is named.
                if (adapter.Kind == AdapterKind.Wireless
                    && adapters.FirstOrDefault(other =>
                        other.Kind == AdapterKind.Ethernet && routes.Any(r => r.AdapterId == other.Id)) is { } wired)
                {
                    run.Findings.Add(VerdictBuilder.Finding(
                        "path-wifi-preferred-over-ethernet", FindingSeverity.Notice, ProblemArea.ThisDevice, EvidenceBasis.Measured, Confidence.High,
                        title: "Wi-Fi is used although Ethernet is connected",
                        explanation: $"Both {Text.Name(wired)} (Ethernet) and {Text.Name(adapter)} (Wi-Fi) have a default route, and Windows prefers Wi-Fi because its route has the " +
                                     "lower metric. Wired connections are usually steadier. Windows normally prefers Ethernet automatically, so a manually set interface metric may be the reason.",
                        evidence: ["path"]));
                }

                // Counts adapters, not routes, and compares IDs without regard to case. Two
                // default routes on one adapter give 1 and no finding; routes on both Ethernet and
                // Wi-Fi give 2.
                var defaultAdapters = routes.Select(r => r.AdapterId).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                if (defaultAdapters > 1)
                {
                    run.Findings.Add(VerdictBuilder.Finding(
                        "path-multiple-default-routes", FindingSeverity.Info, ProblemArea.None, EvidenceBasis.Measured, Confidence.High,
                        title: $"Several adapters offer an {family} route to the internet",
                        explanation: $"{Text.Count(defaultAdapters, "adapter")} have an {family} default route. " +
                                     $"Windows uses the one with the lowest metric, {Text.Name(adapter)}; the others are standby routes, used only if it disappears.",
                        evidence: ["path"]));
                }
            }
        }

        // Adds one warning for each withheld family, that is, each family that was left unprobed.
        foreach (var withheld in run.Plans.Values.Where(p => p.Withheld))
        {
            // Picks the available plan most likely to be the tunnel by taking the highest
            // TunnelEvidence value first.
            var vpn = run.AvailablePlans
                .Where(p => p.MayBeTunnel)
                .OrderByDescending(p => p.Tunnel)
                .FirstOrDefault();
            // The wording becomes hedged and confidence drops to Medium only when a candidate
            // exists whose evidence is below Identified. For example, such a plan yields "X, which
            // may be a VPN," and "outside it" instead of "the VPN".
            var certain = vpn is null || vpn.Tunnel == TunnelEvidence.Identified;
            var described = certain
                ? $"The VPN {Text.Name(vpn?.Adapter)}"
                : $"{Text.Name(vpn!.Adapter)}, which may be a VPN,";
            run.Findings.Add(VerdictBuilder.Finding(
                "path-vpn-family-bypass", FindingSeverity.Warning, ProblemArea.Vpn, EvidenceBasis.Measured, certain ? Confidence.High : Confidence.Medium,
                title: $"{Text.Family(withheld.Family)} traffic bypasses the VPN",
                explanation: $"{described} carries {Text.Family(vpn?.Family ?? IpFamily.IPv4)} internet traffic, but {Text.Family(withheld.Family)} traffic leaves through " +
                             $"{Text.Name(withheld.Adapter)}, outside {(certain ? "the VPN" : "it")}. Websites and services reachable over " +
                             $"{Text.Family(withheld.Family)} can then see your own connection rather than the VPN's. To avoid sending traffic outside the tunnel, " +
                             $"NetDoctor did not probe the internet over {Text.Family(withheld.Family)}.",
                evidence: ["path"]));
        }

        // An up VPN adapter that no available plan leaves through is reported as split tunnelling.
        // The check is skipped when no plan is available, so a run with no internet path never
        // claims a split tunnel.
        foreach (var vpn in adapters.Where(a => a.Kind == AdapterKind.Vpn))
        {
            var reached = run.Plans.Values.Any(p => p.Status == PathStatus.Available && p.Adapter?.Id == vpn.Id);
            if (!reached && run.AvailablePlans.Any())
            {
                run.Findings.Add(VerdictBuilder.Finding(
                    "path-vpn-split-tunnel", FindingSeverity.Info, ProblemArea.None, EvidenceBasis.Measured, Confidence.High,
                    title: "A VPN is connected for specific networks only",
                    explanation: $"The VPN {Text.Name(vpn)}{(vpn.VpnProduct is null ? string.Empty : $" ({vpn.VpnProduct})")} " +
                                 "is connected, but internet traffic does not go through it: only the networks it routes do (split tunnelling). " +
                                 "Its DNS servers may answer only for those networks.",
                    evidence: ["path", "adapters"]));
            }
        }
    }

    private static void AddGatewayFindings(DiagnosticRun run)
    {
        // Alternate gateways are skipped. Each primary gateway is paired with the first primary
        // internet result of its family, if one exists.
        foreach (var gateway in run.Facts.Gateways.Where(g => !g.Alternate))
        {
            var internet = run.Facts.Internet.FirstOrDefault(f => !f.Alternate && f.Family == gateway.Family);
            var reached = internet?.AnyReached == true;

            // A gateway that is healthy despite no ICMP reply answered another probe, so this note
            // rests on the gateway's own evidence alone.
            if (gateway.State == GatewayState.Responding && !gateway.IcmpAnswered)
            {
                run.Findings.Add(VerdictBuilder.Finding(
                    "gateway-ignores-ping", FindingSeverity.Info, ProblemArea.None, EvidenceBasis.Measured, Confidence.High,
                    title: "The router does not answer ping",
                    explanation: $"The gateway {Text.Address(gateway.Gateway)} ignored ICMP echo requests but " +
                                 "answered a TCP probe. Many routers are configured this way; it is not a fault.",
                    evidence: gateway.EvidenceIds));
            }
            else if (gateway.State is GatewayState.Silent or GatewayState.NoReplies && reached)
            {
                // Reached when State is Silent or NoReplies and the same family reached the
                // internet, because the is-pattern binds before &&. Since reached is true only
                // when internet is not null, the ! operator is sound. Both branches share one
                // finding ID, and the else keeps it to at most one per gateway.
                run.Findings.Add(VerdictBuilder.Finding(
                    "gateway-ignores-ping", FindingSeverity.Info, ProblemArea.None, EvidenceBasis.Measured, Confidence.High,
                    title: "The router does not answer probes but forwards traffic",
                    explanation: $"The gateway {Text.Address(gateway.Gateway)} answered neither ping nor TCP probes, " +
                                 "yet the internet was reached through it. It simply filters probes addressed to itself; that is not a fault.",
                    evidence: gateway.EvidenceIds.Concat(internet!.EvidenceIds)));
            }

            // Checked independently of the two branches above, so one gateway can get both a ping
            // note and this warning.
            if (gateway.BlockedLocally)
            {
                run.Findings.Add(VerdictBuilder.Finding(
                    "probes-blocked-locally", FindingSeverity.Warning, ProblemArea.ThisDevice, EvidenceBasis.Measured, Confidence.High,
                    title: "This computer blocked probes",
                    explanation: "Windows refused to send some probes because a firewall rule or security software on this computer " +
                                 "blocked them. Results involving those probes are incomplete.",
                    evidence: gateway.EvidenceIds));
            }
        }
    }
}

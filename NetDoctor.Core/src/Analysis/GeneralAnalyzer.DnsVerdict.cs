/*
 * Works out why name resolution fails when every lookup through the Windows resolver has failed,
 * using the DNS facts gathered earlier in the run. Causes are tested in a fixed order, and the
 * first one that matches wins: servers never queried directly, a policy rule that covers all
 * names, only silent scoped servers, a silent VPN server, no servers, no public servers, a broken
 * local resolver, blocked DNS traffic, and finally servers that do not answer. Each branch records
 * a finding in run.Findings and then returns a verdict that cites that finding's id along with
 * next steps.
 */
using System.Net;
using NetDoctor.Contracts;
using NetDoctor.Core.Engine;
using NetDoctor.Core.Stages;
using static NetDoctor.Core.Analysis.NextSteps;
using static NetDoctor.Core.Analysis.VerdictBuilder;

namespace NetDoctor.Core.Analysis;

internal static partial class GeneralAnalyzer
{
    /// <summary>
    /// Returns null when at least one system lookup succeeded, so a partial failure never produces
    /// a DNS verdict here. Because the checks run in order, moving one changes which cause is
    /// reported when several facts hold at the same time.
    /// </summary>
    private static Verdict? DnsVerdict(DiagnosticRun run)
    {
        DnsFacts f = run.Facts.Dns;

        if (!f.SystemFailedEntirely)
        {
            return null;
        }

        // The ids of every failed system lookup are attached as evidence to each finding below.
        var allNames = f.System.Select(o => o.Id).ToArray();
        // Servers that NetworkStages.IsScoped does not mark as scoped are treated as the ones that
        // can resolve public names. Several later branches read this list.
        ServerFact[] publicServers = f.Servers.Where(s => !NetworkStages.IsScoped(run, s)).ToArray();

        // This sentence is appended to every verdict's explanation, so each message repeats that
        // IP connectivity worked.
        const string Reachability = "The internet itself is reachable: connections to public endpoints by IP address worked.";

        PathPlan plan = run.PrimaryPlan;

        // The configured servers were not queried directly.
        if (!f.ServersTested)
        {
            // Without direct server tests the code cannot tell which server is at fault, so it
            // falls back to the list of configured server addresses.
            string[] configured = ConfiguredDnsServers(run);

            // An empty configuration gives a high-confidence verdict, because there is nowhere to
            // send a query. Its evidence id is "adapters", while the later branch with the same
            // finding id cites "dns.servers".
            if (configured.Length == 0)
            {
                run.Findings.Add(Finding("dns-no-servers", FindingSeverity.Problem, ProblemArea.Dns, EvidenceBasis.Measured,
                    Confidence.High, "No DNS servers configured",
                    "The adapters that carry traffic have no DNS servers configured, so Windows has nowhere to send queries.",
                    allNames.Append("adapters")));

                return Verdict(VerdictOutcome.Failing, VerdictKind.DnsFailure, ProblemArea.Dns, Confidence.High,
                    "Names do not resolve because no DNS server is configured.",
                    "Windows could not resolve any test name, and no DNS server is configured on the adapters that carry traffic. " +
                    Reachability,
                    findings: ["dns-no-servers"], alternatives: [], nextSteps: DnsNoServers);
            }

            // Confidence is only Medium because no single server was checked. The details name
            // filtering and interception as possible causes that this test cannot rule out.
            run.Findings.Add(Finding("dns-resolution-failing", FindingSeverity.Problem, ProblemArea.Dns, EvidenceBasis.Measured, Confidence.Medium,
                "Names do not resolve",
                $"Windows could not resolve any test name with the configured DNS servers ({Text.List(configured.Select(s => DisplayText.Escape(s, 60)))}). " +
                Reachability, allNames));

            return Verdict(VerdictOutcome.Failing, VerdictKind.DnsFailure, ProblemArea.Dns, Confidence.Medium,
                "The internet works, but names do not resolve, so websites and game servers cannot be found by name.",
                $"Windows could not resolve any test name with the configured DNS servers ({Text.List(configured.Select(s => DisplayText.Escape(s, 60)))}). " +
                Reachability +
                " This test did not query each server separately; the general diagnosis ('netdoctor diagnose') does.",
                findings: ["dns-resolution-failing"],
                alternatives: ["DNS traffic may be filtered by the network.",
                          "Security software or a VPN client on this computer may intercept DNS."],
                nextSteps: DnsServers);
        }

        // Name resolution policy rule sending everything to a server that does not answer.
        ServerFact[] policyServers = f.Servers.Where(s => s.CoversAllNames && s.Behavior is ServerBehavior.Silent or ServerBehavior.Refusing).ToArray();

        // A server that covers all names and is silent or refused outranks every adapter server,
        // because Windows sends every name to it. The wording uses only the first server's
        // behavior: with Silent then Refused, the text describes both with the Silent phrase.
        if (policyServers.Length != 0)
        {
            run.Findings.Add(Finding("dns-policy-server-failing", FindingSeverity.Problem, ProblemArea.Dns, EvidenceBasis.Measured, Confidence.High,
                "A name resolution policy sends every name to a server that does not work",
                $"A name resolution policy rule sends every name to {Text.List(policyServers.Select(s => Text.Address(s.Server)))}, which {Behavior(policyServers[0].Behavior)}. Windows follows the rule, so no name resolves.",
                allNames.Concat(policyServers.SelectMany(s => s.Observations.Select(o => o.Id)))));

            return Verdict(VerdictOutcome.Failing, VerdictKind.DnsFailure, ProblemArea.Dns, Confidence.High,
                "Names do not resolve: a name resolution policy sends them to a DNS server that does not answer.",
                $"A name resolution policy (set by Group Policy, a management tool or a VPN client) sends every name to {Text.List(policyServers.Select(s => Text.Address(s.Server)))}, which {Behavior(policyServers[0].Behavior)}. " +
                Reachability,
                findings: ["dns-policy-server-failing"],
                alternatives: ["The VPN or company network that provides this server may be disconnected or down."],
                nextSteps: DnsThisDevice);
        }

        // Scoped servers that are excused for public names are left out here, so only scoped
        // servers expected to answer count against the network.
        ServerFact[] scoped = f.Servers.Where(s => NetworkStages.IsScoped(run, s) && !s.ExcusedForPublicNames).ToArray();

        // This branch applies only when no public server exists and at least one non-excused
        // scoped server does. If any of those servers is a VPN server, the verdict becomes
        // VpnDnsFailure in the Vpn area with VpnDns steps. Otherwise it is a DnsFailure in the
        // Dns area with DnsServers steps.
        if (publicServers.Length == 0 && scoped.Length != 0)
        {
            bool vpn = scoped.Any(s => s.IsVpnServer);

            return Verdict(VerdictOutcome.Failing, vpn ? VerdictKind.VpnDnsFailure : VerdictKind.DnsFailure,
                vpn ? ProblemArea.Vpn : ProblemArea.Dns, Confidence.Medium,
                "Names do not resolve: the only DNS servers configured do not answer.",
                $"The DNS servers {Text.List(scoped.Select(s => Text.Address(s.Server) + " (" + DisplayText.Escape(s.Source, 80) + ")"))} did not answer at all, and no other DNS server is configured for public names. " +
                Reachability,
                findings: ["dns-scoped-server-silent"],
                alternatives: ["The VPN or network that provides these servers may not route traffic to them."],
                nextSteps: vpn ? VpnDns : DnsServers);
        }

        // The path is through a VPN whose name server does not answer.
        if (plan.ThroughVpn)
        {
            // When the plan runs through a VPN, plan.Adapter is assumed to be non-null. Only
            // public servers bound to that same adapter are considered.
            ServerFact[] vpnServers = publicServers.Where(s => s.Adapter?.Id == plan.Adapter!.Id).ToArray();

            // Every VPN server must be silent or refused. If even one answers, this branch is
            // skipped and the later checks decide.
            if (vpnServers.Length != 0 && vpnServers.All(s => s.Behavior is ServerBehavior.Silent or ServerBehavior.Refusing))
            {
                // The evidence combines the failed system lookups with the direct-query
                // observations of each VPN server.
                string[] evidence = allNames.Concat(vpnServers.SelectMany(s => s.Observations.Select(o => o.Id))).ToArray();

                run.Findings.Add(Finding("vpn-dns-not-answering", FindingSeverity.Problem, ProblemArea.Vpn, EvidenceBasis.Measured, Confidence.High,
                    "The VPN's DNS servers do not answer",
                    $"Windows sends DNS queries through the VPN {Text.Name(plan.Adapter)}, whose DNS servers ({Text.List(vpnServers.Select(s => Text.Address(s.Server)))}) {Behavior(vpnServers[0].Behavior)}. " +
                    Reachability, evidence));

                // ControlFinding(f) adds the control-resolver finding ids to the verdict. The
                // extra sentence appears only when the controls answered through the same path.
                return Verdict(VerdictOutcome.Failing, VerdictKind.VpnDnsFailure, ProblemArea.Vpn, Confidence.High,
                    "Your VPN carries the traffic, but its DNS servers do not answer, so names do not resolve.",
                    $"The VPN {Text.Name(plan.Adapter)} provides the DNS servers {Text.List(vpnServers.Select(s => Text.Address(s.Server)))}, and they {Behavior(vpnServers[0].Behavior)}. " +
                    $"Windows could not resolve any test name. " + Reachability +
                    (f.ControlWorks ? " Public control resolvers answered through the same path." : string.Empty),
                    findings: ["vpn-dns-not-answering", .. ControlFinding(f)],
                    alternatives: [],
                    nextSteps: VpnDns);
            }
        }

        // Reaching this point means no policy, scoped or VPN case matched. An empty server list
        // now gives the same no-servers verdict as the untested branch above.
        if (f.Servers.Count == 0)
        {
            run.Findings.Add(Finding("dns-no-servers", FindingSeverity.Problem, ProblemArea.Dns, EvidenceBasis.Measured, Confidence.High,
                "No DNS servers configured",
                "The adapters that carry traffic have no DNS servers configured, so Windows has nowhere to send queries.",
                allNames.Append("dns.servers")));

            return Verdict(VerdictOutcome.Failing, VerdictKind.DnsFailure, ProblemArea.Dns, Confidence.High,
                "Names do not resolve because no DNS server is configured.",
                "Windows could not resolve any test name, and no DNS server is configured on the adapters that carry traffic. " +
                Reachability,
                findings: ["dns-no-servers"], alternatives: [], nextSteps: DnsNoServers);
        }

        // Servers exist but none is public. Any non-excused scoped server would already have
        // returned above, so every server here is scoped and excused for public names.
        if (publicServers.Length == 0)
        {
            // Every server's observations are listed as evidence, since all of them together show
            // that no public resolver exists.
            run.Findings.Add(Finding("dns-no-public-servers", FindingSeverity.Problem, ProblemArea.Dns, EvidenceBasis.Measured, Confidence.Medium,
                "Only DNS servers for specific domains are configured",
                $"The only DNS servers configured ({Text.List(f.Servers.Select(s => Text.Address(s.Server) + ", " + DisplayText.Escape(s.Source, 80)))}) serve specific domains and do not resolve public names.",
                [.. allNames, .. f.Servers.SelectMany(s => s.Observations.Select(o => o.Id))]));

            return Verdict(VerdictOutcome.Failing, VerdictKind.DnsFailure, ProblemArea.Dns, Confidence.Medium,
                "Names do not resolve: no DNS server for public names is configured.",
                $"Windows could not resolve any test name. The DNS servers configured serve specific domains only (a VPN's or a company's), and none is configured for public names. " +
                Reachability,
                findings: ["dns-no-public-servers"],
                alternatives: ["A VPN client may have replaced the DNS servers of the other adapters."],
                nextSteps: DnsNoServers);
        }

        // Direct queries to the servers answer, but the Windows resolver fails.
        ServerFact[] answering = publicServers.Where(s => s.Behavior == ServerBehavior.Answering).ToArray();

        // If even one public server answered a direct query, the fault is placed in the Windows
        // resolver rather than in the servers, so the area becomes ThisDevice.
        if (answering.Length != 0)
        {
            run.Findings.Add(Finding("dns-windows-resolver-failing", FindingSeverity.Problem, ProblemArea.ThisDevice, EvidenceBasis.Measured, Confidence.Medium,
                "Windows' resolver fails while the servers answer",
                $"Queried directly, {Text.List(answering.Select(s => Text.Address(s.Server)))} answered correctly, but the Windows resolver could not resolve the same names.",
                [.. allNames, .. answering.SelectMany(s => s.Observations.Select(o => o.Id))]));

            return Verdict(VerdictOutcome.Failing, VerdictKind.DnsFailure, ProblemArea.ThisDevice, Confidence.Medium,
                "Names do not resolve on this computer, although its DNS servers answer.",
                $"The DNS servers {Text.List(answering.Select(s => Text.Address(s.Server)))} answered direct queries, but the Windows resolver, which applications use, failed. Something on this computer between applications and the DNS servers is interfering. " +
                Reachability,
                findings: ["dns-windows-resolver-failing"],
                alternatives: ["A name resolution policy (NRPT) may send names to a server that does not answer.",
                          "Security software or a VPN client may intercept DNS.",
                          "The Windows DNS Client service may be malfunctioning."],
                nextSteps: DnsThisDevice);
        }

        // No configured server for public names answered.
        string serverList = Text.List(publicServers.Select(s => Text.Address(s.Server) + " (" + Behavior(s.Behavior) + ")"));
        // At this point no public server answered. Its observation ids are gathered once and
        // shared by both remaining findings.
        string[] observations = publicServers.SelectMany(s => s.Observations.Select(o => o.Id)).ToArray();

        // The blocked-traffic verdict needs the controls to have been tested and all of them to
        // have failed. An untested control never leads here.
        if (f.ControlTested && f.ControlAllFailed)
        {
            run.Findings.Add(Finding("dns-traffic-blocked", FindingSeverity.Problem, ProblemArea.LocalNetwork, EvidenceBasis.Measured, Confidence.Medium,
                "DNS traffic appears to be blocked",
                $"Neither the configured servers ({serverList}) nor public control resolvers answered, although other connections to the internet work.",
                [.. allNames, .. observations, .. f.Controls.Select(o => o.Id)]));

            return Verdict(VerdictOutcome.Failing, VerdictKind.DnsFailure, ProblemArea.LocalNetwork, Confidence.Medium,
                "Names do not resolve: DNS traffic appears to be blocked.",
                $"The configured DNS servers ({serverList}) and public control resolvers all failed to answer, while connections to the internet by IP address worked. " +
                Reachability,
                findings: ["dns-traffic-blocked"],
                alternatives: ["Security software or a firewall on this computer may block DNS.",
                          "The network may allow DNS only to servers that are not configured here.",
                          "The configured DNS servers and the controls may be failing at the same time (unlikely)."],
                nextSteps: DnsBlocked);
        }

        // Confidence rises to High only when the control resolvers answered. That shows DNS
        // traffic reaches the internet, so the fault lies with the configured servers.
        Confidence confidence = f.ControlWorks ? Confidence.High : Confidence.Medium;

        run.Findings.Add(Finding("dns-configured-servers-not-answering", FindingSeverity.Problem, ProblemArea.Dns, EvidenceBasis.Measured, confidence,
            "The configured DNS servers do not work",
            $"The configured DNS servers ({serverList}) did not resolve the test names, and neither did Windows. " +
            Reachability,
            [.. allNames, .. observations]));

        // Each public server address is compared with the gateway of every plan in run.Plans, not
        // just the primary plan. One match is enough to name the router as the DNS server.
        bool serverIsGateway = publicServers.Any(s => run.Plans.Values.Any(p => p.Gateway is { } gw && gw.Equals(s.Server)));

        // The details cover three cases: no extra detail when the controls worked, possible
        // filtering when the controls were tested but did not all succeed, and a warning that
        // blocking cannot be ruled out when no control was run.
        IEnumerable<string> details = f.ControlWorks
            ? []
            : f.ControlTested
                ? ["DNS traffic may be filtered by the network."]
                : ["Without a control comparison, a network that blocks DNS cannot be ruled out."];

        // The closing verdict appends a control sentence only when the controls worked and a
        // router sentence only when a server is a gateway. The next steps switch from DnsServers
        // to DnsRouter in that same gateway case.
        return Verdict(VerdictOutcome.Failing, VerdictKind.DnsFailure, ProblemArea.Dns, confidence,
            "The internet works, but your DNS servers are not answering, so websites cannot be found by name.",
            $"The configured DNS servers ({serverList}) did not resolve any test name. {Reachability}" +
            (f.ControlWorks ? " As a control, public resolvers answered the same query, so DNS traffic itself reaches the internet." : string.Empty) +
            (serverIsGateway ? " The DNS server is the router itself, whose DNS service is often what has stopped." : string.Empty),
            findings: ["dns-configured-servers-not-answering", .. ControlFinding(f)],
            alternatives: details,
            nextSteps: serverIsGateway ? DnsRouter : DnsServers);
    }
}

/*
 * Turns the facts and findings gathered in a DiagnosticRun into a single Verdict by walking a
 * fixed chain of checks and returning at the first one that applies. Decide checks the adapters
 * first, then the selected adapter, the available plans and permission to probe public endpoints.
 * After that come captive-portal signs and proxy explanations for failed internet probes, then
 * family outages, DNS, web and degradations, before the run is called healthy. Many branches add a
 * Finding to run.Findings and then build a verdict whose evidence names that finding's code, so
 * the two strings must match. Findings already in the list, such as "proxy-failing" or
 * "address-conflict", steer later branches.
 */
using NetDoctor.Contracts;
using NetDoctor.Core.Engine;
using NetDoctor.Core.Stages;

namespace NetDoctor.Core.Analysis;

/// <summary>
/// General mode. The logic is a single chain of answers,
/// one answer per question, and where the evidence is weak the scope is broader rather than the wording louder.
/// </summary>
internal static partial class GeneralAnalyzer
{
    /// <summary>
    /// The order of the checks is the priority: a more basic failure found earlier hides anything a
    /// later check would say. For example, if adapters exist but none is connected, the result is
    /// NotConnected even when internet facts exist.
    /// </summary>
    public static Verdict Decide(DiagnosticRun run)
    {
        // Only the adapters that ConfigurationStages.Relevant keeps from the inventory are judged.
        // The connected subset is passed to the helpers, which use it to name the adapters that
        // were not tested in place of the selected one.
        var adapters = ConfigurationStages.Relevant(run.Inventory).ToArray();
        var connected = adapters.Where(a => a.Status == AdapterStatus.Connected).ToArray();

        // An empty relevant set gives a certain NoAdapter verdict. The finding is added first, so
        // the verdict's evidence "adapters-none" refers to an entry in run.Findings.
        if (adapters.Length == 0)
        {
            run.Findings.Add(VerdictBuilder.Finding("adapters-none", FindingSeverity.Problem, ProblemArea.ThisDevice, 
                EvidenceBasis.Measured, Confidence.High, "No network adapter", 
                "Windows reports no enabled network adapter that can carry traffic.", ["adapters"]));
            return VerdictBuilder.Verdict(VerdictOutcome.Failing, VerdictKind.NoNetworkAdapter, ProblemArea.ThisDevice, Confidence.High,
                headline: "This computer has no working network adapter.",
                explanation: "Windows reports no enabled Ethernet, Wi-Fi or other network adapter that can carry traffic. Disabled adapters and adapters without a working driver do not appear.",
                findings: ["adapters-none"], alternatives: [], nextSteps: NextSteps.NoAdapter);
        }

        // A selected adapter that is up without IP configuration of its own overrides every aggregate conclusion:
        // no probe can be bound to it.
        var selected = run.BoundAdapter;
        // Status NotConfiguredForIp (up without IP) is not Connected. This check runs before the connected count,
        // so a selected adapter without IP yields an inconclusive verdict even when no adapter is
        // connected.
        if (selected?.Status == AdapterStatus.NotConfiguredForIp)
            return SelectedNotConfiguredForIp(selected, connected);
        if (connected.Length == 0)
        {
            // Wi-Fi and Ethernet presence are read from all relevant adapters, since none is
            // connected at this point, and they choose which next steps are offered.
            var hasWifi = adapters.Any(a => a.Kind == AdapterKind.Wireless);
            var hasEthernet = adapters.Any(a => a.Kind == AdapterKind.Ethernet);
            run.Findings.Add(VerdictBuilder.Finding("adapters-none-connected", FindingSeverity.Problem, ProblemArea.LocalNetwork,
                EvidenceBasis.Measured, Confidence.High, "Not connected",
                "None of the adapters (" + Text.List(adapters.Select(ConfigurationStages.Describe)) + ") has a connected link.",
                ["adapters"]));
            // The explanation names every relevant adapter together with its reported status.
            return VerdictBuilder.Verdict(VerdictOutcome.Failing, VerdictKind.NotConnected, ProblemArea.LocalNetwork, Confidence.High,
                headline: "This computer is not connected to any network.",
                explanation: "Windows reports no connected link on any adapter: "
                             + Text.List(adapters.Select(a => ConfigurationStages.Describe(a) + " is " + Status(a.Status))) + ".",
                findings: ["adapters-none-connected"], alternatives: [], nextSteps: NextSteps.NotConnected(hasWifi, hasEthernet));
        }

        // A selected adapter that is not connected is not carrying traffic either. Without this branch the other
        // aggregates could still pass through the other connected adapters, while this run measured nothing
        // through the selected one. Explicit selection means the selected adapter is the diagnosis.
        if (run.BoundAdapter is { } bound && bound.Status != AdapterStatus.Connected)
            return SelectedNotConnected(run, bound, connected);

        // No available plan means there is no usable path for either family. NoPath then explains
        // which prerequisite is absent.
        if (!run.AvailablePlans.Any())
            return NoPath(run);

        // Public endpoints were not permitted: judge only what is known, never internet access.
        if (!run.PublicAllowed)
            return LocalOnly(run);

        // Alternate internet facts are set aside, so only the primary ones decide. internetTested
        // is true whenever at least one such fact exists, whatever its result. internetReached is
        // true only when one of them reached an endpoint, so the pair separates tested-and-failed
        // from never tested.
        var internet = run.Facts.Internet.Where(f => !f.Alternate).ToArray();
        var internetTested = internet.Length > 0;
        var internetReached = internet.Any(f => f.AnyReached);
        var webWorks = run.Facts.Web.Any(w => w.System.Outcome == HttpOutcome.Expected);
        // Only checks whose purpose is SecureWeb count here. One reachable SecureWeb check rules
        // out the captive portal verdict below.
        var secureWebWorked = run.Facts.Web.Any(w => w.Check.Purpose == HttpCheckPurpose.SecureWeb
                                                   && w.System.Outcome == HttpOutcome.Expected);
        // The proxy-failing finding must already be in run.Findings at this point. If it is
        // present, it also vetoes the captive portal verdict.
        var proxyFailing = run.Findings.Any(f => f.Code == "proxy-failing");

        var captive = CaptiveEvidence.From(run);
        // A captive portal needs no SecureWeb success and no failing proxy. After that it needs
        // either two or more signs, or a strong HTTP sign when web checks ran and none was
        // reachable. Example: Strength 1, StrongHttp true and three web results that all failed
        // give a captive verdict, but the same with one reachable web result does not.
        if (!secureWebWorked && !proxyFailing
            && (captive.Strength >= 2 || (captive.StrongHttp && run.Facts.Web.Count > 0 && !webWorks)))
            return CaptivePortal(run, captive);

        // At this point the internet was tested and no endpoint was reached. Each proxy
        // explanation below requires that no web check was reachable. They are tried in a fixed
        // order: authentication challenge, unevaluated script, withheld script sign-in, then
        // script resolutions that could not be downloaded, run or signed in to.
        if (internetTested && !internetReached)
        {
            // A proxy can be the reason nothing worked: either it needs credentials, which the ordinary
            // web probes cannot carry, or the Windows proxy settings answer every request the same way.
            if (!webWorks)
            {
                var challenged = ProxyChallenged(run);
                if (challenged is not null) return ProxyAuthentication(run, challenged);
            }

            if (!webWorks && run.Facts.Proxy.ScriptNotEvaluated)
                return ProxyNotEvaluated(run, "Connections to public endpoints by IP address failed, and so did the web checks made without a proxy.");

            // The two script branches are taken only when PathGatewaysDown reports false, so a
            // gateway outage on the path is not blamed on the proxy script.
            if (!webWorks && !PathGatewaysDown(run) && run.Facts.Proxy.ScriptSignInWithheld)
                return ScriptSignInWithheld(run, "Connections to public endpoints by IP address failed, and so did the web checks made without the proxy configuration.");

            if (!webWorks && !PathGatewaysDown(run)
                && run.Facts.Proxy.Resolutions.Any(r => r.Outcome is ProxyResolutionOutcome.ScriptDownloadFailed
                                                        or ProxyResolutionOutcome.ScriptFailed or ProxyResolutionOutcome.ScriptSignInRefused))
                return ScriptUnavailable(run, "Connections to public endpoints by IP address failed, and so did the web checks made without the proxy configuration.");

            // No internet despite connectivity - the deepest valid answer. A working web connection
            // through a proxy does not change it: only what the proxy carries is reachable.
            if (!webWorks) return Hedged(run, NoInternet(run));
            // The web works although direct probes failed, so browsing is possible and the outcome
            // is reported as degraded rather than as a failure.
            return ProxyOnly(run);
        }

        // Without network connectivity there is no internet at all. The internet fact holds only results
        // measured while public testing was permitted: results of an earlier permitted run cannot establish
        // that the connection is up now.
        if (!internetTested)
            return Unfinished(run, "The internet connection itself was not tested.");

        // From here on, internet probes reached something. The remaining checks go from a whole
        // address family being down, to DNS, to the web, and each returns null when it has nothing
        // to report. Only the web verdict passes through Hedged.
        var familyDown = FamilyOutage(run);
        if (familyDown is not null) return familyDown;

        var dns = DnsVerdict(run);
        if (dns is not null) return dns;

        var web = WebVerdict(run);
        if (web is not null) return Hedged(run, web);

        // Healthy is reached only when Degradations also returns null.
        return Degradations(run) ?? Healthy(run);
    }

    /// <summary>A selected adapter that exists but is down: name it, measure nothing through it, keep the rest visible.</summary>
    private static Verdict SelectedNotConnected(DiagnosticRun run, NetworkAdapter bound, NetworkAdapter[] connected)
    {
        // The subject names the adapter as Wi-Fi only for the Wireless kind. Every other kind is
        // called just an adapter.
        var name = Text.Name(bound);
        var subject = bound.Kind == AdapterKind.Wireless ? $"Wi-Fi adapter {name}" : $"adapter {name}";
        // Each status chooses three things: the user-facing observation, the meaning reused in
        // both the finding and the explanation, and the finding title. Disconnected and any
        // unrecognised status share one title, while NotPresent gets its own.
        var (observation, meaning, title) = bound.Status switch
        {
            AdapterStatus.Disconnected => (
                $"The selected {subject} is not connected to a network, so it could not be tested.",
                $"Windows reports {ConfigurationStages.Describe(bound)} as disconnected, so it has no link to carry traffic",
                "Selected adapter not connected"),
            AdapterStatus.Disabled => (
                $"The selected {subject} is not available, so it could not be tested.",
                $"Windows reports the device of {ConfigurationStages.Describe(bound)} as not present: the adapter may be disabled, or its hardware or driver may be unavailable. It cannot carry traffic",
                "Selected adapter not available"),
            _ => (
                $"The selected {subject} is not reported as connected, so it could not be tested.",
                $"Windows reports {ConfigurationStages.Describe(bound)} in a state NetDoctor does not interpret, not as connected, so it is not known to have a link that carries traffic",
                "Selected adapter not connected"),
        };

        // The problem area is LocalNetwork for a disconnected link and ThisDevice for every other status,
        // in both the finding and the verdict. The meaning carries no final period, so the finding
        // adds one and the verdict appends its own clause.
        run.Findings.Add(VerdictBuilder.Finding("adapter-selected-not-connected", FindingSeverity.Problem,
            bound.Status == AdapterStatus.Disconnected ? ProblemArea.LocalNetwork : ProblemArea.ThisDevice,
            EvidenceBasis.Measured, Confidence.High, title, meaning + ".", ["adapters"]));

        return VerdictBuilder.Verdict(VerdictOutcome.Failing, VerdictKind.NotConnected,
            bound.Status == AdapterStatus.Disconnected ? ProblemArea.LocalNetwork : ProblemArea.ThisDevice, Confidence.High,
            headline: observation,
            explanation: meaning + ", and NetDoctor sent no probes through it."
                         + NotTestedInItsPlace(name, connected),
            findings: ["adapter-selected-not-connected"], alternatives: [], nextSteps: NextSteps.SelectedNotConnected(bound));
    }

    /// <summary>A selected adapter Windows runs without IP configuration of its own, typically shared with a virtual switch.</summary>
    private static Verdict SelectedNotConfiguredForIp(NetworkAdapter bound, NetworkAdapter[] connected)
    {
        var name = Text.Name(bound);
        // Only connected adapters of the VirtualSwitch kind are offered as the likely carrier of
        // its traffic. When there are none, the hint is the empty string and the sentence is left
        // out.
        var candidates = connected.Where(a => a.Kind == AdapterKind.VirtualSwitch).ToArray();
        var switchHint = candidates.Length == 0 ? string.Empty
            : $" A connected virtual switch adapter ({Text.Either(candidates.Select(a => Text.Name(a)))}) may be the one carrying its traffic.";
        // The verdict is inconclusive rather than a problem, because an adapter that is Up without
        // IP can be normal. Unlike the other early exits, this method has no access to the run and
        // adds nothing to run.Findings.
        return VerdictBuilder.Verdict(VerdictOutcome.Inconclusive, VerdictKind.Inconclusive, ProblemArea.Unknown, Confidence.Low,
            headline: $"The selected adapter {name} has no IP configuration of its own, so it could not be tested.",
            explanation: $"Windows reports {ConfigurationStages.Describe(bound)} as up but not configured for IP. This is normal when it is shared with a Hyper-V or other virtual switch, whose virtual adapter then carries its traffic; its link itself may be working."
                         + switchHint + " Probes cannot be bound to an adapter without IP, so NetDoctor sent none through it."
                         + NotTestedInItsPlace(name, connected),
            findings: ["adapter-not-configured-for-ip"],
            alternatives: ["If " + name + " is not shared with a virtual switch, IPv4 and IPv6 may have been turned off in its properties."],
            nextSteps: NextSteps.SelectedNotConfiguredForIp(bound, candidates));
    }

    /// <summary>
    /// The summary names every connected adapter, so the failure states that the others were not substituted.
    /// Without this a user has to infer the not-tested claim from missing evidence. System-wide facts in the
    /// same run (resolver results, proxy settings) are not directed through an adapter, and the sentence says so.
    /// </summary>
    private static string NotTestedInItsPlace(string name, NetworkAdapter[] connected)
        => connected.Length == 0 ? " No other adapter is connected."
            : $" Other adapters are connected ({Text.List(connected.Select(ConfigurationStages.Describe))}), but they were not tested in its place, and results from the Windows resolver or proxy settings are system-wide: they do not show that {name} works.";

    /// <summary>A default route exists for neither family (or no address either). States the route fact verbatim.</summary>
    private static Verdict NoPath(DiagnosticRun run)
    {
        // plans takes every plan in run.Plans, not only the available ones, so their statuses can
        // explain why none was available. routeFacts joins each path's explanation with single
        // spaces and is quoted as it stands.
        var plans = run.Plans.Values.ToArray();
        var routeFacts = string.Join(" ", run.Paths.Select(p => p.Explanation));
        // An address conflict found earlier takes precedence over every plan status, and its
        // explanation is reused verbatim.
        var duplicate = run.Findings.FirstOrDefault(f => f.Code == "address-conflict");
        if (duplicate is not null)
            return VerdictBuilder.Verdict(VerdictOutcome.Failing, VerdictKind.AddressConflict, ProblemArea.LocalNetwork, Confidence.High,
                headline: "Another device on the network uses this computer's IP address.",
                explanation: duplicate.Explanation, findings: [duplicate.Code], alternatives: [], nextSteps: NextSteps.AddressConflict);

        // A usable plan needs a gateway, a preferred address and the family's Windows configuration.
        // Missing one can leave others available, so no-route-and-no-address is not correct here.
        if (plans.Any(p => p.Status == PathStatus.NoUsableAddress))
        {
            // A specific DHCP-no-answer or link-local finding supplies the explanation when one is
            // present. Otherwise the route facts are quoted and the evidence list stays empty.
            var missing = run.Findings.FirstOrDefault(f => f.Code is "address-dhcp-no-answer" or "address-link-local-only");
            var observation = missing?.Explanation ?? ("The connected adapter has no usable address: " + routeFacts);
            return VerdictBuilder.Verdict(VerdictOutcome.Failing, VerdictKind.NoValidAddress, ProblemArea.LocalNetwork, Confidence.High,
                headline: "The network connection has no valid IP address, so nothing beyond this computer can be reached.",
                explanation: observation,
                findings: missing is null ? Array.Empty<string>() : new[] { missing.Code },
                alternatives: ["A captive network or a router that limits the number of devices can also withhold addresses."],
                nextSteps: NextSteps.NoAddress);
        }
        // This is checked only after no plan lacks a usable address, so a plan that has an address
        // but no gateway yields NoGateway. If neither status is present, the fallthrough reports
        // that no IP family is enabled.
        if (plans.Any(p => p.Status == PathStatus.NoDefaultRoute))
        {
            run.Findings.Add(VerdictBuilder.Finding("path-no-default-route", FindingSeverity.Problem, ProblemArea.LocalNetwork,
                EvidenceBasis.Measured, Confidence.High, "No default gateway",
                "There is no route to the internet: " + routeFacts, ["path"]));
            return VerdictBuilder.Verdict(VerdictOutcome.Failing, VerdictKind.NoDefaultGateway, ProblemArea.LocalNetwork, Confidence.High,
                "The network connection has no default gateway, so the internet is out of reach.",
                "The adapter has an address but no default gateway, so Windows has no route for traffic beyond the local network. "
                + routeFacts,
                findings: ["path-no-default-route"],
                alternatives: ["This is normal for a network that is intentionally isolated (for example a direct cable to another computer)."],
                nextSteps: NextSteps.NoGateway);
        }

        // Neither IP family is enabled on the connected adapters.
        return VerdictBuilder.Verdict(VerdictOutcome.Failing, VerdictKind.NoValidAddress, ProblemArea.ThisDevice, Confidence.High,
            "The connected adapter has no IP configuration.",
            "Neither IPv4 nor IPv6 is enabled on the connected adapters. " + routeFacts,
            findings: [], alternatives: [], nextSteps: NextSteps.NoAddress);
    }

    /// <summary>Public endpoints were not permitted: the verdict covers only what was measured, never internet access.</summary>
    private static Verdict LocalOnly(DiagnosticRun run)
    {
        // Only primary gateways count here. If every one of them was unreachable, that is certain
        // enough to report without public probes. An empty list never triggers this branch.
        var gateways = run.Facts.Gateways.Where(g => !g.Alternate).ToArray();
        if (gateways.Length > 0 && gateways.All(g => g.State == GatewayState.Unreachable))
            return GatewayDown(run, gateways, Confidence.High);
        var dns = run.Facts.Dns;
        var onlyScope = "Only the local network and the configured DNS servers were tested, "
                        + "because probes to public endpoints were not permitted.";
        // The ONLY thing this run could have proven without permission already failed, so the hedge does NOT
        // resolve into a success: calling the silence confirmation would report "the local network works"
        // while facts already recorded say it does not.
        if (dns.SystemFailedEntirely)
            return VerdictBuilder.Verdict(VerdictOutcome.Inconclusive, VerdictKind.Inconclusive, ProblemArea.Unknown, Confidence.Low,
                headline: "Names do not resolve, but without testing the internet the cause cannot be located.",
                explanation: "The Windows resolver could not resolve the test names. " + onlyScope
                             + " A DNS failure and a general internet outage look the same from here.",
                findings: [], alternatives: new[] { "The configured DNS servers are not working.", "The internet connection is down, so no DNS server can be reached." },
                nextSteps: ["Run the diagnosis again with public endpoints permitted to tell these apart."]);
        // The gateway clause takes one of three forms: nothing when there are no gateways,
        // "responded" only when every gateway is Responding, and the "did not answer" wording
        // otherwise. Example: one Responding and one Unreachable gateway gives the third form. The
        // name clause is added only when dns.SystemWorks.
        return VerdictBuilder.Verdict(VerdictOutcome.Inconclusive, VerdictKind.Inconclusive, ProblemArea.Unknown, Confidence.Medium,
            headline: "The local network works; the internet was not tested.",
            explanation: onlyScope + " The adapter and its address are in order"
                         + (gateways.Length == 0 ? string.Empty
                             : gateways.All(g => g.State == GatewayState.Responding) ? ", the gateway responded"
                                 : ", the gateway did not answer probes (many routers ignore them)")
                         + (dns.SystemWorks ? ", and names resolved" : string.Empty) + ".",
            findings: [], alternatives: [], nextSteps: ["Run the diagnosis again with public endpoints permitted for a complete answer."]);
    }

    /// <summary>Signs of a captive portal, stated in direct HTTP terms, with the limit attached.</summary>
    private static Verdict CaptivePortal(DiagnosticRun run, CaptiveEvidence captive)
    {
        // The finding is Certain at two or more signs and Probable otherwise. The verdict below is
        // stricter: it is Certain only with two or more signs, a strong HTTP sign and no proxy in
        // the path. Example: Strength 3 seen through a proxy gives a Certain finding but a
        // Probable verdict.
        run.Findings.Add(VerdictBuilder.Finding("captive-portal", FindingSeverity.Problem, ProblemArea.CaptivePortal,
            EvidenceBasis.Measured, captive.Strength >= 2 ? Confidence.High : Confidence.Medium,
            "Captive portal",
            "Signs of a captive portal: " + Text.List(captive.Signs) + ".", captive.EvidenceIds));
        // The limits follow a set order. The proxy caveat wins first, then no caveat at two or
        // more signs, and otherwise the web-filter caveat.
        return VerdictBuilder.Verdict(VerdictOutcome.Failing, VerdictKind.CaptivePortal, ProblemArea.CaptivePortal,
            captive.Strength >= 2 && captive.StrongHttp && !captive.ThroughProxy ? Confidence.High : Confidence.Medium,
            headline: "This network requires you to sign in or accept terms before it gives internet access.",
            explanation: "Web traffic is being intercepted: " + Text.List(captive.Signs)
                         + ". This is how hotel, airport, café and guest networks show their sign-in page.",
            findings: ["captive-portal"],
            alternatives: captive.ThroughProxy ? new[] { "A company proxy or web filter may be answering instead of a captive portal." }
                   : captive.Strength >= 2 ? Array.Empty<string>()
                   : new[] { "A web filter or an intercepting proxy on the network can produce the same sign." },
            nextSteps: NextSteps.CaptivePortal);
    }

    /// <summary>Only web traffic reaches the internet - the answer is bounded, not alarmed.</summary>
    private static Verdict ProxyOnly(DiagnosticRun run)
    {
        // The evidence gathers ids from all internet facts, alternates included, and from every
        // system web result, whether it was reachable or not.
        var evidence = run.Facts.Internet.SelectMany(f => f.EvidenceIds)
            .Concat(run.Facts.Web.Select(w => w.System.Id)).ToArray();
        // If no reachable web result went through a proxy, the web success was direct. In that
        // case the reference endpoints are treated as blocked rather than the proxy, with
        // Inconclusive confidence. Otherwise the proxy is the likely gate and the confidence is
        // Probable.
        if (!run.Facts.Web.Any(w => w.System.Outcome == HttpOutcome.Expected && w.System.ProxyUsed is not null))
        {
            run.Findings.Add(VerdictBuilder.Finding("reference-endpoints-blocked", FindingSeverity.Warning, ProblemArea.Unknown,
                EvidenceBasis.Measured, Confidence.Low, "Web works, but the reference endpoints could not be reached",
                "Web requests succeeded directly, but connections to the public reference endpoints by IP address did not. The network may block those particular addresses, or allow only web traffic.",
                evidence));
            return VerdictBuilder.Verdict(VerdictOutcome.Degraded, VerdictKind.ProxyFailure, ProblemArea.Unknown, Confidence.Low,
                headline: "Websites work, but connections to the reference endpoints by IP address failed.",
                explanation: "Web requests reached their servers, but direct connections to public reference endpoints "
                             + "by IP address did not. Browsing should work; other programs may or may not connect, "
                             + "depending on what the network blocks.",
                findings: ["reference-endpoints-blocked"],
                alternatives: new[]
                {
                    "The network may block these particular public addresses (some networks block public DNS providers).",
                    "The network may allow only web traffic, which would affect games and other programs.",
                },
                nextSteps: NextSteps.ProxyOnly);
        }
        run.Findings.Add(VerdictBuilder.Finding("direct-connections-blocked", FindingSeverity.Warning, ProblemArea.Proxy,
            EvidenceBasis.Measured, Confidence.Medium, "Only proxied web traffic reaches the internet",
            "Web requests through the proxy succeeded, but direct connections to the reference endpoints did not. Company and school networks often allow only web traffic through their proxy or firewall.",
            evidence));
        return VerdictBuilder.Verdict(VerdictOutcome.Degraded, VerdictKind.ProxyFailure, ProblemArea.Proxy, Confidence.Medium,
            headline: "Websites work through the proxy, but direct internet connections are blocked.",
            explanation: "Web requests reached their servers through the proxy, but direct connections to public "
                         + "endpoints by IP address did not. Browsing should work; programs that do not use the web "
                         + "proxy, such as games and some apps, may not connect.",
            findings: ["direct-connections-blocked"],
            alternatives: ["The reference endpoints may be blocked specifically, while other direct connections work."],
            nextSteps: NextSteps.ProxyOnly);
    }

    /// <summary>Proxy answers that demand authentication, which ordinary programs cannot carry.</summary>
    private static WebResult[]? ProxyChallenged(DiagnosticRun run)
    {
        // Returns null rather than an empty array, so the caller can test it with "is not null". A
        // non-null result always has at least one entry.
        var challenged = run.Facts.Web.Where(w => w.ProxyAuthenticationRequired).ToArray();
        return challenged.Length == 0 ? null : challenged;
    }
}

/*
 * Turns the collected facts of a diagnostic run into the final verdict for proxy sign-in,
 * proxy-script, internet-wide and IPv4-only failures. Most builders add one or more findings to
 * run.Findings through VerdictBuilder.Finding and then return a Verdict that names those findings
 * by id, so the id strings in each pair must match. NoInternet and FamilyOutage read the
 * non-alternate internet and gateway facts against the primary or IPv4 route plan, while the proxy
 * builders read run.Facts.Proxy. Hedged can be applied afterwards to soften a verdict when
 * automatic proxy detection was skipped. Each builder leaves the run's facts unchanged and only
 * appends findings.
 */
using NetDoctor.Contracts;
using NetDoctor.Core.Engine;
using NetDoctor.Core.Stages;

namespace NetDoctor.Core.Analysis;

/// <summary>
/// Understanding of the findings that concern the route and the whole internet: which gateways answered,
/// whether security software blocks internet connections, whether an alternate adapter works
/// although Windows routes traffic elsewhere, and whether the internet is out over a whole protocol family.
/// </summary>
internal static partial class GeneralAnalyzer
{
    /// <summary>
    /// Chooses one of three explanations for web checks answered with status 407: sign-in was
    /// offered and refused, every challenging proxy was trusted but asked for a method NetDoctor
    /// does not answer, or at least one proxy was not trusted, so no sign-in was offered. Only the
    /// first is Failing; the other two are Inconclusive because web access through the proxy
    /// was never really tried. With an empty array, Any gives false and All gives true, so the
    /// second wording is chosen with the generic name "The proxy".
    /// </summary>
    private static Verdict ProxyAuthentication(DiagnosticRun run, WebResult[] challenged)
    {
        // One web check that offered credentials is enough to take the "refused" branch, even if
        // other checks offered none.
        bool credentialsOffered = challenged.Any(w => w.CredentialsOffered);
        // Every challenging proxy must be trusted; a single untrusted one sends the text to the
        // "not offered" wording.
        bool signInSupported = challenged.All(w => w.ProxyTrusted);
        // Null proxy names are dropped and the rest are de-duplicated without regard to case, so
        // "a:8080" and "A:8080" give a single name; each is passed through DisplayText.Escape
        // before it goes into user-facing text.
        string[] names = challenged.Select(w => w.System.ProxyUsed)
            .OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(p => DisplayText.Escape(p, 120)).ToArray();
        // When no check recorded a proxy name, the sentences start with the bare "The proxy";
        // otherwise the names are joined into one phrase, for example "The proxy a:8080".
        string proxies = names.Length == 0 ? "The proxy" : "The proxy " + Text.List(names);

        // The finding is added before the verdict is built, and every challenged check's Id
        // becomes evidence, including checks with no proxy name.
        run.Findings.Add(VerdictBuilder.Finding(
            code: "proxy-authentication-required",
            severity: FindingSeverity.Problem,
            area: ProblemArea.Proxy,
            basis: EvidenceBasis.Measured,
            confidence: Confidence.Medium,
            title: "The proxy asks for sign-in",
            explanation: credentialsOffered
                ? $"{proxies} answered the web checks with a demand for sign-in (status 407) and did not accept the sign-in NetDoctor offered."
                : signInSupported
                    ? $"{proxies} answered the web checks with a demand for sign-in (status 407) by a method NetDoctor does not answer. NetDoctor offers only your Windows sign-in (Negotiate, NTLM or Kerberos), or a user name set in a proxy environment variable."
                    : $"{proxies} answered the web checks with a demand for sign-in (status 407). NetDoctor offers your Windows sign-in only to a proxy you configured yourself (a manual proxy, a proxy environment variable, or one chosen by a configuration script you set while automatic detection is off), so it did not sign in to this one.",
            evidence: challenged.Select(w => w.System.Id)));

        // The same three-way choice as the finding explanation above is repeated here, so both
        // texts must be changed together to stay consistent; all three verdicts reference the
        // single finding added above.
        return credentialsOffered
            ? VerdictBuilder.Verdict(
                outcome: VerdictOutcome.Failing,
                kind: VerdictKind.ProxyFailure,
                area: ProblemArea.Proxy,
                confidence: Confidence.Low,
                headline: "The proxy does not accept your sign-in, so websites cannot be reached through it.",
                explanation: $"{proxies} is reachable and answered, so the network up to it works, but it asked for sign-in (status 407) and refused the sign-in NetDoctor offered (your Windows sign-in, or the user name set for the proxy).",
                findings: new[] { "proxy-authentication-required" },
                alternatives: new[]
                {
                    "Your account may not be allowed to use this proxy.",
                    "The proxy may require another sign-in method, such as a user name and password.",
                },
                nextSteps: NextSteps.ProxyAuthentication)
            : signInSupported
                ? VerdictBuilder.Verdict(
                    outcome: VerdictOutcome.Inconclusive,
                    kind: VerdictKind.ProxyFailure,
                    area: ProblemArea.Proxy,
                    confidence: Confidence.Low,
                    headline: "The proxy asks for sign-in, so web access through it was not tested.",
                    explanation: $"{proxies} is reachable and answered, so the network up to it works, but it asked for sign-in (status 407) by a method NetDoctor does not answer, such as a user name and password. Programs that sign in to the proxy may still reach websites.",
                    findings: new[] { "proxy-authentication-required" },
                    alternatives: new[] { "The proxy may accept your Windows sign-in only from programs it knows." },
                    nextSteps: NextSteps.ProxyAuthentication)
                : VerdictBuilder.Verdict(
                    outcome: VerdictOutcome.Inconclusive,
                    kind: VerdictKind.ProxyFailure,
                    area: ProblemArea.Proxy,
                    confidence: Confidence.Low,
                    headline: "The proxy asks for sign-in, so web access through it was not tested.",
                    explanation: $"{proxies} is reachable and answered, so the network up to it works, but it asked for sign-in (status 407). NetDoctor did not offer your Windows sign-in to it, because only a proxy you configured yourself receives it. Programs that sign in to the proxy may still reach websites.",
                    findings: new[] { "proxy-authentication-required" },
                    alternatives: new[] { "A proxy announced by automatic detection may not be the one your organisation intends." },
                    nextSteps: NextSteps.ProxyAuthentication);
    }

    /// <summary>
    /// Builds the verdict used when the proxy settings name a configuration script that was not
    /// evaluated while traffic went through the tunnel. The observed sentence from the caller comes
    /// first, and the tunnel's display name comes from NetworkStages.TunnelName. No finding is
    /// added and the findings list is empty, and the action confidence is Unknown because the
    /// script could not be read at all.
    /// </summary>
    private static Verdict ProxyNotEvaluated(DiagnosticRun run, string observed) => VerdictBuilder.Verdict(
        outcome: VerdictOutcome.Inconclusive,
        kind: VerdictKind.ProxyFailure,
        area: ProblemArea.Proxy,
        confidence: Confidence.Low,
        headline: "Web access could not be tested without your automatic proxy configuration.",
        explanation: observed + " Your proxy settings name a configuration script, which NetDoctor does not "
            + "evaluate while internet traffic goes through " + NetworkStages.TunnelName(run)
            + ", because Windows would download it by its own routing. On a network that allows web access "
            + "only through the proxy that script chooses, a working connection looks like this from here.",
        alternatives: new[]
        {
            "The connection through the tunnel may not be working.",
            "Web access on this network may require the proxy the script chooses.",
        },
        nextSteps: NextSteps.ProxyNotEvaluated,
        findings: Array.Empty<string>());

    /// <summary>
    /// Covers a proxy-script server that asked for sign-in where NetDoctor withheld credentials. It
    /// adds a finding whose evidence is every proxy resolution with the ScriptSignInWithheld
    /// outcome, then returns an Inconclusive verdict that refers to that finding by id.
    /// </summary>
    private static Verdict ScriptSignInWithheld(DiagnosticRun run, string observed)
    {
        // If no resolution has this outcome, the finding is still added, just with no evidence
        // ids.
        var refused = run.Facts.Proxy.Resolutions
            .Where(r => r.Outcome == ProxyResolutionOutcome.ScriptSignInWithheld).ToArray();
        run.Findings.Add(VerdictBuilder.Finding(
            code: "proxy-script-authentication-required",
            severity: FindingSeverity.Problem,
            area: ProblemArea.Proxy,
            basis: EvidenceBasis.Measured,
            confidence: Confidence.Medium,
            title: "The proxy configuration asks for sign-in",
            explanation: "The server of the proxy auto-configuration script asked for sign-in. NetDoctor gives "
                         + "your Windows sign-in only to the server of a script you named while automatic "
                         + "detection is off, so it did not sign in and did not evaluate the configuration.",
            evidence: refused.Select(r => r.Id)));
        // Inconclusive rather than Failing: the web checks ran without the script's proxy, so
        // their failure may only reflect a network that requires that proxy.
        return VerdictBuilder.Verdict(
            outcome: VerdictOutcome.Inconclusive,
            kind: VerdictKind.ProxyFailure,
            area: ProblemArea.Proxy,
            confidence: Confidence.Low,
            headline: "Web access could not be tested: the proxy configuration asks for sign-in.",
            explanation: observed + " The server of your automatic proxy configuration asked for sign-in, which "
                         + "NetDoctor does not give to a configuration found by automatic detection, so "
                         + "the web checks went without the proxy it would choose. On a network that "
                         + "allows web access only through that proxy, a working connection looks like "
                         + "this from here. Programs that sign in to the configuration server may still "
                         + "reach websites.",
            findings: new[] { "proxy-script-authentication-required" },
            alternatives: new[]
            {
                "The connection to the internet may not be working.",
                "A configuration server found by automatic detection may not be the one your organisation "
                    + "intends.",
            },
            nextSteps: NextSteps.ProxyAuthentication);
    }

    /// <summary>
    /// True only when at least one non-alternate gateway exists and all of them are Unreachable;
    /// with no gateways it is false, so an empty list never counts as "down".
    /// </summary>
    private static bool PathGatewaysDown(DiagnosticRun run)
    {
        // Alternate gateways belong to adapters Windows does not route internet traffic through,
        // so they are left out.
        var gateways = run.Facts.Gateways.Where(g => !g.Alternate).ToArray();
        return gateways.Length != 0 && gateways.All(g => g.State == GatewayState.Unreachable);
    }

    /// <summary>
    /// Reports a proxy script that failed while the web checks also failed. ScriptSignInRefused
    /// switches the headline and the middle clause between a refused Windows sign-in and a script
    /// that could not be downloaded or run. The rest of the sentence is shared, so the clause must
    /// read correctly before ", so the web checks went without the proxy".
    /// </summary>
    private static Verdict ScriptUnavailable(DiagnosticRun run, string observed)
    {
        // Unlike ScriptSignInWithheld, this path concerns a script the user named, where sign-in
        // was offered and refused, so the outcome is Failing.
        bool refused = run.Facts.Proxy.ScriptSignInRefused;
        return VerdictBuilder.Verdict(
        outcome: VerdictOutcome.Failing,
        kind: VerdictKind.ProxyFailure,
        area: ProblemArea.Proxy,
        confidence: Confidence.Low,
        headline: refused
            ? "The server of your proxy configuration script refuses your Windows sign-in, and websites could not be reached without it."
            : "Your proxy configuration script cannot be loaded, and websites could not be reached without it.",
        explanation: observed + " " + (refused
            ? "The server of the proxy auto-configuration script you named asked for sign-in and refused "
              + "your Windows sign-in"
            : "Windows could not download or run the configured proxy auto-configuration script")
            + ", so the web checks went without the proxy it would choose. On a network "
            + "that allows web access only through that proxy, this is why websites "
            + "cannot be reached.",
        findings: new[] { "proxy-script-failed" },
        alternatives: new[] { "The internet connection itself may not be working." },
        nextSteps: NextSteps.Proxy);
    }

    /// <summary>
    /// Automatic proxy detection is the only channel that says whether web access depends on a
    /// proxy, so a conclusion that could change once it has been read is worded to say so.
    /// </summary>
    private static Verdict Hedged(DiagnosticRun run, Verdict verdict)
    {
        // Returned unchanged unless automatic detection was skipped and the verdict is Failing
        // or Inconclusive; any other outcome is left alone even when detection was skipped.
        if (!(run.Facts.Proxy.AutomaticNotEvaluated
              && verdict.Outcome is VerdictOutcome.Failing or VerdictOutcome.Inconclusive))
            return verdict;
        // A with-expression gives a new Verdict, so the passed one is not altered. Likely drops to
        // Unknown while Possible and Unknown stay as they are, and one alternative naming the
        // tunnel is appended after the existing ones.
        return verdict with
        {
            Confidence = verdict.Confidence == Confidence.Medium ? Confidence.Low : verdict.Confidence,
            AlternativeExplanations = verdict.AlternativeExplanations.Concat(new[]
            {
                "Automatic proxy detection was not evaluated while internet traffic goes through "
                + NetworkStages.TunnelName(run) + "; if this network provides its proxy that way, "
                + "connections may need it.",
            }).ToArray(),
        };
    }

    /// <summary>
    /// Explains a run in which no reference endpoint was reached on the main route, checking causes
    /// in a fixed order and returning at the first that applies: local blocking, a working
    /// alternate adapter, a VPN route, all gateways unreachable, and finally a general internet
    /// failure. The order matters; moved after the VPN check, a working alternate adapter behind a
    /// VPN route would be reported as a dead VPN instead of a wrong route choice.
    /// </summary>
    private static Verdict NoInternet(DiagnosticRun run)
    {
        // Only non-alternate internet facts describe the route Windows actually uses; their
        // evidence ids back every finding below.
        var main = run.Facts.Internet.Where(f => !f.Alternate).ToArray();
        var barrierIds = main.SelectMany(f => f.EvidenceIds).ToArray();
        var gateways = run.Facts.Gateways.Where(g => !g.Alternate).ToArray();
        var plan = run.PrimaryPlan;
        // Lists the protocol families tested on the main route, for example "IPv4 and IPv6", for
        // the finding text at the end.
        string protocols = Text.List(main.Select(f => Text.Family(f.Family)));

        // A single locally blocked family is enough. Blocking happens before anything is sent, so
        // gateway or route results cannot explain the failure, and this returns first.
        if (main.Any(f => f.BlockedLocally))
        {
            return VerdictBuilder.Verdict(
                outcome: VerdictOutcome.Failing,
                kind: VerdictKind.InternetUnreachable,
                area: ProblemArea.ThisDevice,
                confidence: Confidence.Medium,
                headline: "This computer's firewall or security software is blocking internet connections.",
                explanation: "Windows refused to open connections to the internet because a firewall "
                             + "rule or security software on this computer blocked them, before "
                             + "anything was sent.",
                findings: new[] { "probes-blocked-locally" },
                alternatives: Array.Empty<string>(),
                nextSteps: NextSteps.BlockedLocally);
        }

        // The first alternate internet fact that reached anything shows another adapter has
        // internet access although Windows routes elsewhere.
        var reachable = run.Facts.Internet.FirstOrDefault(f => f.Alternate && f.AnyReached);
        if (reachable is not null)
        {
            run.Findings.Add(VerdictBuilder.Finding(
                code: "route-selection-wrong-adapter",
                severity: FindingSeverity.Problem,
                area: ProblemArea.ThisDevice,
                basis: EvidenceBasis.Measured,
                confidence: Confidence.Medium,
                title: "Traffic uses an adapter that does not work",
                explanation: $"Windows sends internet traffic through {Text.Name(plan.Adapter)}, where nothing could "
                             + $"be reached, while a test through {Text.Name(reachable.Adapter)} reached the internet.",
                evidence: barrierIds.Concat(reachable.EvidenceIds)));
            // The wording blames the lowest route metric, and the next steps are built from both
            // the chosen and the working adapter.
            return VerdictBuilder.Verdict(
                outcome: VerdictOutcome.Failing,
                kind: VerdictKind.RouteSelectionProblem,
                area: ProblemArea.ThisDevice,
                confidence: Confidence.Medium,
                headline: $"Windows sends internet traffic through {Text.Name(plan.Adapter)}, which has no internet " +
                          $"access, although {Text.Name(reachable.Adapter)} does.",
                explanation: $"The route through {Text.Name(plan.Adapter)} ({Text.Kind(plan.Adapter.Kind)}) has the lowest "
                             + $"metric, so Windows uses it, but no reference endpoint answered through it. Through "
                             + $"{Text.Name(reachable.Adapter)} ({Text.Kind(reachable.Adapter.Kind)}), the internet was reached.",
                findings: new[] { "route-selection-wrong-adapter" },
                alternatives: Array.Empty<string>(),
                nextSteps: NextSteps.RouteSelection(plan.Adapter, reachable.Adapter));
        }

        // A VPN primary route with no alternate internet success is treated as a tunnel carrying
        // no traffic.
        if (plan.ThroughVpn)
        {
            // A responding gateway on an alternate adapter shows the network under the VPN works,
            // which raises confidence from Possible to Likely and removes the "network beneath the
            // VPN" alternative.
            var gateway = run.Facts.Gateways.FirstOrDefault(
                g => g.Alternate && g.State == GatewayState.Responding);
            // Empty when no such gateway exists, so the explanations end straight after the
            // sentence about the VPN.
            string gatewayNote = gateway is null ? string.Empty
                : $" The local network itself responds: the gateway {Text.Address(gateway.Gateway)} on " +
                  $"{Text.Name(gateway.Adapter)} answered.";
            run.Findings.Add(VerdictBuilder.Finding(
                code: "vpn-no-traffic",
                severity: FindingSeverity.Problem,
                area: ProblemArea.Vpn,
                basis: EvidenceBasis.Measured,
                confidence: gateway is not null ? Confidence.Medium : Confidence.Low,
                title: "Nothing passes through the VPN",
                explanation: $"Internet traffic goes through the VPN {Text.Name(plan.Adapter)}, and no reference endpoint "
                             + $"could be reached through it.{gatewayNote}",
                evidence: barrierIds.Concat(gateway?.EvidenceIds ?? [])));
            // The VPN product name is appended in parentheses only when the adapter reports one.
            return VerdictBuilder.Verdict(
                outcome: VerdictOutcome.Failing,
                kind: VerdictKind.VpnConnectivityFailure,
                area: ProblemArea.Vpn,
                confidence: gateway is not null ? Confidence.Medium : Confidence.Low,
                headline: "Your VPN is connected, but no internet traffic gets through it.",
                explanation: $"Windows routes internet traffic through the VPN {Text.Name(plan.Adapter)}" +
                             (plan.Adapter.VpnProduct is { } product ? $" ({product})" : string.Empty) +
                             ", and nothing on the internet answered through it." + gatewayNote,
                findings: new[] { "vpn-no-traffic" },
                alternatives: gateway is not null
                    ? Array.Empty<string>()
                    : new[] { "The network beneath the VPN may be down, which also stops the VPN." },
                nextSteps: NextSteps.Vpn);
        }

        // The same test as PathGatewaysDown: all main gateways unreachable hands over to
        // GatewayDown with Likely confidence.
        if (gateways.Length != 0 && gateways.All(g => g.State == GatewayState.Unreachable))
            return GatewayDown(run, gateways, Confidence.Medium);

        // Gateway wording: no gateways gives nothing, all responding lists their addresses, any
        // Silent one means the router is known on the link but ignored probes, and anything else,
        // such as one responding and one unreachable, reads as "did not answer probes".
        string gatewayPart = gateways.Length == 0
            ? string.Empty
            : gateways.All(g => g.State == GatewayState.Responding)
                ? " The router (" + Text.List(gateways.Select(g => Text.Address(g.Gateway)))
                  + ") responds, so the local network works."
                : gateways.Any(g => g.State == GatewayState.Silent)
                    ? " The router did not answer probes, but Windows knows its hardware address, so it is present on the local link."
                    : " The router did not answer probes.";
        bool gatewaysUp = gateways.Length != 0 && gateways.All(g => g.State == GatewayState.Responding);
        bool reset = main.Any(f => f.Rejected);
        bool webChecked = run.Facts.Web.Count > 0;
        // Likely needs all gateways responding, at least one web check and no reset connections.
        // For example, one responding and one silent gateway makes gatewaysUp false, so confidence
        // is Possible and the area is LocalNetwork.
        Confidence confidence = gatewaysUp && webChecked && !reset ? Confidence.Medium : Confidence.Low;
        // Only a fully answering router with no resets points past the local network to the
        // internet or provider.
        ProblemArea area = gatewaysUp && !reset ? ProblemArea.Upstream : ProblemArea.LocalNetwork;

        // The alternatives grow by case: resets first, then the captive-portal and blocked-address
        // hints when no web check ran, then router or network causes chosen by gatewaysUp.
        var alternatives = new List<string>();
        if (reset)
            alternatives.Add("Connections were reset on the way, which firewalls, captive portals and security software do; the internet itself may be working.");
        if (!webChecked)
        {
            alternatives.Add("A captive portal (a sign-in page) may be holding the connection; opening a website in a browser shows it.");
            alternatives.Add("The network may block these particular public addresses.");
        }
        alternatives.AddRange(gatewaysUp
            ? new[] { "A firewall on the router or network may block outgoing connections." }
            : new[]
            {
                "The router or modem may be down or still starting.",
                "The router's internet connection or the internet provider may be down.",
                "A firewall on the network may block outgoing connections.",
            });

        // The evidence joins the failed main-route probes with every main gateway's evidence,
        // whatever state each gateway is in.
        run.Findings.Add(VerdictBuilder.Finding(
            code: "internet-unreachable",
            severity: FindingSeverity.Problem,
            area: area,
            basis: EvidenceBasis.Measured,
            confidence: confidence,
            title: "The internet cannot be reached",
            explanation: $"No reference endpoint could be reached by IP address over {protocols}."
                         + gatewayPart,
            evidence: barrierIds.Concat(gateways.SelectMany(g => g.EvidenceIds))));

        // The headline names the router only in the same case that sets the area to
        // Upstream. When connections were reset, the verdict also lists the reset
        // finding id next to the unreachable one.
        return VerdictBuilder.Verdict(
            outcome: VerdictOutcome.Failing,
            kind: VerdictKind.InternetUnreachable,
            area: area,
            confidence: confidence,
            headline: gatewaysUp && !reset
                ? "Your local network works, but the internet cannot be reached through the router."
                : "Nothing on the internet can be reached.",
            explanation: $"Connections to independent public endpoints by IP address all failed, "
                         + $"so this is not a DNS problem.{gatewayPart}",
            findings: reset
                ? new[] { "internet-unreachable", "internet-connections-reset" }
                : new[] { "internet-unreachable" },
            alternatives: alternatives,
            nextSteps: NextSteps.NoInternet);
    }

    /// <summary>
    /// IPv6 works, IPv4 does not.
    /// </summary>
    private static Verdict? FamilyOutage(DiagnosticRun run)
    {
        // MainInternet gives the internet fact for each family, which may be null.
        var v4 = MainInternet(run, IpFamily.IPv4);
        var v6 = MainInternet(run, IpFamily.IPv6);
        // Applies only when IPv4 was tested and reached nothing while IPv6 was tested and reached
        // something; in every other case null is returned and the caller looks elsewhere.
        if (v4 is null || v4.AnyReached || v6 is null || !v6.AnyReached)
            return null;

        // The route plan is taken for IPv4, since that is the failing family, not the primary plan
        // NoInternet uses.
        var plan = run.Plans[IpFamily.IPv4];
        var v6Ids = v6.EvidenceIds;
        var v4Ids = v4.EvidenceIds.ToArray();
        // An IPv4 route through a VPN reuses the "vpn-no-traffic" finding id with IPv4 wording;
        // confidence stays Possible because IPv6 success does not show where IPv4 stops.
        if (plan.ThroughVpn)
        {
            run.Findings.Add(VerdictBuilder.Finding(
                code: "vpn-no-traffic",
                severity: FindingSeverity.Problem,
                area: ProblemArea.Vpn,
                basis: EvidenceBasis.Measured,
                confidence: Confidence.Low,
                title: "No IPv4 traffic passes through the VPN",
                explanation: $"IPv4 internet traffic goes through the VPN {Text.Name(plan.Adapter)}, and no reference " +
                             "endpoint could be reached through it, while IPv6 reached the internet.",
                evidence: v4Ids.Concat(v6Ids)));
            return VerdictBuilder.Verdict(
                outcome: VerdictOutcome.Failing,
                kind: VerdictKind.VpnConnectivityFailure,
                area: ProblemArea.Vpn,
                confidence: Confidence.Low,
                headline: "Your VPN is connected, but no IPv4 traffic gets through it.",
                explanation: $"Windows routes IPv4 internet traffic through the VPN {Text.Name(plan.Adapter)}, and " +
                             "nothing on the internet answered over IPv4, while IPv6 connections worked. Most " +
                             "websites and games still need IPv4.",
                findings: new[] { "vpn-no-traffic" },
                alternatives: new[]
                {
                    "The network beneath the VPN may have lost its IPv4 connection.",
                },
                nextSteps: NextSteps.Vpn);
        }

        // Any main IPv4 gateway that responds shows the local link works over IPv4, which moves
        // the area from LocalNetwork to Upstream and adds a sentence about the
        // router.
        bool routerAnswers = run.Facts.Gateways.Any(g => !g.Alternate && g.Family == IpFamily.IPv4
            && g.State == GatewayState.Responding);
        // The finding is Likely but the verdict's action confidence is only Possible: IPv4 failing
        // is observed, while what to do about it is less certain.
        run.Findings.Add(VerdictBuilder.Finding(
            code: "ipv4-not-working",
            severity: FindingSeverity.Problem,
            area: routerAnswers ? ProblemArea.Upstream : ProblemArea.LocalNetwork,
            basis: EvidenceBasis.Measured,
            confidence: Confidence.Medium,
            title: "IPv4 does not reach the internet",
            explanation: $"No reference endpoint could be reached over IPv4 through {Text.Name(plan.Adapter)}, " +
                         "while IPv6 worked.",
            evidence: v4Ids.Concat(v6Ids)));
        // The verdict's area follows the same routerAnswers choice as the finding, and its next steps
        // are the same ones as the general no-internet case.
        return VerdictBuilder.Verdict(
            outcome: VerdictOutcome.Failing,
            kind: VerdictKind.PartialConnectivity,
            area: routerAnswers ? ProblemArea.Upstream : ProblemArea.LocalNetwork,
            confidence: Confidence.Low,
            headline: "Your connection works over IPv6, but IPv4 does not reach the internet.",
            explanation: "Connections over IPv4 to independent public endpoints all failed, while IPv6 connections "
                         + "worked." + (routerAnswers ? " The router answers over IPv4, so the local network works." : string.Empty)
                         + " Websites that support IPv6 may load, but most games and many services need IPv4 and "
                         + "will not connect.",
            findings: new[] { "ipv4-not-working" },
            alternatives: new[]
            {
                "The router's IPv4 internet connection, or the provider's IPv4 service, may be down.",
                "A firewall may block outgoing IPv4 connections.",
            },
            nextSteps: NextSteps.NoInternet);
    }
}

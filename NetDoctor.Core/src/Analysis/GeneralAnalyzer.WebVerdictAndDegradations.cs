/*
 * Turns the web check results, proxy facts and findings already recorded in a run into at most one
 * verdict for the partial class. WebVerdict groups the HTTP checks by purpose and works through
 * fixed priorities: proxy, then name resolution, clock, certificate interception, failing HTTPS,
 * failing plain HTTP, a failing proxy script, and finally a single failing site. Degradations runs
 * the same kind of ordered search over existing findings, for connections that work but have a
 * caveat. Each method returns the first verdict that matches, or null when nothing applies.
 * Several branches first add a finding to run.Findings so that the verdict can cite it by code.
 */
using NetDoctor.Contracts;
using NetDoctor.Core.Engine;
using static NetDoctor.Core.Analysis.VerdictBuilder;
using static NetDoctor.Core.Engine.Text;

namespace NetDoctor.Core.Analysis;

internal static partial class GeneralAnalyzer
{
    /// <summary>
    /// The order of the branches sets the priority, so moving a block changes which cause is
    /// reported when several apply. Every proxy branch needs a whole group of checks to have
    /// failed, and the later HTTPS and plain-HTTP branches each rely on the earlier ones having
    /// returned.
    /// </summary>
    private static Verdict? WebVerdict(DiagnosticRun run)
    {
        var web = run.Facts.Web.ToArray();
        // With no web results there is nothing to judge, so the caller gets null rather than a
        // verdict that everything works.
        if (web.Length == 0) return null;
        var secure = web.Where(w => w.Check.Purpose == HttpCheckPurpose.SecureWeb).ToArray();
        var plain = web.Where(w => w.Check.Purpose == HttpCheckPurpose.CaptivePortal).ToArray();
        // Both flags are false when their group is empty, because All on an empty array would
        // otherwise report a failure that never happened.
        var allSecureFailed = secure.Length > 0 && secure.All(w => w.System.Outcome != HttpOutcome.Expected);
        var allPlainFailed = plain.Length > 0 && plain.All(w => w.System.Outcome != HttpOutcome.Expected);

        if (allSecureFailed || allPlainFailed)
        {
            var challenged = ProxyChallenged(run);
            // Proxy authentication is chosen only when the proxy challenged and every failing
            // check reported that authentication was required. For example, two failures where
            // only one was a 407-style challenge fall through to the checks below.
            if (challenged is not null && web.Where(w => w.System.Outcome != HttpOutcome.Expected).All(w => w.ProxyAuthenticationRequired))
                return ProxyAuthentication(run, challenged);
        }

        if ((allSecureFailed || allPlainFailed) && run.Facts.Proxy.ScriptNotEvaluated)
            return ProxyNotEvaluated(run, "Names resolve and the internet is reachable by IP address, but the web checks made without a proxy failed.");
        if ((allSecureFailed || allPlainFailed) && run.Facts.Proxy.ScriptSignInWithheld) return ScriptSignInWithheld(run, "Names resolve and the internet is reachable by IP address, but the web checks made without the proxy configuration failed.");

        // This relies on a proxy-failing finding recorded earlier in the run, so it has to run
        // after whatever analysis adds that finding.
        if (run.Findings.Any(f => f.Code == "proxy-failing") && (allSecureFailed || allPlainFailed))
        {
            return Verdict(
                VerdictOutcome.Failing, VerdictKind.ProxyFailure, ProblemArea.Proxy, Confidence.High,
                "Websites fail because the configured proxy does not work.",
                $"Web requests through the proxy set in Windows failed, while the same requests made directly succeeded.",
                new[] { "proxy-failing" }, [], NextSteps.Proxy);
        }

        if ((allSecureFailed || allPlainFailed) && run.Facts.Proxy.ScriptFailed)
            return ScriptUnavailable(run, "Names resolve and the internet is reachable by IP address, but the web checks made without the proxy configuration failed.");

        // A failed check here is any outcome other than Expected, including IPv6 endpoint checks.
        var failed = web.Where(w => w.System.Outcome != HttpOutcome.Expected).ToArray();
        if (failed.Length > 0)
        {
            // The DNS verdict needs every failure to be a name resolution failure and a whole
            // group to be down. A mix such as one timeout and one name failure skips this block
            // and goes on to the clock and TLS checks.
            if (failed.All(w => w.System.Outcome == HttpOutcome.NameResolutionFailed) && (allSecureFailed || allPlainFailed))
            {
                // The finding is added before the verdict is returned, because the verdict lists
                // dns-web-names-failing as its supporting code.
                run.Findings.Add(Finding(
                    "dns-web-names-failing", FindingSeverity.Warning, ProblemArea.Dns,
                    EvidenceBasis.Inferred,
                    Confidence.High, "Some names do not resolve",
                    $"The host names of {List(failed.Select(w => w.System.Url))} could not be resolved, although other test names resolved.",
                    failed.Select(w => w.System.Id)));
                return Verdict(
                    VerdictOutcome.Failing, VerdictKind.DnsFailure, ProblemArea.Dns, Confidence.Medium,
                    "Some names do not resolve, so some websites cannot be found.",
                    $"The web checks failed because their host names could not be resolved ({List(failed.Select(w => w.System.Url))}), while the DNS test names resolved and the internet is reachable by IP address.",
                    new[] { "dns-web-names-failing" },
                    [
                        "A DNS filter (ad blocker, parental controls, security software or the network's) may block these names.",
                        "A name resolution policy may send these names to a server that does not answer.",
                        "The DNS servers may be failing intermittently."
                    ], NextSteps.DnsDegraded);
            }
        }

        if (allSecureFailed)
        {
            // The clock counts as known right only when an observation exists and its absolute
            // offset is below ClockSkewSeconds. A missing observation leaves this false.
            var clockKnownRight = run.ClockObservation is { } clockObservation
                                  && Math.Abs(clockObservation.OffsetSeconds) < ClockSkewSeconds;
            // Because && binds tighter than ||, a clock-wrong finding is enough on its own.
            // Without that finding, expiry or not-yet-valid wording in an HTTPS detail counts only
            // when the clock is not known right. For example, with no observation and a detail
            // containing "certificate has expired", the result is a clock verdict with Medium
            // confidence.
            var clockIsWrong = run.Findings.Any(f => f.Code == "clock-wrong")
                               || !clockKnownRight
                               && secure.Any(w => w.System.Detail.Contains("certificate is not yet valid", StringComparison.Ordinal)
                                                    || w.System.Detail.Contains("certificate has expired", StringComparison.Ordinal));
            if (clockIsWrong)
            {
                // Confirmation by server time decides the confidence, the wording, the cited code
                // and whether an alternative cause is offered.
                var confirmedByServerTime = run.Findings.Any(f => f.Code == "clock-wrong");
                return Verdict(
                    VerdictOutcome.Failing, VerdictKind.SecureWebFailure, ProblemArea.ThisDevice,
                    confirmedByServerTime ? Confidence.High : Confidence.Medium,
                    confirmedByServerTime
                        ? "Secure websites fail because this computer's clock is wrong."
                        : "Secure websites fail, most likely because this computer's clock is wrong.",
                    confirmedByServerTime
                        ? "HTTPS connections were rejected because the servers' certificates appear expired or not yet valid, which happens when the computer's date or time is far off. Names resolve and the internet is reachable."
                        : "HTTPS connections were rejected because the servers' certificates appear expired or not yet valid, which happens when the computer's date or time is far off. The clock could not be compared with a server's, so this is not confirmed. Names resolve and the internet is reachable.",
                    confirmedByServerTime ? new[] { "clock-wrong" } : [],
                    confirmedByServerTime
                        ? []
                        : ["Something between this computer and the websites may present expired certificates."],
                    NextSteps.Clock);
            }

            // This is reached only when the clock was not blamed, so an untrusted certificate is
            // read as interception. Any tls-untrusted-issuer findings are cited, and that list can
            // be empty.
            if (secure.Any(w => w.System.Outcome == HttpOutcome.TlsFailure))
            {
                return Verdict(
                    VerdictOutcome.Failing, VerdictKind.SecureWebFailure, ProblemArea.Unknown, Confidence.Medium,
                    "Secure websites fail because their certificates are replaced on the way.",
                    "HTTPS connections were answered with certificates this computer does not accept (untrusted, for another site, or expired while this computer's clock is right), so something between this computer and the websites intercepts secure connections. Names resolve and the internet is reachable.",
                    run.Findings.Where(f => f.Code == "tls-untrusted-issuer").Select(f => f.Code),
                    [
                        "Security software that scans secure connections may be misconfigured.",
                        "A company firewall or proxy may inspect HTTPS without its certificate installed here.",
                        "A captive portal may be answering secure connections."
                    ], NextSteps.TlsInterception);
            }

            // This is the fallback once all HTTPS checks have failed without a clock or
            // certificate cause. The finding lists each URL with its outcome so the verdict can
            // cite web-https-failing.
            run.Findings.Add(Finding(
                "web-https-failing", FindingSeverity.Warning, ProblemArea.Unknown,
                EvidenceBasis.Measured,
                Confidence.Medium, "Secure web connections fail",
                $"All HTTPS checks failed: {List(secure.Select(w => $"{w.System.Url} ({w.System.Outcome})"))}. Names resolve and the internet is reachable by IP address.",
                secure.Select(w => w.System.Id)));
            return Verdict(
                VerdictOutcome.Failing, VerdictKind.SecureWebFailure, ProblemArea.Unknown, Confidence.Medium,
                "Names resolve and the internet is reachable, but secure (HTTPS) websites fail.",
                $"Every HTTPS check failed ({List(secure.Select(w => w.System.Detail))}), while DNS and connections by IP address work.",
                new[] { "web-https-failing" },
                [
                    "A firewall, proxy or security software may block or break HTTPS.",
                    "The test websites may be blocked by a filter on the network."
                ], NextSteps.Https);
        }

        // Any case where every HTTPS check failed has already returned above, so a non-empty HTTPS
        // group here means at least one HTTPS check succeeded.
        if (allPlainFailed && secure.Length > 0)
        {
            run.Findings.Add(Finding(
                "web-http-failing", FindingSeverity.Notice, ProblemArea.Unknown,
                EvidenceBasis.Measured,
                Confidence.Medium, "Plain HTTP fails while HTTPS works",
                "The plain-HTTP checks failed, while the HTTPS checks worked. Most websites use HTTPS, so browsing mostly works, but Windows' own connectivity check uses plain HTTP and may report 'No internet'.",
                plain.Select(w => w.System.Id)));
            return Verdict(
                VerdictOutcome.Degraded, VerdictKind.PartialConnectivity, ProblemArea.Unknown, Confidence.Medium,
                "Secure websites work, but plain HTTP requests fail.",
                $"The plain-HTTP checks failed ({List(plain.Select(w => w.System.Detail))}), while the HTTPS checks succeeded.",
                new[] { "web-http-failing" },
                [
                    "A filter on the network may block unencrypted web traffic.",
                    "A proxy may handle HTTPS and HTTP differently."
                ], NextSteps.Http);
        }

        // This is reached only when neither group failed as a whole. The failing script is then
        // reported as a caveat, because the checks still worked.
        if (run.Facts.Proxy.ScriptFailed)
        {
            return Verdict(
                VerdictOutcome.Degraded, VerdictKind.ProxyFailure, ProblemArea.Proxy, Confidence.Medium,
                "The proxy auto-configuration script fails; browsing works without it here.",
                "Windows could not download or run the configured proxy auto-configuration script. The web checks still worked, probably because requests fell back to direct connections, which some networks do not allow.",
                new[] { "proxy-script-failed" }, [], NextSteps.Proxy);
        }

        // IPv6 endpoint failures are left out here and handled in Degradations instead. The count
        // is still compared with all web checks, so with three checks and one non-IPv6 failure, 1
        // is less than 3 and this branch applies.
        var secondary = web.Where(w => w.System.Outcome != HttpOutcome.Expected && w.Check.Purpose != HttpCheckPurpose.Ipv6Web).ToArray();
        // If every check failed and none of the earlier branches matched, this branch does not
        // apply and the method returns null.
        if (secondary.Length > 0 && secondary.Length < web.Length)
        {
            run.Findings.Add(Finding(
                "web-destination-failed", FindingSeverity.Info, ProblemArea.RemoteDestination,
                EvidenceBasis.Measured,
                Confidence.Medium, "One web check failed",
                $"{List(secondary.Select(w => w.System.Url))} failed while the other web checks worked. That points to the destination, not to this connection.",
                secondary.Select(w => w.System.Id)));
            return Verdict(
                VerdictOutcome.Degraded, VerdictKind.DestinationSpecific, ProblemArea.RemoteDestination, Confidence.Low,
                "Your connection works; one test site did not respond as expected.",
                $"{List(secondary.Select(w => w.System.Detail))} The other web checks, DNS and connections by IP address worked, so the problem is most likely that site or the route to it.",
                new[] { "web-destination-failed" },
                ["A filter on this network may block that particular site."],
                ["If a particular website does not load, check whether it is down for everyone before changing anything on this computer."]);
        }

        return null;
    }
    /// <summary>
    /// Findings are checked in a fixed priority: IPv6 not working, then IPv6 web failure, DNS
    /// problems, an unreachable reference endpoint, and an address conflict. Only the first match
    /// becomes a verdict.
    /// </summary>
    private static Verdict? Degradations(DiagnosticRun run)
    {
        var ipv6 = run.Findings.FirstOrDefault(f => f.Code == "ipv6-not-working");
        if (ipv6 is not null)
        {
            // The verdict's explanation reuses the explanation text of the existing finding and
            // adds a note about timeouts.
            return Verdict(
                VerdictOutcome.Degraded, VerdictKind.Ipv6Degraded, ProblemArea.Upstream, Confidence.Medium,
                "Your connection works over IPv4, but IPv6 is configured and failing.",
                ipv6.Explanation + " Browsers usually recover quickly, but some programs wait for IPv6 to time out.",
                new[] { ipv6.Code }, ["The router or internet provider may announce IPv6 without routing it properly."], NextSteps.Ipv6);
        }

        // The property pattern requires MainInternet to return a non-null result that reached an
        // IPv6 destination. This separates a failing IPv6 web check from IPv6 being down entirely.
        if (run.Facts.Web.Any(w => w.Check.Purpose == HttpCheckPurpose.Ipv6Web && w.System.Outcome != HttpOutcome.Expected)
            && MainInternet(run, IpFamily.IPv6) is { AnyReached: true })
        {
            // This takes the first IPv6 endpoint check, whose detail text is used in both the
            // finding and the verdict.
            var web = run.Facts.Web.First(w => w.Check.Purpose == HttpCheckPurpose.Ipv6Web);
            run.Findings.Add(Finding(
                "ipv6-web-failing", FindingSeverity.Notice, ProblemArea.Upstream,
                EvidenceBasis.Inferred,
                Confidence.Medium, "Web access over IPv6 fails",
                $"The IPv6 web check failed: {web.System.Detail}",
                new[] { web.System.Id }));
            return Verdict(
                VerdictOutcome.Degraded, VerdictKind.Ipv6Degraded, ProblemArea.Upstream, Confidence.Low,
                "Your connection works, but web access over IPv6 failed.",
                $"Connections over IPv6 by address worked, but {web.System.Detail}",
                new[] { "ipv6-web-failing" }, ["The IPv6 test site itself may be having problems."], NextSteps.Ipv6);
        }

        // All matching DNS findings are combined into one verdict. Their explanations are joined
        // in the order the findings appear, and every code is cited.
        var dns = run.Findings.Where(f => f.Code is "dns-server-not-answering" or "dns-slow" or "dns-answers-altered" or "dns-some-names-failed" or "dns-scoped-server-silent").ToArray();
        if (dns.Length > 0)
        {
            // Altered answers change the headline and the next steps, and add a possible benign
            // cause in the form of a DNS filter the user chose.
            var altered = dns.Any(f => f.Code == "dns-answers-altered");
            return Verdict(
                VerdictOutcome.Degraded, VerdictKind.DnsDegraded, ProblemArea.Dns, Confidence.Medium,
                altered ? "Your connection works, but DNS answers are being changed." : "Your connection works, but DNS is unreliable or slow, which can make websites start slowly.",
                string.Join(" ", dns.Select(f => f.Explanation)),
                dns.Select(f => f.Code),
                altered ? ["A DNS filter you chose (ad blocker, parental controls) can explain this."] : [],
                altered ? NextSteps.DnsAltered : NextSteps.DnsDegraded);
        }

        var endpoint = run.Findings.FirstOrDefault(f => f.Code == "internet-destination-unreachable");
        if (endpoint is not null)
        {
            // This verdict gives no alternative causes and no next steps, only the finding's own
            // explanation.
            return Verdict(
                VerdictOutcome.Degraded, VerdictKind.DestinationSpecific, ProblemArea.RemoteDestination, Confidence.Low,
                "Your connection works; one reference endpoint did not respond.",
                endpoint.Explanation,
                new[] { endpoint.Code }, [], []);
        }

        var conflict = run.Findings.FirstOrDefault(f => f.Code == "address-conflict");
        if (conflict is not null)
        {
            return Verdict(
                VerdictOutcome.Degraded, VerdictKind.AddressConflict, ProblemArea.LocalNetwork, Confidence.High,
                "Your connection works, but an IP address conflict was detected.",
                conflict.Explanation,
                new[] { conflict.Code }, [], NextSteps.AddressConflict);
        }

        return null;
    }
}

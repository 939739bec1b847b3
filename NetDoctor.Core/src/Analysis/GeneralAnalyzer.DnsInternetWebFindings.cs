/*
 * Turns the facts gathered in a DiagnosticRun into findings, each step reading run.Facts and
 * appending to run.Findings through VerdictBuilder.Finding. The DNS step judges configured
 * servers, failed or slow lookups, altered answers and the public control resolvers. The internet
 * step judges each primary address family's reference endpoints and then compares IPv4 with IPv6.
 * The web step covers the clock offset, untrusted certificates and proxy failures.
 * RefineGatewayTest edits run.Tests instead of adding findings, and it relies on the internet
 * facts, so it must run after the internet checks.
 */
using System.Net;
using NetDoctor.Contracts;
using NetDoctor.Core.Engine;
using NetDoctor.Core.Net;

namespace NetDoctor.Core.Analysis;

/// <summary>Findings that the LAN, resolver and security analyzers do not cover: the internet reference endpoints, DNS answers, web protocols, the clock and the proxy.</summary>
internal static partial class GeneralAnalyzer
{
    // --- Domain name system ------------------------------------------------------------

    private static void AddDnsFindings(DiagnosticRun run)
    {
        DnsFacts dns = run.Facts.Dns;

        // A server that only resolves certain domains is not at fault for public names; one that does not answer at all is.
        foreach (ServerFact server in dns.Servers.Where(s => s.IsPolicyScoped || s.IsVpnServer))
        {
            // When a server is both policy-scoped and a VPN server, the policy wording wins. For
            // example, a server whose policy names "corp.example" produces "a name resolution
            // policy sends only corp.example. to it", assuming Text.WithDot appends the trailing
            // dot.
            string scoped = server.IsPolicyScoped
                ? $"a name resolution policy sends only {Text.List(server.PolicyNamespaces.Select(Text.WithDot))} to it"
                : $"it belongs to the VPN {Text.Name(server.Adapter)}, which does not carry internet traffic";

            // This flag alone picks between an informational note and a fault. Both branches reuse
            // the same scoped text, so the reader always learns why the server is limited.
            if (server.ExcusedForPublicNames)
            {
                // The note is Firm only when public names did resolve through Windows, because
                // that success confirms the server was not needed for them. Otherwise the excuse
                // is only Probable.
                run.Findings.Add(VerdictBuilder.Finding(
                    "dns-split-dns",
                    FindingSeverity.Info,
                    ProblemArea.None,
                    EvidenceBasis.Inferred,
                    dns.SystemWorks ? Confidence.High : Confidence.Medium,
                    "Split DNS: a server for specific domains only",
                    $"The DNS server {Text.Address(server.Server)} {Behavior(server.Behavior)} for public test names, and {scoped}. Servers like this answer only for their own domains, so this is expected and not a fault."
                        + (dns.SystemWorks ? " Public names resolved normally through Windows." : string.Empty),
                    server.Observations.Select(o => o.Id)));
            }
            else
            {
                // Silence escalates from Warning to Problem when the Windows resolver also failed.
                // The area is Vpn for a VPN server and Dns otherwise.
                run.Findings.Add(VerdictBuilder.Finding(
                    "dns-scoped-server-silent",
                    dns.SystemWorks ? FindingSeverity.Warning : FindingSeverity.Problem,
                    server.IsVpnServer ? ProblemArea.Vpn : ProblemArea.Dns,
                    EvidenceBasis.Measured,
                    Confidence.High,
                    "A DNS server for specific domains does not answer",
                    $"The DNS server {Text.Address(server.Server)} did not answer at all, and {scoped}. A server meant only for certain domains should still refuse other names; silence means it cannot be reached, so names in its domains will not resolve either.",
                    server.Observations.Select(o => o.Id)));
            }
        }

        // The next three findings describe partial trouble, so they are only raised when the
        // Windows resolver worked overall.
        if (dns.SystemWorks)
        {
            // Each flagged server gets its own finding. The message names the configuration
            // source, escaped and limited to 120 characters, so a reader can find where the
            // address came from.
            foreach (ServerFact server in dns.Servers.Where(s => s.Behavior != ServerBehavior.Answering && !s.IsPolicyScoped && !s.IsVpnServer).ToArray())
            {
                run.Findings.Add(VerdictBuilder.Finding(
                    "dns-server-not-answering",
                    FindingSeverity.Warning,
                    ProblemArea.Dns,
                    EvidenceBasis.Measured,
                    Confidence.High,
                    "A configured DNS server does not work",
                    $"The DNS server {Text.Address(server.Server)} ({DisplayText.Escape(server.Source, 120)}) {Behavior(server.Behavior)}, while names still resolved through Windows, which fell back to another server. Each fallback can add a delay of a second or more when a name is first looked up.",
                    server.Observations.Select(o => o.Id)));
            }

            // Distinct is applied to the displayed names, so a name that failed in several
            // observations is listed once. The evidence still carries every failed observation id.
            DnsObservation[] failed = dns.System.Where(o => o.Outcome is not (DnsOutcome.Answered or DnsOutcome.NameNotFound)).ToArray();
            if (failed.Length > 0)
            {
                run.Findings.Add(VerdictBuilder.Finding(
                    "dns-some-names-failed",
                    FindingSeverity.Warning,
                    ProblemArea.Dns,
                    EvidenceBasis.Measured,
                    Confidence.High,
                    "Some test names did not resolve",
                    $"The Windows resolver resolved some test names but not {Text.List(failed.Select(o => DisplayText.TestName(o.QueryName)).Distinct())}. Intermittent DNS failures make some websites or connections fail to start.",
                    failed.Select(o => o.Id)));
            }

            // The threshold is strict and a null slowest time skips the check. 1000 ms does not
            // trigger the finding, while 1200 ms does. The evidence cites all system observations,
            // not only the slowest one.
            if (dns.SlowestSystemMs is { } slowest && slowest > Timeouts.SlowDnsMs)
            {
                run.Findings.Add(VerdictBuilder.Finding(
                    "dns-slow",
                    FindingSeverity.Warning,
                    ProblemArea.Dns,
                    EvidenceBasis.Measured,
                    Confidence.High,
                    "Slow name resolution",
                    $"The Windows resolver took {Text.Ms(slowest)} to answer a test name. Answers usually take well under 200 ms; slow DNS makes every new website or connection start late.",
                    dns.System.Select(o => o.Id)));
            }
        }

        // A name that resolved, just to a different address than the documented one.
        DnsObservation[] altered = dns.System.Where(o => o.MatchesExpected == false).ToArray();
        // Unlike the checks above, this one runs whether or not the resolver worked overall,
        // because an altered answer is still an answer.
        if (altered.Length > 0)
        {
            bool blocked = altered
                .SelectMany(o => o.Answers)
                .Select(IpFacts.TryParse)
                .Any(a => a is { } ip && (ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any) || IPAddress.IsLoopback(ip)));

            run.Findings.Add(VerdictBuilder.Finding(
                "dns-answers-altered",
                FindingSeverity.Warning,
                ProblemArea.Dns,
                EvidenceBasis.Measured,
                Confidence.High,
                "DNS answers differ from the documented ones",
                $"{Text.List(altered.Select(o => DisplayText.TestName(o.QueryName)).Distinct())} resolved to {Text.List(altered.SelectMany(o => o.Answers).Distinct())}, not to the documented addresses. "
                    + (blocked
                        ? "An answer of 0.0.0.0 or a loopback address is how DNS filters (ad blockers, parental controls, security software) block a name."
                        : "Captive portals, some internet providers and DNS filters change answers like this."),
                altered.Select(o => o.Id)));
        }

        // The opposite case: the controls worked and the configured resolver did not. Traffic reaches the internet; the configured path is what fails.
        if (dns.ControlTested && dns.ControlWorks && !dns.SystemWorks)
        {
            // All three conditions are needed. Without ControlTested, a false ControlWorks would
            // just mean no control was tried. The listed names are only the controls that
            // answered, but the evidence cites every control.
            run.Findings.Add(VerdictBuilder.Finding(
                "dns-control-answers",
                FindingSeverity.Info,
                ProblemArea.Dns,
                EvidenceBasis.Measured,
                Confidence.High,
                "Public control resolvers answer",
                $"As a control only, the public resolvers {Text.List(dns.Controls.Where(c => c.Outcome is DnsOutcome.Answered or DnsOutcome.NameNotFound).Select(c => c.Server!))} answered the same test name. DNS traffic reaches the internet; the configured resolution path is what fails.",
                dns.Controls.Select(c => c.Id)));
        }
    }

    // --- Reference endpoints -----------------------------------------------------------

    private static void AddInternetFindings(DiagnosticRun run)
    {
        // Only the primary fact of each family is judged here. Alternate facts are left out, so
        // each family reports at most one of each finding.
        foreach (InternetFact family in run.Facts.Internet.Where(f => !f.Alternate))
        {
            // This is informational only. A single endpoint that ignored ICMP but took a TCP
            // connection is enough to explain failed pings.
            if (family.Endpoints.Any(e => e.IcmpIgnored))
            {
                run.Findings.Add(VerdictBuilder.Finding(
                    "internet-ping-filtered",
                    FindingSeverity.Info,
                    ProblemArea.None,
                    EvidenceBasis.Measured,
                    Confidence.High,
                    "Ping is filtered, connections work",
                    $"Some {Text.Family(family.Family)} reference endpoints did not answer ping but accepted TCP connections. Ping is often filtered along the way; it is not a sign of a problem when connections work.",
                    family.EvidenceIds));
            }

            // Some endpoints answered and some did not: something lets traffic through to only part of the internet. This is the observation that separates a broken destination from a broken route.
            if (family.AnyReached && !family.AllReached)
            {
                // Each missed endpoint contributes its TCP observation id, plus its ICMP id when a
                // ping probe exists for it.
                EndpointResult[] missed = family.Endpoints.Where(e => !e.Reached).ToArray();

                run.Findings.Add(VerdictBuilder.Finding(
                    "internet-destination-unreachable",
                    FindingSeverity.Notice,
                    ProblemArea.RemoteDestination,
                    EvidenceBasis.Inferred,
                    Confidence.Medium,
                    "One reference endpoint did not answer",
                    $"{Text.List(missed.Select(e => $"{e.Endpoint.Operator} ({Text.Address(e.Address)})"))} could not be reached over {Text.Family(family.Family)}, while other endpoints could. That points to those destinations or the route to them, not to this connection as a whole.",
                    missed.SelectMany(e => e.Icmp is null ? new[] { e.Tcp.Id } : new[] { e.Tcp.Id, e.Icmp.Id })));
            }

            // This is attributed to the computer, not the path, because the connection was refused
            // locally before any traffic left.
            if (family.BlockedLocally)
            {
                run.Findings.Add(VerdictBuilder.Finding(
                    "probes-blocked-locally",
                    FindingSeverity.Warning,
                    ProblemArea.ThisDevice,
                    EvidenceBasis.Measured,
                    Confidence.High,
                    "This computer blocked connections",
                    "Windows refused to open some connections because a firewall rule or security software on this computer blocked them.",
                    family.EvidenceIds));
            }

            // Which endpoints were reset rather than left to time out: firewalls usually use one of the two, consistently, and saying so is what makes a reset worth distinguishing at all.
            if (family.Rejected)
            {
                // A rejected endpoint that was still reached, for example on a later attempt, is
                // left out of the list so it is not named as reset.
                EndpointResult[] resetIn = family.Endpoints.Where(e => e.Rejected && !e.Reached).ToArray();

                run.Findings.Add(VerdictBuilder.Finding(
                    "internet-connections-reset",
                    FindingSeverity.Warning,
                    ProblemArea.Upstream,
                    EvidenceBasis.Inferred,
                    Confidence.Medium,
                    "Connections were reset on the way",
                    $"Connections to {Text.List(resetIn.Select(e => $"{e.Endpoint.Operator} ({Text.Address(e.Address)})"))} on port {ProbeCatalog.ReferencePort} were reset. These servers always accept connections on that port, so the reset came from something on the path: a firewall, a captive portal or security software. They are not counted as reached.",
                    resetIn.Select(e => e.Tcp.Id)));
            }
        }

        // A configured IPv6 path that reaches nothing while IPv4 works.
        InternetFact? v4 = MainInternet(run, IpFamily.IPv4);
        // MainInternet returns null when a family has no primary fact. A null v6 therefore means
        // no IPv6 route was configured, which is not reported as broken.
        InternetFact? v6 = MainInternet(run, IpFamily.IPv6);

        // This needs IPv4 to have reached at least one endpoint and IPv6 to have reached none. If
        // IPv4 is also down, the cause is broader and this finding would mislead.
        if (v4 is { AnyReached: true } && v6 is not null && !v6.AnyReached)
        {
            run.Findings.Add(VerdictBuilder.Finding(
                "ipv6-not-working",
                FindingSeverity.Warning,
                ProblemArea.Upstream,
                EvidenceBasis.Measured,
                Confidence.High,
                "IPv6 is configured but does not reach the internet",
                $"This computer has an IPv6 route to the internet through {Text.Name(v6.Adapter)}, but no reference endpoint could be reached over IPv6, while IPv4 works. Programs try IPv6 first and fall back to IPv4, which can make some connections slow or fail.",
                v6.EvidenceIds));
        }
    }

    // --- Web protocols -----------------------------------------------------------------

    private static void AddWebFindings(DiagnosticRun run)
    {
        // A run without a clock observation skips the clock check entirely.
        ClockObservation? clock = run.ClockObservation;

        // Math.Abs makes the threshold apply in both directions. For example, an offset of -400 s
        // is treated as 400 s and, if it meets ClockSkewSeconds, is reported as "behind".
        if (clock is not null && Math.Abs(clock.OffsetSeconds) >= ClockSkewSeconds)
        {
            string direction = clock.OffsetSeconds > 0 ? "ahead" : "behind";

            run.Findings.Add(VerdictBuilder.Finding(
                "clock-wrong",
                FindingSeverity.Problem,
                ProblemArea.ThisDevice,
                EvidenceBasis.Measured,
                Confidence.High,
                "This computer's clock is wrong",
                $"This computer's clock is about {Text.Seconds(TimeSpan.FromSeconds(Math.Abs(clock.OffsetSeconds)))} {direction} of a web server's clock. Secure websites reject connections when the clock is far off, because certificates then appear expired or not yet valid.",
                [clock.SourceObservationId]));
        }

        // An untrusted certificate with a known issuer is reported once, naming the issuer.
        foreach (WebResult loaded in run.Facts.Web.Where(w => w.System.Tls?.CertificateProblems?.Count > 0))
        {
            // The null-forgiving operator is backed by the filter above, because a null Tls or
            // problem list makes the comparison false.
            TlsObservation tls = loaded.System.Tls!;

            // Results whose certificate problems do not include Untrusted, or that have no
            // issuer, are skipped, and the loop moves on to the next result.
            if (tls.CertificateProblems.Contains(CertificateProblem.Untrusted) && tls.Issuer is not null)
            {
                run.Findings.Add(VerdictBuilder.Finding(
                    "tls-untrusted-issuer",
                    FindingSeverity.Warning,
                    ProblemArea.Upstream,
                    EvidenceBasis.Measured,
                    Confidence.High,
                    "A secure connection was answered with an untrusted certificate",
                    $"{loaded.System.Url} presented a certificate issued by '{DisplayText.Escape(tls.Issuer, 120)}', which this computer does not trust. Security software, a company firewall or a captive portal that inspects secure connections does this.",
                    [loaded.System.Id]));

                // Only the first qualifying result is reported, so several sites answered by the
                // same inspecting issuer yield one finding.
                break;
            }
        }

        // Results without a direct comparison, or where the proxy asked for authentication, are
        // excluded. A proxy that requires credentials is not counted as failing here.
        WebResult[] direct = run.Facts.Web.Where(w => w.Direct is not null && !w.ProxyAuthenticationRequired).ToArray();

        // Every remaining result must fail through the system path and load directly. For example,
        // with two URLs, one that also fails directly cancels the finding. The length check
        // matters because All is true on an empty array.
        if (direct.Length > 0 && direct.All(w => w.System.Outcome != HttpOutcome.Expected && w.Direct!.Outcome == HttpOutcome.Expected))
        {
            run.Findings.Add(VerdictBuilder.Finding(
                "proxy-failing",
                FindingSeverity.Problem,
                ProblemArea.Proxy,
                EvidenceBasis.Inferred,
                Confidence.High,
                "The proxy fails, direct access works",
                $"Requests through the configured proxy failed ({Text.List(direct.Select(w => w.System.Outcome.ToString()))}), but the same requests made directly succeeded. The proxy, or the setting that points to it, is the problem.",
                direct.SelectMany(w => new[] { w.System.Id, w.Direct!.Id })));
        }

        // This depends only on the proxy facts, so it can appear alongside or without the
        // proxy-failing finding.
        if (run.Facts.Proxy.ScriptFailed)
        {
            run.Findings.Add(VerdictBuilder.Finding(
                "proxy-script-failed",
                FindingSeverity.Warning,
                ProblemArea.Proxy,
                EvidenceBasis.Measured,
                Confidence.High,
                "The proxy auto-configuration script failed",
                "Windows could not download or run the configured proxy auto-configuration (PAC) script. Programs that use the system proxy settings may then connect directly, which some networks block, or fail.",
                run.Facts.Proxy.Resolutions.Select(r => r.Id)));
        }
    }

    /// <summary>
    /// Runs after the internet checks. A gateway that ignores probes addressed to itself still works
    /// when the internet was reached through it, so its failed or warned test is then passed.
    /// </summary>
    private static void RefineGatewayTest(DiagnosticRun run)
    {
        // FindIndex returns -1 when no test has the id "gateway", and the guard below then exits.
        int index = run.Tests.FindIndex(t => t.Id == "gateway");

        // Passed or otherwise settled tests are left as they are. Only a Fail or Warn can be
        // overturned.
        if (index < 0 || run.Tests[index].Status is not (TestStatus.Failed or TestStatus.Warning))
        {
            return;
        }

        // Only gateways on primary paths count, matching the primary internet facts that
        // MainInternet looks up.
        GatewayFact[] addressed = run.Facts.Gateways.Where(g => !g.Alternate).ToArray();

        // Each gateway's family must have reached the internet, and a family with no primary fact
        // counts as not reached. The length check stops an empty gateway list from passing the
        // test, since All is true on an empty sequence.
        if (addressed.Length > 0 && addressed.All(g => MainInternet(run, g.Family)?.AnyReached ?? false))
        {
            TestResult current = run.Tests[index];

            // The record is replaced with a modified copy at the same index. The original summary
            // is kept and the explanation is appended, so the reader still sees why the test had
            // failed.
            run.Tests[index] = current with
            {
                Status = TestStatus.Passed,
                Summary = current.Summary + " The internet was reached through it, so it forwards traffic: it only ignores probes addressed to itself.",
            };
        }
    }
}

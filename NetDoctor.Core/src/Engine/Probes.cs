/*
 * Turns a stage's request for one network probe into a typed observation with a readable detail
 * sentence. Ping, TCP connect and direct DNS queries first ask Withheld whether the destination
 * would leave the protected tunnel. A withheld probe yields a NotAttempted result and is never
 * recorded; a sent one is recorded through run.Account before the platform call. Web checks are
 * always handed to the platform and are recorded afterwards in a finally block, together with the
 * resolver lookup they imply. ScopeOf maps target roles to accounting scopes and sends every role
 * it does not name, ReferenceEndpoint included, to PublicEndpoint.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using NetDoctor.Contracts;
using NetDoctor.Core.Net;
using NetDoctor.Core.Platform;
using NetDoctor.Core.Stages;

namespace NetDoctor.Core.Engine;

/// <summary>
/// The typed helpers stages use to run one declared probe. Each helper derives the probe's inspection
/// scope from its target role, records the accounting event for the contact, and reads the typed reply;
/// nothing here spawns a process.
///
/// The helpers are pure compositions over <see cref="DiagnosticRun.Platform"/> and the run's budget,
/// cancellation, and clock.
/// </summary>
internal static class Probes
{
    /// <summary>The scope every probe for a target lives in.</summary>
    public static ProbeScope ScopeOf(TargetRole role) => role switch
    {
        TargetRole.Gateway => ProbeScope.LocalNetwork,
        TargetRole.LoadServer => ProbeScope.LoadTest,
        TargetRole.UserEndpoint => ProbeScope.UserSpecified,
        _ => ProbeScope.PublicEndpoint,
    };

    /// <summary>
    /// Sends <paramref name="attempts"/> ICMP Echo Requests and classifies the set: any reply proves the
    /// round trip; otherwise the outcome is the most informative failure ICMP reports, with total silence
    /// left ambiguous because ICMP is legitimately blocked.
    /// </summary>
    public static async Task<ReachabilityObservation> PingAsync(
        DiagnosticRun run,
        IPAddress target,
        TargetRole role,
        string label,
        int attempts,
        TimeSpan timeout,
        ProbeBinding? binding,
        string purpose,
        string? @operator = null)
    {
        // The path is derived once, before any attempt, so every attempt in the set is reported
        // under one path.
        var path = run.PathTo(target, binding);
        // Both lists get one entry per attempt, in attempt order, so their lengths always equal
        // attempts.
        var rtts = new List<double?>(attempts);
        var outcomes = new List<ReachabilityOutcome>(attempts);
        // Only the first non-null error is kept, through the ??= assignments below, so later
        // attempts cannot replace the reason shown in the detail.
        string? error = null;

        for (var attempt = 0; attempt < attempts; attempt++)
        {
            // The pause comes before every attempt except the first, so N attempts wait N−1 times;
            // run.Token is passed to the delay as well.
            if (attempt > 0)
            {
                await run.Clock.Delay(Timeouts.BetweenAttempts, run.Token).ConfigureAwait(false);
            }
            // The tunnel check runs again on every attempt rather than once up front, so each
            // decision uses routing as it stands when that request would be sent.
            var withheld = Withheld(run, target, binding);
            if (withheld is not null)
            {
                // A withheld attempt still takes its slot, with a null time and NotAttempted, but
                // it is neither recorded nor sent.
                rtts.Add(null);
                outcomes.Add(ReachabilityOutcome.NotAttempted);
                error ??= withheld;
                continue;
            }
            // Recorded before the request goes out, so the attempt appears in the audit log even
            // if the ping then fails.
            run.Account(ProbeKind.IcmpEcho, ScopeOf(role), IpFacts.Format(target), null, @operator, purpose, ProbeCatalog.ApproximateBytes(ProbeKind.IcmpEcho));
            var reply = await run.Platform
                .PingAsync(new PingProbe(target, timeout) { Binding = binding }, run.Token)
                .ConfigureAwait(false) ?? new ProbeReply(ReachabilityOutcome.Error);
            // Only a Reached reply contributes a round-trip time; any other outcome stores null
            // even if the reply carries a time.
            rtts.Add(reply.Outcome == ReachabilityOutcome.Reached ? reply.RttMs : null);
            outcomes.Add(reply.Outcome);
            error ??= reply.Error;
        }

        // Example: NoReply, Reached, NoReply combine to Reached with replied = 1; NoReply,
        // NotAttempted, NoReply combine to NotAttempted. With attempts = 0 both lists are empty
        // and Combine returns Error.
        var outcome = Combine(outcomes);
        var replied = outcomes.Count(o => o == ReachabilityOutcome.Reached);
        var what = $"{label} ({Text.Address(target)})";
        // The Reached branch reports the minimum of the non-null times; Min over double? skips
        // the nulls left by failed or withheld attempts.
        var detail = outcome == ReachabilityOutcome.Reached
            ? $"{Text.Number(replied)} of {Text.Count(attempts, "ICMP echo request")} to {what} got a reply; the fastest took {Text.Ms(rtts.Where(r => r.HasValue).Min())}."
            : $"ICMP echo requests to {what} {Text.Outcome(outcome)} ({Text.Count(attempts, "attempt")}, {Text.Ms(timeout.TotalMilliseconds)} timeout each){Suffix(error)}.";

        return new ReachabilityObservation
        {
            Id = string.Empty,
            Method = ProbeMethod.IcmpEcho,
            Role = role,
            TargetLabel = label,
            Target = IpFacts.Format(target),
            Path = path,
            Outcome = outcome,
            AttemptsMs = rtts,
            Detail = detail,
        };
    }

    /// <summary>
    /// Makes one TCP connection to <paramref name="target"/> and classifies the answer.
    /// </summary>
    /// <param name="role">How the answer distinguishes a refusal, which proves the peer is there, from a
    /// silence that proves nothing; <see cref="TargetRole.ReferenceEndpoint"/> accepts connections on its
    /// port by design, so a refusal there is the finding.</param>
    public static async Task<ReachabilityObservation> ConnectAsync(
        DiagnosticRun run,
        IPEndPoint target,
        TargetRole role,
        string label,
        TimeSpan timeout,
        ProbeBinding? binding,
        string purpose,
        string? @operator = null)
    {
        // The path is derived even when the connection is then withheld, so a NotAttempted
        // observation still says which route it would have taken.
        var path = run.PathTo(target.Address, binding);

        ProbeReply reply;
        // The property pattern binds the non-null reason; a withheld connection becomes a
        // NotAttempted reply with no time and the reason as its error, and nothing is recorded.
        if (Withheld(run, target.Address, binding) is { } withheld)
        {
            reply = new ProbeReply(ReachabilityOutcome.NotAttempted, null, withheld);
        }
        else
        {
            // Recorded with the port, unlike pings, and before the platform call.
            run.Account(ProbeKind.TcpConnect, ScopeOf(role), IpFacts.Format(target.Address), target.Port, @operator, purpose, ProbeCatalog.ApproximateBytes(ProbeKind.TcpConnect));
            reply = await run.Platform
                .ConnectAsync(new TcpProbe(target, timeout) { Binding = binding }, run.Token)
                .ConfigureAwait(false) ?? new ProbeReply(ReachabilityOutcome.Error);
        }

        // The invariant culture keeps the port number free of locale-specific formatting.
        var port = target.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var what = $"{label} ({Text.Address(target.Address)}) on TCP port {port}";
        // Arm order matters: the ReferenceEndpoint guard sits above the plain Refused arm, or a reset
        // from a server that always accepts would read as a simply closed port. Every outcome
        // without its own arm, NotAttempted included, gets the generic sentence with the error
        // suffix.
        var detail = reply.Outcome switch
        {
            ReachabilityOutcome.Reached => $"A TCP connection to {what} was accepted in {Text.Ms(reply.RttMs)}.",
            ReachabilityOutcome.Refused when role == TargetRole.ReferenceEndpoint =>
                $"The TCP connection to {what} was reset in {Text.Ms(reply.RttMs)}. This server always accepts connections on that port, so something on the path rejected it.",
            ReachabilityOutcome.Refused =>
                $"{Capitalize(what)} refused the TCP connection in {Text.Ms(reply.RttMs)}; it is reachable, but nothing listens on that port.",
            ReachabilityOutcome.NoReply =>
                $"A TCP connection to {what} got no answer within {Text.Ms(timeout.TotalMilliseconds)}{Suffix(reply.Error)}.",
            _ => $"A TCP connection to {what} {Text.Outcome(reply.Outcome)}{Suffix(reply.Error)}.",
        };

        // A single-entry list; Refused keeps its time as well, because a refusal is a real answer
        // from the peer, while timeouts and withheld connections record null.
        return new ReachabilityObservation
        {
            Id = string.Empty,
            Method = ProbeMethod.TcpConnect,
            Role = role,
            TargetLabel = label,
            Target = IpFacts.Format(target.Address),
            Port = target.Port,
            Path = path,
            Outcome = reply.Outcome,
            AttemptsMs = [reply.Outcome is ReachabilityOutcome.Reached or ReachabilityOutcome.Refused ? reply.RttMs : null],
            Detail = detail,
        };
    }

    /// <summary>
    /// Sends a DNS query for <paramref name="name"/> to <paramref name="server"/>, or through the Windows
    /// resolver when it is <c>null</c>, and compares the answer with the documented one.
    /// </summary>
    public static async Task<DnsObservation> QueryAsync(
        DiagnosticRun run,
        DnsResolverKind resolver,
        IPAddress? server,
        string serverSource,
        DnsTestName name,
        DnsRecordType type,
        ProbeBinding? binding = null,
        string? @operator = null,
        string purpose = "")
    {
        // A query through the Windows resolver has no single server address to route to, so its
        // path is marked Resolver instead of being derived.
        var path = server is null
            ? new ProbePath { Binding = PathBinding.SystemResolver }
            : run.PathTo(server, binding);
        // The scope follows the resolver kind alone, not whether a server address was given.
        var scope = resolver == DnsResolverKind.ControlResolver ? ProbeScope.PublicEndpoint : ProbeScope.ConfiguredDnsServer;
        var serverDescription = server is null
            ? "Windows resolver (your configured DNS servers)"
            : IpFacts.Format(server);
        // The chosen timeout is also the figure quoted in the timed-out detail sentence.
        var timeout = server is null ? Timeouts.DnsSystem : Timeouts.DnsDirect;

        // Only a direct query is retried, once, and only after a timeout.
        var attempts = server is null ? 1 : 2;
        // Counts queries actually sent: 0 when withheld on the first pass, otherwise 1 or 2. Only
        // a count above 1 is mentioned in the detail.
        var sent = 0;
        // Placeholder only: the loop always runs at least once, and each pass either sets a
        // NotAttempted reply and breaks or assigns the platform's reply, so this value is never
        // reported.
        DnsReply reply = new(DnsOutcome.Error, [], null, null);
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            // The tunnel check applies only to direct queries. If a first direct query timed out
            // and the second is withheld, the reported outcome becomes NotAttempted even though
            // sent is 1.
            if (server is not null && Withheld(run, server, binding) is { } withheld)
            {
                reply = new DnsReply(DnsOutcome.NotAttempted, [], null, withheld);
                break;
            }
            sent++;
            // Port 53 is recorded only for direct queries; the resolver entry carries no port.
            run.Account(ProbeKind.DnsQuery, scope, serverDescription, server is null ? null : ProbeCatalog.DnsPort, @operator, purpose, ProbeCatalog.ApproximateBytes(ProbeKind.DnsQuery));
            reply = await run.Platform
                .QueryDnsAsync(new DnsProbe(name.Name, type, timeout) { Server = server, Binding = binding }, run.Token)
                .ConfigureAwait(false) ?? new DnsReply(DnsOutcome.Error, [], null);
            // Any outcome other than a timeout ends the loop. Example: a direct query that times
            // out and then answers reports Answered with sent = 2.
            if (reply.Outcome != DnsOutcome.TimedOut)
            {
                break;
            }
        }

        // matches has three values: true when any answer equals any expected value, false when the
        // outcome is Answered but none match, null when there was no Answered or no documented answer
        // for this record type. Example: expected {A}, answers {B, A} gives true; answers {B}
        // gives false.
        var expected = name.Expected(type);
        bool? matches = reply.Outcome == DnsOutcome.Answered && expected.Count > 0
            ? reply.Answers.Any(answer => expected.Any(e => e.Equals(answer)))
            : null;

        // serverSource passes through DisplayText.Escape before it enters the sentence, like the
        // other externally supplied strings in these helpers.
        var who = server is null
            ? "The Windows resolver"
            : $"DNS server {IpFacts.Format(server)} ({DisplayText.Escape(serverSource, 120)})";
        var question = $"{type} {name.Name}";
        var answers = reply.Answers.Count == 0
            ? string.Empty
            : " with " + Text.List(reply.Answers.Select(IpFacts.Format));
        var took = reply.ElapsedMs is { } elapsed ? $" in {Text.Ms(elapsed)}" : string.Empty;
        // The attempt count is used only in the timed-out sentence.
        var tries = sent > 1 ? $" ({Text.Count(sent, "attempt")})" : string.Empty;
        // The correction is appended only when matches is false, never when it is null.
        var correction = matches == false
            ? $" This is not the documented answer ({Text.Either(expected.Select(IpFacts.Format))}), so something on the path changed it."
            : string.Empty;

        // Sentences for an answer or a non-timeout failure include the reply's elapsed time when
        // it has one. The timed-out sentence quotes the configured timeout instead.
        var detail = reply.Outcome switch
        {
            DnsOutcome.Answered => $"{who} answered {question}{answers}{took}.{correction}",
            DnsOutcome.TimedOut => $"{who} did not answer {question} within {Text.Ms(timeout.TotalMilliseconds)}{tries}.",
            _ => $"{who} {Text.Outcome(reply.Outcome)} for {question}{took}{Suffix(reply.Error)}.",
        };

        // ElapsedMs is rounded to two decimal places here, separately from the Text.Ms formatting
        // used in the detail.
        return new DnsObservation
        {
            Id = string.Empty,
            Resolver = resolver,
            Server = server is null ? null : IpFacts.Format(server),
            ServerSource = serverSource,
            QueryName = name.Name,
            RecordType = type,
            Path = path,
            Outcome = reply.Outcome,
            Answers = reply.Answers.Select(IpFacts.Format).ToList(),
            MatchesExpected = matches,
            ElapsedMs = reply.ElapsedMs is { } milliseconds ? Math.Round(milliseconds, 2) : null,
            Detail = detail,
        };
    }

    /// <summary>
    /// Performs one HTTP(S) request for a web check through the run's transport and classifies the reply.
    /// Each host is resolved to one address of
    /// <see cref="DiagnosticRun.ConnectFamily"/>. The returned tuple's second value is the typed reply,
    /// kept so a caller can read the proxy trust and credential facts the observation does not carry;
    /// ordinary callers discard it.
    /// </summary>
    public static async Task<(HttpObservation Observation, HttpReply Reply)> FetchAsync(
        DiagnosticRun run,
        WebCheck check,
        ProxyMode mode,
        ProbeBinding? binding)
    {
        // HTTPS checks are recorded as a TLS handshake and plain HTTP as a GET; the TLS
        // observation below is built only for the former.
        var kind = check.Url.Scheme == Uri.UriSchemeHttps ? ProbeKind.HttpsRequest : ProbeKind.HttpRequest;
        // Any purpose other than the two named ones is described as the HTTPS check.
        var purposeText = check.Purpose switch
        {
            HttpCheckPurpose.CaptivePortal => "captive portal and web access check",
            HttpCheckPurpose.Ipv6Web => "web access over IPv6",
            _ => "secure web (HTTPS) check",
        };
        // While the tunnel is guarded, AutomaticProxy is switched off. The tunnel interfaces and
        // the connect family go with every request.
        var probe = new HttpProbe(check.Url, mode, Timeouts.Http)
        {
            Binding = binding,
            Family = run.ConnectFamily,
            TunnelInterfaces = run.TunnelInterfaces,
            AutomaticProxy = !run.TunnelGuarded,
        };
        // Set only once SendHttpAsync returns and null if the send throws; the finally block uses
        // it to decide whether to record the contact.
        HttpReply? received = null;
        try
        {
            var reply = await run.Platform.SendHttpAsync(probe, run.Token).ConfigureAwait(false) ?? new HttpReply { Failure = HttpFailure.Other };
            received = reply;

            string? redirectHost = null;
            // A relative Location is resolved against the check's URL, and IdnHost gives the host
            // in its ASCII form. A Location that cannot form a URI leaves redirectHost null, and
            // the detail then says "another location".
            if (reply.Location is { } location && Uri.TryCreate(check.Url, location, out var target))
            {
                redirectHost = target.IdnHost;
            }

            var outcome = Classify(check, reply);
            // GetLeftPart(UriPartial.Path) drops the query and fragment, so neither reaches the
            // detail, the observation or the audit entry.
            var page = check.Url.GetLeftPart(UriPartial.Path);
            // Names the proxy when one was used. A direct-mode request says it bypassed the proxy
            // settings; any other mode with no proxy adds nothing.
            var via = reply.ProxyUsed is { } proxy
                ? $" through proxy {DisplayText.Escape(proxy, 120)}"
                : mode == ProxyMode.Direct ? " directly (bypassing the proxy settings)" : string.Empty;
            var status = reply.StatusCode is { } code ? $"status {code.ToString(System.Globalization.CultureInfo.InvariantCulture)}" : "no status";

            // The two 407 arms must precede the general ProxyFailed arm. The credentials flag and
            // proxy trust choose which sign-in explanation is shown; any other proxy failure gets
            // the generic sentence.
            var detail = outcome switch
            {
                HttpOutcome.Expected =>
                    $"{page}{via} returned the expected response in {Text.Ms(reply.ElapsedMs)}.",
                HttpOutcome.Redirected =>
                    $"{page}{via} redirected to {DisplayText.Escape(redirectHost ?? "another location", 120)} ({status}) instead of returning the expected response.",
                HttpOutcome.UnexpectedResponse =>
                    $"{page}{via} returned {status} with content other than the expected response.",
                HttpOutcome.TlsFailure =>
                    $"The secure connection to {page}{via} failed{CertificateText(reply)}.",
                HttpOutcome.NameResolutionFailed =>
                    $"{page}: the host name could not be resolved.",
                HttpOutcome.ConnectionFailed =>
                    $"{page}{via}: the connection could not be made{Suffix(reply.Error)}.",
                HttpOutcome.ProxyFailed when reply.StatusCode == 407 && reply.ProxyCredentialsOffered =>
                    $"{page}: the proxy{ProxyName(reply)} asks for sign-in (status 407) and did not accept the sign-in NetDoctor offered.",
                HttpOutcome.ProxyFailed when reply.StatusCode == 407 =>
                    $"{page}: the proxy{ProxyName(reply)} asks for sign-in (status 407)" + (reply.ProxyTrusted
                        ? " by a method NetDoctor does not answer: it offers only your Windows sign-in (Negotiate, NTLM or Kerberos), or a user name set in a proxy environment variable."
                        : ". NetDoctor did not offer your Windows sign-in, which it gives only to a proxy you configured yourself."),
                HttpOutcome.ProxyFailed =>
                    $"{page}: the proxy could not be reached or rejected the request{Suffix(reply.Error)}.",
                HttpOutcome.TimedOut =>
                    $"{page}{via}: no response within {Text.Ms(Timeouts.Http.TotalMilliseconds)}.",
                _ => $"{page}{via} failed{Suffix(reply.Error)}.",
            };

            // A certificate NetDoctor accepted still leaves its story on the observation: the issuer the
            // endpoint vouched for, and the not-a-defect mismatch reason.
            // A secure-connection failure carries the reasons in the detail.
            var tls = kind == ProbeKind.HttpsRequest && (reply.CertificateProblems.Count > 0 || reply.CertificateIssuer is not null)
                ? new TlsObservation { CertificateProblems = reply.CertificateProblems, Issuer = reply.CertificateIssuer }
                : null;

            // The path reflects the binding only for a direct request or one that used no proxy.
            // AdapterByIndex may find no adapter, which leaves the id and name null.
            var observation = new HttpObservation
            {
                Id = string.Empty,
                Purpose = check.Purpose,
                Url = page,
                Operator = check.Operator,
                ProxyMode = mode,
                ProxyUsed = reply.ProxyUsed,
                Path = mode == ProxyMode.Direct || reply.ProxyUsed is null
                    ? new ProbePath
                    {
                        Binding = binding is null ? PathBinding.FollowsRouting : PathBinding.BoundToAdapter,
                        AdapterId = binding is null ? null : run.AdapterByIndex(binding.InterfaceIndex)?.Id,
                        AdapterName = binding is null ? null : run.AdapterByIndex(binding.InterfaceIndex)?.Name,
                    }
                    : new ProbePath { Binding = PathBinding.FollowsRouting }, // a proxied request leaves on the Windows-configured path NetDoctor does not bind
                Outcome = outcome,
                StatusCode = reply.StatusCode,
                RedirectHost = outcome == HttpOutcome.Redirected ? redirectHost : null,
                Tls = tls,
                ElapsedMs = reply.ElapsedMs is { } milliseconds ? Math.Round(milliseconds, 2) : null,
                Detail = detail,
            };
            // The reply is returned alongside the observation, and the finally block still runs
            // after this return.
            return (observation, reply);
        }
        finally
        {
            // One entry per attempted contact,
            // with the destination stripped of its query string. A request withheld before any
            // connection is not recorded.
            if (received is not { Withheld: true })
            {
                // Runs whether the request succeeded, failed or threw, so a send that throws is
                // still recorded. Only a reply the platform marked Withheld is skipped. Both
                // entries are written on every call, so two checks produce two resolver entries.
                run.Account(
                    kind,
                    ProbeScope.PublicEndpoint,
                    check.Url.GetLeftPart(UriPartial.Path),
                    null,
                    check.Operator,
                    purposeText,
                    ProbeCatalog.ApproximateBytes(kind));

                // The request resolves its host through the Windows resolver before it connects, and
                // that lookup is itself a contact the audit report must not omit.
                run.Account(
                    ProbeKind.DnsQuery,
                    ProbeScope.ConfiguredDnsServer,
                    "Windows resolver (web check host names)",
                    null,
                    null,
                    "resolve the web checks' host names",
                    ProbeCatalog.ApproximateBytes(ProbeKind.DnsQuery));
            }
        }
    }

    /// <summary>Classifies one web-check reply; a redirect wins over content, because the endpoint was
    /// reachable but did not answer itself.</summary>
    public static HttpOutcome Classify(WebCheck check, HttpReply reply)
    {
        ArgumentNullException.ThrowIfNull(check);
        ArgumentNullException.ThrowIfNull(reply);

        // A transport failure decides the outcome at once; any Failure value not listed here falls
        // through to the status and content checks.
        switch (reply.Failure)
        {
            case HttpFailure.NameResolution:
                return HttpOutcome.NameResolutionFailed;
            case HttpFailure.Connection:
                return HttpOutcome.ConnectionFailed;
            case HttpFailure.Tls:
                return HttpOutcome.TlsFailure;
            case HttpFailure.Proxy:
                return HttpOutcome.ProxyFailed;
            case HttpFailure.Timeout:
                return HttpOutcome.TimedOut;
            case HttpFailure.Other:
                return HttpOutcome.Error;
        }

        // 407 is the proxy's own challenge — the proxy refused on its own terms before the request could
        // reach the origin.
        if (reply.StatusCode == 407)
        {
            return HttpOutcome.ProxyFailed;
        }
        // A 3xx counts as a redirect only with a Location header. Example: a 302 without one falls
        // through to the content check and, unless 302 is the expected status, becomes
        // UnexpectedResponse.
        if (reply.StatusCode is int redirect && redirect is >= 300 and < 400 && reply.Location is not null)
        {
            return HttpOutcome.Redirected;
        }
        // With no expected prefix, the status alone decides. With one, a missing body prefix is a
        // mismatch, because the null-conditional call yields null rather than true; the comparison
        // is ordinal, so case matters.
        var contentMatches = check.ExpectedBodyPrefix is null
            || reply.BodyPrefix?.StartsWith(check.ExpectedBodyPrefix, StringComparison.Ordinal) == true;
        return reply.StatusCode == check.ExpectedStatus && contentMatches
            ? HttpOutcome.Expected
            : HttpOutcome.UnexpectedResponse;
    }

    /// <summary>
    /// The per-probe reachability folded into one outcome using a fixed precedence: any success proves
    /// the path; otherwise the most informative failure wins.
    /// </summary>
    public static ReachabilityOutcome Combine(IReadOnlyCollection<ReachabilityOutcome> outcomes)
    {
        // Array order is the precedence, and the first entry present wins. Refused ranks just
        // after Reached because a refusal still proves the host answered; NoReply comes last.
        ReachabilityOutcome[] preference =
        {
            ReachabilityOutcome.Reached,
            ReachabilityOutcome.Refused,
            ReachabilityOutcome.Unreachable,
            ReachabilityOutcome.NoRoute,
            ReachabilityOutcome.BlockedLocally,
            ReachabilityOutcome.NotAttempted,
            ReachabilityOutcome.NoReply,
        };
        foreach (var candidate in preference)
        {
            if (outcomes.Contains(candidate))
            {
                return candidate;
            }
        }
        // Error for an empty collection, or for one holding only values outside the list such as
        // Error itself.
        return ReachabilityOutcome.Error;
    }

    private static string CertificateText(HttpReply reply)
    {
        // With no listed certificate problems, the error text, if any, is shown in parentheses
        // instead.
        if (reply.CertificateProblems.Count == 0)
        {
            return reply.Error is null ? string.Empty : $" ({DisplayText.Escape(reply.Error, 160)})";
        }
        // Each problem becomes a phrase, and unrecognised ones fall back to a generic rejection
        // phrase. The result starts with a colon so it reads on directly from "failed".
        var problems = reply.CertificateProblems.Select(problem => problem switch
        {
            CertificateProblem.Untrusted => "the certificate is not trusted",
            CertificateProblem.NameMismatch => "the certificate is for a different site",
            CertificateProblem.NotTimeValid => "the certificate is expired or not yet valid",
            CertificateProblem.Revoked => "the certificate was revoked",
            CertificateProblem.Missing => "no certificate was presented",
            _ => "the certificate was rejected",
        });
        var issuer = reply.CertificateIssuer is null ? string.Empty : $"; it was issued by '{DisplayText.Escape(reply.CertificateIssuer, 120)}'";
        return ": " + Text.List(problems) + issuer;
    }

    /// <summary>
    /// Blank or whitespace-only errors add nothing; any other error is escaped and appended in
    /// parentheses with a leading space.
    /// </summary>
    private static string Suffix(string? error) =>
        string.IsNullOrWhiteSpace(error) ? string.Empty : $" ({DisplayText.Escape(error, 160)})";

    /// <summary>
    /// Why a targeted probe was withheld rather than sent, or <c>null</c>. While the protected tunnel is
    /// up (<see cref="DiagnosticRun.TunnelGuarded"/>) a destination Windows would now carry outside it is
    /// never contacted. Probes with an explicit
    /// <paramref name="binding"/> are exempt.
    /// </summary>
    internal static string? Withheld(DiagnosticRun run, IPAddress target, ProbeBinding? binding) =>
        binding is null && run.LeavesOutsideTunnel(target)
            ? $"not sent: Windows would now route it outside {NetworkStages.TunnelName(run)}"
            : null;

    /// <summary>
    /// The leading space lets the name slot in after "the proxy"; when no proxy is known the
    /// sentence continues unchanged.
    /// </summary>
    private static string ProxyName(HttpReply reply) => reply.ProxyUsed is { } proxy
        ? $" {DisplayText.Escape(proxy, 120)}"
        : string.Empty;

    /// <summary>
    /// Uppercases only the first character, using the invariant culture. An empty string is
    /// returned unchanged, so the index is never read on it.
    /// </summary>
    private static string Capitalize(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];
}

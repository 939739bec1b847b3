/*
 * Turns a finished diagnostic run into a captive-page judgement. Connectivity-control web checks
 * supply the HTTP signs: a 511, an off-host redirect or a 2xx page. System DNS answers that
 * mismatch their documented addresses supply the DNS sign. Certificate problems on site checks
 * count only after one of those. Each kind found adds one to Strength, adds a readable sentence to
 * Signs and records the ids of the observations behind it.
 */
using NetDoctor.Contracts;
using NetDoctor.Core.Engine;

namespace NetDoctor.Core.Stages;

/// <summary>
/// The captive-page reading the browser-recovery stage depends on, derived only from completed
/// proof.
///
/// It is deliberately computed from <i>checked</i> hosts and their own documented answers, never
/// from a guessed gateway page. Treating a guessed page as evidence would falsely call most
/// ordinary networks captive.
/// </summary>
internal sealed record CaptiveEvidence
{
    /// <summary>How many independent kinds of sign were found: HTTP proof (a 511, an off-host
    /// redirect, or an unexpected page), DNS answers other than the documented ones, and, only
    /// when another sign exists, certificates for other sites.</summary>
    public required int Strength { get; init; }

    /// <summary>
    /// One sentence per HTTP control that showed a sign, then at most one for DNS and one for
    /// certificates.
    /// </summary>
    public required IReadOnlyList<string> Signs { get; init; }

    /// <summary>
    /// Observation ids in the same order as Signs: HTTP controls first, then DNS answers, then
    /// certificate checks.
    /// </summary>
    public required IReadOnlyList<string> EvidenceIds { get; init; }

    /// <summary>
    /// False when the run has no control checks at all, so an empty run is never read as a pass.
    /// </summary>
    public required bool CaptiveChecksPassed { get; init; }

    public required bool StrongHttp { get; init; }

    /// <summary>
    /// Set only from controls that produced a sign, so a proxy on a normal control does not set it.
    /// </summary>
    public required bool ThroughProxy { get; init; }

    public static CaptiveEvidence From(DiagnosticRun run)
    {
        var signs = new List<string>();
        var ids = new List<string>();
        var strength = 0;

        var controls = run.Facts.Web.Where(w => w.Check.Purpose == HttpCheckPurpose.CaptivePortal).ToArray();
        var strongHttp = false;
        var unexpectedPage = false;
        var proxy = false;
        foreach (var w in controls)
        {
            var o = w.System;
            // A redirect only counts as evidence when it points somewhere the documented host
            // never points — an https upgrade or a www redirect is ordinary and must not be read
            // as captive. An answer that cannot say where it pointed proves nothing of the sort.
            var offHostRedirect = o.Outcome == HttpOutcome.Redirected
                && o.RedirectHost is { } target
                && !string.Equals(target, w.Check.Url.IdnHost, StringComparison.OrdinalIgnoreCase);
            // A 2xx successful page on a control counts as unexpected, but it is weaker than a 511
            // or a redirect and never sets StrongHttp.
            var unexpected = o.Outcome == HttpOutcome.UnexpectedResponse && o.StatusCode is >= 200 and < 300;

            strongHttp |= o.StatusCode == 511 || offHostRedirect;
            unexpectedPage |= unexpected;
            if (o.StatusCode == 511 || offHostRedirect || unexpected)
            {
                signs.Add(o.StatusCode == 511
                    ? o.Url + " answered 'network authentication required' (511)"
                    : offHostRedirect
                        ? o.Url + " was redirected to " + DisplayText.Escape(o.RedirectHost, 120)
                        : o.Url + " returned an unexpected page");
                ids.Add(o.Id);
                proxy |= o.ProxyUsed is not null;
            }
        }
        // All HTTP signs add at most one point together; two controls that both redirected still
        // give a strength of 1.
        if (strongHttp || unexpectedPage) strength++;

        // `is false` skips answers where MatchesExpected is null, so lookups with no documented
        // expectation never count as hijacked.
        var hijackedDns = run.Facts.Dns.System
            .Where(o => o.MatchesExpected is false)
            .ToArray();
        if (hijackedDns.Length > 0)
        {
            strength++;
            signs.Add("DNS answered " + Text.List(hijackedDns.Select(o => o.QueryName).Distinct()) +
                      " with addresses other than the documented ones");
            ids.AddRange(hijackedDns.Select(o => o.Id));
        }

        var invalidCerts = run.Facts.Web
            .Where(w => w.Check.Purpose == HttpCheckPurpose.SecureWeb)
            .Where(w => w.System.Tls is { } t && t.CertificateProblems.Any(
                p => p is CertificateProblem.NameMismatch or CertificateProblem.Untrusted))
            .Select(w => w.System)
            .ToArray();
        // Certificates never raise strength alone: with HTTP and DNS signs plus bad certificates
        // strength is 3; with bad certificates alone it stays 0 and nothing is recorded.
        if (invalidCerts.Length > 0 && strength > 0)
        {
            strength++;
            signs.Add("secure connections were answered with certificates for other sites");
            ids.AddRange(invalidCerts.Select(o => o.Id));
        }

        return new CaptiveEvidence
        {
            Strength = strength,
            Signs = signs,
            EvidenceIds = ids,
            CaptiveChecksPassed = controls.Length > 0 && controls.All(w => w.System.Outcome == HttpOutcome.Expected),
            StrongHttp = strongHttp,
            ThroughProxy = proxy,
        };
    }
}

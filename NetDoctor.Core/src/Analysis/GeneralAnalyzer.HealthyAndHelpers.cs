/*
 * Builds the healthy verdict for a finished run, and switches to an inconclusive verdict if any
 * test was interrupted. Healthy collects three things: the core tests that never ran, the fastest
 * first TCP attempt on the main internet path, and any warning or problem findings. It then
 * composes them into the verdict's detail text. MainInternet supplies that main path for the
 * plan's address family.
 */
using NetDoctor.Contracts;
using NetDoctor.Core.Engine;
using NetDoctor.Core.Inventory;
using NetDoctor.Core.Net;
using NetDoctor.Core.Stages;
using static NetDoctor.Core.Engine.Text;

namespace NetDoctor.Core.Analysis;

internal static partial class GeneralAnalyzer
{

    /// <summary>
    /// Returns the shared one-code array only when the control DNS query worked, otherwise an empty
    /// array.
    /// </summary>
    private static string[] ControlFinding(DnsFacts dns) =>
        dns.ControlWorks ? ControlAnswers : [];

    private static readonly string[] ControlAnswers = ["dns-control-answers"];

    private static Verdict Healthy(DiagnosticRun run)
    {
        // Any interrupted fact overrides every pass, because an incomplete run cannot prove
        // health.
        if (run.Facts.Interrupted.Count > 0)
        {
            return Unfinished(run,
                "Every test that completed passed, but some tests could not complete, so a "
                + "healthy connection cannot be confirmed.");
        }

        // Only these three core tests count; if any of them was skipped, interrupted or timed out,
        // confidence drops to Medium instead of High.
        var notRun = run.Tests.Where(test => test.Status is TestStatus.Skipped or TestStatus.Interrupted && test.Id is "internet.ip" or "web.https" or "dns.system").Select(t => t.Title).ToArray();

        var plan = run.PrimaryPlan;
        var main = run.MainInternet(plan.Family);
        // Takes each reached endpoint's first TCP attempt time. Min over nullable values yields
        // null when main is null or nothing was reached, and a null drops the "fastest" suffix
        // below.
        var fastest = main?.Endpoints.Where(endpoint => endpoint.Reached)
            .Select(endpoint => endpoint.Tcp.AttemptsMs[0])
            .Where(result => result.HasValue).Min();

        var caveats = string.Join(" ",
            run.Findings.Where(f => f.Severity is FindingSeverity.Warning or FindingSeverity.Problem)
                .Select(f => f.Title + "."));

        bool Worked(string id) => run.Tests.Any(t =>
            t.Id == id && t.Status is TestStatus.Passed or TestStatus.Warning);
        var worked = new List<string>();
        // The gateway is credited when a non-alternate gateway fact exists, not from a test
        // status.
        if (run.Facts.Gateways.Any(g => !g.Alternate)) worked.Add("the gateway");
        if (Worked("dns.system")) worked.Add("DNS");
        if (Worked("internet.ip")) worked.Add("connections to the internet by IP address"
            + (fastest is { } result ? " (fastest " + Ms(result) + ")" : string.Empty));
        if (Worked("web.https")) worked.Add("secure web access");
        // With no successes, "." just closes the adapter sentence; a single success gives, for
        // example, "; DNS worked."
        var works = worked.Count switch
        {
            0 => ".",
            1 => "; " + worked[0] + " worked.",
            _ => "; " + List(worked) + " all worked.",
        };

        // Codes of findings at Warning severity or higher are attached, the same findings whose
        // titles fill the caveats text.
        return VerdictBuilder.Verdict(VerdictOutcome.Healthy, VerdictKind.NoProblemFound,
            ProblemArea.None, notRun.Length > 0 ? Confidence.Medium : Confidence.High,
            "Your network and internet connection are working.",
            $"Traffic leaves through {Name(plan.Adapter)} ({Kind(plan.Adapter.Kind)}){works}"
                + (notRun.Length > 0 ? " Not tested: " + List(notRun) + "." : string.Empty)
                + (caveats.Length > 0 ? " Worth knowing: " + caveats : string.Empty),
            run.Findings.Where(f => f.Severity >= FindingSeverity.Warning)
                .Select(f => f.Code),
            [],
            NextSteps.Healthy);
    }


    private static Verdict Unfinished(DiagnosticRun run, string reason) =>
        VerdictBuilder.Verdict(VerdictOutcome.Inconclusive, VerdictKind.Incomplete,
            ProblemArea.Unknown, Confidence.Low,
            "There is not enough evidence for a conclusion.", reason, [], [],
            ["Run the diagnosis again."]);

    /// <summary>
    /// Returns null when no non-alternate fact exists for the family; Healthy then leaves out the
    /// timing.
    /// </summary>
    public static InternetFact? MainInternet(this DiagnosticRun run, IpFamily family) =>
        run.Facts.Internet.FirstOrDefault(f => !f.Alternate && f.Family == family);


    // The resolvers the machine is configured to use.
    private static string[] ConfiguredDnsServers(DiagnosticRun run) =>
        run.AvailablePlans.Select(plan => plan.Adapter).OfType<NetworkAdapter>()
            .SelectMany(a => (a.IPv4?.DnsServers ?? []).Concat(a.IPv6?.DnsServers ?? []))
            .Concat(run.Inventory.DnsPolicies.SelectMany(p => p.DnsServers))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// Any behavior not listed, including unknown values, reads as "did not answer".
    /// </summary>
    private static string Behavior(ServerBehavior behavior) => behavior switch
    {
        ServerBehavior.Answering => "answered",
        ServerBehavior.Mismatched => "answered with unexpected addresses",
        ServerBehavior.Refusing => "refused or denied the query",
        ServerBehavior.Failing => "answered with server failures",
        _ => "did not answer",
    };

    /// <summary>
    /// Statuses not listed here, including any connected state, fall through to "in an unknown
    /// state".
    /// </summary>
    private static string Status(AdapterStatus status) => status switch
    {
        AdapterStatus.Disconnected => "disconnected",
        AdapterStatus.Disabled => "disabled or not present",
        AdapterStatus.NotConfiguredForIp => "not configured for IP",
        _ => "in an unknown state",
    };
}

/*
 * Handles the case where the default gateway does not answer: it records one critical router
 * finding citing every failed gateway's evidence, then returns a local-fault verdict. If any
 * alternate gateway on the run still responds, the verdict blames route selection across adapters;
 * otherwise it blames the router or its link.
 */
using NetDoctor.Contracts;
using NetDoctor.Core.Engine;

namespace NetDoctor.Core.Analysis;

internal static partial class GeneralAnalyzer
{
    private static Verdict GatewayDown(
        DiagnosticRun run,
        GatewayFact[] gateways,
        Confidence confidence)
    {
        // Flattens the evidence IDs of all the failed gateways so the finding cites each one; two
        // gateways with two IDs each give four.
        var gatewayEvidence = gateways.SelectMany(g => g.EvidenceIds).ToArray();
        // Searches every gateway fact on the run, not just the passed array; only one marked
        // Alternate and Responding counts, and the first match wins.
        var alternate = run.Facts.Gateways.FirstOrDefault(g => g.Alternate && g.State == GatewayState.Responding);
        var plan = run.PrimaryPlan;
        // The finding is added before either return, so both verdicts can refer to it by the id
        // "gateway-unreachable".
        run.Findings.Add(VerdictBuilder.Finding(
            "gateway-unreachable", FindingSeverity.Problem, ProblemArea.LocalNetwork, EvidenceBasis.Measured, confidence,
            "The router cannot be reached",
            string.Concat("The default gateway ", Text.List(gateways.Select(g => Text.Address(g.Gateway))),
                          " answered neither ping nor TCP probes, and Windows could not resolve its hardware " +
                          "address on the local link."),
            gatewayEvidence));

        if (alternate is not null)
        {
            // Confidence is fixed at Medium here instead of the caller's value, because the
            // alternate router's own upstream is unproven.
            return VerdictBuilder.Verdict(
                VerdictOutcome.Failing,
                VerdictKind.RouteSelectionProblem,
                ProblemArea.LocalNetwork,
                Confidence.Medium,
                $"Windows sends internet traffic through {Text.Name(plan.Adapter)}, whose router cannot be " +
                $"reached, although the router of {Text.Name(alternate.Adapter)} responds.",
                $"The gateway {Text.List(gateways.Select(g => Text.Address(g.Gateway)))} on " +
                $"{Text.Name(plan.Adapter)} is not reachable on its link, but {Text.Address(alternate.Gateway)} " +
                $"on {Text.Name(alternate.Adapter)} answered. Windows uses the first because its route has the " +
                "lower metric.",
                new[] { "gateway-unreachable" },
                new[] { "The router of the second adapter may itself have no internet connection." },
                NextSteps.RouteSelection(plan.Adapter, alternate.Adapter));
        }

        // Next steps depend on the adapter kind: wireless gets GatewayWireless, while a null
        // adapter or any other kind gets Gateway.
        return VerdictBuilder.Verdict(
            VerdictOutcome.Failing,
            VerdictKind.GatewayUnreachable,
            ProblemArea.LocalNetwork,
            confidence,
            "Your router cannot be reached, so nothing beyond this computer works.",
            $"The default gateway {Text.List(gateways.Select(g => Text.Address(g.Gateway)))} on " +
            $"{Text.Name(plan.Adapter)} did not answer, and Windows could not resolve its hardware address. " +
            "Either the router is off or restarting, or the link to it (cable, Wi-Fi, switch) is not passing " +
            "traffic.",
            new[] { "gateway-unreachable" },
            new[] { "The configured gateway address may be wrong (a static configuration error)." },
            plan.Adapter?.Kind == AdapterKind.Wireless ? NextSteps.GatewayWireless : NextSteps.Gateway);
    }
}

/*
 * Runs three diagnostic stages that each add one test result to a shared DiagnosticRun: adapter
 * status, the route to the internet for each IP family, and address and DHCP setup. Adapters reads
 * only the inventory. Path fills run.Plans and run.Paths with one entry per family. Addressing
 * reads those plans to pick which adapters to examine, so it must run after Path. When no adapter
 * is bound and one family appears to go through a tunnel, Path marks the other family's plan as
 * withheld and adds the reason to that family's route explanation.
 */
using System.Net;
using NetDoctor.Contracts;
using NetDoctor.Core.Engine;
using NetDoctor.Core.Inventory;
using NetDoctor.Core.Net;
using NetDoctor.Core.Platform;

namespace NetDoctor.Core.Stages;

/// <summary>The Windows view of the machine: adapters, and the path to the internet over each one.</summary>
/// <remarks>
/// This is what turns a pile of addresses into a diagnosis. "No internet" is only meaningful once it is known
/// which adapter is supposed to carry the traffic and whether that adapter has a route to anywhere at all; the
/// same computer looks completely different depending on whether the cable is unplugged, Wi-Fi is connected,
/// or a VPN has captured the default route.
/// </remarks>
internal static class ConfigurationStages
{
    /// <summary>The adapters a home network can plausibly be using.</summary>
    /// <remarks>
    /// Loopback and the Wi-Fi hosted-network adapter can never carry internet traffic and would turn
    /// "no usable adapter" into a puzzle about adapters nobody asked NetDoctor to look at.
    /// </remarks>
    public static IEnumerable<NetworkAdapter> Relevant(NetworkInventory inventory)
        => inventory.Adapters.Where(a => a.Kind != AdapterKind.Loopback);

    /// <summary>
    /// Sorts the relevant adapters into connected, up without an address, and the rest. The branch
    /// order decides the result: an empty list fails first, then an unconfigured adapter with
    /// nothing connected. For example, an unconfigured wired adapter plus a disconnected Wi-Fi
    /// adapter fails with both named. The result passes as soon as one adapter is connected,
    /// whatever state the others are in.
    /// </summary>
    public static Task Adapters(DiagnosticRun run)
    {
        // Materialised once, so both filtered arrays and the later Except calls work on the same
        // adapter instances.
        var adapters = Relevant(run.Inventory).ToArray();
        var connected = adapters.Where(a => a.Status == AdapterStatus.Connected).ToArray();
        var unconfigured = adapters.Where(a => a.Status == AdapterStatus.NotConfiguredForIp).ToArray();

        TestStatus status;
        string summary;

        // Reached when the inventory is empty or holds only loopback and hosted-network adapters.
        if (adapters.Length == 0)
        {
            status = TestStatus.Failed;
            summary = "Windows reports no enabled network adapter that can carry traffic.";
        }
        else if (connected.Length == 0 && unconfigured.Length > 0)
        {
            // Up, but Windows never gave it an IP configuration of its own. This is how an adapter shows up when
            // a virtual switch has taken it over: the OS sees a link, but does not configure it, and the switch
            // is what actually carries the traffic.
            status = TestStatus.Failed;
            // Connected is empty in this branch, so everything outside the unconfigured set is an
            // adapter that is simply not connected.
            var others = adapters.Except(unconfigured).ToArray();
            summary = "No adapter is connected with an IP configuration of its own. Up but not configured "
                    + "for IP (for example shared with a virtual switch): "
                    + Text.List(unconfigured.Select(Describe)) + "."
                    + (others.Length == 0 ? "" : " Not connected: " + Text.List(others.Select(Describe)) + ".");
        }
        else if (connected.Length == 0)
        {
            // Reached only when no adapter is connected and none is up without an address.
            status = TestStatus.Failed;
            summary = $"None of the {Text.Count(adapters.Length, "network adapter")} is connected: "
                    + $"{Text.List(adapters.Select(Describe))}.";
        }
        else
        {
            status = TestStatus.Passed;
            // Leaves out both connected and unconfigured adapters, so each adapter appears in
            // exactly one part of the summary.
            var others = adapters.Except(connected).Except(unconfigured).ToArray();
            summary = "Connected: " + Text.List(connected.Select(Describe)) + "."
                    + (unconfigured.Length == 0 ? ""
                        : " Up but not configured for IP (for example shared with a virtual switch): "
                            + Text.List(unconfigured.Select(Describe)) + ".")
                    + (others.Length == 0 ? "" : " Not connected: " + Text.List(others.Select(Describe)) + ".");
        }

        // The "adapters" Id identifies this result. Findings from the addressing stage point to
        // their own result through EvidenceIds in the same way.
        run.Tests.Add(new TestResult
        {
            Id = "adapters",
            Stage = DiagnosticStage.Adapters,
            Title = "Network adapters",
            Status = status,
            Summary = summary
        });

        // All the work is synchronous, so an already completed task satisfies the stage signature.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Produces "Name (Kind)", or "Name (Kind, VpnProduct)" when a VPN product is known.
    /// </summary>
    public static string Describe(NetworkAdapter adapter)
        => $"{Text.Name(adapter)} ({Text.Kind(adapter.Kind)}"
         + (adapter.VpnProduct is null ? "" : $", {adapter.VpnProduct}") + ")";

    /// <summary>
    /// Plans each family in the fixed order IPv4 then IPv6. Plans is keyed by family, so assigning
    /// to it replaces any earlier entry, while Paths is appended to in that same order.
    /// </summary>
    public static Task Path(DiagnosticRun run)
    {
        foreach (var family in new[] { IpFamily.IPv4, IpFamily.IPv6 })
        {
            var (plan, path) = PlanFamily(run, family);
            run.Plans[family] = plan;
            run.Paths.Add(path);
        }

        // Withholding applies only to unbound runs. A bound adapter already fixes where every
        // probe goes.
        if (run.BoundAdapter is null)
        {
            // Chooses the available plan with the highest TunnelEvidence value, breaking ties by
            // family order. If no available plan may be a tunnel, nothing is withheld.
            var tunnel = run.Plans.Values.Where(p => p.IsAvailable && p.MayBeTunnel)
                .OrderByDescending(p => p.Tunnel).ThenBy(p => p.Family).FirstOrDefault();

            if (tunnel is not null)
            {
                // Names the VPN only when the evidence is Identified. Weaker evidence gets the
                // hedged wording with the adapter's name.
                var which = tunnel.Tunnel == TunnelEvidence.Identified
                    ? "the VPN" : $"{Text.Name(tunnel.Adapter!)}, which may be a VPN";

                // Say, once and in plain words, why the other family produced no findings at all.
                foreach (var bypass in run.Plans.Values.Where(p => p.IsAvailable && p.Tunnel < tunnel.Tunnel).ToArray())
                {
                    // Plans are replaced with a modified copy rather than changed in place. The
                    // withheld plan keeps Status Available.
                    run.Plans[bypass.Family] = bypass with { Withheld = true };

                    // Carry the note into the route path too, so the client can show why that family was not tested
                    // instead of a silent "No usable IPv6" with no explanation anywhere in the output.
                    var i = run.Paths.FindIndex(p => p.Family == bypass.Family);
                    // The loop above added exactly one path per family, so FindIndex finds the
                    // entry for this family.
                    run.Paths[i] = run.Paths[i] with
                    {
                        Explanation = run.Paths[i].Explanation
                            + $" This {Text.Family(bypass.Family)} traffic does not go through {which}, so "
                            + $"NetDoctor sent no {Text.Family(bypass.Family)} probes to the internet."
                    };
                }
            }
        }

        // Withheld plans still count as usable here, because their path status stays Available.
        var usable = run.Paths.Where(p => p.Status == PathStatus.Available).ToArray();

        // Both families' explanations always appear, in IPv4 then IPv6 order. A lead sentence is
        // added only when neither family is usable.
        var summary = usable.Length > 0
            ? string.Join(" ", run.Paths.Select(p => p.Explanation))
            : "No adapter has a route to the internet. " + string.Join(" ", run.Paths.Select(p => p.Explanation));

        run.Tests.Add(new TestResult
        {
            Id = "path",
            Stage = DiagnosticStage.Path,
            Title = "Route to the internet",
            Status = usable.Length > 0 ? TestStatus.Passed : TestStatus.Failed,
            Summary = summary
        });

        return Task.CompletedTask;
    }

    /// <summary>Works out where internet traffic for one family would go, and explains it.</summary>
    private static (PathPlan, ConnectionPath) PlanFamily(DiagnosticRun run, IpFamily family)
    {
        // Narrows the adapters in steps: connected ones, then the bound one if any, then those
        // with a configuration for this family, then those with a source address. Only after that
        // does it look up a route.
        var what = Text.Family(family);
        var adapters = Relevant(run.Inventory)
            .Where(a => a.Status == AdapterStatus.Connected).ToArray();
        // Uses the first reference endpoint for this family as the route lookup destination. The
        // route chosen is therefore the one probes to that endpoint would take.
        var reference = ProbeCatalog.ReferenceEndpoints[0].For(family);
        var bound = run.BoundAdapter;

        if (bound is not null)
        {
            // A bound adapter that is not connected leaves this list empty. The check below
            // reports that state first, so the vaguer "not enabled" message is not used for it.
            adapters = adapters.Where(a => a.Id == bound.Id).ToArray();
        }

        var carrying = adapters.Where(a => Configuration(a, family) is not null).ToArray();
        var candidates = carrying.Where(a => RouteSelector.SourceFor(a, family) is not null).ToArray();

        if (bound is not null && bound.Status != AdapterStatus.Connected)
        {
            return Unavailable(family, PathStatus.NoUsableAddress,
                $"{what}: the selected adapter {Text.Name(bound)} is not connected.", PathSelection.UserSelected);
        }

        // No connected candidate has a configuration object for this family at all.
        if (carrying.Length == 0)
        {
            var scope = bound is null
                ? $"no connected adapter has {what} enabled."
                : $"the selected adapter {Text.Name(bound)} does not have {what} enabled.";

            return Unavailable(family, PathStatus.NotConfigured, $"{what}: {scope}",
                bound is null ? PathSelection.NoConnectedAdapter : PathSelection.UserSelected);
        }

        // The family is configured, but no address qualifies as a source. The message uses "has"
        // for one adapter and "have" for several.
        if (candidates.Length == 0)
        {
            return Unavailable(family, PathStatus.NoUsableAddress,
                $"{what}: {Text.List(carrying.Select(a => Text.Name(a)))} {(carrying.Length == 1 ? "has" : "have")} "
                + $"no usable {what} address (only link-local, duplicate or not yet valid addresses).",
                bound is null ? PathSelection.NoConnectedAdapter : PathSelection.UserSelected);
        }

        // Limits the lookup to the bound adapter's interface. Null means the whole route table is
        // searched.
        var lookup = bound?.InterfaceIndex;
        // Asks the platform for its route first and falls back to RouteSelector.Select over the
        // inventory only when the platform returns null.
        var decision = run.Platform.FindRoute(reference, lookup)
                    ?? RouteSelector.Select(run.Inventory, reference, lookup);

        // The decision names an interface index. If no adapter matches that index, the case is
        // handled below the same way as having no route.
        var adapter = decision is null ? null : run.AdapterByIndex(decision.InterfaceIndex);

        var defaultRoutes = DefaultRoutes(run.Inventory, family);

        if (decision is null || adapter is null)
        {
            var why = bound is null
                ? "no connected adapter has a route to the internet (no default gateway)."
                : $"the selected adapter {Text.Name(bound)} has no route to the internet (no default gateway).";

            return Unavailable(family, PathStatus.NoDefaultRoute, $"{what}: {why}",
                bound is null ? PathSelection.NoConnectedAdapter : PathSelection.UserSelected);
        }

        // A missing or unspecified next hop means the route has no gateway. Otherwise the gateway
        // is parsed again with the adapter's interface index as its zone, because an IPv6
        // link-local gateway such as fe80::1 is ambiguous without a scope.
        var gateway = decision.NextHop is not null && !IpFacts.IsUnspecified(decision.NextHop)
            ? IpFacts.TryParseWithZone(IpFacts.Format(decision.NextHop), adapter.InterfaceIndex)
            : null;

        // Prefers the source address from the route decision and falls back to the adapter's own
        // choice for the family.
        var source = decision.SourceAddress ?? RouteSelector.SourceFor(adapter, family);
        // Takes the route whose metrics get reported. The adapter's default route comes first;
        // otherwise it is a route whose destination text matches the decision's prefix exactly,
        // under an ordinal comparison.
        var route = defaultRoutes.FirstOrDefault(r => r.AdapterId == adapter.Id)
                 ?? run.Inventory.Routes.FirstOrDefault(r => r.AdapterId == adapter.Id
                        && string.Equals(r.Destination, decision.RoutePrefix, StringComparison.Ordinal));

        // Default routes on other connected adapters, still best first. These feed the "not used
        // while this one works" note.
        var others = defaultRoutes.Where(r => r.AdapterId != adapter.Id).ToArray();

        var explanation = Explain(what, adapter, gateway, route, decision, others, run.Inventory,
            bound: bound is not null);

        // Binding is set only for bound runs. Unbound probes are left to follow Windows' own
        // routing.
        return (
            new PathPlan
            {
                Family = family,
                Status = PathStatus.Available,
                Adapter = adapter,
                Gateway = gateway,
                Source = source,
                Binding = bound is null ? null : new ProbeBinding(adapter.InterfaceIndex, source)
            },
            new ConnectionPath
            {
                Family = family,
                Status = PathStatus.Available,
                AdapterId = adapter.Id,
                AdapterName = adapter.Name,
                AdapterKind = adapter.Kind,
                Gateway = gateway is null ? null : IpFacts.Format(gateway),
                SourceAddress = source is null ? null : IpFacts.Format(source),
                EffectiveMetric = route?.EffectiveMetric,
                ThroughVpn = adapter.Kind == AdapterKind.Vpn,
                Selection = bound is null ? PathSelection.Automatic : PathSelection.UserSelected,
                RouteLookupDestination = IpFacts.Format(reference),
                Explanation = explanation,
                OtherDefaultRoutes = others
            });
    }

    /// <summary>
    /// Builds the plain-language route sentence. A bound run returns early with no metric or
    /// precedence detail, because the binding, not the metrics, chose the adapter.
    /// </summary>
    private static string Explain(
        string family, NetworkAdapter adapter, System.Net.IPAddress? gateway, RouteEntry? route,
        RouteDecision decision, RouteEntry[] others, NetworkInventory inventory, bool bound)
    {
        var via = gateway is null ? "" : " via gateway " + IpFacts.Format(gateway);
        var kind = Text.Kind(adapter.Kind);

        if (bound)
        {
            return $"{family}: probes are bound to the selected adapter {Text.Name(adapter)} ({kind}){via}.";
        }

        // The pattern gives an empty string when there is no route or no effective metric. When it
        // matches, route is known to be non-null. Example: route metric 0 plus interface metric 25
        // reads "= 25".
        var metric = route?.EffectiveMetric is not { } m ? ""
            : $" (route metric {route.RouteMetric} + interface metric {route.InterfaceMetric} = {m})";

        // A decision prefix that does not end in "/0", for example a /1 route installed by a VPN,
        // wins by being more specific. The explanation then says so.
        var wins = decision.RoutePrefix is { } prefix && !prefix.EndsWith("/0", StringComparison.Ordinal)
            ? $" Its route {prefix} is more specific than the default route, so it takes precedence."
            : "";

        var explanation = $"{family}: Windows sends internet traffic through {Text.Name(adapter)} ({kind}){via}{metric}.{wins}";

        if (others.Length > 0)
        {
            // A VPN or hotspot installs a default route of its own, but automatic metrics make it less preferred
            // while it is down - the usual reason internet that worked before a VPN was added stops working.
            var other = others.Select(o =>
            {
                // Looks the adapter up in the whole inventory, not just the relevant adapters. A
                // route whose adapter id is missing passes null to Text.Name.
                var owner = inventory.Adapters.FirstOrDefault(a => a.Id == o.AdapterId);
                // Routes without an effective metric are described as having an unknown metric,
                // not as zero.
                var value = o.EffectiveMetric is { } v ? $"metric {v}" : "unknown metric";
                return $"{Text.Name(owner)} ({value})";
            });

            // Lists the competing routes in best-first order, as DefaultRoutes sorted them.
            explanation += " Other default routes, not used while this one works: " + Text.List(other) + ".";
        }

        return explanation;
    }

    /// <summary>
    /// The failure result for one family. The plan gets no Adapter, so Subjects ignores it, and the
    /// path never counts as going through a VPN.
    /// </summary>
    private static (PathPlan, ConnectionPath) Unavailable(IpFamily family, PathStatus status, string explanation,
        PathSelection selection)
        => (
            new PathPlan { Family = family, Status = status },
            new ConnectionPath
            {
                Family = family,
                Status = status,
                ThroughVpn = false,
                Selection = selection,
                Explanation = explanation
            });

    /// <summary>Connected adapters' default routes for a family, best (lowest effective metric) first.</summary>
    public static List<RouteEntry> DefaultRoutes(NetworkInventory inventory, IpFamily family)
    {
        // Adapter ids are compared without regard to case when deciding whether a route belongs to
        // a connected adapter.
        var connected = inventory.Adapters
            .Where(a => a.Status == AdapterStatus.Connected)
            .Select(a => a.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Sorts by effective metric and uses the route metric when the effective metric is
        // unknown. OrderBy is stable, so routes with equal metrics keep inventory order. For
        // example, metrics 35 and 25 come out as 25, 35.
        return inventory.Routes
            .Where(r => r.Family == family && r.IsDefault && connected.Contains(r.AdapterId))
            .OrderBy(r => r.EffectiveMetric ?? r.RouteMetric)
            .ToList();
    }

    /// <summary>The part of an adapter's configuration that belongs to one family, if there is one.</summary>
    public static IpConfiguration? Configuration(NetworkAdapter adapter, IpFamily family)
        => family == IpFamily.IPv6 ? adapter.IPv6 : adapter.IPv4;

    /// <summary>
    /// Checks every subject adapter for both families. The checks fill two lists: problems, which
    /// affect the status, and notes, which only inform. They can also add findings. It depends on
    /// the Plans and Paths that Path wrote earlier.
    /// </summary>
    public static Task Addressing(DiagnosticRun run)
    {
        var problems = new List<string>();
        var notes = new List<string>();

        // Materialised because Subjects may return a lazy query, and the adapters are enumerated
        // several times below.
        var subjects = Subjects(run).ToArray();

        foreach (var adapter in subjects)
        {
            CheckIPv4(run, adapter, problems, notes);
            CheckIPv6(run, adapter, problems, notes);
        }

        // The addressing counts as usable if either family has an available path, or if any
        // subject has a source address for either family. An adapter with an address but no
        // gateway therefore does not fail here.
        var usable = run.Paths.Any(p => p.Status == PathStatus.Available)
            || subjects.Any(a => RouteSelector.SourceFor(a, IpFamily.IPv4) is not null
                              || RouteSelector.SourceFor(a, IpFamily.IPv6) is not null);

        // Precedence runs Skipped, then Failed, then Warning, then Passed. Notes never change the
        // status; only problems lead to Warning.
        var status = subjects.Length == 0
            ? TestStatus.Skipped
            : !usable ? TestStatus.Failed
            : problems.Count > 0 ? TestStatus.Warning
            : TestStatus.Passed;

        // Problems come before notes, so faults lead the summary.
        var summary = subjects.Length == 0
            ? "Skipped: no connected adapter to examine."
            : string.Join(" ", problems.Concat(notes));

        // The fallback text appears when subjects exist but neither check added a problem or a
        // note, for example when an adapter has no configuration for either family.
        run.Tests.Add(new TestResult
        {
            Id = "addressing",
            Stage = DiagnosticStage.Addressing,
            Title = "Address configuration and DHCP",
            Status = status,
            Summary = string.IsNullOrEmpty(summary) ? "Every examined adapter has a usable address configuration." : summary
        });

        return Task.CompletedTask;
    }

    /// <summary>The adapters whose addressing is worth examining: the one(s) the uplink would use.</summary>
    private static IEnumerable<NetworkAdapter> Subjects(DiagnosticRun run)
    {
        // Collects the adapters the family plans chose. Removing duplicates by Id means an adapter
        // that carries both families is checked once.
        var subjects = run.Plans.Values.Where(p => p.Adapter is not null)
            .Select(p => p.Adapter!).DistinctBy(a => a.Id).ToList();

        // With a connected adapter selected, judge that one as well.
        var bound = run.BoundAdapter;

        // Adds a connected bound adapter that no plan chose, for example because both families
        // were unavailable on it.
        if (bound is not null && subjects.All(a => a.Id != bound.Id) && bound.Status == AdapterStatus.Connected)
        {
            subjects.Add(bound);
        }

        // Once any plan or bound adapter gives a subject, the fallback below is not used.
        if (subjects.Count > 0)
        {
            return subjects;
        }

        // Nothing reachable. Look at the adapters that would be first in line anyway, because the address
        // problem is usually why the uplink never became available in the first place.
        return Relevant(run.Inventory)
            .Where(a => a.Status == AdapterStatus.Connected && (run.BoundAdapter is null || a.Id == run.BoundAdapter.Id))
            .OrderBy(a => a.Kind is AdapterKind.Vpn or AdapterKind.Other ? 1 : 0)
            .ThenBy(a => a.InterfaceIndex);
    }

    /// <summary>
    /// Adds a problem and a high-confidence fault finding for a duplicate address, and another for
    /// a link-local-only setup. It adds notes for each DHCP or static address, then checks each
    /// gateway against the usable addresses.
    /// </summary>
    private static void CheckIPv4(DiagnosticRun run, NetworkAdapter adapter, List<string> problems, List<string> notes)
    {
        // Adapters without IPv4 configuration are left to CheckIPv6.
        if (adapter.IPv4 is not { } ip)
        {
            return;
        }

        var name = Text.Name(adapter);
        // Addresses that Windows' duplicate address detection marked as Duplicate.
        var conflicts = ip.Addresses.Where(a => a.State == AddressState.Duplicate).ToArray();

        if (conflicts.Length > 0)
        {
            var addresses = Text.List(conflicts.Select(d => d.Address));
            problems.Add($"{name}: another device on the network is using {addresses}, so Windows cannot use it.");

            run.Findings.Add(new Finding
            {
                Code = "address-conflict",
                Severity = FindingSeverity.Problem,
                Area = ProblemArea.LocalNetwork,
                Basis = EvidenceBasis.Measured,
                Confidence = Confidence.High,
                Title = "IP address conflict",
                Explanation = $"Windows' duplicate address detection found that another device on the network uses {addresses}, "
                            + $"the address of {name}. Windows does not use a duplicate address. "
                            + "This usually means a static address collides with one the router hands out, or two devices were given the same static address.",
                EvidenceIds = new[] { "addressing" }
            });
        }

        // Which of its own addresses Windows will actually send traffic from.
        var usable = ip.Addresses.Where(IpFacts.IsUsable).ToArray();
        // Link-local addresses are counted separately from usable ones. An adapter with only these
        // is the self-assigned-address case.
        var linkLocal = ip.Addresses.Where(a => a.Scope == AddressScope.LinkLocal).ToArray();

        // Fires only when no usable address exists and at least one link-local address does. The
        // first link-local address is the one quoted.
        if (usable.Length == 0 && linkLocal.Length > 0)
        {
            // DhcpEnabled is nullable. An unknown value counts as DHCP, so only an explicit false
            // gives the link-local wording.
            var dhcp = ip.DhcpEnabled != false;

            problems.Add(dhcp
                ? $"{name} gave itself the automatic private address {linkLocal[0].Address} because no DHCP server answered."
                : $"{name} only has the link-local address {linkLocal[0].Address}.");

            // The finding is skipped when IPv6 still has a source address on this adapter, because
            // traffic may then still leave over IPv6. The problem line is added either way.
            if (adapter.IPv6 is null || RouteSelector.SourceFor(adapter, IpFamily.IPv6) is null)
            {
                run.Findings.Add(new Finding
                {
                    Code = dhcp ? "address-dhcp-no-answer" : "address-link-local-only",
                    Severity = FindingSeverity.Problem,
                    Area = ProblemArea.LocalNetwork,
                    Basis = EvidenceBasis.Measured,
                    Confidence = Confidence.High,
                    Title = dhcp ? "No address from DHCP" : "Only a link-local address",
                    Explanation = dhcp
                        ? $"{name} is connected but has no IPv4 address from the network: it is using {linkLocal[0].Address}, "
                        + "the automatic private address Windows assigns when no DHCP server answers. "
                        + "Addresses in 169.254.0.0/16 cannot reach the router or the internet. The router's DHCP "
                        + "service, the cable or Wi-Fi link, or a captive network may be at fault."
                        : $"{name} only has the link-local address {linkLocal[0].Address}, which cannot reach beyond the local link.",
                    EvidenceIds = new[] { "addressing" }
                });
            }
        }
        else if (usable.Length == 0 && ip.Addresses.Count == 0 && adapter.IPv6 is null)
        {
            // Reached only when the adapter has an empty IPv4 address list and no IPv6
            // configuration at all.
            problems.Add($"{name} has no IPv4 address.");
        }

        // Adds one note per usable DHCP-assigned address. The server and remaining lifetime are
        // included only when known.
        foreach (var leased in usable.Where(a => a.Origin == AddressOrigin.Dhcp))
        {
            var lifetime = leased.ValidLifetimeSeconds is { } valid ? $", valid for {Text.Seconds(TimeSpan.FromSeconds(valid))} more" : "";
            var server = ip.DhcpServer is { } srv ? $" from DHCP server {srv}" : " from DHCP";
            notes.Add($"{name} has {leased.Address}/{leased.PrefixLength}{server}{lifetime}.");
        }

        // Static addresses get their own note, which has no lifetime or server.
        foreach (var a in usable.Where(a => a.Origin == AddressOrigin.Manual))
        {
            notes.Add($"{name} has the static address {a.Address}/{a.PrefixLength}.");
        }

        // Gateways are checked only against usable addresses. Without one there is no subnet to
        // test on-link against.
        if (usable.Length > 0)
        {
            foreach (var gatewayText in ip.Gateways)
            {
                // Gateway text that does not parse is skipped without a message.
                if (IpFacts.TryParse(gatewayText) is not { } gateway)
                {
                    continue;
                }

                // The default gateway has to be on-link with at least one of the adapter's own addresses. Windows
                // will still accept a gateway outside every subnet and then nothing beyond the local link works,
                // which presents as "no internet" with a perfectly sensible adapter address.
                var onLink = usable.Any(a => IpFacts.TryParse(a.Address) is { } local
                                          && IpFacts.IsOnLink(gateway, local, a.PrefixLength));

                // Each off-link gateway adds its own problem and warning finding. The finding
                // lists every usable address range it was compared against.
                if (!onLink)
                {
                    problems.Add($"{name}: the gateway {gatewayText} is outside the adapter's own network.");

                    run.Findings.Add(new Finding
                    {
                        Code = "address-gateway-off-link",
                        Severity = FindingSeverity.Warning,
                        Area = ProblemArea.ThisDevice,
                        Basis = EvidenceBasis.Measured,
                        Confidence = Confidence.High,
                        Title = "Gateway outside the local network",
                        Explanation = $"The default gateway {gatewayText} of {name} is not inside any of its address ranges "
                                    + $"({Text.List(usable.Select(a => $"{a.Address}/{a.PrefixLength}"))}). "
                                    + "A gateway must normally be on the same network as the address; a mistyped static "
                                    + "gateway or subnet mask causes this.",
                        EvidenceIds = new[] { "addressing" }
                    });
                }
            }

            // A static setup with no gateway counts as a problem only when DHCP is explicitly off
            // and the IPv4 plan exists but is not available.
            if (ip.Gateways.Count == 0 && ip.DhcpEnabled == false && run.Plans.TryGetValue(IpFamily.IPv4, out var p4)
                && p4.Status != PathStatus.Available)
            {
                problems.Add($"{name} has a static IPv4 address but no default gateway.");
            }
        }
    }

    /// <summary>
    /// Checks IPv6 mostly for notes. Only a duplicate address becomes a problem, and no findings
    /// are ever added, so a missing IPv6 address alone never lowers the status.
    /// </summary>
    private static void CheckIPv6(DiagnosticRun run, NetworkAdapter adapter, List<string> problems, List<string> notes)
    {
        if (adapter.IPv6 is not { } ip)
        {
            return;
        }

        var name = Text.Name(adapter);

        // Same duplicate address detection state as for IPv4, but reported without a finding.
        var conflicts = ip.Addresses.Where(a => a.State == AddressState.Duplicate).ToArray();
        if (conflicts.Length > 0)
        {
            problems.Add($"{name}: the IPv6 address {Text.List(conflicts.Select(d => d.Address))} is used by another device.");
        }

        // Counts only usable addresses with global scope. These are the ones that can reach the
        // internet.
        var global = ip.Addresses.Where(a => IpFacts.IsUsable(a) && a.Scope == AddressScope.Global).ToArray();

        if (global.Length > 0)
        {
            // If any global address came from a router advertisement, that origin is named, even
            // when others came from DHCPv6. Other origins add no wording.
            var how = global.Any(a => a.Origin == AddressOrigin.RouterAdvertisement) ? " from router advertisements"
                    : global.Any(a => a.Origin == AddressOrigin.Dhcp) ? " from DHCPv6" : "";

            notes.Add($"{name} has {Text.Count(global.Length, "global IPv6 address", "global IPv6 addresses")}{how}.");
        }
        else if (ip.Addresses.Any(a => a.Scope == AddressScope.LinkLocal))
        {
            // Notes only when there is no usable global address and a link-local one exists. It is
            // worded as normal, not as a fault.
            notes.Add($"{name} has only a link-local IPv6 address, so IPv6 does not reach the internet through it " +
                      "(common, and not a fault when IPv4 works).");
        }

        // Tentative addresses are still going through duplicate address detection and are listed
        // only as a note.
        var checking = ip.Addresses.Where(a => a.State == AddressState.Tentative).ToArray();
        if (checking.Length > 0)
        {
            notes.Add($"{name}: {Text.Count(checking.Length, "IPv6 address is", "IPv6 addresses are")} still being checked for duplicates.");
        }
    }
}

/*
 * Runs the gateway, name-resolution, control-DNS, internet-by-address, proxy, web and
 * captive-portal stages of a diagnostic run. Each public stage reads the DiagnosticRun's path
 * plans, inventory, bound adapter, tunnel guard and request permissions, and starts its probes in
 * parallel through Probes. It registers every observation with run.Add and uses the returned
 * copy's id as evidence, stores derived facts in run.Facts, and appends TestResult entries to
 * run.Tests. Later stages read facts that earlier ones recorded: ControlDns uses the DNS facts,
 * alternate internet probing uses the gateway facts, and CaptivePortal uses the web results.
 * Targets that Windows would reach outside a possible VPN tunnel are not probed; they are written
 * to run.Limitations instead.
 */
using System.Net;
using NetDoctor.Contracts;
using NetDoctor.Core.Engine;
using NetDoctor.Core.Inventory;
using NetDoctor.Core.Net;
using NetDoctor.Core.Platform;

namespace NetDoctor.Core.Stages;

/// <summary>
/// Stage entry points share one pattern: return early with a Skipped or NotPermitted result when a
/// precondition fails, otherwise probe, record facts, and add exactly one result per test id.
/// </summary>
internal static class NetworkStages
{
    /// <summary>
    /// Probes every gateway target at the same time, then walks the results in target order. For
    /// each target it records the ping, neighbor-table and TCP observations and folds them into a
    /// GatewayFact. The test status is judged only on the main (non-alternate) gateways; alternate
    /// gateways add explanatory lines and evidence but never change the status.
    /// </summary>
    public static async Task Gateway(DiagnosticRun run)
    {
        List<GatewayTarget> targets = GatewayTargets(run);

        if (targets.Count == 0)
        {
            // Having plans but no targets means the internet route exists without a next hop, so
            // the wording separates that from having no route at all.
            string why = run.AvailablePlans.Any()
                ? "Skipped: the route to the internet has no gateway to test (a point-to-point connection such as some VPNs)."
                : "Skipped: there is no default gateway to test.";

            run.Tests.Add(Skipped("gateway", DiagnosticStage.Gateway, "Default gateway", why));
            return;
        }

        (GatewayTarget Target, ReachabilityObservation Icmp, Platform.NeighborEntry Neighbor, ReachabilityObservation[] Probes)[] results = await Task
            .WhenAll(targets.Select(target => ProbeGateway(run, target)))
            .ConfigureAwait(false);

        List<string> lines = new();
        List<string> evidence = new();

        foreach ((GatewayTarget target, ReachabilityObservation icmp, Platform.NeighborEntry neighbor, ReachabilityObservation[] probes) in results)
        {
            // The observation returned by run.Add, not the one passed in, supplies the Id that
            // later lists as evidence.
            ReachabilityObservation icmpFact = run.Add(icmp);
            NeighborObservation neighborFact = run.Add(new NeighborObservation
            {
                Id = string.Empty,
                Address = Net.IpFacts.Format(target.Gateway),
                AdapterId = target.Adapter.Id,
                State = neighbor.State,
                HardwareAddressKnown = neighbor.HardwareAddressKnown
            });

            // This array is empty when the ping succeeded, because ProbeGateway then skips the TCP
            // probes.
            ReachabilityObservation[] tcpFacts = probes.Select(run.Add).ToArray();
            List<string> ids = new() { icmpFact.Id, neighborFact.Id };
            ids.AddRange(tcpFacts.Select(t => t.Id));
            string[] evidenceIds = ids.ToArray();

            // A TCP outcome of Refused counts as an answer, because a refused connection
            // still shows that the host is present; TcpPort is the first port that answered in
            // that sense. IcmpRttMs is the fastest ping reply, or null when no attempt got a
            // reply, since Min over nullable values ignores nulls and returns null for none.
            GatewayFact fact = new()
            {
                Family = target.Family,
                Adapter = target.Adapter,
                Gateway = target.Gateway,
                Alternate = target.Alternate,
                Neighbor = neighbor.State,
                IcmpAnswered = icmpFact.Outcome == ReachabilityOutcome.Reached,
                TcpAnswered = tcpFacts.Any(t => t.Outcome is ReachabilityOutcome.Reached or ReachabilityOutcome.Refused),
                TcpPort = tcpFacts.FirstOrDefault(t => t.Outcome is ReachabilityOutcome.Reached or ReachabilityOutcome.Refused)?.Port,
                IcmpRttMs = icmpFact.AttemptsMs.Where(r => r.HasValue).Min(),
                BlockedLocally = icmpFact.Outcome == ReachabilityOutcome.BlockedLocally ||
                                 tcpFacts.Any(t => t.Outcome == ReachabilityOutcome.BlockedLocally),
                EvidenceIds = evidenceIds
            };

            run.Facts.Gateways.Add(fact);
            evidence.AddRange(evidenceIds);
            lines.Add(Describe(fact));
        }

        // Example: IPv4 gateway Responding and IPv6 gateway Unreachable gives Warning, because one
        // main gateway still answers. Both Unreachable gives Failed. All Silent gives
        // Inconclusive. Only alternate gateways present gives Skipped.
        GatewayFact[] main = run.Facts.Gateways.Where(g => !g.Alternate).ToArray();
        TestStatus status = main.Length == 0
            ? TestStatus.Skipped
            : main.All(g => g.State == GatewayState.Responding)
                ? TestStatus.Passed
                : main.Any(g => g.State == GatewayState.Unreachable) &&
                  main.All(g => g.State is not GatewayState.Responding)
                    ? TestStatus.Failed
                    : main.Any(g => g.State == GatewayState.Responding)
                        ? TestStatus.Warning
                        : TestStatus.Inconclusive;

        // This prefix is needed only when every fact is an alternate, so the reader knows none of
        // the listed gateways carries internet traffic.
        string aside = main.Length == 0 ? "The route to the internet has no gateway; only other adapters' gateways were checked for comparison. " : string.Empty;

        run.Tests.Add(new TestResult
        {
            Id = "gateway",
            Stage = DiagnosticStage.Gateway,
            Title = "Default gateway",
            Status = status,
            Summary = aside + string.Join(" ", lines),
            ObservationIds = evidence
        });
    }

    /// <summary>
    /// Binding pins the probes to one interface and source address. Alternate marks a comparison
    /// gateway on an adapter that does not carry the internet route.
    /// </summary>
    internal sealed record GatewayTarget(
        IpFamily Family,
        NetworkAdapter Adapter,
        IPAddress Gateway,
        ProbeBinding Binding,
        bool Alternate);

    /// <summary>
    /// DNS, HTTP and HTTPS ports, which a home router commonly serves; they are tried only when the
    /// gateway did not answer ping.
    /// </summary>
    private static readonly int[] GatewayPorts = [53, 80, 443];

    /// <summary>
    /// Adds one main target for each available plan that has both a gateway and an adapter;
    /// point-to-point plans without a gateway add nothing. Alternates are appended after the main
    /// targets, so main targets always come first in the list.
    /// </summary>
    public static List<GatewayTarget> GatewayTargets(DiagnosticRun run)
    {
        List<GatewayTarget> targets = new();

        foreach (PathPlan plan in run.AvailablePlans)
        {
            if (plan.Gateway is { } gatewayAddress && plan.Adapter is { } gatewayAdapter)
            {
                targets.Add(new GatewayTarget(plan.Family, gatewayAdapter, gatewayAddress, plan.Binding, false));
            }
        }

        // Comparison: the other connected adapters' gateways — only when no binding pins probes to
        // the adapter the checks were asked about, otherwise every number would measure the same one.
        if (run.Request.Probes.AllowAlternateAdapters && run.BoundAdapter is null)
        {
            targets.AddRange(AlternateGateways(run, targets));
        }

        return targets;
    }

    /// <summary>
    /// Picks at most two comparison gateways from connected adapters of the listed kinds that are
    /// not already main targets, trying the lowest interface index first. Each adapter contributes
    /// at most one target: IPv4 is tried before IPv6, and the loop breaks after the first family
    /// that has both a parseable gateway and a source address.
    /// </summary>
    private static List<GatewayTarget> AlternateGateways(DiagnosticRun run, List<GatewayTarget> main)
    {
        // Adapter ids are compared without regard to case.
        HashSet<string> used = main.Select(t => t.Adapter.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        List<GatewayTarget> alternates = new();

        foreach (NetworkAdapter adapter in ConfigurationStages.Relevant(run.Inventory)
                     .Where(a => a.Status == AdapterStatus.Connected &&
                                 (a.Kind is AdapterKind.Ethernet or AdapterKind.Wireless or AdapterKind.VirtualSwitch) &&
                                 !used.Contains(a.Id))
                     .OrderBy(a => a.InterfaceIndex))
        {
            foreach (IpFamily family in new[] { IpFamily.IPv4, IpFamily.IPv6 })
            {
                IpConfiguration? configuration = ConfigurationStages.Configuration(adapter, family);
                // The adapter's interface index is passed as the zone, so a link-local IPv6
                // gateway is tied to this adapter; entries that do not parse are passed over.
                IPAddress? gateway = configuration?.Gateways
                    .Select(g => IpFacts.TryParseWithZone(g, adapter.InterfaceIndex))
                    .FirstOrDefault(g => g is not null);
                // A source address is required because the binding built below pins the probe to
                // this adapter and address; a family without one is skipped.
                IPAddress? source = RouteSelector.SourceFor(adapter, family);
                if (gateway is null || source is null)
                {
                    continue;
                }

                alternates.Add(new GatewayTarget(family, adapter, gateway, new ProbeBinding(adapter.InterfaceIndex, source), true));
                break;
            }

            // Checked after each adapter, so the list stops at two; the main targets are never
            // counted toward this limit.
            if (alternates.Count >= 2)
            {
                break;
            }
        }

        return alternates;
    }

    /// <summary>
    /// Pings the gateway for three replies, reads its neighbor entry, and only if the ping did not
    /// succeed tries TCP on the three gateway ports in parallel. Alternate targets get a label and
    /// purpose naming their adapter, so their observations can be told apart from the default
    /// gateway's.
    /// </summary>
    private static async Task<(GatewayTarget Target, ReachabilityObservation Icmp, Platform.NeighborEntry Neighbor, ReachabilityObservation[] Probes)> ProbeGateway(
        DiagnosticRun run, GatewayTarget target)
    {
        string label = target.Alternate ? "gateway of " + Text.Name(target.Adapter) : "default gateway";
        string purpose = target.Alternate ? "compare another connected adapter's gateway" : "check the local router is reachable";

        ReachabilityObservation icmp = await Probes
            .PingAsync(run, target.Gateway, TargetRole.Gateway, label, attempts: 3, Timeouts.GatewayIcmp, target.Binding, purpose)
            .ConfigureAwait(false);

        // Read after the ping, so the neighbor entry reflects the address resolution that sending
        // the ping starts on the link.
        Platform.NeighborEntry neighbor = run.Platform.FindNeighbor(target.Gateway, target.Adapter.InterfaceIndex);

        ReachabilityObservation[] tcp = icmp.Outcome == ReachabilityOutcome.Reached
            ? Array.Empty<ReachabilityObservation>()
            : await Task.WhenAll(GatewayPorts.Select(port =>
                Probes.ConnectAsync(run, new IPEndPoint(target.Gateway, port), TargetRole.Gateway, label, Timeouts.GatewayTcp, target.Binding, purpose))).ConfigureAwait(false);

        return (target, icmp, neighbor, tcp);
    }

    /// <summary>
    /// Turns the derived GatewayState into one sentence. A responding gateway is worded by whether
    /// ping or only TCP answered. Silent relies on the hardware address being known. Unreachable
    /// quotes the neighbor state in lower case.
    /// </summary>
    private static string Describe(GatewayFact fact)
    {
        string subject = fact.Alternate
            ? $"The gateway {Text.Address(fact.Gateway)} of {Text.Name(fact.Adapter)} (not used for internet traffic)"
            : "The default gateway " + Text.Address(fact.Gateway) + " on " + Text.Name(fact.Adapter);

        return fact.State switch
        {
            GatewayState.Responding when fact.IcmpAnswered => subject + " replied to ping in " + Text.Ms(fact.IcmpRttMs) + ".",
            GatewayState.Responding => subject + " did not reply to ping but answered a TCP probe, so it is reachable; many routers ignore ping.",
            GatewayState.Silent => subject + " answered neither ping nor TCP probes, but Windows has its hardware address, so it is present on the link and probably filters probes.",
            GatewayState.Unreachable => subject + " answered nothing, and Windows could not resolve its hardware address (" + fact.Neighbor.ToString().ToLowerInvariant() + "): it is not reachable on the local link.",
            _ => subject + " answered neither ping nor TCP probes.",
        };
    }

    /// <summary>
    /// Tests name resolution through the Windows resolver and, unless systemOnly is set, each
    /// configured DNS server directly. All queries start together; once they finish, the
    /// observations are registered in query order. This keeps evidence order stable no matter which
    /// answer arrived first.
    /// </summary>
    public static async Task Dns(DiagnosticRun run, bool systemOnly)
    {
        // A connection counts as available when any plan exists or any connected relevant adapter
        // has a source address in either family. Without one, no DNS server could be reached, so
        // both tests are skipped.
        bool connectionAvailable = run.AvailablePlans.Any() ||
            ConfigurationStages.Relevant(run.Inventory).Any(a => a.Status == AdapterStatus.Connected &&
                (RouteSelector.SourceFor(a, IpFamily.IPv4) is not null || RouteSelector.SourceFor(a, IpFamily.IPv6) is not null));

        if (!connectionAvailable)
        {
            run.Tests.Add(Skipped("dns.system", DiagnosticStage.Dns, "Name resolution (Windows resolver)", "Skipped: no connected adapter has a usable address, so no DNS server can be reached."));
            if (!systemOnly)
            {
                run.Tests.Add(Skipped("dns.servers", DiagnosticStage.Dns, "Configured DNS servers", "Skipped: no connected adapter has a usable address."));
            }

            return;
        }

        // A family counts only when its plan exists and is available.
        bool v4 = run.Plans.TryGetValue(IpFamily.IPv4, out PathPlan? ipv4) && ipv4.IsAvailable;
        bool v6 = run.Plans.TryGetValue(IpFamily.IPv6, out PathPlan? ipv6) && ipv6.IsAvailable;

        // Public names resolve to addresses of both families; the primary one we can actually reach.
        DnsRecordType primary = v4 || !v6 ? DnsRecordType.A : DnsRecordType.AAAA;

        List<(DnsTestName Name, DnsRecordType Type)> systemQueries = new();

        // The systemOnly run asks only the two catalog names; the full run uses the catalog's
        // whole list of system test names.
        IReadOnlyList<DnsTestName> systemNames = systemOnly
            ? [ProbeCatalog.MicrosoftNcsi, ProbeCatalog.Cloudflare]
            : ProbeCatalog.SystemTestNames;
        foreach (DnsTestName name in systemNames)
        {
            systemQueries.Add((name, primary));
        }

        // A stricter test of the AAAA path, where IPv6 exists.
        if (v4 && v6 && !systemOnly)
        {
            systemQueries.Add((ProbeCatalog.MicrosoftNcsi, DnsRecordType.AAAA));
        }

        List<IPAddress> withheld = new();
        // ConfiguredServers fills withheld with servers it refused because of the tunnel; in the
        // systemOnly run no server is collected, so nothing is withheld.
        List<ServerTarget> servers = systemOnly ? new List<ServerTarget>() : ConfiguredServers(run, withheld);
        if (withheld.Count > 0)
        {
            run.Limitations.Add($"DNS servers not queried directly, because Windows would reach them outside {TunnelName(run)}: {Text.List(withheld.Select(Net.IpFacts.Format))}.");
        }
        // These flags are set before any answer arrives; they record which kinds of query were
        // attempted.
        run.Facts.Dns.SystemTested = true;
        run.Facts.Dns.ServersTested = !systemOnly;

        Task<DnsObservation>[] systemTasks = systemQueries
            .Select(q => Probes.QueryAsync(run, DnsResolverKind.System, null, "Windows resolver", q.Name, q.Type, purpose: "check name resolution as applications experience it"))
            .ToArray();

        Task<DnsObservation[]>[] serverTasks = servers
            .Select(server => QueryServer(run, server, primary))
            .ToArray();

        // Waits for system and server queries together, so the slowest one bounds the whole step
        // rather than the sum of the two groups.
        await Task.WhenAll(systemTasks.Cast<Task>().Concat(serverTasks)).ConfigureAwait(false);

        foreach (Task<DnsObservation> task in systemTasks)
        {
            run.Facts.Dns.System.Add(run.Add(await task.ConfigureAwait(false)));
        }

        // serverTasks was built from servers in the same order, so one index addresses both the
        // target and its observations.
        for (int index = 0; index < servers.Count; index++)
        {
            DnsObservation[] observations = (await serverTasks[index].ConfigureAwait(false)).Select(run.Add).ToArray();

            run.Facts.Dns.Servers.Add(new ServerFact
            {
                Server = servers[index].Address,
                Adapter = servers[index].Adapter,
                PolicyNamespaces = servers[index].Namespaces,
                Source = servers[index].Source,
                Observations = observations
            });
        }

        run.Tests.Add(SystemDnsTest(run));

        if (!systemOnly)
        {
            run.Tests.Add(ServersTest(run));
        }
    }

    /// <summary>
    /// For servers that come from a name-resolution policy, Adapter and Binding are null, and
    /// Namespaces lists the domains the policy covers.
    /// </summary>
    internal sealed record ServerTarget(IPAddress Address, NetworkAdapter? Adapter, IReadOnlyList<string> Namespaces, string Source, ProbeBinding? Binding);

    /// <summary>
    /// Collects up to six distinct DNS server addresses, and the order of collection decides which
    /// six survive the cap. That order is: plan adapters, then connected virtual adapters, then
    /// (without a tunnel guard) adapters owning a default route, then every connected adapter if no
    /// plan exists, and finally policy servers. The set of seen addresses removes duplicates across
    /// all sources, including between adapter and policy servers.
    /// </summary>
    public static List<ServerTarget> ConfiguredServers(DiagnosticRun run, List<IPAddress>? withheld = null)
    {
        List<ServerTarget> targets = new();
        HashSet<IPAddress> seen = new();

        // With a binding pinning probes to one adapter, only that adapter's servers are asked.
        NetworkAdapter? bound = run.BoundAdapter;
        if (bound is not null)
        {
            Collect(bound);
            // With a bound adapter, policy servers and other adapters are left out entirely, but
            // the cap of six still applies.
            return targets.Take(6).ToList();
        }

        foreach (PathPlan plan in run.AvailablePlans)
        {
            Collect(plan.Adapter);
        }

        NetworkAdapter[] connected = ConfigurationStages.Relevant(run.Inventory).Where(a => a.Status == AdapterStatus.Connected).ToArray();

        foreach (NetworkAdapter virtualSwitch in connected.Where(a => a.Kind == AdapterKind.VirtualSwitch))
        {
            Collect(virtualSwitch);
        }

        // Under a tunnel guard, adapters that merely own a default route, and the fallback to
        // every connected adapter, are not consulted.
        if (!run.TunnelGuarded)
        {
            foreach (NetworkAdapter adapter in connected.Where(a => run.Inventory.Routes.Any(r => r.IsDefault && r.AdapterId == a.Id)))
            {
                Collect(adapter);
            }

            // Only when no plan is available are all connected adapters asked, so their servers
            // can still be tested without an internet route.
            if (run.AvailablePlans.FirstOrDefault() is null)
            {
                foreach (NetworkAdapter adapter in connected)
                {
                    Collect(adapter);
                }
            }
        }

        // Name-resolution policies distribute servers for particular namespaces.
        foreach (DnsPolicyRule policy in run.Inventory.DnsPolicies)
        {
            foreach (string text in policy.DnsServers)
            {
                IPAddress? address = Net.IpFacts.TryParse(text);
                // The address is marked as seen before the tunnel check, so a refused address is
                // withheld only once even if several adapters list it.
                if (address is null || !seen.Add(address))
                {
                    continue;
                }

                if (RefuseByTunnel(address))
                {
                    continue;
                }

                // Each namespace is escaped and limited to 80 characters before it becomes part of
                // the displayed source text.
                string which = Text.List(policy.Namespaces.Select(n => DisplayText.Escape(n, 80)));
                targets.Add(new ServerTarget(address, null, policy.Namespaces, "name resolution policy for " + which, null));
            }
        }

        return targets.Take(6).ToList();

        // Reads both families of one adapter, but only families that have a configuration and a
        // source address.
        void Collect(NetworkAdapter adapter)
        {
            foreach (IpFamily family in new[] { IpFamily.IPv4, IpFamily.IPv6 })
            {
                IpConfiguration? configuration = ConfigurationStages.Configuration(adapter, family);
                IPAddress? source = RouteSelector.SourceFor(adapter, family);
                if (configuration is null || source is null)
                {
                    continue;
                }

                foreach (string text in configuration.DnsServers)
                {
                    IPAddress? address = Net.IpFacts.TryParseWithZone(text, adapter.InterfaceIndex);
                    if (address is null || !seen.Add(address))
                    {
                        continue;
                    }

                    if (RefuseByTunnel(address))
                    {
                        continue;
                    }

                    // Collect runs for other adapters only when no adapter is bound, so only the
                    // bound adapter's servers carry a binding. All other servers are queried
                    // through Windows' own routing.
                    ProbeBinding? binding = run.BoundAdapter is null ? null : new ProbeBinding(adapter.InterfaceIndex, source);
                    targets.Add(new ServerTarget(address, adapter, Array.Empty<string>(), "configured on " + Text.Name(adapter), binding));
                }
            }
        }

        // Not asked when Windows would reach the server outside the tunnel; such servers are reported as withheld.
        bool RefuseByTunnel(IPAddress address)
        {
            if (!run.LeavesOutsideTunnel(address))
            {
                return false;
            }

            withheld?.Add(address);
            return true;
        }
    }

    /// <summary>
    /// Asks one server for both catalog test names with the same record type; the resulting array
    /// is in that order.
    /// </summary>
    private static Task<DnsObservation[]> QueryServer(DiagnosticRun run, ServerTarget server, DnsRecordType type)
        => Task.WhenAll(
            Probes.QueryAsync(run, DnsResolverKind.ConfiguredServer, server.Address, server.Source, ProbeCatalog.MicrosoftNcsi, type, server.Binding, purpose: "check each configured DNS server directly"),
            Probes.QueryAsync(run, DnsResolverKind.ConfiguredServer, server.Address, server.Source, ProbeCatalog.Cloudflare, type, server.Binding, purpose: "check each configured DNS server directly"));

    /// <summary>
    /// Builds the Windows-resolver test. NoRecords counts as success, because the name exists
    /// even though it has no record of the requested type. Status: nothing resolved gives Failed.
    /// Everything resolved, no interception and a slowest answer of at most 1000 ms gives Passed.
    /// Anything else gives Warning.
    /// </summary>
    private static TestResult SystemDnsTest(DiagnosticRun run)
    {
        DnsFacts dns = run.Facts.Dns;
        DnsObservation[] succeeded = dns.System.Where(o => o.Outcome is DnsOutcome.Answered or DnsOutcome.NoRecords).ToArray();
        DnsObservation[] failed = dns.System.Except(succeeded).ToArray();
        double? slowest = dns.SlowestSystemMs;

        // A null slowest time passes the speed check, because null > 1000 is false; example:
        // slowest 1200 ms with every query successful gives Warning.
        TestStatus status = succeeded.Length == 0
            ? TestStatus.Failed
            : failed.Length == 0 && !dns.SystemIntercepted && !(slowest > 1000)
                ? TestStatus.Passed
                : TestStatus.Warning;

        string summary = succeeded.Length == 0
            ? "Windows could not resolve any test name: " + Text.List(dns.System.Select(o => o.QueryName + " (" + Text.Outcome(o.Outcome) + ")").Distinct())
            + "."
            : $"Windows resolved {Text.List(succeeded.Select(o => o.QueryName).Distinct())}"
            + $"; the slowest answer took {Text.Ms(slowest)}."
              + (failed.Length == 0 ? string.Empty : " It failed for " + Text.List(failed.Select(o => o.QueryName + " (" + Text.Outcome(o.Outcome) + ")")) + ".")
              + (dns.SystemIntercepted ? " Some answers differ from the documented addresses of the test names." : string.Empty);

        return new TestResult
        {
            Id = "dns.system",
            Stage = DiagnosticStage.Dns,
            Title = "Name resolution (Windows resolver)",
            Status = status,
            Summary = summary,
            ObservationIds = dns.System.Select(o => o.Id).ToList()
        };
    }

    /// <summary>
    /// Builds the configured-servers test from the recorded ServerFacts. Servers that are both
    /// scoped and excused are left out of the status. If every server is excused the status is
    /// Passed. If all checkable servers answer it is Passed; some answering gives Warning; none
    /// gives Failed. Example: three servers, one excused and refusing, two checkable with one
    /// answering, gives Warning.
    /// </summary>
    private static TestResult ServersTest(DiagnosticRun run)
    {
        DnsFacts dns = run.Facts.Dns;

        // With no servers, the outcome depends on whether the Windows resolver still worked:
        // Warning if it did, Failed if not.
        if (dns.Servers.Count == 0)
        {
            return new TestResult
            {
                Id = "dns.servers",
                Stage = DiagnosticStage.Dns,
                Title = "Configured DNS servers",
                Status = dns.SystemWorks ? TestStatus.Warning : TestStatus.Failed,
                Summary = "No DNS servers are configured on the adapters that carry traffic."
            };
        }

        List<string> lines = new();

        foreach (ServerFact server in dns.Servers)
        {
            string name = Net.IpFacts.Format(server.Server) + " (" + DisplayText.Escape(server.Source, 120) + ")";

            lines.Add(server.Behavior switch
            {
                ServerBehavior.Answering => name + " answered.",
                ServerBehavior.Mismatched => name + " answered with addresses other than the documented ones.",
                ServerBehavior.Refusing => name + " refused or denied the public test names.",
                ServerBehavior.Failing => name + " answered with server failures.",
                _ => name + " did not answer.",
            });
        }

        // The split-DNS note is added only when an excused server actually failed to answer, not
        // merely because one exists.
        bool excused = dns.Servers.Any(s => s.Behavior != ServerBehavior.Answering && IsExcused(run, s));
        ServerFact[] checkable = dns.Servers.Where(s => !IsExcused(run, s)).ToArray();
        int answering = checkable.Count(s => s.Behavior == ServerBehavior.Answering);
        TestStatus status = checkable.Length == 0 ? TestStatus.Passed
            : answering == checkable.Length ? TestStatus.Passed
            : answering > 0 ? TestStatus.Warning
            : TestStatus.Failed;

        if (excused)
        {
            lines.Add("Servers that only serve particular domains (split DNS, typical of VPNs and company networks) are expected to refuse public names.");
        }

        return new TestResult
        {
            Id = "dns.servers",
            Stage = DiagnosticStage.Dns,
            Title = "Configured DNS servers",
            Status = status,
            Summary = string.Join(" ", lines),
            ObservationIds = dns.Servers.SelectMany(s => s.Observations).Select(o => o.Id).ToList()
        };
    }

    /// <summary>
    /// A server is scoped when a policy limits it to particular namespaces, or when it is a VPN
    /// server on an adapter that carries none of the available plans.
    /// </summary>
    public static bool IsScoped(DiagnosticRun run, ServerFact server)
        => server.IsPolicyScoped ||
           (server.IsVpnServer && !run.AvailablePlans.Any(p => p.Adapter?.Id == server.Adapter.Id));

    /// <summary>
    /// Both conditions must hold: a scoped server that should still answer public names is judged
    /// like any other server.
    /// </summary>
    public static bool IsExcused(DiagnosticRun run, ServerFact server)
        => IsScoped(run, server) && server.ExcusedForPublicNames;

    /// <summary>
    /// Decides whether ProbeAlternatePaths may measure the internet through other adapters. This is
    /// stricter than the check GatewayTargets applies, so an alternate gateway can be pinged while
    /// its internet path is not probed.
    /// </summary>
    public static bool AlternatesAllowed(DiagnosticRun run)
    {
        if (!run.Request.Probes.AllowAlternateAdapters || run.BoundAdapter is not null)
        {
            return false;
        }

        // Other adapters are compared only when every path runs over a hardware adapter, no connected
        // adapter is virtual, and no default or split default route belongs to a connected non-hardware adapter.
        return !run.AvailablePlans.Any(p => p.Adapter is not { IsHardware: true, Kind: AdapterKind.Ethernet or AdapterKind.Wireless }) &&
               !ConfigurationStages.Relevant(run.Inventory).Where(a => a.Status == AdapterStatus.Connected).Any(a => a.Kind == AdapterKind.VirtualSwitch) &&
               !run.Inventory.Routes.Any(route => (route.IsDefault || route.Destination.EndsWith("/1", StringComparison.Ordinal))
                   && run.Inventory.Adapters.FirstOrDefault(a => a.Id == route.AdapterId) is { Status: AdapterStatus.Connected } owner
                   && !owner.IsHardware);
    }

    /// <summary>
    /// Compares against public resolvers that are independent of the configured ones, but only when
    /// it is permitted and the earlier DNS results give a reason. Queries go out over the primary
    /// plan's family and binding, and only to resolvers that Windows would reach inside the tunnel.
    /// Reads the DNS facts that Dns recorded, so it depends on that stage's results.
    /// </summary>
    public static async Task ControlDns(DiagnosticRun run)
    {
        DnsFacts dns = run.Facts.Dns;

        if (run.Request.Probes.ControlDns == ControlDnsMode.Never)
        {
            run.Tests.Add(NotPermitted("dns.control", DiagnosticStage.ControlDns, "Control DNS comparison", "Not run: control DNS queries were turned off."));
            return;
        }

        if (!run.PublicAllowed)
        {
            run.Tests.Add(NotPermitted("dns.control", DiagnosticStage.ControlDns, "Control DNS comparison", "Not run: probes to public endpoints were not permitted."));
            return;
        }

        PathPlan? plan = run.PrimaryPlan;
        if (plan is null)
        {
            run.Tests.Add(Skipped("dns.control", DiagnosticStage.ControlDns, "Control DNS comparison", "Skipped: there is no route to the internet."));
            return;
        }

        // Any one reason is enough: the mode is Always, the system resolver failed entirely, was
        // intercepted, was slower than 1000 ms or had any failing query, or a non-excused server
        // did not answer. A null slowest time does not trigger it.
        bool needed = run.Request.Probes.ControlDns == ControlDnsMode.Always
            || dns.SystemFailedEntirely
            || dns.SystemIntercepted
            || dns.SlowestSystemMs > 1000
            || dns.System.Any(o => o.Outcome is not (DnsOutcome.Answered or DnsOutcome.NoRecords))
            || dns.Servers.Any(s => s.Behavior != ServerBehavior.Answering && !IsExcused(run, s));

        if (!needed)
        {
            run.Tests.Add(Skipped("dns.control", DiagnosticStage.ControlDns, "Control DNS comparison", "Not needed: the configured DNS servers answered correctly."));
            return;
        }

        HashSet<IPAddress> configured = dns.Servers.Select(s => s.Server).ToHashSet();
        // The record type follows the primary plan's family, so the control is asked for the
        // address kind that plan can reach.
        DnsRecordType type = plan.Family == IpFamily.IPv6 ? DnsRecordType.AAAA : DnsRecordType.A;
        ProbeBinding? binding = run.BindingFor(plan.Family);

        // Known public resolvers that the machine is not already using — a control must be independent.
        PublicEndpoint[] unused = ProbeCatalog.ControlResolvers.Where(r => !configured.Contains(r.For(plan.Family))).ToArray();
        // If the machine already uses every control resolver, all of them are asked anyway, so the
        // comparison still runs rather than being dropped.
        if (unused.Length == 0)
        {
            unused = ProbeCatalog.ControlResolvers.ToArray();
        }

        PublicEndpoint[] outside = unused.Where(r => run.LeavesOutsideTunnel(r.For(plan.Family))).ToArray();
        if (outside.Length > 0)
        {
            run.Limitations.Add($"Control resolvers not queried, because Windows would reach them outside {TunnelName(run)}: {Text.List(outside.Select(r => Net.IpFacts.Format(r.For(plan.Family))))}.");
            unused = unused.Except(outside).ToArray();
        }

        if (unused.Length == 0)
        {
            // Every remaining control would be reached outside the tunnel, so none is asked.
            run.Tests.Add(Skipped("dns.control", DiagnosticStage.ControlDns, "Control DNS comparison", "Not run: Windows would reach the control resolvers outside " + TunnelName(run) + "."));
            return;
        }

        run.Facts.Dns.ControlTested = true;

        // Every remaining control resolver is queried in parallel for the same test name; the
        // operator is passed along so its observation can be attributed.
        DnsObservation[] results = await Task.WhenAll(unused.Select(resolver =>
            Probes.QueryAsync(
                run,
                DnsResolverKind.ControlResolver,
                resolver.For(plan.Family),
                "control: " + resolver.Operator + " public resolver",
                ProbeCatalog.MicrosoftNcsi,
                type,
                binding,
                resolver.Operator,
                purpose: "control comparison for DNS"))).ConfigureAwait(false);

        foreach (DnsObservation result in results)
        {
            dns.Controls.Add(run.Add(result));
        }

        // ControlWorks gives Passed. Otherwise any Answered gives Warning, which the summary
        // explains as answers with undocumented addresses. No success at all gives Failed.
        TestStatus status = dns.ControlWorks
            ? TestStatus.Passed
            : dns.Controls.Any(o => o.Outcome == DnsOutcome.Answered)
                ? TestStatus.Warning
                : TestStatus.Failed;

        string summary = status switch
        {
            TestStatus.Passed => "As a control, " + Text.List(dns.Controls.Where(o => o.Outcome == DnsOutcome.Answered).Select(o => o.ServerSource.Replace("control: ", string.Empty, StringComparison.Ordinal))) + " answered correctly, so DNS traffic to the internet is not blocked.",
            TestStatus.Warning => "As a control, public resolvers answered, but with addresses other than the documented ones: DNS traffic appears to be intercepted on the way.",
            _ => "As a control, public resolvers did not answer either: DNS traffic to the internet appears to be blocked or not reaching the internet.",
        };

        run.Tests.Add(new TestResult
        {
            Id = "dns.control",
            Stage = DiagnosticStage.ControlDns,
            Title = "Control DNS comparison",
            Status = status,
            Summary = summary,
            ObservationIds = dns.Controls.Select(o => o.Id).ToList()
        });
    }

    /// <summary>
    /// Reaches reference endpoints by IP address, skipping DNS, on each available plan. The plans
    /// are probed one after another, while each plan's endpoints are probed in parallel. When
    /// nothing was reached it may then probe through alternate adapters, which needs the gateway
    /// facts from the Gateway stage. Status comes from main paths only: every one fully reached
    /// gives Passed, any endpoint reached gives Warning, none gives Failed.
    /// </summary>
    public static async Task Internet(DiagnosticRun run)
    {
        if (!run.PublicAllowed)
        {
            run.Tests.Add(NotPermitted("internet.ip", DiagnosticStage.InternetConnectivity, "Internet by IP address", "Not run: probes to public endpoints were not permitted."));
            return;
        }

        PathPlan[] plans = run.AvailablePlans.ToArray();
        if (plans.Length == 0)
        {
            run.Tests.Add(Skipped("internet.ip", DiagnosticStage.InternetConnectivity, "Internet by IP address", "Skipped: there is no route to the internet."));
            return;
        }

        foreach (PathPlan plan in plans)
        {
            EndpointResult[] endpoints = await ProbeReferences(run, plan.Family, plan.Binding, plan.Adapter).ConfigureAwait(false);
            run.Facts.Internet.Add(new InternetFact { Family = plan.Family, Alternate = false, Adapter = plan.Adapter, Endpoints = endpoints });
        }

        await ProbeAlternatePaths(run).ConfigureAwait(false);

        // Explains each unreached endpoint: a rejected connection is worded as a reset on the way;
        // otherwise the TCP outcome is shown.
        static IEnumerable<string> Failing(InternetFact f)
            => f.Endpoints.Where(e => !e.Reached).Select(e => e.Endpoint.Operator + " (" + (e.Rejected ? "the connection was reset on the way" : Text.Outcome(e.Tcp.Outcome)) + ")");

        InternetFact[] main = run.Facts.Internet.Where(f => !f.Alternate).ToArray();

        List<string> lines = new();
        foreach (InternetFact fact in run.Facts.Internet)
        {
            string protocol = Text.Family(fact.Family);
            string through = fact.Alternate ? " through " + Text.Name(fact.Adapter) + " (not the adapter Windows uses)" : string.Empty;

            // The time shown is the first TCP attempt, falling back to the fastest ping reply when
            // that attempt has no time.
            lines.Add(fact.AnyReached
                ? $"{protocol}{through}: reached {Text.List(fact.Endpoints.Where(e => e.Reached).Select(e => e.Endpoint.Operator + " (" + Text.Ms(e.Tcp.AttemptsMs[0] ?? e.Icmp?.AttemptsMs.Min()) + ")"))} by IP address, without DNS."
                + (fact.AllReached ? string.Empty : " Not reached: " + Text.List(Failing(fact)) + ".")
                : $"{protocol}{through}: no reference endpoint could be reached by IP address: {Text.List(Failing(fact))}.");

            // An endpoint that accepts TCP but ignores ping is called out, so a missing ping reply
            // is not read as a failure.
            if (fact.Endpoints.Any(e => e.IcmpIgnored))
            {
                lines.Add(protocol + ": some endpoints ignored ping while accepting TCP, which is normal filtering, not a fault.");
            }
        }

        // Alternate facts add lines and evidence but never change the status.
        TestStatus status = main.All(f => f.AllReached)
            ? TestStatus.Passed
            : main.Any(f => f.AnyReached) ? TestStatus.Warning : TestStatus.Failed;

        run.Tests.Add(new TestResult
        {
            Id = "internet.ip",
            Stage = DiagnosticStage.InternetConnectivity,
            Title = "Internet by IP address",
            Status = status,
            Summary = string.Join(" ", lines),
            ObservationIds = run.Facts.Internet.SelectMany(f => f.EvidenceIds).ToList()
        });
    }

    // Probes every reference endpoint in parallel by TCP and, except for alternate adapters, by ping.
    private static async Task<EndpointResult[]> ProbeReferences(
        DiagnosticRun run, IpFamily family, ProbeBinding? binding, NetworkAdapter? adapter, bool alternate = false)
    {
        // Alternate probing uses only the first reference endpoint and no ping, to keep the
        // comparison traffic small.
        string purpose = alternate
            ? "check whether another adapter reaches the internet"
            : "reach the internet by IP address, without DNS";
        IEnumerable<PublicEndpoint> referenceEndpoints = alternate
            ? ProbeCatalog.ReferenceEndpoints.Take(1)
            : ProbeCatalog.ReferenceEndpoints;

        // Without a binding, endpoints Windows would reach outside the tunnel are not probed.
        PublicEndpoint[] outside = binding is null
            ? referenceEndpoints.Where(e => run.LeavesOutsideTunnel(e.For(family))).ToArray()
            : Array.Empty<PublicEndpoint>();
        if (outside.Length > 0)
        {
            run.Limitations.Add($"Reference endpoints not probed, because Windows would reach them outside {TunnelName(run)}: {Text.List(outside.Select(e => Net.IpFacts.Format(e.For(family))))}.");
            referenceEndpoints = referenceEndpoints.Except(outside);
        }

        (PublicEndpoint endpoint, IPAddress address, ReachabilityObservation tcp, ReachabilityObservation? icmp)[] reads =
            await Task.WhenAll(referenceEndpoints.Select(async endpoint =>
            {
                IPAddress address = endpoint.For(family);
                string label = endpoint.Operator + " reference endpoint";
                Task<ReachabilityObservation> tcpTask = Probes.ConnectAsync(
                    run, new IPEndPoint(address, ProbeCatalog.ReferencePort), TargetRole.ReferenceEndpoint, label,
                    Timeouts.ReferenceTcp, binding, purpose, endpoint.Operator);
                Task<ReachabilityObservation>? icmpTask = alternate ? null
                    : Probes.PingAsync(run, address, TargetRole.ReferenceEndpoint, label,
                        attempts: 2, Timeouts.ReferenceIcmp, binding, purpose, endpoint.Operator);

                await Task.WhenAll(icmpTask is null ? new[] { tcpTask } : new[] { tcpTask, icmpTask })
                    .ConfigureAwait(false);

                return (endpoint, address, await tcpTask.ConfigureAwait(false),
                    icmpTask is null ? null : await icmpTask.ConfigureAwait(false));
            }).ToArray()).ConfigureAwait(false);

        // Observations are registered only after all endpoints finished, in endpoint order and
        // with TCP before ICMP, so evidence order does not depend on timing.
        return reads.Select(r => new EndpointResult
        {
            Endpoint = r.endpoint,
            Address = r.address,
            Tcp = run.Add(r.tcp),
            Icmp = r.icmp is null ? null : run.Add(r.icmp)
        }).ToArray();
    }

    // When no reference endpoint was reached and comparisons are allowed, measure the internet
    // through up to two other adapters whose gateway responded.
    private static async Task ProbeAlternatePaths(DiagnosticRun run)
    {
        if (run.Facts.Internet.Any(f => f.AnyReached) || !AlternatesAllowed(run))
        {
            return;
        }

        // Takes up to two distinct adapters whose alternate gateway responded, and probes them one
        // after another.
        foreach (GatewayFact alternate in run.Facts.Gateways
                     .Where(g => g.Alternate && g.State == GatewayState.Responding)
                     .DistinctBy(g => g.Adapter.Id)
                     .Take(2))
        {
            IPAddress? source = RouteSelector.SourceFor(alternate.Adapter, alternate.Family);
            // The source address may be null here; the binding then pins only the interface.
            ProbeBinding binding = new(alternate.Adapter.InterfaceIndex, source);

            EndpointResult[] endpoints = await ProbeReferences(run, alternate.Family, binding, alternate.Adapter, true).ConfigureAwait(false);
            run.Facts.Internet.Add(new InternetFact { Family = alternate.Family, Alternate = true, Adapter = alternate.Adapter, Endpoints = endpoints });
        }
    }

    /// <summary>
    /// Names the tunnel by the most tunnel-like available plan: plans that may be a tunnel, highest
    /// Tunnel value first.
    /// </summary>
    internal static string TunnelName(DiagnosticRun run)
        => TunnelName(run.AvailablePlans
            .Where(p => p.MayBeTunnel)
            .OrderByDescending(p => p.Tunnel)
            .FirstOrDefault()?.Adapter);

    /// <summary>
    /// A positively identified VPN is called "the VPN X"; any weaker evidence gives "X, which may
    /// be a VPN".
    /// </summary>
    internal static string TunnelName(NetworkAdapter? adapter)
        => TunnelGuard.EvidenceOf(adapter) == TunnelEvidence.Identified
            ? "the VPN " + Text.Name(adapter!)
            : Text.Name(adapter!) + ", which may be a VPN";

    /// <summary>
    /// Reports the current user's proxy configuration and what it chooses for two catalog URLs.
    /// Branches, in order: settings unreadable gives Inconclusive; nothing configured gives Passed;
    /// automatic configuration under a tunnel guard gives Inconclusive. Otherwise the script
    /// download and detection are recorded as probes, the proxy for both URLs is resolved in
    /// parallel, and ScriptFailed gives Failed, an undetermined or authentication-blocked result
    /// gives Warning, and anything else gives Passed.
    /// </summary>
    public static async Task Proxy(DiagnosticRun run)
    {
        ProxyConfiguration proxy = run.Inventory.Proxy;
        // Any one of the four sources counts: automatic detection, a script, a manual proxy or
        // environment variables.
        bool configured = proxy.AutoDetect || proxy.AutoConfigUrl is not null || proxy.ManualProxies.Count > 0 || proxy.EnvironmentProxySet;

        run.Facts.Proxy.AnyConfigured = configured;

        // Stated on every branch: the user's settings are not what Windows services use.
        string winHttp = proxy.WinHttpProxy is { } machine ? " Windows services use the machine-wide proxy " + DisplayText.Escape(machine, 120) + "." : string.Empty;

        if (!proxy.UserSettingsRead)
        {
            run.Tests.Add(new TestResult
            {
                Id = "proxy",
                Stage = DiagnosticStage.Proxy,
                Title = "Proxy settings",
                Status = TestStatus.Inconclusive,
                Summary = "The current user's proxy settings could not be read." + winHttp
            });
            return;
        }

        if (!configured)
        {
            run.Tests.Add(new TestResult
            {
                Id = "proxy",
                Stage = DiagnosticStage.Proxy,
                Title = "Proxy settings",
                Status = TestStatus.Passed,
                Summary = "No proxy is configured for this user; web requests go directly." + winHttp
            });
            return;
        }

        // The null entries of settings that are not in use are dropped by OfType, so the list
        // names only active settings.
        string settings = Text.List(new[]
        {
            proxy.AutoDetect ? "automatic detection" : null,
            proxy.AutoConfigUrl is not null ? "the auto-configuration script " + DisplayText.Escape(proxy.AutoConfigUrl, 160) : null,
            proxy.ManualProxies.Count > 0 ? "the proxy " + Text.List(proxy.ManualProxies.Select(p => DisplayText.Escape(p, 120))) : null,
            proxy.EnvironmentProxySet ? "proxy environment variables" : null
        }.OfType<string>());

        // Inside a guarded tunnel, automatic configuration would be looked up and downloaded outside it.
        if (run.TunnelGuarded && (proxy.AutoDetect || proxy.AutoConfigUrl is not null))
        {
            // Both flags record for later stages what was left out; the script flag is set only
            // when a script URL exists.
            run.Facts.Proxy.AutomaticNotEvaluated = true;
            run.Facts.Proxy.ScriptNotEvaluated = proxy.AutoConfigUrl is not null;
            string used = proxy.EnvironmentProxySet || proxy.ManualProxies.Count > 0
                ? "The web checks used only the proxy you set explicitly."
                : "The web checks connected directly.";

            run.Tests.Add(new TestResult
            {
                Id = "proxy",
                Stage = DiagnosticStage.Proxy,
                Title = "Proxy settings",
                Status = TestStatus.Inconclusive,
                Summary = $"This user's proxy settings use {settings}. Automatic proxy configuration was not evaluated: while internet traffic goes through {TunnelName(run)}, Windows would look for it and download it by its own routing, which NetDoctor cannot keep inside the tunnel. {used}" + winHttp
            });
            return;
        }

        // Resolving the proxy downloads the auto-configuration script; it is accounted for as a probe.
        if (proxy.AutoConfigUrl is { } script)
        {
            // Recorded before the resolution below, because resolving the proxy is what makes
            // Windows fetch the script.
            run.Account(ProbeKind.HttpRequest, ProbeScope.LocalNetwork, script, null, null, "Windows downloads the proxy auto-configuration script", ProbeCatalog.ApproximateBytes(ProbeKind.HttpRequest));
        }

        // Automatic detection looks for a script on the local network.
        if (proxy.AutoDetect)
        {
            run.Account(ProbeKind.DnsQuery, ProbeScope.LocalNetwork, "automatic proxy detection (WPAD) on the local network", null, null, "Windows looks for a proxy auto-configuration script", ProbeCatalog.ApproximateBytes(ProbeKind.DnsQuery));
        }

        Uri[] urls = new Uri[] { ProbeCatalog.MicrosoftCaptive.Url, ProbeCatalog.CloudflareSecure.Url };

        // Both URLs are resolved at once; the replies come back in URL order, so replies[index]
        // belongs to urls[index].
        ProxyReply[] replies = await Task.WhenAll(urls.Select(async url => await run.Platform.ResolveProxyAsync(url, run.Token).ConfigureAwait(false) ?? new ProxyReply(ProxyResolutionOutcome.Error, []))).ConfigureAwait(false);

        for (int index = 0; index < urls.Length; index++)
        {
            ProxyReply reply = replies[index];
            string url = urls[index].GetLeftPart(UriPartial.Path);
            string detail = reply.Outcome switch
            {
                ProxyResolutionOutcome.Direct => $"For {url}, the proxy settings choose a direct connection.",
                ProxyResolutionOutcome.Proxy => $"For {url}, the proxy settings choose {Text.List(reply.Proxies.Select(p => DisplayText.Escape(p, 120)))}.",
                ProxyResolutionOutcome.AutoDetectFoundNothing => $"For {url}, automatic proxy detection found no configuration on this network, so requests go directly (normal on most home networks).",
                ProxyResolutionOutcome.ScriptDownloadFailed => $"For {url}, the proxy auto-configuration script could not be downloaded{Detail(reply.Error)}.",
                ProxyResolutionOutcome.ScriptFailed => $"For {url}, the proxy auto-configuration script failed to run{Detail(reply.Error)}.",
                ProxyResolutionOutcome.ScriptSignInRefused => $"For {url}, the server of the proxy auto-configuration script you named asked for sign-in and refused your Windows sign-in, so the script could not be downloaded{Detail(reply.Error)}.",
                ProxyResolutionOutcome.ScriptSignInWithheld => $"For {url}, the server of the proxy auto-configuration script asked for sign-in. NetDoctor gives your Windows sign-in only to the server of a script you named while automatic detection is off, so the configuration was not evaluated and the web checks used {(proxy.EnvironmentProxySet ? "the proxy environment variables" : proxy.ManualProxies.Count > 0 ? "the manual proxy" : "a direct connection")}{Detail(reply.Error)}.",
                _ => $"For {url}, the proxy could not be determined{Detail(reply.Error)}.",
            };

            run.Facts.Proxy.Resolutions.Add(run.Add(new ProxyResolutionObservation
            {
                Id = string.Empty,
                Url = url,
                Outcome = reply.Outcome,
                Proxies = reply.Proxies,
                Detail = detail
            }));
        }

        ProxyFacts facts = run.Facts.Proxy;
        // facts.ScriptFailed is read from the resolutions registered above; this status is only
        // correct if it is evaluated after the loop.
        TestStatus status = facts.ScriptFailed ? TestStatus.Failed
            : facts.Resolutions.Any(r => r.Outcome is ProxyResolutionOutcome.Error or ProxyResolutionOutcome.ScriptSignInWithheld) ? TestStatus.Warning
            : TestStatus.Passed;

        run.Tests.Add(new TestResult
        {
            Id = "proxy",
            Stage = DiagnosticStage.Proxy,
            Title = "Proxy settings",
            Status = status,
            Summary = "This user's proxy settings use " + settings + ". " + string.Join(" ", facts.Resolutions.Select(r => r.Detail)) + winHttp,
            ObservationIds = facts.Resolutions.Select(r => r.Id).ToList()
        });
    }

    /// <summary>
    /// Fetches the catalog's web checks through the system proxy setting; checks that failed
    /// through a proxy are fetched again directly to compare. Results are split into an HTTP test
    /// and an HTTPS test. The first server Date header seen also gives a clock observation.
    /// Requests withheld because of the tunnel are never registered as observations; they appear
    /// only as a limitation.
    /// </summary>
    public static async Task Web(DiagnosticRun run)
    {
        if (!run.PublicAllowed)
        {
            run.Tests.Add(NotPermitted("web.http", DiagnosticStage.Web, "Web access (HTTP)", "Not run: probes to public endpoints were not permitted."));
            run.Tests.Add(NotPermitted("web.https", DiagnosticStage.Web, "Secure web access (HTTPS)", "Not run: probes to public endpoints were not permitted."));
            return;
        }

        if (!run.AvailablePlans.Any())
        {
            run.Tests.Add(Skipped("web.http", DiagnosticStage.Web, "Web access (HTTP)", "Skipped: there is no route to the internet."));
            run.Tests.Add(Skipped("web.https", DiagnosticStage.Web, "Secure web access (HTTPS)", "Skipped: there is no route to the internet."));
            return;
        }

        List<WebCheck> checks = ProbeCatalog.GeneralWebChecks.ToList();

        // The extra IPv6 check is added only when an IPv6 plan exists and is available.
        if (run.Plans.TryGetValue(IpFamily.IPv6, out PathPlan? ipv6) && ipv6.IsAvailable)
        {
            checks.Add(ProbeCatalog.MicrosoftIpv6);
        }

        // With a bound adapter, the web checks are pinned to it too.
        NetworkAdapter? boundAdapter = run.BoundAdapter;
        // The binding names only the interface; no source address is pinned for web checks.
        ProbeBinding? binding = boundAdapter is null ? null : new ProbeBinding(boundAdapter.InterfaceIndex, null);

        (HttpObservation System, HttpReply Reply)[] systemResults = await Task
            .WhenAll(checks.Select(check => Probes.FetchAsync(run, check, ProxyMode.System, binding)))
            .ConfigureAwait(false);

        // One slot per check; a slot stays null unless that check gets a direct retry.
        Task<(HttpObservation Direct, HttpReply Reply)>?[] directTasks = new Task<(HttpObservation, HttpReply)>[checks.Count];
        for (int index = 0; index < checks.Count; index++)
        {
            (HttpObservation system, HttpReply reply) = systemResults[index];
            // A retry only makes sense when the system fetch failed, actually went through a
            // proxy, and was really sent, so that the direct fetch isolates the proxy's part in
            // the failure.
            if (system.Outcome != HttpOutcome.Expected && reply.ProxyUsed is not null && !reply.Withheld)
            {
                directTasks[index] = Probes.FetchAsync(run, checks[index], ProxyMode.Direct, binding);
            }
        }

        // OfType drops the null slots, so only the retries that were started are awaited.
        await Task.WhenAll(directTasks.OfType<Task>()).ConfigureAwait(false);

        for (int index = 0; index < checks.Count; index++)
        {
            (HttpObservation systemFact, HttpReply reply) = systemResults[index];

            if (reply.Withheld)
            {
                // Not sent: the limitation recorded below explains why.
                run.Facts.WebWithheld.Add(systemFact.Url);
                continue;
            }

            HttpObservation recorded = run.Add(systemFact);

            HttpObservation? directRecorded = null;
            if (directTasks[index] is { } directTask)
            {
                (HttpObservation direct, HttpReply directReply) = await directTask.ConfigureAwait(false);
                // The direct reply is recorded only when it exists and was not itself withheld;
                // otherwise the result has no direct comparison.
                if (directReply is not null && !directReply.Withheld)
                {
                    directRecorded = run.Add(direct);
                }
            }

            run.Facts.Web.Add(new WebResult
            {
                Check = checks[index],
                System = recorded,
                Direct = directRecorded,
                CredentialsOffered = reply.ProxyCredentialsOffered,
                ProxyTrusted = reply.ProxyTrusted
            });

            // Only the first reply carrying a server Date sets the clock observation. The local
            // time is read afterwards, so request latency is part of the offset.
            if (run.ClockObservation is null && reply.ServerDate is { } server)
            {
                DateTimeOffset local = run.Clock.UtcNow;
                run.ClockObservation = new ClockObservation
                {
                    ServerTimeUtc = server,
                    LocalTimeUtc = local,
                    OffsetSeconds = Math.Round((local - server).TotalSeconds, 1),
                    SourceObservationId = recorded.Id
                };
            }
        }

        if (run.Facts.WebWithheld.Count > 0)
        {
            run.Limitations.Add($"Not sent, because Windows would route it outside {TunnelName(run)}: {Text.List(run.Facts.WebWithheld)}.");
        }

        // Checks whose purpose is not SecureWeb form the HTTP test; SecureWeb checks form
        // the HTTPS test. Each test is given its own planned checks, so its withheld note lists
        // only its own URLs.
        run.Tests.Add(WebTest(run, "web.http", "Web access (HTTP)", run.Facts.Web.Where(w => w.Check.Purpose != HttpCheckPurpose.SecureWeb).ToArray(), checks.Where(c => c.Purpose != HttpCheckPurpose.SecureWeb)));
        run.Tests.Add(WebTest(run, "web.https", "Secure web access (HTTPS)", run.Facts.Web.Where(w => w.Check.Purpose == HttpCheckPurpose.SecureWeb).ToArray(), checks.Where(c => c.Purpose == HttpCheckPurpose.SecureWeb)));
    }

    /// <summary>
    /// Judges a web test only on the system-path outcome; direct retries add detail but do not
    /// change the status. All checks succeeding gives Passed, some gives Warning, none gives
    /// Failed. The withheld URLs are matched on scheme, host and path, the same form in which Web
    /// stored them.
    /// </summary>
    private static TestResult WebTest(DiagnosticRun run, string id, string title, WebResult[] results, IEnumerable<WebCheck> planned)
    {
        string[] withheld = planned.Select(c => c.Url.GetLeftPart(UriPartial.Path))
            .Where(run.Facts.WebWithheld.Contains)
            .ToArray();
        string aside = withheld.Length == 0 ? string.Empty : $" Not sent, because Windows would route it outside {TunnelName(run)}: {Text.List(withheld)}.";

        if (results.Length == 0)
        {
            // All planned checks were withheld, or none was planned, so nothing could be judged.
            return Skipped(id, DiagnosticStage.Web, title, "Skipped." + aside);
        }

        int ok = results.Count(r => r.System.Outcome == HttpOutcome.Expected);
        TestStatus status = ok == results.Length ? TestStatus.Passed : ok > 0 ? TestStatus.Warning : TestStatus.Failed;

        // The withheld aside is trimmed and appended as its own line; empty lines are filtered out
        // so joining adds no stray spaces.
        IEnumerable<string> lines = results
            .Select(r => r.System.Detail + (r.Direct is null ? string.Empty : " " + r.Direct.Detail))
            .Append(aside.Trim())
            .Where(s => s.Length > 0);

        return new TestResult
        {
            Id = id,
            Stage = DiagnosticStage.Web,
            Title = title,
            Status = status,
            Summary = string.Join(" ", lines),
            ObservationIds = results.SelectMany(r => r.Direct is null ? new[] { r.System.Id } : new[] { r.System.Id, r.Direct.Id }).ToList()
        };
    }

    /// <summary>
    /// Judges the captive-portal evidence from the web results; it needs the Web stage to have
    /// recorded results first. It runs synchronously and returns a completed task, matching the
    /// other stages' asynchronous shape.
    /// </summary>
    public static Task CaptivePortal(DiagnosticRun run)
    {
        if (run.Facts.Web.Count == 0)
        {
            // No web results means either that public probes were not allowed, which gives
            // NotPermitted, or that the web checks did not run, which gives Skipped.
            run.Tests.Add(run.PublicAllowed
                ? Skipped("captivePortal", DiagnosticStage.CaptivePortal, "Captive portal", "Skipped: the web checks did not run.")
                : NotPermitted("captivePortal", DiagnosticStage.CaptivePortal, "Captive portal", "Not run: probes to public endpoints were not permitted."));
            return Task.CompletedTask;
        }

        CaptiveEvidence evidence = CaptiveEvidence.From(run);

        // Two or more signs give Failed and one gives Warning. With none, the outcome depends on
        // whether the plain-HTTP captive checks passed: Passed if so, otherwise Inconclusive.
        TestStatus status = evidence.Strength switch
        {
            >= 2 => TestStatus.Failed,
            1 => TestStatus.Warning,
            _ => evidence.CaptiveChecksPassed ? TestStatus.Passed : TestStatus.Inconclusive
        };

        string summary = evidence.Strength > 0
            ? "Signs of a captive portal or an intercepting network: " + Text.List(evidence.Signs) + "."
            : evidence.CaptiveChecksPassed
                ? "The plain-HTTP checks returned exactly the expected responses, so no captive portal or intercepting proxy is in the way."
                : "The plain-HTTP checks did not complete, so a captive portal can be neither confirmed nor ruled out.";

        run.Tests.Add(new TestResult
        {
            Id = "captivePortal",
            Stage = DiagnosticStage.CaptivePortal,
            Title = "Captive portal",
            Status = status,
            Summary = summary,
            ObservationIds = evidence.EvidenceIds
        });

        return Task.CompletedTask;
    }

    /// <summary>
    /// Skipped tests carry the Skipped status, which is distinct from the NotPermitted status used when
    /// the request forbids a probe.
    /// </summary>
    public static TestResult Skipped(string id, DiagnosticStage stage, string title, string reason)
        => new() { Id = id, Stage = stage, Title = title, Status = TestStatus.Skipped, Summary = reason };

    public static TestResult NotPermitted(string id, DiagnosticStage stage, string title, string reason)
        => new() { Id = id, Stage = stage, Title = title, Status = TestStatus.NotPermitted, Summary = reason };

    /// <summary>
    /// Produces an empty string for a null or whitespace error; otherwise it gives a parenthesized
    /// suffix escaped to 160 characters, ready to go straight before a sentence's final period.
    /// </summary>
    private static string Detail(string? error)
        => string.IsNullOrWhiteSpace(error) ? string.Empty : " (" + DisplayText.Escape(error, 160) + ")";
}

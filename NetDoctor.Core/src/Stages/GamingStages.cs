/*
 * Runs the gaming checks of a diagnostic run: it reports the Wi-Fi link of the adapter beneath any
 * VPN, picks sample targets from facts that earlier stages stored on the run, and probes every
 * target once per interval in shared rounds. IdleSampling drives the work. It builds the targets,
 * adds the user's endpoint, samples them, stores each series and the adapter's byte counts in
 * run.Facts.Gaming, and then rereads the configuration to record connection changes. Stability,
 * AdapterComparison and UserEndpoint only read those stored facts, so they find data only after
 * IdleSampling has run; otherwise they record a skipped result.
 * Loaded samples the main targets again while a transfer the user started runs in each direction.
 */
using System.Globalization;
using System.Net;
using NetDoctor.Contracts;
using NetDoctor.Core.Analysis;
using NetDoctor.Core.Engine;
using NetDoctor.Core.Inventory;
using NetDoctor.Core.Net;
using NetDoctor.Core.Platform;

namespace NetDoctor.Core.Stages;

/// <summary>The gaming layer: Wi-Fi link, latency, jitter, packet loss and connection changes during sampling.</summary>
internal static class GamingStages
{
    /// <summary>Concurrent transfers per direction.</summary>
    private const int LoadStreams = 4;

    // ------------------------------------------------------------------
    // The physical connection
    // ------------------------------------------------------------------

    /// <summary>
    /// The adapter that actually carries this machine's traffic, seen through a VPN.
    /// When a VPN captures the default route, the plan's adapter is the tunnel; the wireless
    /// test and the comparison both mean the connection underneath it.
    /// </summary>
    public static NetworkAdapter? PhysicalAdapter(DiagnosticRun run)
    {
        // The primary plan's adapter is used as it is unless it is a virtual adapter; null comes
        // back when there is no plan.
        NetworkAdapter? adapter = run.PrimaryPlan?.Adapter;
        // Ethernet, Wi-Fi, mobile and other non-virtual adapters need no lookup.
        if (adapter is null || adapter.Kind != AdapterKind.VirtualSwitch)
        {
            return adapter;
        }

        // For a virtual adapter, the default routes of the plan's family are walked in the order
        // ConfigurationStages returns them. The first route whose adapter is Ethernet, Wireless,
        // Cellular or Bluetooth wins. Routes that point at an unknown adapter id yield null and are
        // passed over. If no physical route exists, the result is null.
        return
            ConfigurationStages.DefaultRoutes(run.Inventory, run.PrimaryPlan!.Family)
                .Select(r => run.Inventory.Adapters.FirstOrDefault(a => a.Id == r.AdapterId))
                .FirstOrDefault(a => a is { Kind: AdapterKind.Ethernet or AdapterKind.Wireless or AdapterKind.Cellular or AdapterKind.Bluetooth });
    }

    /// <summary>The Wi-Fi link of the connection that carries internet traffic: signal, radio and link rate.</summary>
    public static Task Wireless(DiagnosticRun run)
    {
        // Uses the adapter beneath a VPN, so a tunnel never makes the Wi-Fi check look
        // inapplicable.
        NetworkAdapter? adapter = PhysicalAdapter(run);
        if (adapter is null)
        {
            run.Tests.Add(NetworkStages.Skipped("wifi", DiagnosticStage.Wireless, "Wi-Fi link", "Skipped: there is no route to the internet."));
            return Task.CompletedTask;
        }

        // Ethernet, mobile or tethered links record a skipped result that names the adapter and
        // its kind.
        if (adapter.Kind != AdapterKind.Wireless)
        {
            run.Tests.Add(NetworkStages.Skipped("wifi", DiagnosticStage.Wireless, "Wi-Fi link",
                $"Not applicable: the connection uses {Text.Name(adapter)} ({Text.Kind(adapter.Kind)}), not Wi-Fi."));
            return Task.CompletedTask;
        }

        // Link speeds are in bits per second and shown in Mbps, for example 866,700,000 becomes
        // 866.7. A missing transmit speed falls back to the receive speed. With no receive speed,
        // the sentence is left out entirely.
        string rate = adapter.ReceiveLinkSpeedBitsPerSecond is { } receive
            ? $" The link rate is {Text.Mbps(receive / 1e6)} receive and {Text.Mbps((adapter.TransmitLinkSpeedBitsPerSecond ?? receive) / 1e6)} transmit."
            : string.Empty;
        WirelessDetails? details = adapter.Wireless;
        // Passed is the default, so NotRequested and null availability still pass with a plain
        // description.
        TestStatus status = TestStatus.Passed;
        string summary;
        switch (details?.Availability)
        {
            case WirelessDetailsAvailability.Available:
                // PhyType, Band and channel are joined only when present. With none of them known,
                // the parenthesis is dropped.
                string signal = details.SignalQualityPercent is { } quality ? $"signal quality {quality}%" : "an unknown signal quality";
                string radio = Text.List(new[] { details.PhyType, details.Band, details.Channel is { } channel ? $"channel {channel}" : null }.OfType<string>());
                summary = $"{Text.Name(adapter)} uses Wi-Fi with {signal}{(radio.Length > 0 ? " (" + radio + ")" : string.Empty)}.{rate}";
                // The pattern is false for a null quality, so an unknown signal never warns. Only
                // known values from 0 to 49 do.
                if (details.SignalQualityPercent is < 50)
                {
                    status = TestStatus.Warning;
                    summary += " A weak signal increases retransmissions, which show up as latency spikes and loss.";
                }

                break;
            case WirelessDetailsAvailability.RestrictedByWindows:
                status = TestStatus.Inconclusive;
                // Withheld details are inconclusive rather than a failure, because the link itself
                // is known to be Wi-Fi.
                summary = Text.Name(adapter) + " uses Wi-Fi. Windows withheld the signal details (location access is off for desktop apps)." + rate;
                break;
            case null:
            case WirelessDetailsAvailability.NotRequested:
                summary = Text.Name(adapter) + " uses Wi-Fi." + rate + " Signal details were not requested; Windows treats reading them as location access.";
                break;
            // Any other availability value means the details were requested but could not be read.
            default:
                status = TestStatus.Inconclusive;
                summary = Text.Name(adapter) + " uses Wi-Fi; its signal details could not be read." + rate;
                break;
        }

        // The id "wifi" matches the one used by the two skipped results above, so this stage
        // always produces exactly one result under that id.
        run.Tests.Add(new TestResult
        {
            Id = "wifi",
            Stage = DiagnosticStage.Wireless,
            Title = "Wi-Fi link",
            Status = status,
            Summary = summary
        });
        return Task.CompletedTask;
    }

    /// <summary>Checks each relevant adapter again after the gaming layer has used it.</summary>
    private static async Task DetectChanges(DiagnosticRun run)
    {
        // A cancelled run skips the reread, so IdleSampling still records its own result before it
        // rethrows.
        if (run.Token.IsCancellationRequested)
        {
            return;
        }

        // Reads the configuration again without external lookups, then builds a fresh inventory so
        // adapters can be matched by Id against run.Inventory, which holds the state from before
        // sampling.
        PlatformConfiguration? after = await run.Platform.ReadConfigurationAsync(includeWirelessDetails: false, run.Token).ConfigureAwait(false);
        // A configuration that could not be read gives nothing to compare with.
        if (after is null)
        {
            return;
        }

        NetworkInventory recheck = InventoryBuilder.Build(after);
        foreach (NetworkAdapter before in ConfigurationStages.Relevant(run.Inventory))
        {
            // An adapter missing from the reread inventory counts as not connected. A relevant
            // adapter that vanished is therefore reported as AdapterDisconnected.
            NetworkAdapter? now = recheck.Adapters.FirstOrDefault(a => a.Id == before.Id);
            bool wasUp = before.Status == AdapterStatus.Connected;
            bool isUp = now?.Status == AdapterStatus.Connected;

            // The branches are exclusive, so each adapter yields at most one change: a state flip
            // takes precedence over an address change.
            if (wasUp && !isUp)
            {
                run.Add(new ConnectionChangeObservation
                {
                    Id = string.Empty, Kind = ConnectionChangeKind.AdapterDisconnected, AdapterId = before.Id,
                    Detail = $"{Text.Name(before)} disconnected during the test."
                });
            }
            else if (!wasUp && isUp)
            {
                run.Add(new ConnectionChangeObservation
                {
                    Id = string.Empty, Kind = ConnectionChangeKind.AdapterConnected, AdapterId = before.Id,
                    Detail = $"{Text.Name(before)} connected during the test."
                });
            }
            else if (wasUp && now is not null && !SameAddresses(before, now))
            {
                run.Add(new ConnectionChangeObservation
                {
                    Id = string.Empty, Kind = ConnectionChangeKind.AddressChanged, AdapterId = before.Id,
                    Detail = $"The addresses of {Text.Name(before)} changed during the test."
                });
            }
        }

        // Which connection now carries internet traffic is evidence in its own right.
        PathPlan? plan = run.PrimaryPlan;
        // The route check only makes sense when traffic follows the system routing table; a plan
        // bound to an interface would not move with it.
        if (plan is not null && plan.Binding is null)
        {
            // The first reference endpoint's address in the plan's family stands in for internet
            // traffic when asking which interface the routing table now picks.
            IPAddress referenceNow = ProbeCatalog.ReferenceEndpoints[0].For(plan.Family);
            RouteDecision? decision = RouteSelector.Select(recheck, referenceNow);
            // A null decision, meaning no route at all, records nothing here; a lost link is
            // already covered by the AdapterDisconnected check above.
            if (decision is not null && decision.InterfaceIndex != plan.Adapter?.InterfaceIndex)
            {
                // AdapterId may end up null when the new interface index matches no adapter in the
                // reread inventory; the detail text still names both sides through Text.Name.
                NetworkAdapter? moved = recheck.Adapters.FirstOrDefault(a => a.InterfaceIndex == decision.InterfaceIndex);
                run.Add(new ConnectionChangeObservation
                {
                    Id = string.Empty, Kind = ConnectionChangeKind.DefaultRouteChanged, AdapterId = moved?.Id,
                    Detail = $"Internet traffic moved from {Text.Name(plan.Adapter)} to {Text.Name(moved)} during the test."
                });
            }
        }
    }

    /// <summary>
    /// Two adapters have the same addresses when their sorted lists of usable addresses match
    /// exactly, duplicates included.
    /// </summary>
    private static bool SameAddresses(NetworkAdapter before, NetworkAdapter after)
    {
        // Temporary randomized addresses are left out unless they are link-local or unique-local,
        // so routine rotation of those addresses is not reported as an IP change.
        static IEnumerable<string> Usable(NetworkAdapter adapter) =>
            new[] { adapter.IPv4, adapter.IPv6 }
                .Where(c => c is not null)
                .SelectMany(c => c!.Addresses.Where(IpFacts.IsUsable)
                    .Where(a => a.Scope is AddressScope.LinkLocal or AddressScope.UniqueLocal
                                || a.Origin != AddressOrigin.TemporaryRandomized)
                    .Select(a => a.Address));

        // Ordinal sorting makes the comparison independent of the order in which the platform
        // listed the addresses.
        return Usable(before).Order(StringComparer.Ordinal).SequenceEqual(Usable(after).Order(StringComparer.Ordinal), StringComparer.Ordinal);
    }

    // ------------------------------------------------------------------
    // The sampled targets
    // ------------------------------------------------------------------

    /// <summary>
    /// What to measure: the router, the reference endpoints that answered, the endpoint the user
    /// named, and the gateway of the adapter Windows is not using.
    /// </summary>
    private static List<SampleTarget> Targets(DiagnosticRun run)
    {
        // The order of the targets matters: gateway first, then references, then the alternate
        // gateway. IdleSampling and SampleWindow keep series in this same order.
        var targets = new List<SampleTarget>();
        // Callers only reach this after checking that PrimaryPlan is not null.
        PathPlan plan = run.PrimaryPlan!;

        // The gateway fact of the primary connection in the plan's family; gateways of alternate
        // adapters are excluded here.
        GatewayFact? gateway = run.Facts.Gateways.FirstOrDefault(g => !g.Alternate && g.Family == plan.Family);
        // Behind a VPN, the plan's gateway sits inside the tunnel. The local router is measured
        // instead through the passing alternate gateway fact that belongs to the physical adapter.
        if (plan.ThroughVpn)
        {
            GatewayFact? beneath = run.Facts.Gateways.FirstOrDefault(
                g => g.Alternate && g.Adapter.Kind != AdapterKind.VirtualSwitch && g.State == GatewayState.Responding
                     && g.Adapter.Id == PhysicalAdapter(run)?.Id);
            if (beneath is not null)
            {
                // The probe is bound to the physical adapter's interface index and source address
                // so that it bypasses the tunnel's default route.
                IPAddress source = RouteSelector.SourceFor(beneath.Adapter, beneath.Family);
                SampleTarget target = GatewayTarget(beneath, new ProbeBinding(beneath.Adapter.InterfaceIndex, source), alternate: false);
                // The alternate flag is false, so this series counts as part of the main
                // connection even though its gateway fact was alternate.
                targets.Add(target with { Label = "local router (beneath the VPN)" });
            }
        }
        else if (gateway is { State: GatewayState.Responding })
        {
            // The same address the probe measured, bound the same way.
            targets.Add(GatewayTarget(gateway, plan.Binding, alternate: false));
        }
        else if (gateway is null && plan.Gateway is { } routerAddress && plan.Adapter is { } connection)
        {
            // No gateway was probed: sample the plan's own gateway over the plan's binding.
            targets.Add(new SampleTarget(TargetRole.Gateway, "default gateway", routerAddress, ProbeMethod.IcmpEcho, null,
                plan.Binding, Alternate: false, connection, null));
        }

        // Prefers reference results in the plan's family and falls back to any family that reached
        // something. The binding below then follows the family that was chosen.
        InternetFact? internetFact =
            run.Facts.Internet.FirstOrDefault(f => !f.Alternate && f.Family == plan.Family && f.AnyReached)
            ?? run.Facts.Internet.FirstOrDefault(f => !f.Alternate && f.AnyReached);
        if (internetFact is not null)
        {
            ProbeBinding binding = run.BindingFor(internetFact.Family);
            // Only endpoints that answered earlier are sampled. An endpoint that answered ICMP is
            // pinged; any other is timed by TCP connect on port 443.
            foreach (EndpointResult endpoint in internetFact.Endpoints.Where(e => e.Reached))
            {
                bool echo = endpoint.Icmp?.Outcome == ReachabilityOutcome.Reached;
                targets.Add(new SampleTarget(TargetRole.ReferenceEndpoint, $"{endpoint.Endpoint.Operator} reference endpoint",
                    endpoint.Address,
                    echo ? ProbeMethod.IcmpEcho : ProbeMethod.TcpConnect, echo ? null : ProbeCatalog.ReferencePort,
                    binding, Alternate: false, internetFact.Adapter, endpoint.Endpoint));
            }
        }

        // The connection Windows is not using shows, in the same numbers, whether the other one
        // would serve games better.
        if (run.Request.Probes.AllowAlternateAdapters && run.BoundAdapter is null)
        {
            foreach (GatewayFact other in run.Facts.Gateways
                         .Where(g => g.Alternate && g.State == GatewayState.Responding && targets.All(t => t.Adapter?.Id != g.Adapter.Id))
                         .Take(1))
            {
                IPAddress source = RouteSelector.SourceFor(other.Adapter, other.Family);
                targets.Add(GatewayTarget(other, new ProbeBinding(other.Adapter.InterfaceIndex, source), alternate: true));
            }
        }

        return targets;
    }

    /// <summary>
    /// Mirrors what the gateway probe found: ICMP if the gateway answered echo, otherwise TCP on
    /// the port that answered, or 53 when none was recorded.
    /// </summary>
    private static SampleTarget GatewayTarget(GatewayFact gateway, ProbeBinding? binding, bool alternate)
    {
        var description = alternate ? $"gateway of {Text.Name(gateway.Adapter)}" : "default gateway";
        return gateway.IcmpAnswered
            ? new SampleTarget(TargetRole.Gateway, description, gateway.Gateway, ProbeMethod.IcmpEcho, null, binding, alternate, gateway.Adapter, null)
            : new SampleTarget(TargetRole.Gateway, description, gateway.Gateway, ProbeMethod.TcpConnect, gateway.TcpPort ?? ProbeCatalog.DnsPort, binding, alternate, gateway.Adapter, null);
    }

    /// <summary>
    /// Each failure path stores a message in UserEndpointProblem and adds no target; the
    /// UserEndpoint test later reports that message as not tested.
    /// </summary>
    private static async Task AddUserEndpoint(DiagnosticRun run, List<SampleTarget> targets)
    {
        UserEndpoint? endpoint = run.Request.Gaming.Endpoint;
        if (endpoint is null)
        {
            return;
        }

        // A literal IPv4 or IPv6 address skips name resolution.
        IPAddress? address = IPAddress.TryParse(endpoint.Host, out IPAddress? literal) ? literal : null;
        if (address is null)
        {
            // Name it through the system resolver: that is the name the game itself would use,
            // and it yields whichever address family the user's connection uses.
            var name = new DnsTestName(endpoint.Host, "user", Array.Empty<IPAddress>(), Array.Empty<IPAddress>());
            // The record type follows the primary plan's family: AAAA on an IPv6 plan, A
            // otherwise.
            DnsRecordType type = run.PrimaryPlan!.Family == IpFamily.IPv6 ? DnsRecordType.AAAA : DnsRecordType.A;
            // The lookup is recorded as an observation whether or not it succeeds, so the outcome
            // can be cited in the problem message.
            DnsObservation lookup = run.Add(await Probes.QueryAsync(run, DnsResolverKind.System, null,
                "Windows resolver (your endpoint)", name, type, purpose: "resolve the endpoint you named").ConfigureAwait(false));
            // The first answer that parses as an address is used; answers that are not addresses
            // are skipped.
            address = lookup.Answers.Select(IpFacts.TryParse).FirstOrDefault(a => a is not null);
            if (address is null)
            {
                run.Facts.Gaming.UserEndpointProblem =
                    $"The name {DisplayText.Escape(endpoint.Host, 120)} could not be resolved ({Text.Outcome(lookup.Outcome)}).";
                return;
            }
        }

        // The address is stored before the family check, so it is known even when the endpoint
        // ends up unmeasured.
        run.Facts.Gaming.UserEndpointAddress = address;
        IpFamily family = IpFacts.FamilyOf(address);
        // The endpoint's own address family picks the plan, so an IPv6 literal on an IPv4 plan is
        // tested against the IPv6 plan.
        if (!run.Plans.TryGetValue(family, out PathPlan? plan) || !plan.IsAvailable)
        {
            // A plan marked Withheld means that family would leave outside the VPN; a missing or
            // unavailable plan means there is no route.
            run.Facts.Gaming.UserEndpointProblem = plan is { Withheld: true }
                ? $"The endpoint's address {IpFacts.Format(address)} is {Text.Family(family)}, and {Text.Family(family)} " +
                  "traffic would leave outside the VPN, so it was not measured. Select an adapter with --adapter to measure it there."
                : $"The endpoint's address {IpFacts.Format(address)} is {Text.Family(family)}, and this connection has " +
                  $"no {Text.Family(family)} route to the internet.";
            return;
        }

        // Only an unbound plan follows the routing table; a bound plan already forces the chosen
        // interface.
        if (plan.Binding is null && run.LeavesOutsideTunnel(address))
        {
            run.Facts.Gaming.UserEndpointProblem =
                $"Windows would send traffic to the endpoint's address {IpFacts.Format(address)} outside " +
                $"{NetworkStages.TunnelName(run)}, so it was not measured. Select an adapter with --adapter to measure it there.";
            return;
        }

        var label = $"your endpoint {DisplayText.Escape(endpoint.Host, 80)}";
        // Three echo attempts decide whether ICMP works; a single success is enough to sample by
        // ping.
        ReachabilityObservation echo = await Probes.PingAsync(run, address, TargetRole.UserEndpoint, label,
            attempts: 3, Timeouts.Sample, plan.Binding, "check how your endpoint can be measured").ConfigureAwait(false);
        if (run.Add(echo).Outcome == ReachabilityOutcome.Reached)
        {
            targets.Add(new SampleTarget(TargetRole.UserEndpoint, label, address, ProbeMethod.IcmpEcho, null,
                plan.Binding, false, plan.Adapter, null));
            return;
        }

        // TCP is tried only when the user named a port. A refused connection still proves a round
        // trip, so it qualifies too.
        if (endpoint.Port is { } port)
        {
            ReachabilityObservation tcp = await Probes.ConnectAsync(run, new IPEndPoint(address, port),
                TargetRole.UserEndpoint, label, Timeouts.ReferenceTcp, plan.Binding,
                "check how your endpoint can be measured").ConfigureAwait(false);
            if (run.Add(tcp).Outcome is ReachabilityOutcome.Reached or ReachabilityOutcome.Refused)
            {
                targets.Add(new SampleTarget(TargetRole.UserEndpoint, label, address, ProbeMethod.TcpConnect, port,
                    plan.Binding, false, plan.Adapter, null));
                return;
            }
        }

        // The message differs by whether a port was named, so the user learns that naming a TCP
        // port is the next thing to try.
        run.Facts.Gaming.UserEndpointProblem = endpoint.Port is null
            ? $"{Capitalize(label)} ({IpFacts.Format(address)}) did not answer ICMP echo requests. Many game servers ignore " +
              "them, so this does not show the server is down; name a TCP port it accepts to measure it that way."
            : $"{Capitalize(label)} ({IpFacts.Format(address)}) answered neither ICMP echo requests nor TCP connections on " +
              $"port {endpoint.Port}. Game servers usually speak UDP and often ignore such probes, so this does not show " +
              "the server is down.";
    }

    // ------------------------------------------------------------------
    // Pings under idle and under load
    // ------------------------------------------------------------------

    /// <summary>
    /// One series per target, with one probe to every target each interval.
    /// </summary>
    private static async Task<LatencySeries[]> SampleWindow(DiagnosticRun run, IReadOnlyList<SampleTarget> targets,
        SamplingPhase phase, TimeSpan duration, TimeSpan interval, Task? stop)
    {
        // The planned count is the duration divided by the interval, rounded and at least 1. For
        // example, 30 s at 500 ms gives 60 rounds, and 1 s at 2 s still gives 1.
        int planned = Math.Max(1, (int)Math.Round(duration / interval));
        // With a stop task, one extra round may be taken before it completes.
        int limit = stop is null ? planned : planned + 1;
        // One sample list per target, in the same order as the targets. Each round adds at most
        // one sample to each list.
        var samples = targets.Select(_ => new List<LatencySample>(planned)).ToArray();
        // Set once for a target when any of its probes was held back by routing; the flag feeds
        // the limitation note below.
        var withheld = new bool[targets.Count];
        // The hard time bound is 1.5 times the duration plus 5 s, so slow probes cannot stretch
        // sampling without end: a 30 s window stops by 50 s.
        TimeSpan bound = duration * 1.5 + TimeSpan.FromSeconds(5);
        var purpose = phase == SamplingPhase.Idle ? "measure idle latency, jitter and loss" : "measure latency under load";

        long start = run.Clock.GetTimestamp();
        try
        {
            // Stops when there are no targets, when the limit is reached, or when the stop task
            // has completed.
            for (int index = 0; targets.Count > 0 && index < limit && stop?.IsCompleted != true; index++)
            {
                // Each round aims at index times the interval from the start, not at the previous
                // round plus an interval, so slow rounds do not add drift. A late round runs at
                // once.
                TimeSpan wait = interval * index - run.Clock.GetElapsedTime(start);
                if (wait > TimeSpan.Zero)
                {
                    await run.Clock.Delay(wait, run.Token).ConfigureAwait(false);
                }

                // The offset is taken after the wait, so it is the moment the round was sent; it
                // becomes the sample's time in whole milliseconds.
                TimeSpan offset = run.Clock.GetElapsedTime(start);
                if (offset > bound)
                {
                    break;
                }

                (bool Sent, double? Rtt)[] rounds = await Task.WhenAll(targets.Select(target => SampleOnce(run, target, purpose))).ConfigureAwait(false);
                for (int i = 0; i < targets.Count; i++)
                {
                    // A withheld probe adds no sample at all, so it neither lowers the sent count
                    // nor raises loss.
                    if (!rounds[i].Sent)
                    {
                        withheld[i] = true;
                        continue;
                    }

                    // A null Rtt is kept as a lost sample, which counts toward loss in the
                    // statistics.
                    samples[i].Add(new LatencySample(Math.Round(offset.TotalMilliseconds, 0), rounds[i].Rtt));
                    run.Report(new DiagnosticProgress
                    {
                        Kind = DiagnosticProgressKind.Sample,
                        Stage = phase == SamplingPhase.Idle ? DiagnosticStage.IdleLatency : DiagnosticStage.LoadedLatency,
                        CompletedStages = run.CompletedStages, TotalStages = run.TotalStages,
                        Sample = new SampleProgress
                        {
                            TargetLabel = targets[i].Label, Phase = phase,
                            Taken = samples[i].Count, Planned = planned, RttMs = rounds[i].Rtt
                        }
                    });
                }
            }
        }
        catch (OperationCanceledException) when (run.Token.IsCancellationRequested)
        {
            // Keep what was gathered.
        }

        // Lists every target that had at least one probe withheld, with its label and address, for
        // the limitation note.
        string[] didNotSend = targets.Where((_, index) => withheld[index]).Select(t => $"{t.Label} ({IpFacts.Format(t.Address)})").ToArray();
        if (didNotSend.Length > 0)
        {
            run.Limitations.Add(
                $"Some latency samples were not sent, because during sampling Windows would have routed them outside " +
                $"{NetworkStages.TunnelName(run)}: {Text.List(didNotSend)}. They are left out of the results, not counted as lost.");
        }

        // Every target yields a series, even one with no samples, so the output lines up index by
        // index with the targets.
        return targets.Select((target, index) => new LatencySeries
        {
            Id = string.Empty,
            Role = target.Role,
            TargetLabel = target.Label,
            Target = IpFacts.Format(target.Address),
            Port = target.Port,
            Method = target.Method,
            Path = run.PathTo(target.Address, target.Binding),
            Phase = phase,
            IntervalMs = interval.TotalMilliseconds,
            Samples = samples[index],
            Statistics = LatencyMath.Compute(samples[index])
        }).ToArray();
    }

    private static async Task<(bool Sent, double? Rtt)> SampleOnce(DiagnosticRun run, SampleTarget target, string purpose)
    {
        // Probes that would leave outside the tunnel are not sent; the false flag tells
        // SampleWindow to leave the round out instead of counting it as lost.
        if (Probes.Withheld(run, target.Address, target.Binding) is not null)
        {
            return (false, null);
        }

        ProbeKind kind = target.Method == ProbeMethod.IcmpEcho ? ProbeKind.IcmpEcho : ProbeKind.TcpConnect;
        // Each probe is accounted before it is sent, with its scope, target, operator and
        // approximate size.
        run.Account(kind, Probes.ScopeOf(target.Role), IpFacts.Format(target.Address), target.Port,
            target.Endpoint?.Operator, purpose, ProbeCatalog.ApproximateBytes(kind));
        ProbeReply reply = target.Method == ProbeMethod.IcmpEcho
            ? await run.Platform.PingAsync(new PingProbe(target.Address, Timeouts.Sample) { Binding = target.Binding }, run.Token).ConfigureAwait(false) ?? new ProbeReply(ReachabilityOutcome.Error)
            : await run.Platform.ConnectAsync(new TcpProbe(new IPEndPoint(target.Address, target.Port!.Value), Timeouts.Sample) { Binding = target.Binding }, run.Token).ConfigureAwait(false) ?? new ProbeReply(ReachabilityOutcome.Error);
        // A TCP refusal counts as an answer for gateways and the user's endpoint, but not for
        // reference endpoints, where only a full success counts.
        bool answered = reply.Outcome == ReachabilityOutcome.Reached
                        || (reply.Outcome == ReachabilityOutcome.Refused && target.Role != TargetRole.ReferenceEndpoint);
        // A reply slower than the sample timeout is treated as lost, as is any reply without an
        // RTT. For example, with a 1000 ms timeout a reply at 1200 ms becomes null.
        double? rtt = answered && reply.RttMs is { } value && value <= Timeouts.Sample.TotalMilliseconds
            ? LatencyMath.Round(value)
            : null;
        // The sent flag is true even when the reply was lost.
        return (true, rtt);
    }

    // ------------------------------------------------------------------
    // The tests
    // ------------------------------------------------------------------

    public static Task Stability(DiagnosticRun run)
    {
        // Depends on IdleSampling having filled run.Facts.Gaming; without that, the check is
        // skipped.
        GamingFacts gaming = run.Facts.Gaming;
        if (!gaming.Sampled)
        {
            run.Tests.Add(NetworkStages.Skipped("latency.stability", DiagnosticStage.Stability, "Stability over the sampling window", "Skipped: latency was not sampled."));
            return Task.CompletedTask;
        }

        // Main series exclude the alternate adapter and the user's endpoint, so only the
        // connection in use and its references decide stability.
        SeriesFact[] main = gaming.Idle.Where(s => !s.Alternate && s.Role != TargetRole.UserEndpoint).ToArray();
        var findings = new List<string>();
        foreach (SeriesFact series in main)
        {
            LatencyStatistics stats = series.Stats;
            // A single lost sample is tolerated; only runs of two or more, or any spike, are
            // reported.
            if (stats.Spikes > 0 || stats.LongestLossBurst >= 2)
            {
                findings.Add($"{Capitalize(series.Series.TargetLabel)}: {Text.Count(stats.Spikes, "spike")} above the usual latency and a longest run of {Text.Count(stats.LongestLossBurst, "lost sample")}.");
            }
        }

        foreach (ConnectionChangeObservation change in run.Changes)
        {
            findings.Add(change.Detail);
        }

        // Failure is judged beyond the gateway when possible, because a gateway that ignores some
        // probes should not fail the whole connection. With only a gateway series, that series is
        // used.
        SeriesFact[] evidence = main.Where(s => s.Role != TargetRole.Gateway).ToArray();
        if (evidence.Length == 0)
        {
            evidence = main;
        }

        // Fail when the route moved, when a change touched the adapter that carries traffic, or
        // when a non-gateway series had 3 or more spikes or a loss run of 3 or more.
        bool pathChanged = run.Changes.Any(c => c.Kind == ConnectionChangeKind.DefaultRouteChanged
                                                || IsPathChange(run, c))
                           || evidence.Any(s => s.Stats.Spikes >= 3 || s.Stats.LongestLossBurst >= 3);
        // Warn on any recorded connection change, or on any main series, gateway included, with a
        // spike or a loss run of two.
        bool variable = run.Changes.Count > 0
                        || main.Any(s => s.Stats.Spikes > 0 || s.Stats.LongestLossBurst >= 2);

        run.Tests.Add(new TestResult
        {
            Id = "latency.stability",
            Stage = DiagnosticStage.Stability,
            Title = "Stability over the sampling window",
            Status = pathChanged ? TestStatus.Failed : variable ? TestStatus.Warning : TestStatus.Passed,
            Summary = findings.Count > 0
                ? string.Join(" ", findings)
                : "No latency spikes, loss bursts or connection changes over " + Text.Seconds(run.Request.Gaming.SamplingDuration) +
                  " of sampling. Problems that occur only occasionally may not appear in a short test.",
            ObservationIds = main.Select(s => s.Series.Id).Concat(run.Changes.Select(c => c.Id)).ToList()
        });
        return Task.CompletedTask;
    }

    public static Task AdapterComparison(DiagnosticRun run)
    {
        GamingFacts gaming = run.Facts.Gaming;
        // The comparison needs the main gateway series and the alternate gateway series;
        // IdleSampling adds the alternate only when another adapter's gateway passed.
        SeriesFact? gateway = gaming.IdleGateway;
        SeriesFact? other = gaming.Idle.FirstOrDefault(s => s.Alternate);
        if (gateway is null || other is null)
        {
            NetworkAdapter? connection = PhysicalAdapter(run);
            string why = gaming.Sampled
                ? "Not applicable: only one connected adapter" + (connection is null ? string.Empty : $" ({Text.Name(connection)}, {Text.Kind(connection.Kind)})") + " could be compared, or its gateway did not answer."
                : "Skipped: latency was not sampled.";
            run.Tests.Add(NetworkStages.Skipped("latency.adapters", DiagnosticStage.AdapterComparison, "Ethernet and Wi-Fi comparison", why));
            return Task.CompletedTask;
        }

        // Formats one adapter's median, jitter and loss; an adapter that is missing is shown as
        // kind Other.
        static string Line(SeriesFact s) =>
            $"{Text.Name(s.Adapter)} ({Text.Kind(s.Adapter?.Kind ?? AdapterKind.Other)}): median {Text.Ms(s.Stats.MedianMs)}, jitter {Text.Ms(s.Stats.JitterMs)}, loss {Text.Percent(s.Stats.LossPercent)}";

        // Warns only when the unused adapter's jitter is more than 2 ms below the gateway's and
        // its loss is no worse. For example, 3 ms against 6 ms warns, while 4.5 ms against 6 ms
        // does not. A missing jitter counts as the maximum double, so an unknown value on the
        // unused adapter never warns. The nullable loss comparison is false when either loss is
        // null.
        bool noisier = other.Stats.JitterMs.GetValueOrDefault(double.MaxValue) + 2 < gateway.Stats.JitterMs.GetValueOrDefault(double.MaxValue)
                       && other.Stats.LossPercent <= gateway.Stats.LossPercent;

        run.Tests.Add(new TestResult
        {
            Id = "latency.adapters",
            Stage = DiagnosticStage.AdapterComparison,
            Title = "Ethernet and Wi-Fi comparison",
            Status = noisier ? TestStatus.Warning : TestStatus.Passed,
            Summary = $"To each adapter's own gateway — {Line(gateway)} (used for internet traffic); {Line(other)}." +
                      (noisier ? " The adapter Windows is not using measured a steadier local link." : string.Empty),
            ObservationIds = new[] { gateway.Series.Id, other.Series.Id }
        });
        return Task.CompletedTask;
    }

    public static Task UserEndpoint(DiagnosticRun run)
    {
        GamingFacts gaming = run.Facts.Gaming;
        // Checks are in order: not requested, not measurable with a stored reason, then not
        // sampled. Only the last case reaches the grading.
        if (run.Request.Gaming.Endpoint is null)
        {
            run.Tests.Add(NetworkStages.Skipped("latency.endpoint", DiagnosticStage.UserEndpoint, "Your endpoint", "Not requested: no endpoint was named. NetDoctor has no built-in game server addresses."));
            return Task.CompletedTask;
        }

        if (gaming.UserEndpointProblem is { } problem)
        {
            run.Tests.Add(new TestResult
            {
                Id = "latency.endpoint", Stage = DiagnosticStage.UserEndpoint, Title = "Your endpoint",
                Status = TestStatus.Skipped, Summary = problem
            });
            return Task.CompletedTask;
        }

        SeriesFact? series = gaming.IdleUser;
        if (series is null)
        {
            run.Tests.Add(NetworkStages.Skipped("latency.endpoint", DiagnosticStage.UserEndpoint, "Your endpoint", "Skipped: latency was not sampled."));
            return Task.CompletedTask;
        }

        // The user's endpoint is graded by IdleStatus alone, with the same loss, jitter and spike
        // limits as the main series.
        run.Tests.Add(new TestResult
        {
            Id = "latency.endpoint",
            Stage = DiagnosticStage.UserEndpoint,
            Title = "Your endpoint",
            Status = IdleStatus([series]),
            Summary = DescribeSeries(series) + " NetDoctor cannot confirm that this is the server your game uses during a match.",
            ObservationIds = [series.Series.Id]
        });
        return Task.CompletedTask;
    }

    /// <summary>Idle latency, jitter and loss to each target, with the adapter's own traffic over the same window.</summary>
    public static async Task IdleSampling(DiagnosticRun run)
    {
        GamingOptions gaming = run.Request.Gaming;
        // Permission comes first: without public probes, the result is recorded as not permitted
        // rather than skipped.
        if (!run.PublicAllowed)
        {
            run.Tests.Add(NetworkStages.NotPermitted("latency.idle", DiagnosticStage.IdleLatency, "Idle latency, jitter and loss",
                "Not run: probes to public endpoints were not permitted."));
            return;
        }

        // Needs a primary plan and at least one main reference that answered earlier; Targets
        // relies on both.
        if (run.PrimaryPlan is null || !run.Facts.Internet.Any(f => !f.Alternate && f.AnyReached))
        {
            run.Tests.Add(NetworkStages.Skipped("latency.idle", DiagnosticStage.IdleLatency, "Idle latency, jitter and loss",
                "Skipped: the internet could not be reached, so latency cannot be measured."));
            return;
        }

        List<SampleTarget> targets = Targets(run);
        // The user's endpoint is resolved and checked before the window opens, so its series is
        // sampled in the same rounds as the others.
        await AddUserEndpoint(run, targets).ConfigureAwait(false);

        NetworkAdapter? carrying = run.PrimaryPlan.Adapter;
        // Byte counters are read right before and after the window. Their difference shows how
        // much other traffic shared the connection while latency was measured.
        InterfaceCounters? countersBefore = carrying is null ? null : run.Platform.ReadCounters(carrying.InterfaceIndex);
        long windowStart = run.Clock.GetTimestamp();
        LatencySeries[] series = await SampleWindow(run, targets, SamplingPhase.Idle, gaming.SamplingDuration, gaming.SampleInterval, null).ConfigureAwait(false);
        TimeSpan window = run.Clock.GetElapsedTime(windowStart);
        InterfaceCounters? countersAfter = carrying is null ? null : run.Platform.ReadCounters(carrying.InterfaceIndex);

        // Sampled is set even when cancellation cut the window short, so the later tests still
        // report what was gathered.
        run.Facts.Gaming.Sampled = true;
        for (int i = 0; i < targets.Count; i++)
        {
            SampleTarget target = targets[i];
            // run.Add returns the recorded series, whose Id is the one the tests cite.
            LatencySeries recorded = run.Add(series[i]);
            run.Facts.Gaming.Idle.Add(new SeriesFact
            {
                Series = recorded, Role = target.Role, Alternate = target.Alternate,
                Adapter = target.Adapter, Endpoint = target.Endpoint, Target = target
            });
        }

        // Traffic is reported only when both counter reads succeeded and some time passed, which
        // avoids a division by zero.
        if (carrying is not null && countersBefore is not null && countersAfter is not null && window.TotalMilliseconds > 0)
        {
            // The probes' own traffic is taken out, half of it in each direction.
            long probeBytes = series.Sum(s => s.Samples.Count) * ProbeCatalog.ApproximateBytes(ProbeKind.IcmpEcho) / 2;
            long received = Math.Max(0L, countersAfter.ReceivedBytes - countersBefore.ReceivedBytes - probeBytes);
            long sent = Math.Max(0L, countersAfter.SentBytes - countersBefore.SentBytes - probeBytes);
            // Mbps is bytes times 8 over seconds over one million: 3,750,000 bytes received in 30
            // s gives 1 Mbps.
            double seconds = window.TotalSeconds;
            run.Facts.Gaming.Traffic = run.Add(new TrafficObservation
            {
                Id = string.Empty, AdapterId = carrying.Id, WindowMs = Math.Round(window.TotalMilliseconds, 0),
                ReceivedBytes = received, SentBytes = sent,
                ReceiveMbps = LatencyMath.Round(received * 8L / seconds / 1e6),
                SendMbps = LatencyMath.Round(sent * 8L / seconds / 1e6)
            });
        }

        // Connection changes are checked right after the window, so they cover the sampling
        // period. Stability reads them from run.Changes later.
        await DetectChanges(run).ConfigureAwait(false);

        // Read after DetectChanges, so a cancellation during the reread also marks the result as
        // cancelled.
        bool cutShort = run.Token.IsCancellationRequested;
        SeriesFact[] main = run.Facts.Gaming.Idle.Where(s => !s.Alternate && s.Role != TargetRole.UserEndpoint).ToArray();
        // The summary covers only the main series; the alternate and user endpoint series are
        // reported by their own tests but still cited below.
        string summary = main.Length == 0 ? "No target answered latency probes." : string.Join(" ", main.Select(DescribeSeries));
        if (cutShort)
        {
            summary = "Sampling was cut short. " + summary;
        }

        TrafficObservation? traffic = run.Facts.Gaming.Traffic;
        run.Tests.Add(new TestResult
        {
            Id = "latency.idle",
            Stage = DiagnosticStage.IdleLatency,
            Title = "Idle latency, jitter and loss",
            Status = cutShort ? TestStatus.Interrupted : GradedStatus(main),
            Summary = summary,
            ObservationIds = run.Facts.Gaming.Idle.Select(s => s.Series.Id)
                .Concat(traffic is null ? Array.Empty<string>() : new[] { traffic.Id }).ToList()
        });
        // Cancellation is rethrown only after the partial result has been added to the tests.
        run.Token.ThrowIfCancellationRequested();
    }

    // ------------------------------------------------------------------
    // Under load
    // ------------------------------------------------------------------

    /// <summary>
    /// Latency to the idle targets while a bounded transfer runs in each chosen direction (Both:
    /// download, then upload). No load is generated unless the user started the test.
    /// </summary>
    public static async Task Loaded(DiagnosticRun run)
    {
        GamingFacts gaming = run.Facts.Gaming;
        LoadedLatencyOptions? load = run.Request.Gaming.LoadedLatency;
        if (load is null)
        {
            run.Tests.Add(NetworkStages.Skipped("latency.loaded", DiagnosticStage.LoadedLatency, "Latency under load",
                "Not requested: the loaded-latency test was not selected."));
            return;
        }

        gaming.LoadRequested = true;
        if (!load.UserInitiated || !run.PublicAllowed)
        {
            run.Tests.Add(NetworkStages.NotPermitted("latency.loaded", DiagnosticStage.LoadedLatency, "Latency under load",
                load.UserInitiated
                    ? "Not run: probes to public endpoints were not permitted."
                    : "Not run: the loaded-latency test was not started by the user, so no load was generated."));
            return;
        }

        // The main targets of the idle window; the other adapter and the user's endpoint are
        // measured only at idle.
        SampleTarget[] targets = gaming.Idle.Where(s => !s.Alternate && s.Role != TargetRole.UserEndpoint)
            .Select(s => s.Target).OfType<SampleTarget>().ToArray();
        if (run.PrimaryPlan is not { } plan || targets.Length == 0)
        {
            run.Tests.Add(NetworkStages.Skipped("latency.loaded", DiagnosticStage.LoadedLatency, "Latency under load",
                "Skipped: idle latency was not measured, so there is nothing to compare latency under load with."));
            return;
        }

        var summary = new List<string>();
        var evidence = new List<string>();
        LoadDirection[] directions = load.Direction == LoadDirection.Both
            ? [LoadDirection.Download, LoadDirection.Upload]
            : [load.Direction];
        foreach (LoadDirection direction in directions)
        {
            if (run.Token.IsCancellationRequested)
            {
                break;
            }

            Uri url = LoadUrl(load, direction);
            SamplingPhase phase = direction == LoadDirection.Upload ? SamplingPhase.LoadedUpload : SamplingPhase.LoadedDownload;
            var progress = new LoadProgress(run, url.IdnHost, phase);
            // Bound, kept inside a tunnel and proxied the way the web checks are.
            var probe = new LoadProbe(url, direction, load.MaxBytes, load.MaxDuration)
            {
                Streams = LoadStreams, Binding = plan.Binding, Family = run.ConnectFamily,
                TunnelInterfaces = run.TunnelInterfaces, AutomaticProxy = !run.TunnelGuarded
            };

            // Sampling runs beside the transfer and ends with it, one round past MaxDuration at
            // the latest.
            long start = run.Clock.GetTimestamp();
            Task<LoadReply?> transfer = run.Platform.TransferAsync(probe, progress, run.Token);
            LatencySeries[] series = await SampleWindow(run, targets, phase, load.MaxDuration, run.Request.Gaming.SampleInterval, transfer).ConfigureAwait(false);
            double loadedFor = Math.Round(run.Clock.GetElapsedTime(start).TotalMilliseconds, 0);
            LoadReply reply;
            try
            {
                // No reply means the transfer could not be made.
                reply = await transfer.ConfigureAwait(false) ?? new LoadReply(progress.Bytes, loadedFor, LoadStopReason.Failed);
            }
            catch (OperationCanceledException) when (run.Token.IsCancellationRequested)
            {
                reply = new LoadReply(progress.Bytes, loadedFor, LoadStopReason.Cancelled);
            }

            // Recorded with the bytes it moved, together with the lookups of the server's name its
            // streams make; a transfer withheld before it connected is not recorded.
            if (!reply.Withheld)
            {
                run.Account(direction == LoadDirection.Upload ? ProbeKind.LoadUpload : ProbeKind.LoadDownload, ProbeScope.LoadTest,
                    url.GetLeftPart(UriPartial.Path), null, LoadOperator(url),
                    $"loaded-latency test: {(direction == LoadDirection.Upload ? "upload" : "download")} up to {Text.Bytes(load.MaxBytes)}{(direction == LoadDirection.Upload ? " of filler data" : string.Empty)} in at most {Text.Seconds(load.MaxDuration)}",
                    reply.BytesTransferred);
                for (int i = 0; i < LoadStreams; i++)
                {
                    run.Account(ProbeKind.DnsQuery, ProbeScope.ConfiguredDnsServer, "Windows resolver (load test host name)", null, null,
                        "resolve the load test server's name", ProbeCatalog.ApproximateBytes(ProbeKind.DnsQuery));
                }
            }

            gaming.LoadRan = true;
            // Bits per microsecond are megabits per second.
            LoadObservation observation = run.Add(new LoadObservation
            {
                Id = string.Empty, Direction = direction, ServerHost = url.IdnHost,
                BytesTransferred = reply.BytesTransferred, DurationMs = reply.DurationMs,
                ThroughputMbps = reply.DurationMs > 0 ? LatencyMath.Round(reply.BytesTransferred * 8 / (reply.DurationMs * 1000)) : null,
                StopReason = reply.StopReason, Detail = LoadDetail(direction, url, reply, load)
            });
            summary.Add(observation.Detail);
            evidence.Add(observation.Id);
            for (int i = 0; i < targets.Length; i++)
            {
                LatencySeries recorded = run.Add(series[i] with { LoadedForMs = loadedFor });
                var fact = new SeriesFact
                {
                    Series = recorded, Role = targets[i].Role, Alternate = targets[i].Alternate,
                    Adapter = targets[i].Adapter, Endpoint = targets[i].Endpoint, Target = targets[i]
                };
                gaming.Loaded.Add(fact);
                summary.Add(DescribeSeries(fact));
                evidence.Add(recorded.Id);
            }
        }

        // The rise at the best idle reference grades the test, by the same limits the verdict
        // uses; without data moved there is nothing to judge.
        bool cutShort = run.Token.IsCancellationRequested;
        double? increase = LoadedIncrease(gaming);
        bool lossy = gaming.Loaded.Any(s => s.Role == TargetRole.ReferenceEndpoint && GamingThresholds.IsLossy(s.Stats));
        if (increase is { } rise)
        {
            summary.Add($"The median latency to the best reference endpoint changed by {Text.Ms(rise)} from idle.");
        }

        run.Tests.Add(new TestResult
        {
            Id = "latency.loaded",
            Stage = DiagnosticStage.LoadedLatency,
            Title = "Latency under load",
            Status = cutShort ? TestStatus.Interrupted
                : !run.Load.Any(l => l.BytesTransferred > 0) ? TestStatus.Inconclusive
                : increase >= GamingThresholds.SevereLoadIncreaseMs ? TestStatus.Failed
                : increase >= GamingThresholds.LoadIncreaseMs || lossy ? TestStatus.Warning
                : increase is null ? TestStatus.Inconclusive
                : TestStatus.Passed,
            Summary = (cutShort ? "The test was cut short. " : string.Empty) + string.Join(" ", summary),
            ObservationIds = evidence
        });
        // Cancellation is rethrown only after the partial result has been added to the tests.
        run.Token.ThrowIfCancellationRequested();
    }

    /// <summary>How far the latency to the best idle reference rose while a transfer ran.</summary>
    public static double? LoadedIncrease(GamingFacts gaming)
    {
        // The baseline is the idle median of the lowest-latency reference; with no reference
        // median there is no increase to report.
        SeriesFact? idle = BestReference(gaming.IdleReferences);
        if (idle?.Stats.MedianMs is not { } baseline)
        {
            return null;
        }

        // Only loaded series to the same target address count. The largest rise wins: an idle
        // median of 20 ms with loaded medians of 45 and 60 ms gives 40.
        double[] increases = gaming.Loaded
            .Where(s => s.Stats.MedianMs is not null && s.Series.Target == idle.Series.Target)
            .Select(s => s.Stats.MedianMs!.Value - baseline)
            .ToArray();
        // Null when no loaded series matched the target; a negative value is possible if latency
        // fell under load.
        return increases.Length > 0 ? LatencyMath.Round(increases.Max()) : null;
    }

    /// <summary>The reference series with the lowest median latency.</summary>
    public static SeriesFact? BestReference(IEnumerable<SeriesFact> references) =>
        references.Where(s => s.Stats.MedianMs is not null).OrderBy(s => s.Stats.MedianMs).FirstOrDefault();

    /// <summary>
    /// Picks the configured upload or download URL. Only the default download URL without a query
    /// gets a byte count added.
    /// </summary>
    private static Uri LoadUrl(LoadedLatencyOptions load, LoadDirection direction)
    {
        var url = new Uri(direction == LoadDirection.Upload ? load.UploadUrl : load.DownloadUrl);
        // The string comparison must match the default URL exactly after the query and fragment
        // are removed, so the same URL with a different spelling is left as it is.
        if (direction == LoadDirection.Download
            && url.GetLeftPart(UriPartial.Path) == ProbeCatalog.DefaultDownloadUrl.ToString()
            && string.IsNullOrEmpty(url.Query))
        {
            // Asks for a quarter of MaxBytes, but never less than 1: a MaxBytes of 100,000,000
            // requests 25,000,000 bytes.
            long bytes = Math.Max(1L, load.MaxBytes / 4L);
            return new Uri($"{ProbeCatalog.DefaultDownloadUrl}?bytes={bytes.ToString(CultureInfo.InvariantCulture)}");
        }

        return url;
    }

    /// <summary>
    /// A fixed operator name is given only when the host matches the default download URL's host,
    /// compared in IDN form; otherwise null.
    /// </summary>
    private static string? LoadOperator(Uri url) =>
        url.IdnHost == ProbeCatalog.DefaultDownloadUrl.IdnHost ? ProbeCatalog.DefaultLoadOperator : null;

    private static string LoadDetail(LoadDirection direction, Uri url, LoadReply reply, LoadedLatencyOptions load)
    {
        string verb = direction == LoadDirection.Upload ? "Uploaded" : "Downloaded";
        // Reads the stop reason into a phrase. Every reason not listed, including failures, falls
        // to the last case, which adds the escaped error text cut to 160 characters.
        string ending = reply.StopReason switch
        {
            LoadStopReason.ByteLimit => "stopping at the " + Text.Bytes(load.MaxBytes) + " data limit",
            LoadStopReason.DurationLimit => "stopping at the " + Text.Seconds(load.MaxDuration) + " time limit",
            LoadStopReason.Completed => "until the server ended the transfer",
            LoadStopReason.Cancelled => "before it was cancelled",
            _ => "before it failed" + (reply.Error is { } error ? " (" + DisplayText.Escape(error, 160) + ")" : string.Empty)
        };
        return $"{verb} {Text.Bytes(reply.BytesTransferred)} {(direction == LoadDirection.Upload ? "to" : "from")} {url.IdnHost} in {Text.Ms(reply.DurationMs)}, {ending}.";
    }

    /// <summary>Whether a connection change touched the path internet traffic takes.</summary>
    public static bool IsPathChange(DiagnosticRun run, ConnectionChangeObservation change)
    {
        // Throws on a null change; run itself is not checked.
        ArgumentNullException.ThrowIfNull(change);
        if (change.Kind == ConnectionChangeKind.DefaultRouteChanged)
        {
            return true;
        }

        // Any other change counts only when it carries an adapter id that matches the plan's
        // adapter or the physical adapter beneath a VPN.
        return change.AdapterId is { } adapterId
               && (adapterId == run.PrimaryPlan?.Adapter?.Id || adapterId == PhysicalAdapter(run)?.Id);
    }

    /// <summary>
    /// The status of the main series: the series beyond the gateway decide it, and a poor gateway
    /// turns a pass into a warning.
    /// </summary>
    public static TestStatus GradedStatus(IReadOnlyList<SeriesFact> main)
    {
        // Bottleneck series are all main series except gateways; the first gateway series, if any,
        // is the gateway.
        SeriesFact[] bottleneck = main.Where(s => s.Role != TargetRole.Gateway).ToArray();
        SeriesFact? gateway = main.FirstOrDefault(s => s.Role == TargetRole.Gateway);
        // Without both kinds, all the given series are graded together.
        if (bottleneck.Length == 0 || gateway is null)
        {
            return IdleStatus(main);
        }

        TestStatus beyond = IdleStatus(bottleneck);
        TestStatus gate = IdleStatus([gateway]);
        // The status beyond the gateway stands unless it is a Passed and the gateway is Warning or
        // Failed, in which case it becomes Warning. A Passed beyond a failing gateway therefore yields
        // Warning, and a Skipped bottleneck stays Skipped.
        return beyond != TestStatus.Passed || gate is not (TestStatus.Failed or TestStatus.Warning) ? beyond : TestStatus.Warning;
    }

    /// <summary>The status of a set of series by their loss, jitter and spikes.</summary>
    public static TestStatus IdleStatus(IEnumerable<SeriesFact> series)
    {
        SeriesFact[] measured = series.ToArray();
        // No series, or series that sent nothing, give Skipped rather than Passed.
        if (measured.Length == 0 || measured.All(s => s.Stats.Sent == 0))
        {
            return TestStatus.Skipped;
        }

        // Fail when any series is lossy by GamingThresholds or has jitter of 20 ms or more;
        // unknown jitter counts as 0.
        if (measured.Any(s => GamingThresholds.IsLossy(s.Stats) || (s.Stats.JitterMs ?? 0) >= GamingThresholds.HighJitterMs))
        {
            return TestStatus.Failed;
        }

        // Warn on any loss at all, jitter of 10 to 20 ms, or a single spike. For example, 0.5%
        // loss with 4 ms jitter warns.
        if (measured.Any(s => s.Stats.LossPercent > 0 || (s.Stats.JitterMs ?? 0) >= GamingThresholds.NoticeableJitterMs || s.Stats.Spikes > 0))
        {
            return TestStatus.Warning;
        }

        return TestStatus.Passed;
    }

    public static string DescribeSeries(SeriesFact series)
    {
        LatencyStatistics stats = series.Stats;
        var method = series.Series.Method == ProbeMethod.IcmpEcho ? "ping" : "TCP connection time";
        // A series with no replies reports only the number of probes sent, since it has no latency
        // figures.
        if (stats.Received == 0)
        {
            return $"{Capitalize(series.Series.TargetLabel)} ({series.Series.Target}): no reply to {Text.Count(stats.Sent, "probe")}.";
        }

        // Loss is shown as a count and a percent, for example "3 of 60 lost (5%)", or as "no loss"
        // when every probe answered.
        string loss = stats.Sent == stats.Received
            ? "no loss"
            : $"{stats.Sent - stats.Received} of {stats.Sent} lost ({Text.Percent(stats.LossPercent)})";
        return $"{Capitalize(series.Series.TargetLabel)} ({series.Series.Target}, {method}): median {Text.Ms(stats.MedianMs)}, 95th percentile {Text.Ms(stats.P95Ms)}, jitter {Text.Ms(stats.JitterMs)}, {loss}.";
    }

    /// <summary>
    /// Empty text comes back unchanged; otherwise only the first character is upper-cased, using
    /// invariant culture rules.
    /// </summary>
    private static string Capitalize(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>
    /// Receives the cumulative byte count of a transfer and passes it on as run progress.
    /// </summary>
    private sealed class LoadProgress(DiagnosticRun run, string host, SamplingPhase phase) : IProgress<long>
    {
        private long _bytes;

        /// <summary>
        /// Interlocked keeps reads whole on every platform while Report may run on another thread.
        /// </summary>
        public long Bytes => Interlocked.Read(ref _bytes);

        public void Report(long value)
        {
            // Each report replaces the total, since the value is cumulative, not a delta.
            Interlocked.Exchange(ref _bytes, value);
            // Taken and Planned are 0 because a transfer has no sample rounds; only the byte count
            // moves.
            run.Report(new DiagnosticProgress
            {
                Kind = DiagnosticProgressKind.LoadTransfer,
                Stage = DiagnosticStage.LoadedLatency,
                CompletedStages = run.CompletedStages, TotalStages = run.TotalStages,
                Activity = "Transferring data with " + host,
                Sample = new SampleProgress
                {
                    TargetLabel = host, Phase = phase, Taken = 0, Planned = 0, BytesTransferred = value
                }
            });
        }
    }
}

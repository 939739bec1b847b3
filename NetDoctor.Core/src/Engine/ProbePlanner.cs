/*
 * Builds a disclosure of every probe a diagnostic would send, without sending the probes
 * themselves, by reading the platform configuration, building an inventory and deriving path plans
 * through the same stage helpers a run uses. DescribeAsync appends planned probes and warnings in
 * a fixed order: gateways, alternate adapters, DNS, reference endpoints, web checks, proxy
 * discovery, the user's endpoint and the load test. Each probe carries a maximum count that grows
 * with gaming sampling and loaded-latency attempts. It then sums a byte ceiling over every probe
 * except the load transfers, and always attaches the fixed assurances.
 */
using System.Net;
using NetDoctor.Contracts;
using NetDoctor.Core.Inventory;
using NetDoctor.Core.Net;
using NetDoctor.Core.Platform;
using NetDoctor.Core.Stages;

namespace NetDoctor.Core.Engine;

/// <summary>
/// Names every probe a run would send, before any of them runs, with exact destinations, counts and ceilings.
/// Shares the run's derivations (gateway targets, the unguarded-run decision, per-family reference endpoints), so the
/// disclosure cannot drift from what the stages then do.
/// </summary>
internal static class ProbePlanner
{
    /// <summary>
    /// Number of name lookups counted per load direction; with both directions the load host is
    /// disclosed as 8 DNS queries.
    /// </summary>
    private const int LoadStreamsDisclosed = 4;

    /// <summary>
    /// Returns a disclosure only, with an empty probe list and a problem text when the requested
    /// adapter is absent; otherwise it fills probes, warnings, an optional load description and the
    /// byte ceiling.
    /// </summary>
    public static async Task<ProbeDisclosure> DescribeAsync(
        INetworkPlatform platform, DiagnosticRequest request, CancellationToken cancellationToken)
    {
        PlatformConfiguration configuration = await platform.ReadConfigurationAsync(false, cancellationToken)
            .ConfigureAwait(false) ?? throw new InvalidOperationException("Windows returned no network configuration");
        // The run is built from the request and the inventory so that the NetworkStages helpers
        // below derive targets exactly as a real run would.
        var run = new DiagnosticRun(request, platform, null, 0, cancellationToken)
        {
            Inventory = InventoryBuilder.Build(configuration),
        };

        // An adapter id in the request must match a current adapter, compared without case, before
        // anything else is planned.
        if (request.Adapter.AdapterId is { } id)
        {
            run.BoundAdapter = run.Inventory.Adapters.FirstOrDefault(a =>
                string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase));
            if (run.BoundAdapter is null)
            {
                // Early exit: no probes, a zero ceiling and no warnings, but the assurances are
                // still included.
                return new ProbeDisclosure
                {
                    Scenario = request.Scenario,
                    BoundAdapterId = id,
                    Problem = $"No adapter with the identifier {DisplayText.Escape(id, 80)} exists now.",
                    Probes = Array.Empty<PlannedProbe>(),
                    MaximumProbeBytes = 0,
                    Assurances = Assurances,
                };
            }
        }

        // Later lines read run.AvailablePlans, run.TunnelGuarded and the gateway targets, so this
        // call has to complete before them.
        await ConfigurationStages.Path(run).ConfigureAwait(false);

        var probes = new List<PlannedProbe>();
        var warnings = new List<string>();

        // Local helper so every probe is recorded in one shape; the list order is the order of the
        // calls below.
        void Add(ProbeKind kind, ProbeScope scope, string target, int? port, string? @operator, string purpose,
            ProbeCondition condition, int count)
            => probes.Add(new PlannedProbe
            {
                Kind = kind, Scope = scope, Target = target, Port = port, Operator = @operator,
                Purpose = purpose, Condition = condition, MaximumCount = count,
            });

        bool gaming = request.Scenario == DiagnosticScenario.Gaming;
        bool external = request.Probes.AllowPublicEndpoints;
        PathPlan[] plans = run.AvailablePlans.ToArray();
        // TimeSpan divided by TimeSpan gives a double, rounded to even and floored at one: 30 s
        // sampled every 1 s gives 30 attempts, and 0.4 s every 1 s still gives 1.
        int sampleAttempts = Math.Max(1,
            (int)Math.Round(request.Gaming.SamplingDuration / request.Gaming.SampleInterval));
        int loadedLatencyAttempts = 0;
        // Loaded-latency attempts exist only when gaming, public endpoints are allowed and a load
        // is requested; otherwise they stay zero.
        if (gaming && external && request.Gaming.LoadedLatency is { } loaded)
        {
            int directions = loaded.Direction == LoadDirection.Both ? 2 : 1;
            // One more attempt than the load duration covers, per direction: 10 s at 1 s intervals
            // in both directions gives (10 + 1) × 2 = 22.
            loadedLatencyAttempts =
                (Math.Max(1, (int)Math.Round(loaded.MaxDuration / request.Gaming.SampleInterval)) + 1) * directions;
        }

        string loadNote = loadedLatencyAttempts > 0 ? ", also while the load runs" : string.Empty;

        foreach (NetworkStages.GatewayTarget target in NetworkStages.GatewayTargets(run))
        {
            string address = IpFacts.Format(target.Gateway);
            // Alternate gateways are only compared; the primary gateway's purpose also mentions
            // latency when gaming.
            string why = target.Alternate
                ? $"compare the gateway of {Text.Name(target.Adapter)}"
                : $"check the local router is reachable{(gaming ? " and measure its latency" + loadNote : string.Empty)}";
            // Extra attempts apply only to gaming with public endpoints, and alternate gateways
            // never get loaded-latency attempts: with 30 samples and 22 loaded attempts the
            // primary gateway gets 3 + 52 = 55 pings and an alternate 3 + 30 = 33.
            int extra = gaming && external ? sampleAttempts + (target.Alternate ? 0 : loadedLatencyAttempts) : 0;
            Add(ProbeKind.IcmpEcho, ProbeScope.LocalNetwork, address, null, null, why, ProbeCondition.Always, 3 + extra);
            // The TCP fallbacks to the gateway on ports 53, 80 and 443 are conditional, described
            // as used when it ignores ping.
            foreach (int port in new[] { 53, 80, 443 })
            {
                Add(ProbeKind.TcpConnect, ProbeScope.LocalNetwork, address, port, null, why + ", if it ignores ping",
                    ProbeCondition.WhenNeeded, 1 + extra);
            }
        }

        // Uses only the first reference endpoint, with one conditional probe per address family,
        // counted once for each alternate gateway of that family.
        if (external && NetworkStages.AlternatesAllowed(run))
        {
            PublicEndpoint reference = ProbeCatalog.ReferenceEndpoints[0];
            foreach (var group in NetworkStages.GatewayTargets(run).Where(g => g.Alternate).GroupBy(g => g.Family))
            {
                Add(ProbeKind.TcpConnect, ProbeScope.PublicEndpoint, IpFacts.Format(reference.For(group.Key)), ProbeCatalog.ReferencePort,
                    reference.Operator,
                    "check whether another connected adapter reaches the internet, only if the default one does not",
                    ProbeCondition.WhenNeeded, group.Count());
            }
        }

        // The resolver is asked two names per check when gaming and four otherwise.
        int dnsPerCheck = gaming ? 2 : 4;
        Add(ProbeKind.DnsQuery, ProbeScope.ConfiguredDnsServer, "Windows resolver (your configured DNS servers)", null, null,
            "look up fixed test names as applications do", ProbeCondition.Always, dnsPerCheck);
        if (!gaming)
        {
            // In the general scenario each configured DNS server is queried directly on port 53,
            // four times each.
            foreach (NetworkStages.ServerTarget server in NetworkStages.ConfiguredServers(run, null))
            {
                Add(ProbeKind.DnsQuery, ProbeScope.ConfiguredDnsServer, IpFacts.Format(server.Address), ProbeCatalog.DnsPort, null,
                    "check each configured DNS server directly", ProbeCondition.Always, 4);
            }

            if (external && request.Probes.ControlDns != ControlDnsMode.Never)
            {
                foreach (PublicEndpoint resolver in ProbeCatalog.ControlResolvers)
                {
                    // Always makes the control queries unconditional; the other enabled
                    // mode leaves them conditional.
                    Add(ProbeKind.DnsQuery, ProbeScope.PublicEndpoint, Address(resolver, plans), ProbeCatalog.DnsPort,
                        resolver.Operator, "control comparison for DNS",
                        request.Probes.ControlDns == ControlDnsMode.Always
                            ? ProbeCondition.Always
                            : ProbeCondition.WhenNeeded,
                        2);
                }
            }
        }

        // Stays zero unless the general web checks are planned; the proxy-script counts below
        // depend on it.
        var webTargetCount = 0;

        if (external)
        {
            // Every path plan is probed against every reference endpoint, in that plan's address
            // family.
            foreach (PathPlan plan in plans)
            {
                foreach (PublicEndpoint publicEndpoint in ProbeCatalog.ReferenceEndpoints)
                {
                    string address = IpFacts.Format(publicEndpoint.For(plan.Family));
                    // When gaming, both the TCP and ping probes also carry every sampling and
                    // loaded-latency attempt.
                    int extra = gaming ? sampleAttempts + loadedLatencyAttempts : 0;
                    Add(ProbeKind.TcpConnect, ProbeScope.PublicEndpoint, address, ProbeCatalog.ReferencePort, publicEndpoint.Operator,
                        gaming
                            ? "reach the internet by IP address, and measure latency if it ignores ping" + loadNote
                            : "reach the internet by IP address, without DNS",
                        ProbeCondition.Always, 1 + extra);
                    Add(ProbeKind.IcmpEcho, ProbeScope.PublicEndpoint, address, null, publicEndpoint.Operator,
                        gaming ? "reach the internet and measure latency" + loadNote : "reach the internet by IP address",
                        ProbeCondition.Always, 2 + extra);
                }
            }

            if (!gaming)
            {
                ProxyConfiguration proxy = run.Inventory.Proxy;
                // Any configured proxy source, whether automatic, scripted, manual or from the
                // environment, doubles each web check into a direct attempt and a proxied one.
                bool proxySetting = proxy.AutoDetect || proxy.AutoConfigUrl is not null
                                    || proxy.ManualProxies.Count > 0 || proxy.EnvironmentProxySet;
                var webChecks = ProbeCatalog.GeneralWebChecks.ToList();
                // The IPv6 web check is added only when some path plan is IPv6.
                if (plans.Any(p => p.Family == IpFamily.IPv6))
                {
                    webChecks.Add(ProbeCatalog.MicrosoftIpv6);
                }

                // Direct, plus through any proxy setting the user has configured; detection is bounded further below.
                int webAttempts = proxySetting ? 2 : 1;
                webTargetCount = webChecks.Count;
                foreach (WebCheck check in webChecks)
                {
                    // HTTPS URLs are disclosed as secure requests and any other scheme as plain
                    // HTTP.
                    ProbeKind probeKind = check.Url.Scheme == Uri.UriSchemeHttps ? ProbeKind.HttpsRequest : ProbeKind.HttpRequest;
                    Add(probeKind, ProbeScope.PublicEndpoint, check.Url.ToString(), null, check.Operator,
                        "web, secure web and captive portal checks", ProbeCondition.Always, webAttempts);
                }

                // One resolver lookup per web attempt: three web checks with a proxy setting give
                // 3 × 2 = 6 queries.
                Add(ProbeKind.DnsQuery, ProbeScope.ConfiguredDnsServer, "Windows resolver (web check host names)", null, null,
                    "resolve the web checks' host names", ProbeCondition.Always, webChecks.Count * webAttempts);
            }
        }

        // Windows resolves names and follows a proxy auto-configuration URL by its own routing, which NetDoctor cannot
        // keep inside an unaccepted tunnel. Proxy detection here is a description, never a request.
        bool guarded = run.TunnelGuarded;
        ProxyConfiguration proxyConfiguration = run.Inventory.Proxy;

        // Only automatic detection or a script URL warrants this warning; a manual proxy does not.
        if (guarded && (proxyConfiguration.AutoDetect || proxyConfiguration.AutoConfigUrl is not null))
        {
            warnings.Add("Automatic proxy configuration will not be evaluated while internet traffic goes through "
                         + $"{NetworkStages.TunnelName(run)}: Windows would look for it and download it by its own routing, which "
                         + "NetDoctor cannot keep inside the tunnel. Web requests use only a proxy you set explicitly, or connect "
                         + "directly.");
        }

        if (run.TunnelGuarded)
        {
            warnings.Add("NetDoctor sends its own probes only where Windows routes them, at the moment of sending, through "
                         + $"{NetworkStages.TunnelName(run)} or within the local network. Name lookups through the Windows resolver "
                         + "follow Windows' DNS settings instead: whether they stay inside the tunnel depends on the VPN's "
                         + "configuration, which NetDoctor cannot see or verify. A DNS server on the local network may also pass the "
                         + "fixed test names on outside the tunnel.");
        }

        // Proxy discovery is disclosed only for general runs outside a tunnel guard; it is counted
        // against the two reference checks plus each web check, so three web checks give 5
        // additions.
        if (!gaming && !guarded)
        {
            // Windows may fetch or look for the proxy script for each web request: the reference checks and every web check.
            int internetAdditionCount = 2 + webTargetCount;
            if (proxyConfiguration.AutoConfigUrl is { } scriptUrl)
            {
                // Up to two script downloads per addition: 2 × 5 = 10 in the example above, or 2 ×
                // 2 = 4 when public endpoints are off and no web checks were counted.
                Add(ProbeKind.HttpRequest, ProbeScope.LocalNetwork, scriptUrl, null, null,
                    "Windows downloads your proxy auto-configuration script",
                    ProbeCondition.Always, 2 * internetAdditionCount);
            }

            if (proxyConfiguration.AutoDetect)
            {
                // Counted at four lookups per addition, so 4 × 5 = 20 for three web checks.
                Add(ProbeKind.DnsQuery, ProbeScope.LocalNetwork, "automatic proxy detection (WPAD) on the local network",
                    null, null, "Windows looks for a proxy auto-configuration script",
                    ProbeCondition.Always, 4 * internetAdditionCount);
            }
        }

        // The user's endpoint is probed only in gaming with public endpoints; its host is passed
        // through DisplayText.Escape with 120 before being shown.
        if (gaming && external && request.Gaming.Endpoint is { } endpoint)
        {
            string destination = DisplayText.Escape(endpoint.Host, 120);
            // An IP literal needs no resolver lookup, so the DNS query is disclosed only for host
            // names.
            if (!IPAddress.TryParse(endpoint.Host, out _))
            {
                Add(ProbeKind.DnsQuery, ProbeScope.ConfiguredDnsServer, "Windows resolver (your endpoint)", null, null,
                    "resolve the endpoint you named",
                    ProbeCondition.Always, 1);
            }

            Add(ProbeKind.IcmpEcho, ProbeScope.UserSpecified, destination, null, null,
                "measure the endpoint you named",
                ProbeCondition.Always, 3 + sampleAttempts);
            // The TCP fallback exists only when the endpoint names a port.
            if (endpoint.Port is { } userPort)
            {
                Add(ProbeKind.TcpConnect, ProbeScope.UserSpecified, destination, userPort, null,
                    "measure the endpoint you named if it ignores ping",
                    ProbeCondition.WhenNeeded, 1 + sampleAttempts);
            }
        }

        // What the named load would reach, described from the same request a run would hold; the operator is named
        // where the fixed catalogued server is used, and left with the host otherwise.
        LoadDisclosure? load = null;
        // The load description is built for any gaming request that names a load, even without
        // public endpoints, so its data use is always shown.
        if (gaming && request.Gaming.LoadedLatency is { } disclosed)
        {
            bool download = disclosed.Direction is LoadDirection.Download or LoadDirection.Both;
            bool upload = disclosed.Direction is LoadDirection.Upload or LoadDirection.Both;
            var downloadUrl = new Uri(disclosed.DownloadUrl);
            var uploadUrl = new Uri(disclosed.UploadUrl);
            int directions = download && upload ? 2 : 1;
            // GetLeftPart(UriPartial.Path) drops query and fragment from the shown URLs; the
            // operator is named only if every direction in use targets the catalogued default
            // host.
            load = new LoadDisclosure
            {
                Direction = disclosed.Direction,
                DownloadUrl = download ? downloadUrl.GetLeftPart(UriPartial.Path) : null,
                UploadUrl = upload ? uploadUrl.GetLeftPart(UriPartial.Path) : null,
                Operator = (!download || downloadUrl.IdnHost == ProbeCatalog.DefaultDownloadUrl.IdnHost)
                           && (!upload || uploadUrl.IdnHost == ProbeCatalog.DefaultUploadUrl.IdnHost)
                    ? ProbeCatalog.DefaultLoadOperator : null,
                MaxDurationPerDirection = disclosed.MaxDuration,
                MaxBytesPerDirection = disclosed.MaxBytes,
                MaxTotalBytes = disclosed.MaxBytes * directions,
                UserInitiated = disclosed.UserInitiated,
            };
            if (download)
            {
                Add(ProbeKind.LoadDownload, ProbeScope.LoadTest, downloadUrl.GetLeftPart(UriPartial.Path), null, load.Operator,
                    $"loaded-latency test: download up to {Text.Bytes(disclosed.MaxBytes)} in at most {Text.Seconds(disclosed.MaxDuration)}",
                    ProbeCondition.Always, 1);
            }

            if (upload)
            {
                Add(ProbeKind.LoadUpload, ProbeScope.LoadTest, uploadUrl.GetLeftPart(UriPartial.Path), null, load.Operator,
                    $"loaded-latency test: upload up to {Text.Bytes(disclosed.MaxBytes)} of filler data in at most {Text.Seconds(disclosed.MaxDuration)}",
                    ProbeCondition.Always, 1);
            }

            // Load host lookups are disclosed at LoadStreamsDisclosed per direction.
            Add(ProbeKind.DnsQuery, ProbeScope.ConfiguredDnsServer, "Windows resolver (load test host name)", null, null,
                "resolve the load test server's name",
                ProbeCondition.Always, directions * LoadStreamsDisclosed);
            // Proxy discovery for the load is listed only outside a tunnel guard and only as
            // conditional, at two script fetches or four detection lookups per direction.
            if (!guarded && proxyConfiguration.AutoConfigUrl is { } loadScriptUrl)
            {
                Add(ProbeKind.HttpRequest, ProbeScope.LocalNetwork, loadScriptUrl, null, null,
                    "Windows downloads your proxy auto-configuration script for the load test",
                    ProbeCondition.WhenNeeded, 2 * directions);
            }

            if (!guarded && proxyConfiguration.AutoDetect)
            {
                Add(ProbeKind.DnsQuery, ProbeScope.LocalNetwork, "automatic proxy detection (WPAD) on the local network",
                    null, null, "Windows looks for a proxy auto-configuration script for the load test",
                    ProbeCondition.WhenNeeded, 4 * directions);
            }

            // The operator's name where it is known, else the distinct host names, compared without case.
            string serverName = load.Operator ?? Text.List((
                    from part in new[] { download ? downloadUrl.IdnHost : null, upload ? uploadUrl.IdnHost : null }
                    where part is not null
                    select part)
                .Distinct(StringComparer.OrdinalIgnoreCase));
            // The duration shown is the per-direction maximum times the number of directions,
            // matching the total byte figure.
            warnings.Add($"The loaded-latency test transfers up to {Text.Bytes(load.MaxTotalBytes)} with {serverName} over "
                         + $"at most {Text.Seconds(disclosed.MaxDuration * directions)}. On a metered or capped connection this "
                         + "counts against your data allowance.");
            // A load that is not marked as started by the user is still disclosed, with a warning
            // that no load will be generated.
            if (!disclosed.UserInitiated)
            {
                warnings.Add("The request does not mark the loaded-latency test as started by the user, so no load will be generated.");
            }
        }

        if (run.BoundAdapter is not null)
        {
            // Looks for another VPN adapter that is up; if the bound adapter is itself a VPN, the
            // other must have stronger TunnelGuard evidence to count.
            NetworkAdapter? tunnel = run.Inventory.Adapters.FirstOrDefault(a =>
                a.Kind == AdapterKind.Vpn && a.Status == AdapterStatus.Connected && a.Id != run.BoundAdapter.Id
                && (run.BoundAdapter.Kind != AdapterKind.Vpn
                    || TunnelGuard.EvidenceOf(a) > TunnelGuard.EvidenceOf(run.BoundAdapter)));
            if (tunnel is not null)
            {
                warnings.Add($"Probes are bound to {Text.Name(run.BoundAdapter)}, so they will leave through it directly, "
                             + $"outside the connected VPN {Text.Name(tunnel)}.");
            }
        }

        if (!external)
        {
            warnings.Add("Public endpoints are not permitted: only your local network, your configured DNS servers and "
                         + "proxy settings will be examined, so the internet itself cannot be tested.");
        }

        // With no path plans, the reference and web probe loops above added nothing.
        if (plans.Length == 0)
        {
            warnings.Add("There is currently no route to the internet, so only local checks would run.");
        }

        // Load transfers are left out because their bytes are disclosed separately in the load
        // description; DNS queries are counted at twice their approximate size.
        long byteCeiling = probes
            .Where(p => p.Kind is not (ProbeKind.LoadDownload or ProbeKind.LoadUpload))
            .Sum(p => p.MaximumCount * ProbeCatalog.ApproximateBytes(p.Kind)
                      * (p.Kind == ProbeKind.DnsQuery ? 2 : 1));

        return new ProbeDisclosure
        {
            Scenario = request.Scenario,
            BoundAdapterId = run.BoundAdapter?.Id,
            Probes = probes,
            MaximumProbeBytes = byteCeiling,
            Load = load,
            Warnings = warnings,
            Assurances = Assurances,
        };
    }

    /// <summary>
    /// Uses the family of the first path plan, falling back to IPv4 when there are no plans.
    /// </summary>
    private static string Address(PublicEndpoint endpoint, PathPlan[] plans)
        => IpFacts.Format(endpoint.For(plans.FirstOrDefault()?.Family ?? IpFamily.IPv4));

    /// <summary>What is true about a network diagnostic, repeated in every disclosure and report.</summary>
    public static readonly IReadOnlyList<string> Assurances =
    [
        "NetDoctor never changes DNS servers, routes, adapters, firewall rules, proxy settings or Windows services, "
        + "and never flushes caches or resets anything.",
        "Only fixed test names are looked up (plus an endpoint you name); nothing about your browsing is sent anywhere.",
        "No speed test runs and no heavy traffic is generated unless you start the loaded-latency test yourself.",
        "There is no telemetry: results stay on this computer unless you share them.",
        "Hardware (MAC) addresses, Wi-Fi network names and the computer name are never collected, and your public IP "
        + "address is never looked up. Reports do list this computer's own addresses, which can be public (a global "
        + "IPv6 address, or an IPv4 address assigned without a router); review a report before sharing it.",
    ];
}

/*
 * Turns a finished diagnosis, a probe disclosure or a network inventory into lines on a
 * TextWriter. It measures nothing itself. Every outside value goes through E, which escapes it and
 * caps its length. Longer text goes through Para, which wraps it with a first-line label and a
 * continuation indent. Report prints its sections in a fixed order and ends with Completion, while
 * Contacts, Load and Probes describe planned traffic and Adapters describes configuration. The
 * verbose flag, fixed at construction, decides what is held back: informational findings, the tail
 * of a long contacted list, routes that do not lead to the internet, MTU, the proxy bypass list
 * and limitations.
 */
using System.Globalization;
using NetDoctor.Contracts;
using NetDoctor.Core;

namespace NetDoctor.Cli;

/// <summary>
/// Writes a report for a person to read. It is given a report or inventory that is already
/// finished - it measures nothing - and decides only where sentences and columns break.
/// </summary>
internal sealed class HumanRenderer
{
    /// <summary>
    /// Every section writes straight to this writer, so output appears in exactly the order the
    /// methods are called.
    /// </summary>
    private readonly TextWriter _out;
    /// <summary>
    /// Read by nearly every section to decide between the short and the full form, and never
    /// changed after construction.
    /// </summary>
    private readonly bool _verbose;

    public HumanRenderer(TextWriter output, bool verbose)
    {
        _out = output;
        _verbose = verbose;
    }

    /// Makes a value safe to show and bounds it to the given length.
    private static string E(string? text, int maximum = 120)
    {
        return DisplayText.Escape(text, maximum);
    }

    /// The result of a scan or a probe is prose, so it is allowed to run long.
    private const int Prose = 8000;

    private void Line(string text = "")
    {
        _out.WriteLine(text);
    }

    /// <summary>
    /// Callers pass a label as first and spaces of the same width as indent, so wrapped lines hang
    /// under the label: "  - " pairs with "    ". The whole text is escaped with the Prose bound
    /// before it is wrapped.
    /// </summary>
    private void Para(string text, string indent, string? first = null)
    {
        foreach (var piece in Format.Wrap(E(text, Prose), indent, first))
        {
            Line(piece);
        }
    }

    private void Bullets(string heading, IReadOnlyList<string> items)
    {
        // An empty list prints nothing at all, heading included, so optional sections leave no
        // blank line behind.
        if (items.Count == 0)
        {
            return;
        }

        Line();
        Line(heading);
        foreach (var item in items)
        {
            Para(item, "    ", "  - ");
        }
    }

    internal static string Marker(TestStatus status)
    {
        // Each marker is the same width, so the labels in a list line up.
        return status switch
        {
            TestStatus.Passed => "[ OK ]",
            TestStatus.Warning => "[WARN]",
            TestStatus.Failed => "[FAIL]",
            TestStatus.Inconclusive => "[ ?? ]",
            TestStatus.Skipped => "[SKIP]",
            TestStatus.NotPermitted => "[ -- ]",
            TestStatus.Unsupported => "[ NA ]",
            TestStatus.Interrupted => "[STOP]",
            _ => "[ .. ]",
        };
    }

    /// <summary>The lower-cased name.</summary>
    private static string Lower(Confidence confidence)
    {
        // Invariant lower-casing keeps the output the same whatever the machine's culture.
        return confidence.ToString().ToLowerInvariant();
    }

    internal void Report(DiagnosticReport report)
    {
        var verdict = report.Verdict;
        // The outcome is upper-cased and used as the label of the headline, and wrapped headline
        // lines are indented by two spaces.
        Para(verdict.Headline, "  ", $"{verdict.Outcome.ToString().ToUpperInvariant()}: ");
        Line($"  Confidence: {Lower(verdict.Confidence)}. Problem area: {Format.Area(verdict.Area)}.");
        Line();
        Para(verdict.Explanation, "  ");

        // The note appears only for a run that did not finish and that carries a detail. Its
        // eight-space indent equals the width of "  Note: ".
        if (report.Completion != DiagnosticCompletion.Completed && report.CompletionDetail is { } note)
        {
            Line();
            Para(note, "        ", "  Note: ");
        }

        if (report.Paths.Count > 0)
        {
            Line();
            Line("Connection path:");
            // The derivation is part of the human-readable output.
            foreach (var path in report.Paths)
            {
                // Each path explanation starts two spaces in, and its wrapped lines continue eight
                // spaces in.
                Para(path.Explanation, "        ", "  ");
            }
        }

        if (report.Gaming is { } gaming)
        {
            // The latency table appears only when the report carries a gaming summary.
            Latency(report, gaming);
        }

        if (report.Tests.Count > 0)
        {
            Line();
            Line("Tests:");
            foreach (var test in report.Tests)
            {
                // The nine-space indent equals two spaces, the six-character marker and one space,
                // so wrapped summaries line up after the marker.
                Para(test.Title + ": " + test.Summary, "         ", "  " + Marker(test.Status) + " ");
            }
        }

        Findings(report.Findings);

        Bullets("Other possible explanations:", verdict.AlternativeExplanations);
        Bullets("What you can do:", verdict.NextSteps);

        // The contacted section is always printed, even when nothing was sent.
        Contacted(report.ProbesSent);

        if (_verbose)
        {
            Bullets("Limitations:", report.Limitations);
        }

        Line();
        // The completion line always comes last, after a blank line.
        Completion(report);
    }

    private void Findings(IReadOnlyList<Finding> findings)
    {
        // Without --verbose only findings of Warning or higher are kept, which relies on the order
        // of the Severity values.
        var shown = findings.Where(f => _verbose || f.Severity >= FindingSeverity.Warning).ToList();
        var hidden = findings.Count - shown.Count;
        // The heading is skipped only when there are no findings at all. With three informational
        // findings and no --verbose, it prints the heading and "(3 informational findings not
        // shown; ...)".
        if (shown.Count == 0 && hidden == 0)
        {
            return;
        }

        Line();
        Line("Findings:");
        foreach (var finding in shown)
        {
            Para(finding.Title, "    ", $"  {finding.Severity}: ");
            Para(finding.Explanation, "    ");
            // The basis is written as it stands, without E, followed by the lower-cased
            // confidence.
            Line($"    {finding.Basis}; {Lower(finding.Confidence)} confidence.");
        }

        if (hidden > 0)
        {
            Line($"  ({hidden} informational {(hidden == 1 ? "finding" : "findings")} not shown; --verbose shows them.)");
        }
    }

    private void Latency(DiagnosticReport report, GamingSummary gaming)
    {
        // The same width of 15 is used for the row labels in Statistics, so the header and the
        // rows share their columns.
        const int LabelWidth = 15;

        var over = gaming.MeasuredOver is { } kind ? " over " + Format.KindName(kind) : string.Empty;
        var vpn = gaming.ThroughVpn ? ", through a VPN" : string.Empty;
        Line();
        // "0.#" prints at most one decimal: 10 seconds shows as "10" and 7.5 as "7.5".
        Line($"Latency (idle, sampled for {gaming.SamplingSeconds.ToString("0.#", CultureInfo.InvariantCulture)} s{over}{vpn}):");
        // The header cells are right-aligned to 9, 9, 9 and 7 characters, matching the value
        // columns written by Statistics.
        Line($"  {string.Empty,-LabelWidth} {"median",9} {"p95",9} {"jitter",9} {"loss",7}");

        // Both rows are printed when either one exists, so a missing one shows up as "no answer"
        // instead of vanishing.
        if (gaming.Gateway is not null || gaming.Internet is not null)
        {
            Statistics("Gateway", gaming.Gateway);
            Statistics("Internet", gaming.Internet);
        }

        // This row depends on the request and not on a result, so an endpoint that was asked for
        // but never answered still prints "no answer".
        if (report.Request.Gaming.Endpoint is not null)
        {
            Statistics("Your endpoint", gaming.UserEndpoint);
        }

        // A measured increase is preferred, and the fallback sentence appears only when a loaded
        // test was requested.
        if (gaming.LoadedLatencyIncreaseMs is { } increase)
        {
            Line("  Under load, the median latency to the internet rose by " + Format.Ms(increase) + ".");
        }
        else if (report.Request.Gaming.LoadedLatency is not null)
        {
            Line("  Latency under load was not measured; see the 'Latency under load' test.");
        }
    }

    private void Contacted(IReadOnlyList<ProbeActivity> probes)
    {
        Line();
        if (probes.Count == 0)
        {
            Line("Contacted: nothing was sent.");
            return;
        }

        Line("Contacted (about "
            + Format.Bytes(probes.Sum(p => p.ApproximateBytes))
            + " in total, both directions):");

        // A long list is shortened unless --verbose is given.
        const int ContactedShown = 8;
        // Up to nine probes are all listed, because a closing "and 1 more" line would take as much
        // room as the probe itself. For example, 9 probes show all 9, while 10 probes show 8
        // followed by "and 2 more".
        var shown = _verbose || probes.Count <= ContactedShown + 1 ? probes.Count : ContactedShown;
        foreach (var probe in probes.Take(shown))
        {
            var operatorName = probe.Operator is { } op ? " (" + E(op, 40) + ")" : string.Empty;
            // The count label is padded to 18 characters, and the continuation indent of 21 equals
            // two spaces, those 18 and one more space.
            var count = Format.Kind(probe.Kind) + " x" + probe.Count.ToString(CultureInfo.InvariantCulture);
            Para(
                E(Format.Target(probe.Target, probe.Port), 80) + operatorName
                    + ", about " + Format.Bytes(probe.ApproximateBytes) + ": " + probe.Purpose,
                new string(' ', 21),
                $"  {count,-18} ");
        }

        if (shown < probes.Count)
        {
            // The byte total here is summed over the skipped probes only.
            Line("  and " + (probes.Count - shown).ToString(CultureInfo.InvariantCulture)
                + " more destinations (about "
                + Format.Bytes(probes.Skip(shown).Sum(p => p.ApproximateBytes))
                + "); --verbose lists them.");
        }
    }

    private void Completion(DiagnosticReport report)
    {
        // Elapsed time is the span from start to finish as recorded in the report.
        var elapsed = Format.Seconds(report.FinishedUtc - report.StartedUtc);
        var text = report.Completion switch
        {
            DiagnosticCompletion.Completed => "Finished in " + elapsed + ".",
            DiagnosticCompletion.Cancelled =>
                "Cancelled after " + elapsed + "; the results above are what was measured before.",
            DiagnosticCompletion.TimedOut =>
                "Stopped by the time limit after " + elapsed + "; the results above are what was measured before.",
            _ => "The diagnosis did not start; nothing was probed.",
        };

        // Every completion text, including the not-started one, ends with the same sentence.
        Line(text + " NetDoctor changed no settings.");
        if (!_verbose)
        {
            Line("--verbose shows every finding, probe and limitation; --json writes the full evidence.");
        }
    }
    internal void Contacts(ProbeDisclosure disclosure)
    {
        Line("NetDoctor will contact:");
        // Probes are grouped by scope in the order of the scope values. Targets are shown without
        // ports and then de-duplicated by ordinal comparison, so several probes to one host with
        // the same operator print once.
        foreach (var group in disclosure.Probes.GroupBy(p => p.Scope).OrderBy(g => g.Key))
        {
            var destinations = group.Select(p =>
                p.Operator is { } op ? E(p.Target, 80) + " (" + E(op, 40) + ")" : E(p.Target, 80))
                .Distinct(StringComparer.Ordinal);
            Para(string.Join(", ", destinations), "    ", "  " + Format.Scope(group.Key) + ": ");
        }

        // Checked after the loop, because an empty probe list produces no groups and would
        // otherwise leave the heading bare.
        if (disclosure.Probes.Count == 0)
        {
            Line("  nothing");
        }

        // An empty indent keeps this paragraph flush with the left margin.
        Para(
            "At most about " + Format.Bytes(disclosure.MaximumProbeBytes)
            + " of small probes in total; some are sent only if an earlier test calls for them. Nothing about you is sent and no setting is changed. 'netdoctor probes' lists every probe.",
            string.Empty);
        foreach (var warning in disclosure.Warnings)
        {
            Para(warning, "      ", "Note: ");
        }

        Line();
    }


    internal void Load(LoadDisclosure load)
    {
        var operatorName = load.Operator is { } op ? " (" + E(op, 40) + ")" : string.Empty;
        // The default arm covers Download and any other direction.
        var direction = load.Direction switch
        {
            LoadDirection.Upload => "an upload",
            LoadDirection.Both => "a download, then an upload",
            _ => "a download",
        };
        Para("The loaded-latency test saturates your connection with " + direction + " to measure latency under load:", "  ");
        // Each URL line appears only when that URL is present, bounded to 200 characters.
        if (load.DownloadUrl is { } down)
        {
            Line("  Download from: " + E(down, 200) + operatorName);
        }

        if (load.UploadUrl is { } up)
        {
            Line("  Upload to:     " + E(up, 200) + operatorName + " (generated filler data only)");
        }

        Line(
            $"  Each direction runs at most {Format.Seconds(load.MaxDurationPerDirection)} and transfers at most {Format.Bytes(load.MaxBytesPerDirection)}; at most {Format.Bytes(load.MaxTotalBytes)} in total.");
        Line("  On a metered or capped connection this counts against your data allowance.");
        Line("  Ctrl+C stops it at once.");
    }

    internal void Probes(ProbeDisclosure disclosure)
    {
        // Any scenario other than Gaming is described as a general diagnosis.
        var scenarioName = disclosure.Scenario == DiagnosticScenario.Gaming ? "gaming diagnosis" : "general diagnosis";
        // When a problem is set, only the problem is printed and everything below is skipped.
        if (disclosure.Problem is { } problem)
        {
            Para(problem, "  ", "The " + scenarioName + " cannot run: ");
            return;
        }

        Line("The " + scenarioName + " would contact:");
        if (disclosure.BoundAdapterId is { } boundAdapter)
        {
            Line("  (every probe bound to the adapter " + E(boundAdapter, 80) + ")");
        }

        foreach (var group in disclosure.Probes.GroupBy(p => p.Scope).OrderBy(g => g.Key))
        {
            Line();
            Line(Format.Scope(group.Key) + ":");
            foreach (var probe in group)
            {
                var operatorName = probe.Operator is { } op ? " (" + E(op, 40) + ")" : string.Empty;
                // Probes that are sent only when UDP is blocked are marked as conditional.
                var condition = probe.Condition == ProbeCondition.WhenNeeded
                    ? ", only if needed" : string.Empty;
                Para(
                    $"{Format.Kind(probe.Kind)} to {E(Format.Target(probe.Target, probe.Port), 80)}{operatorName}: {probe.Purpose}; up to {probe.MaximumCount}{condition}.",
                    "    ",
                    "  - ");
            }
        }

        if (disclosure.Probes.Count == 0)
        {
            Line("  nothing");
        }

        Line();
        Line("At most about " + Format.Bytes(disclosure.MaximumProbeBytes) + " of probe traffic in total, both directions; usually much less.");

        // The load test, when planned, is described by Load under a blank line.
        if (disclosure.Load is { } load)
        {
            Line();
            Load(load);
        }

        Bullets("Warnings:", disclosure.Warnings);
        Bullets("Assurances:", disclosure.Assurances);

        Line();
        Line("This is a description only: nothing was sent.");
    }


    internal void Adapters(NetworkInventory inventory)
    {
        // The message does not stop the method, so routes, name-server rules and proxy settings
        // are still printed.
        if (inventory.Adapters.Count == 0)
        {
            Line("No network adapter was found.");
        }

        foreach (var adapter in inventory.Adapters)
        {
            Adapter(adapter);
            Line();
        }

        // Without --verbose only default routes and /1 halves are kept, as IsRelevant decides.
        var routes = inventory.Routes
            .Where(r => _verbose || IsRelevant(r))
            .ToList();

        Line(_verbose ? "Routes:" : "Routes to the internet:");
        if (routes.Count == 0)
        {
            Line("  none: no adapter has a route to the internet.");
        }
        else
        {
            foreach (var route in routes)
            {
                // The adapter is matched by id ignoring case, and the raw adapter id is shown when
                // no adapter matches.
                var adapter = inventory.Adapters.FirstOrDefault(
                    a => string.Equals(a.Id, route.AdapterId, StringComparison.OrdinalIgnoreCase));
                var name = adapter is not null ? E(adapter.Name, 60) : E(route.AdapterId, 60);
                var gateway = route.NextHop is { } hop ? " via " + E(hop, 60) : " on-link";
                // With an effective metric of 35, a route metric of 10 and an interface metric of
                // 25, this prints "metric 35 (route 10 + interface 25)". Without an effective
                // metric only the route metric is shown.
                var metric = route.EffectiveMetric is { } total
                    ? $"metric {total} (route {route.RouteMetric} + interface {route.InterfaceMetric})"
                    : $"route metric {route.RouteMetric}";

                // The family is padded to five characters so the destinations line up.
                Line($"  {route.Family,-5} {E(route.Destination, 60)}{gateway} on {name}, {metric}");
            }
        }

        if (inventory.DnsPolicies.Count > 0)
        {
            Line();
            Line("DNS policy rules (names under these suffixes use these servers):");
            foreach (var rule in inventory.DnsPolicies)
            {
                // A rule with no servers still prints, with "(no servers)" in their place.
                var servers = rule.DnsServers.Count > 0
                    ? string.Join(", ", rule.DnsServers.Select(s => E(s, 60)))
                    : "(no servers)";
                Para(
                    $"{string.Join(", ", rule.Namespaces.Select(n => E(n, 80)))} -> {servers} ({rule.Source})",
                    "    ",
                    "  ");
            }
        }

        Line();
        Proxy(inventory.Proxy);

        Bullets("Limitations:", inventory.Limitations);

        Line();
        Line("Read from Windows' configuration: nothing was sent and nothing was changed.");
    }

    private void Adapter(NetworkAdapter adapter)
    {
        Line($"{E(adapter.Name, 80)}  (index {adapter.InterfaceIndex}, {E(adapter.Id, 80)})");

        // The speed part is left out when no usable link speed is known.
        var speed = LinkSpeed(adapter);
        var detail = speed is not null ? ", " + speed : string.Empty;
        var hardware = adapter.IsHardware ? "hardware" : "virtual";
        Line($"  {Format.KindName(adapter.Kind)} ({hardware}), {Status(adapter.Status)}{detail}");

        Line("  Description: " + E(adapter.Description));
        if (adapter.VpnProduct is { } product)
        {
            Line("  VPN product: " + E(product, 60));
        }

        Ip("IPv4", adapter.IPv4);
        Ip("IPv6", adapter.IPv6);

        if (adapter.DnsSuffix is { Length: > 0 } suffix)
        {
            Line("  DNS suffix: " + E(suffix));
        }

        if (_verbose && adapter.Mtu is { } mtu)
        {
            Line($"  MTU: {mtu} bytes");
        }

        // Wi-Fi details are printed only when they were actually read, and the line is skipped if
        // none of the parts has a value.
        if (adapter.Wireless is { Availability: WirelessDetailsAvailability.Available } wireless)
        {
            var parts = new List<string>();
            if (wireless.SignalQualityPercent is { } signal)
            {
                parts.Add("signal " + signal.ToString(CultureInfo.InvariantCulture) + "%");
            }

            // PhyType and Band are added only when present, each bounded to 30 characters.
            parts.AddRange(new[] { wireless.PhyType, wireless.Band }.Where(p => p is not null).Select(p => E(p!, 30)));

            if (wireless.Channel is { } channel)
            {
                parts.Add("channel " + channel.ToString(CultureInfo.InvariantCulture));
            }

            if (parts.Count > 0)
            {
                Line("  Wi-Fi: " + string.Join(", ", parts));
            }
        }
    }

    private void Ip(string family, IpConfiguration? configuration)
    {
        if (configuration is null)
        {
            return;
        }

        // The continuation indent is the family name plus four spaces: for "IPv4" that is 8, the
        // width of "  IPv4: ".
        var continuation = new string(' ', family.Length + 4);
        // With --verbose every address shows its origin and state. Otherwise the state is added
        // only when it is not Valid.
        var addresses = configuration.Addresses.Select(a =>
            E(a.Address, 60) + "/" + a.PrefixLength.ToString(CultureInfo.InvariantCulture)
                + (_verbose || a.State != AddressState.Preferred ? $" ({Format.OriginName(a.Origin)}, {a.State.ToString().ToLowerInvariant()})" : " (" + Format.OriginName(a.Origin) + ")"));

        // An IP family that is present but has no addresses prints "no address".
        Para(configuration.Addresses.Count > 0 ? string.Join(", ", addresses) : "no address",
            continuation, "  " + family + ": ");

        if (configuration.Gateways.Count > 0)
        {
            // The gateway and name-server lines start at the continuation indent, so they sit
            // under the addresses.
            Para(string.Join(", ", configuration.Gateways.Select(g => E(g, 60))), continuation, continuation + "Gateway: ");
        }

        if (configuration.DnsServers.Count > 0)
        {
            Para(string.Join(", ", configuration.DnsServers.Select(s => E(s, 60))), continuation, continuation + "DNS servers: ");
        }

        if (configuration.InterfaceMetric is { } metric)
        {
            // Only an explicit true adds "(automatic)". False and an unknown value both add
            // nothing.
            var automatic = configuration.AutomaticMetric == true ? " (automatic)" : string.Empty;
            Line($"{continuation}Interface metric: {metric}{automatic}");
        }
    }

    private void Proxy(ProxyConfiguration proxy)
    {
        var parts = new List<string>();
        // Settings that could not be read are reported first, so an empty result is not mistaken
        // for having no proxy.
        if (!proxy.UserSettingsRead)
        {
            parts.Add("your proxy settings could not be read");
        }

        if (proxy.ManualProxies.Count > 0)
        {
            parts.Add("manual proxy " + string.Join(", ", proxy.ManualProxies.Select(p => E(p, 80))));
        }

        if (proxy.AutoConfigUrl is { } pac)
        {
            parts.Add("auto-configuration script " + E(pac, 200));
        }

        if (proxy.AutoDetect)
        {
            parts.Add("automatic detection on");
        }

        if (proxy.WinHttpProxy is { } winHttp)
        {
            parts.Add("WinHTTP proxy " + E(winHttp, 80));
        }

        if (proxy.EnvironmentProxySet)
        {
            parts.Add("proxy environment variables set");
        }

        // When nothing is set, the line reads "Proxy: none (direct).".
        var text = parts.Count == 0 ? "none (direct)." : string.Join("; ", parts) + ".";
        Para(text, "    ", "Proxy: ");
        // The bypass list is shown only with --verbose and only when it has entries.
        if (_verbose && proxy.BypassList.Count > 0)
        {
            Para(string.Join(", ", proxy.BypassList.Select(b => E(b, 80))), "    ", "  Bypass: ");
        }
    }

    private static string Status(AdapterStatus status)
    {
        // Any other status is reported as "state unknown".
        return status switch
        {
            AdapterStatus.Connected => "connected",
            AdapterStatus.Disconnected => "disconnected",
            AdapterStatus.NotConfiguredForIp => "not configured for IP",
            AdapterStatus.Disabled => "disabled",
            _ => "state unknown",
        };
    }

    private static string? LinkSpeed(NetworkAdapter adapter)
    {
        // The receive speed is preferred and the transmit speed is the fallback. A missing value,
        // zero or a negative value gives no speed text.
        if ((adapter.ReceiveLinkSpeedBitsPerSecond ?? adapter.TransmitLinkSpeedBitsPerSecond) is not { } speed
            || speed <= 0)
        {
            return null;
        }

        // For example, 866,700,000 gives "866.7 Mbps", 1,000,000,000 gives "1 Gbps" and
        // 2,500,000,000 gives "2.5 Gbps".
        return speed switch
        {
            >= 1_000_000_000 => (speed / 1e9).ToString("0.#", CultureInfo.InvariantCulture) + " Gbps",
            >= 1_000_000 => (speed / 1e6).ToString("0.#", CultureInfo.InvariantCulture) + " Mbps",
            _ => (speed / 1e3).ToString("0.#", CultureInfo.InvariantCulture) + " kbps",
        };
    }
    private void Statistics(string label, LatencyStatistics? statistics)
    {
        if (statistics is null)
        {
            // A missing statistic fills only the median column with "no answer" and leaves the
            // others blank.
            Line($"  {label,-15} {"no answer",9}");
            return;
        }

        // Each value is right-aligned to the header's widths of 9, 9, 9 and 7.
        Line($"  {label,-15} {Format.Ms(statistics.MedianMs),9} {Format.Ms(statistics.P95Ms),9} {Format.Ms(statistics.JitterMs),9} {Format.Percent(statistics.LossPercent),7}");
    }

    /// <summary>
    /// Whether a route leads to the internet: a default route, or one half of a default route
    /// split into two /1 routes.
    /// </summary>
    private bool IsRelevant(RouteEntry route)
    {
        return _verbose || route.IsDefault || route.Destination.EndsWith("/1", StringComparison.Ordinal);
    }
}

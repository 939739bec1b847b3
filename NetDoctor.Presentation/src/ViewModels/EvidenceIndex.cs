/*
 * Turns a diagnostic report into display items and titled groups, and keeps a lookup from each
 * item's identifier to its item. The constructor runs one mapper per kind of evidence. Each item
 * goes into a group, and the first item seen for an identifier goes into the lookup. The report's
 * tests go only into the lookup, so they can be cited but are not listed. Resolve then gives a
 * path's cited identifiers back as items, with a placeholder for any identifier the lookup lacks.
 * After construction the index is read-only.
 */
using System.Globalization;
using NetDoctor.Contracts;
using NetDoctor.Core;
using NetDoctor.Presentation.Formatting;
using NetDoctor.Presentation.Reports;

namespace NetDoctor.Presentation.ViewModels;

/// <summary>The diagnostic's evidence, arranged by the measurements it came from, with every observation findable by its identifier so that the decision behind a path can cite what it rests on.</summary>
public sealed class EvidenceIndex
{
    /// <summary>
    /// Ordinal keys, so identifiers that differ only in case are separate observations.
    /// </summary>
    private readonly Dictionary<string, EvidenceItemViewModel> _byId = new(StringComparer.Ordinal);

    /// <summary>Arranges <paramref name="report"/>'s evidence.</summary>
    public EvidenceIndex(DiagnosticReport report, ValueFormat format)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(format);

        var evidence = report.Evidence;
        var groups = new List<EvidenceGroupViewModel>();

        // Local function that writes to both the lookup and the group list, so the order of the
        // calls below is the order the groups are shown in.
        void Group(string title, IEnumerable<EvidenceItemViewModel> items)
        {
            var list = items.ToList();
            // TryAdd keeps the earliest item: if two observations share an identifier, both are
            // listed in their groups, but citations resolve to the one from the earlier group.
            foreach (var item in list) { _byId.TryAdd(item.Id, item); }   // the first report is the one cited
            // A kind of evidence with no observations gets no group at all, rather than an empty
            // titled one.
            if (list.Count > 0) { groups.Add(new EvidenceGroupViewModel(title, list)); }
        }

        Group("Reachability probes", evidence.Reachability.Select(Reachability));
        Group("Gateway neighbour cache", evidence.Neighbors.Select(Neighbor));
        Group("DNS queries", evidence.Dns.Select(d => Dns(d, format)));
        Group("Web requests", evidence.Http.Select(h => Http(h, format)));
        Group("Proxy evaluations", evidence.ProxyResolutions.Select(Proxy));
        Group("Latency samples", evidence.Latency.Select(l => Latency(l, format)));
        Group("Load transfers", evidence.Load.Select(l => Load(l, format)));
        Group("Other traffic on the adapter", evidence.Traffic.Select(t => Traffic(t, report, format)));
        Group("Connection changes", evidence.Changes.Select(Change));
        // Tests are added after every evidence group, so a test whose identifier matches an
        // observation's never replaces it in the lookup.
        foreach (var test in report.Tests)
        {
            _byId.TryAdd(test.Id, new EvidenceItemViewModel(test.Id, "Test", ReportFacts.Show(test.Title, 200), Wording.TestStatusLabel(test.Status), ReportFacts.Show(test.Summary, DisplayText.DefaultMaximumLength), []));
        }

        Groups = groups;
        var clock = evidence.Clock;
        if (clock is not null)
        {
            // The offset is rounded to whole seconds in the report's culture, so 12.6 becomes
            // "13".
            ClockText = string.Create(format.Culture, $"This computer's clock differed from a web server's by {clock.OffsetSeconds.ToString("0", format.Culture)} s (server time {format.Timestamp(clock.ServerTimeUtc)}, from {ReportFacts.Show(clock.SourceObservationId, 80)}).");
        }
    }

    /// <summary>The observations, arranged in groups.</summary>
    public IReadOnlyList<EvidenceGroupViewModel> Groups { get; }

    /// <summary>What the report could tell about this computer's clock, when it could.</summary>
    public string? ClockText { get; }

    /// <summary>The number of distinct observations the report contained.</summary>
    public int Count => _byId.Count;

    /// <summary>The observations the path's evidence identifiers name, in the order given; an identifier the report does not contain is said to say so.</summary>
    public IReadOnlyList<EvidenceItemViewModel> Resolve(IEnumerable<string> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        // Distinct keeps the first occurrence and its position, so ["b", "a", "b"] resolves to b
        // then a, and each citation is shown once.
        return ids.Distinct(StringComparer.Ordinal)
            .Select(id => _byId.TryGetValue(id, out var item) ? item : new EvidenceItemViewModel(id, "Observation", ReportFacts.Show(id, 80), new StatusLabel("Not in this report", Tone.Neutral), "The report does not contain this observation.", []))
            .ToList();
    }

    /// <summary>Whether the report contains an observation with this identifier.</summary>
    public bool Contains(string id) => _byId.ContainsKey(id);

    private static EvidenceItemViewModel Reachability(ReachabilityObservation probe)
    {
        // The tone carries meaning: a closed port still proves the host answered, so it is only
        // informational, while failures on the path are danger.
        var status = probe.Outcome switch
        {
            ReachabilityOutcome.Reached => new StatusLabel("Reached", Tone.Success),
            ReachabilityOutcome.Refused => new StatusLabel("Refused: reachable, port closed", Tone.Info),
            ReachabilityOutcome.NoReply => new StatusLabel("No reply", Tone.Warning),
            ReachabilityOutcome.Unreachable => new StatusLabel("Unreachable", Tone.Danger),
            ReachabilityOutcome.NoRoute => new StatusLabel("No route", Tone.Danger),
            ReachabilityOutcome.BlockedLocally => new StatusLabel("Blocked on this computer", Tone.Danger),
            _ => new StatusLabel("Error", Tone.Danger)
        };
        // Each attempt is a nullable time, and a null one is written as "no reply". For example,
        // attempts [12.34, null] give "12.3 ms, no reply" (the decimal separator follows the
        // current culture). An empty list gives an empty string, which the rows below write as
        // "none".
        var attempts = string.Join(", ", probe.AttemptsMs.Select(a => a is { } d ? d.ToString("0.0", CultureInfo.CurrentCulture) + " ms" : "no reply"));
        // Any method other than TcpConnect is labelled as ICMP echo.
        return new EvidenceItemViewModel(probe.Id, probe.Method is ProbeMethod.TcpConnect ? "TCP connection set-up" : "ICMP echo (ping)",
            ReportFacts.Show(probe.TargetLabel, 120) + ": " + ReportFacts.Target(probe.Target, probe.Port), status,
            ReportFacts.Show(probe.Detail, DisplayText.DefaultMaximumLength),
            ["Attempts: " + (attempts.Length > 0 ? attempts : "none"), "Path: " + ReportFacts.Path(probe.Path)]);
    }

    private static EvidenceItemViewModel Neighbor(NeighborObservation neighbor)
    {
        var state = neighbor.State switch
        {
            NeighborState.Reachable => new StatusLabel("Reachable", Tone.Info),
            NeighborState.Stale => new StatusLabel("Stale (known, not confirmed recently)", Tone.Info),
            NeighborState.Probing => new StatusLabel("Being confirmed", Tone.Info),
            NeighborState.Permanent => new StatusLabel("Permanent (configured)", Tone.Info),
            NeighborState.Incomplete => new StatusLabel("Incomplete (no answer yet)", Tone.Warning),
            NeighborState.Unreachable => new StatusLabel("Unreachable", Tone.Warning),
            NeighborState.Absent => new StatusLabel("No entry", Tone.Neutral),
            _ => new StatusLabel("Unknown", Tone.Neutral)
        };
        // Only whether the hardware address is known reaches the detail text; the address itself
        // is never part of the item.
        return new EvidenceItemViewModel(neighbor.Id, "Neighbour cache (ARP or NDP) entry", ReportFacts.Show(neighbor.Address, 80), state,
            neighbor.HardwareAddressKnown ? "Windows knows this neighbour's hardware address; the address itself was not collected." : "Windows does not know this neighbour's hardware address.", []);
    }

    private static EvidenceItemViewModel Dns(DnsObservation query, ValueFormat format)
    {
        // MatchesExpected is a nullable bool. False is a warning, true is "as documented", and
        // null (nothing to compare with) is a plain success.
        var status = query.Outcome switch
        {
            DnsOutcome.Answered => query.MatchesExpected is false ? new StatusLabel("Answered, not as documented", Tone.Warning) : query.MatchesExpected is true ? new StatusLabel("Answered as documented", Tone.Success) : new StatusLabel("Answered", Tone.Success),
            DnsOutcome.NoRecords => new StatusLabel("No records of this type", Tone.Info),
            DnsOutcome.NameNotFound => new StatusLabel("Name not found", Tone.Warning),
            DnsOutcome.ServerFailure => new StatusLabel("Server failure", Tone.Danger),
            DnsOutcome.Refused => new StatusLabel("Refused", Tone.Warning),
            DnsOutcome.TimedOut => new StatusLabel("No answer", Tone.Danger),
            DnsOutcome.NotAttempted => new StatusLabel("Could not be sent", Tone.Danger),
            _ => new StatusLabel("Error", Tone.Danger)
        };
        // Any resolver kind other than the two named ones is described as a control resolver.
        var resolver = query.Resolver switch { DnsResolverKind.System => "DNS query through the Windows resolver", DnsResolverKind.ConfiguredServer => "DNS query to a configured server", _ => "DNS query to a control resolver" };
        var rows = new List<string>();
        // A null server means the query went wherever Windows sent it; the source text is shown
        // either way.
        rows.Add($"Server: {(query.Server is { } server ? ReportFacts.Show(server, 80) : "chosen by Windows")} ({ReportFacts.Show(query.ServerSource, 200)})");
        if (query.Answers.Count > 0) { rows.Add("Answers: " + string.Join(", ", query.Answers.Select(a => ReportFacts.Show(a, 60)))); }
        if (query.ElapsedMs is { } e) { rows.Add("Time: " + format.Milliseconds(e)); }
        rows.Add("Path: " + ReportFacts.Path(query.Path));
        return new EvidenceItemViewModel(query.Id, resolver, $"{ReportFacts.Show(query.QueryName, 200)} ({query.RecordType})", status,
            ReportFacts.Show(query.Detail, DisplayText.DefaultMaximumLength), rows);
    }

    private static EvidenceItemViewModel Http(HttpObservation request, ValueFormat format)
    {
        var status = request.Outcome switch
        {
            HttpOutcome.Expected => new StatusLabel("Expected response", Tone.Success),
            HttpOutcome.UnexpectedResponse => new StatusLabel("Unexpected response", Tone.Warning),
            HttpOutcome.Redirected => new StatusLabel("Redirected", Tone.Warning),
            HttpOutcome.TlsFailure => new StatusLabel("Certificate or TLS failure", Tone.Danger),
            HttpOutcome.NameResolutionFailed => new StatusLabel("Name not resolved", Tone.Danger),
            HttpOutcome.ConnectionFailed => new StatusLabel("Connection failed", Tone.Danger),
            HttpOutcome.ProxyFailed => new StatusLabel("Proxy failed", Tone.Danger),
            HttpOutcome.TimedOut => new StatusLabel("No response in time", Tone.Danger),
            _ => new StatusLabel("Error", Tone.Danger)
        };
        var rows = new List<string>();
        // In Direct mode the request skipped the proxy on purpose. Otherwise a null ProxyUsed
        // means no proxy applied to this address.
        rows.Add(request.ProxyMode == ProxyMode.Direct
            ? "Made directly, to tell a proxy problem from a network problem"
            : request.ProxyUsed is { } proxy ? "Through the proxy " + ReportFacts.Show(proxy, 120) : "Directly (no proxy applies)");
        // Status codes use the invariant culture, so 404 never gets a group separator.
        if (request.StatusCode is { } code) { rows.Add($"Status code: {code.ToString(CultureInfo.InvariantCulture)}"); }
        if (request.RedirectHost is { } redirectedTo) { rows.Add("Redirected to the host " + ReportFacts.Show(redirectedTo, 200) + " (the rest of the address is not kept)"); }
        if (request.Tls is { } tls)
        {
            if (tls.CertificateProblems.Count > 0) { rows.Add("Certificate problems: " + string.Join(", ", tls.CertificateProblems)); }
            if (tls.Issuer is { } issuer) { rows.Add("Certificate issuer: " + ReportFacts.Show(issuer, 200)); }
        }
        if (request.ElapsedMs is { } e) { rows.Add("Time: " + format.Milliseconds(e)); }
        rows.Add("Path: " + ReportFacts.Path(request.Path));
        // The scheme check ignores case, and any address not starting with "https:" is labelled an
        // HTTP request.
        return new EvidenceItemViewModel(request.Id, request.Url.StartsWith("https:", StringComparison.OrdinalIgnoreCase) ? "HTTPS request" : "HTTP request",
            ReportFacts.Show(request.Url, 300) + " (" + ReportFacts.Show(request.Operator, 80) + ")", status,
            ReportFacts.Show(request.Detail, DisplayText.DefaultMaximumLength), rows);
    }

    private static EvidenceItemViewModel Proxy(ProxyResolutionObservation resolution)
    {
        var status = resolution.Outcome switch
        {
            ProxyResolutionOutcome.Direct => new StatusLabel("Direct", Tone.Info),
            ProxyResolutionOutcome.Proxy => new StatusLabel("Through a proxy", Tone.Info),
            ProxyResolutionOutcome.AutoDetectFoundNothing => new StatusLabel("Detection found nothing", Tone.Info),
            ProxyResolutionOutcome.ScriptDownloadFailed => new StatusLabel("Script could not be downloaded", Tone.Danger),
            ProxyResolutionOutcome.ScriptFailed => new StatusLabel("Script failed", Tone.Danger),
            ProxyResolutionOutcome.ScriptSignInWithheld => new StatusLabel("Script server's sign-in withheld", Tone.Warning),
            ProxyResolutionOutcome.ScriptSignInRefused => new StatusLabel("Script server refused sign-in", Tone.Danger),
            _ => new StatusLabel("Error", Tone.Danger)
        };
        // When there are no proxies the item has no rows, rather than an empty "Proxies:" row.
        IReadOnlyList<string> rows = resolution.Proxies.Count > 0 ? ["Proxies: " + string.Join(", ", resolution.Proxies.Select(p => ReportFacts.Show(p, 120)))] : [];
        return new EvidenceItemViewModel(resolution.Id, "Proxy settings evaluated", ReportFacts.Show(resolution.Url, 300), status,
            ReportFacts.Show(resolution.Detail, DisplayText.DefaultMaximumLength), rows);
    }

    private static EvidenceItemViewModel Latency(LatencySeries series, ValueFormat format)
    {
        var stats = series.Statistics;
        var rows = new List<string> { $"Method: {ReportFacts.Method(series.Method, series.Port)}, every {format.Interval(TimeSpan.FromMilliseconds(series.IntervalMs))}, {Wording.PhaseName(series.Phase)}" };
        // Timing statistics are shown only when at least one sample came back; otherwise only the
        // answered summary is shown.
        if (stats.Received > 0)
        {
            rows.Add(ReportFacts.Statistics(stats, format));
            rows.Add($"Minimum {format.Milliseconds(stats.MinimumMs)} · maximum {format.Milliseconds(stats.MaximumMs)} · {format.Count(stats.Spikes, "spike", "spikes")} · longest run of lost samples {format.Number(stats.LongestLossBurst)}");
        }
        else
        {
            rows.Add(ReportFacts.Answered(stats, format));
        }
        rows.Add("Path: " + ReportFacts.Path(series.Path));
        // The detail is null here, because a series is described by its rows alone, and its status
        // comes from its statistics.
        return new EvidenceItemViewModel(series.Id, "Latency samples", LatencyChartViewModel.Label(series), ReportFacts.Measurement(stats), null, rows);
    }

    private static EvidenceItemViewModel Load(LoadObservation transfer, ValueFormat format)
    {
        var status = transfer.StopReason switch
        {
            LoadStopReason.Cancelled => new StatusLabel("Cancelled", Tone.Warning),
            LoadStopReason.Failed => new StatusLabel("Failed", Tone.Danger),
            _ => new StatusLabel(char.ToUpperInvariant(Wording.StopReason(transfer.StopReason)[0]) + Wording.StopReason(transfer.StopReason)[1..], Tone.Info)
        };
        return new EvidenceItemViewModel(transfer.Id, "Load transfer", Wording.LoadDirectionName(transfer.Direction) + " with " + ReportFacts.Show(transfer.ServerHost, 200), status,
            ReportFacts.Show(transfer.Detail, DisplayText.DefaultMaximumLength),
            [$"Transferred {format.Bytes(transfer.BytesTransferred)} in {format.Duration(TimeSpan.FromMilliseconds(transfer.DurationMs))}", $"Average {format.Megabits(transfer.ThroughputMbps)}: The rate of NetDoctor's own transfer, not a calibrated speed test."]);
    }

    private static EvidenceItemViewModel Traffic(TrafficObservation traffic, DiagnosticReport report, ValueFormat format)
    {
        // The adapter identifier is matched without regard to case. With no inventory, or no
        // matching adapter, the item falls back to "the tested adapter".
        var match = report.Inventory?.Adapters.FirstOrDefault(a => string.Equals(a.Id, traffic.AdapterId, StringComparison.OrdinalIgnoreCase));
        var adapter = match is not null ? $"'{ReportFacts.Show(match.Name, 120)}'" : "the tested adapter";
        return new EvidenceItemViewModel(traffic.Id, "Traffic counters", "Traffic on " + adapter + " while latency was sampled", new StatusLabel("Measured", Tone.Info),
            "The adapter's own counters; which program caused the traffic is not known.",
            [string.Create(format.Culture, $"Received {format.Bytes(traffic.ReceivedBytes)} ({format.Megabits(traffic.ReceiveMbps)}), sent {format.Bytes(traffic.SentBytes)} ({format.Megabits(traffic.SendMbps)}) over {format.Duration(TimeSpan.FromMilliseconds(traffic.WindowMs))}")]);
    }

    private static EvidenceItemViewModel Change(ConnectionChangeObservation change)
    {
        var kind = change.Kind switch
        {
            ConnectionChangeKind.AdapterDisconnected => "An adapter disconnected",
            ConnectionChangeKind.AdapterConnected => "An adapter connected",
            ConnectionChangeKind.AddressChanged => "An address changed",
            ConnectionChangeKind.DefaultRouteChanged => "Internet traffic moved to another adapter",
            _ => "The connection changed"
        };
        // Every kind of change gets the same warning status, since any change during the test can
        // affect the measurements.
        return new EvidenceItemViewModel(change.Id, "Connection change", kind, new StatusLabel("Changed", Tone.Warning), ReportFacts.Show(change.Detail, DisplayText.DefaultMaximumLength), []);
    }
}

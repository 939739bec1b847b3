/*
 * Supplies every piece of interface text. Fixed sentences are constants, and small static
 * functions either fill values into a sentence or turn an enumeration value into a label, a tone
 * or an explanation. Each mapping ends in a discard arm, and that arm is what gives an unlisted
 * value a generic phrase instead of an exception. Nothing is stored between calls, so callers may
 * use any member at any time and in any order. Sets of strings that describe the same thing, such
 * as the redaction texts or the paired title and explanation mappings, must be edited together.
 */
using System;
using NetDoctor.Contracts;

namespace NetDoctor.Presentation.ViewModels;

/// <summary>
/// The words the interface says, in one place.
///
/// A label here is a promise: "Measured" may not appear beside something that
/// was inferred, and "No problem found" is shown only for that verdict.
///
/// Every function is total. An enumeration value added later, or produced by
/// code this version was not built against, never throws while drawing the
/// screen: it is shown with the phrase for an unidentified value.
/// </summary>
public static class Wording
{
    /// <summary>
    /// A public const is copied into every assembly that uses it when that assembly is built, so
    /// changing the value only takes effect there once those assemblies are rebuilt.
    /// </summary>
    public const string AppName = "NetDoctor";

    public const string Tagline = "Why is my connection not working properly?";

    public const string TrustBadge = "Read-only · no telemetry";

    public const string InternetHeading = "Why is my internet not working properly?";

    /// <summary>
    /// The + joins are between literals, so the whole text stays a single compile-time constant;
    /// adding an interpolated or computed part would make the const declaration fail to compile.
    /// </summary>
    public const string InternetIntro =
        "NetDoctor checks your connection layer by layer, from the adapter to the web, " +
        "and explains what it found and how sure it is. It only reads settings and " +
        "sends the small probes listed below; it changes nothing.";

    public const string GamingHeading = "Why is my ping spiking, or why am I losing packets?";

    public const string GamingIntro =
        "NetDoctor measures latency, jitter and packet loss to your router and to " +
        "public reference servers over a sampling window, and tells problems on your " +
        "own network from problems beyond your router. The reference servers are not " +
        "game servers.";

    /// <summary>
    /// Title and detail for the adapter choice that follows Windows' routing;
    /// AutomaticAdapterExplanation below is the longer version of the same promise.
    /// </summary>
    public const string AutomaticAdapterTitle = "Automatic (recommended)";
    public const string AutomaticAdapterDetail = "Follows Windows' routing, as your apps do.";

    public const string AutomaticAdapterExplanation =
        "NetDoctor tests the adapter and route Windows chooses for internet traffic, " +
        "and reports which adapter each probe used.";

    /// <summary>
    /// Counterpart to AutomaticAdapterExplanation for a chosen adapter; it names the one exception,
    /// name lookups through the Windows resolver, so that the binding claim is not read as covering
    /// them.
    /// </summary>
    public const string SelectedAdapterExplanation =
        "Every probe NetDoctor sends itself is bound to this adapter and leaves through " +
        "it, even while a VPN is connected. The Windows resolver cannot be bound to an " +
        "adapter, so its name lookups stay system-wide.";

    /// <summary>
    /// This and the disclosure texts below all say that nothing is sent, because they describe
    /// steps that only read configuration.
    /// </summary>
    public const string AdaptersLoading = "Reading the adapters. This sends nothing.";

    public const string AdaptersFailed =
        "NetDoctor could not read the list of adapters. Nothing was sent. " +
        "Try reading them again.";

    public const string DisclosureLoading =
        "Reading the network configuration to list what a diagnosis would contact. " +
        "This sends nothing.";

    public const string DisclosureUpdating =
        "Updating the list for the options you chose. This sends nothing.";

    public const string DisclosureFailed =
        "NetDoctor could not read the network configuration, so it cannot say what a " +
        "diagnosis would contact. Nothing was sent.";

    /// <summary>
    /// Shown when the list of contacts went stale before starting; it asks for a fresh start rather
    /// than sending anything.
    /// </summary>
    public const string DisclosureChanged =
        "What NetDoctor would contact changed since the list was shown, for example " +
        "because an adapter or a VPN connected or disconnected. Nothing was sent. " +
        "Review the updated list and start again.";

    /// <summary>
    /// A lower-case fragment with no full stop, so it reads as a qualifier placed after another
    /// phrase and not as a sentence of its own.
    /// </summary>
    public const string OnlyIfNeeded = "only if an earlier test calls for it";

    public const string BoundAdapterNote = "Every probe below is bound to the adapter you chose.";

    /// <summary>
    /// Both start labels, like LoadDecline, begin with an underscore that is part of the stored
    /// text, so anything comparing or logging these constants sees it too.
    /// </summary>
    public const string StartGeneral = "_Start diagnosis";
    public const string StartGaming = "_Start gaming diagnosis";

    public const string StartHelp =
        "Sends only the probes listed above. A general diagnosis takes up to a minute.";

    /// <summary>
    /// Worded for the re-check that happens before probing; it repeats that this step sends
    /// nothing.
    /// </summary>
    public const string Checking = "Checking that the list is still current. This sends nothing.";

    public const string Running = "Diagnosing";

    /// <summary>
    /// Promises that partial measurements are kept when stopping, matching Cancelled and
    /// CancelledNotice.
    /// </summary>
    public const string Stopping = "Stopping. The result will show what was measured before.";

    public const string Cancelled =
        "Diagnosis cancelled. The result shows only what was measured before.";

    public const string NoChangesNote =
        "NetDoctor changes no settings. These are steps you can take yourself.";

    public const string PreviousResult = "Previous result";

    /// <summary>
    /// A short badge for a result that did not complete; the longer notices below explain why it
    /// did not.
    /// </summary>
    public const string NotFinishedBadge = "Did not finish";

    /// <summary>
    /// CancelledNotice and TimedOutNotice differ only in their first sentence; the shared part must
    /// stay identical so both endings make the same promise about untested parts.
    /// </summary>
    public const string CancelledNotice =
        "You stopped the diagnosis before it finished. The result shows only what " +
        "was measured before: tests that did not finish are marked, and nothing " +
        "that was not tested is reported as working.";

    public const string TimedOutNotice =
        "The diagnosis reached its time limit before it finished. The result shows " +
        "only what was measured before: tests that did not finish are marked, and " +
        "nothing that was not tested is reported as working.";

    /// <summary>
    /// Used when no probe ran at all, so unlike the two notices above it has nothing partial to
    /// describe.
    /// </summary>
    public const string NotStartedNotice =
        "The diagnosis could not start, so nothing was probed.";

    /// <summary>
    /// The three unconfirmed texts below keep an unfinished run from reading as a working
    /// connection, even when nothing wrong turned up.
    /// </summary>
    public const string NotConfirmedHealthy =
        "Not confirmed: the diagnosis did not finish, so a working connection " +
        "cannot be confirmed.";

    public const string UnconfirmedHeadline =
        "No complete answer: not every test finished, so a working connection cannot " +
        "be confirmed.";

    public const string UnconfirmedExplanation =
        "Nothing wrong was found in the tests that finished, but not every test " +
        "finished, so NetDoctor does not report the connection as working.";

    public const string RunAgain = "Run the diagnosis again and let it finish.";

    /// <summary>
    /// Lists the accepted endpoint forms; an IPv6 address that has a port needs square brackets so
    /// that its colons are not read as the port separator.
    /// </summary>
    public const string EndpointHelp =
        "Optional: a game server you know, as host, host:port, an IP address or " +
        "[IPv6]:port. NetDoctor cannot confirm it is the server a match uses, and " +
        "many game servers ignore probes.";

    /// <summary>
    /// Explains why wireless details may be missing: Windows can withhold them or ask permission
    /// first.
    /// </summary>
    public const string WirelessDetailsHelp =
        "Windows treats reading Wi-Fi signal, band and channel as location access, " +
        "so it may ask for permission or withhold the details.";

    public const string LoadOption = "Also measure latency under load";

    /// <summary>
    /// The escaped quotes put a literal quoted word into the text.
    /// </summary>
    public const string LoadOptionHelp =
        "A bounded download or upload saturates your connection while latency is " +
        "sampled, to show queueing (\"bufferbloat\"). It runs only after you confirm " +
        "what it will transfer.";

    /// <summary>
    /// Heading and the two buttons of the load confirmation; only the decline label carries the
    /// underscore.
    /// </summary>
    public const string LoadConfirmHeading = "Start the loaded-latency test?";
    public const string LoadConfirm = "Start, including the load test";
    public const string LoadDecline = "_Back, do not start";

    public const string LoadAllowance =
        "On a metered or capped connection this counts against your data allowance.";

    public const string LoadStopsAtOnce = "Stop (or Esc) ends the transfer at once.";

    /// <summary>
    /// States when the load test runs: after idle sampling, and only if a reference server answered
    /// while idle.
    /// </summary>
    public const string LoadWhen =
        "It runs after the idle sampling, and only if a reference server answered " +
        "while idle.";

    public const string LoadDeclined =
        "The loaded-latency test was not started. Nothing was sent.";

    /// <summary>
    /// Shown when a confirmation given earlier no longer holds because the adapters or settings
    /// changed, so the user must confirm again.
    /// </summary>
    public const string LoadSettingsChanged =
        "The adapters or settings changed, so the load test confirmation was " +
        "withdrawn. Nothing was sent. Review the list and start again.";

    /// <summary>
    /// Qualifies the latency figures: probes use ICMP or TCP, while games mostly use UDP to their
    /// own servers.
    /// </summary>
    public const string MeasurementMethodNote =
        "Latency is measured with ICMP echo or TCP connection set-up to public " +
        "anycast servers near you. Games mostly use UDP to their own servers, " +
        "which networks can treat differently.";

    public const string ThroughputNote =
        "The rate of NetDoctor's own transfer, not a calibrated speed test.";

    /// <summary>
    /// Warns that volumes are computed from a fixed size for each probe kind, not counted on the
    /// wire.
    /// </summary>
    public const string EstimatedBytesNote =
        "Data volumes are estimates: each probe is counted at a fixed size for " +
        "its kind.";

    public const string RedactOption = "Remove identifying details (recommended for sharing)";

    /// <summary>
    /// RedactHelp and RedactedHeader list the same replaced items in the same order; if the
    /// redaction changes, both lists must change with it.
    /// </summary>
    public const string RedactHelp =
        "Replaces this computer's addresses, public addresses in its configuration, " +
        "adapter identifiers, DNS suffixes and policy names, proxy settings, the " +
        "endpoint you named and the addresses it resolved to, captive-portal hosts, " +
        "the issuers of rejected certificates and a load test server other than the " +
        "default with placeholders. Adapter names and descriptions are kept. " +
        "Review a report before you share it.";

    public const string RedactedHeader =
        "Identifying details were removed: this computer's addresses, public " +
        "addresses in its configuration, adapter identifiers, DNS suffixes and " +
        "policy names, proxy settings, the endpoint you named and the addresses " +
        "it resolved to, captive-portal hosts, the issuers of rejected " +
        "certificates and a load test server other than the default are " +
        "placeholders. Adapter names and descriptions are kept.";

    /// <summary>
    /// Shown with an unredacted report; it lists the identifying kinds of data the report contains.
    /// </summary>
    public const string FullHeader =
        "Full report: it contains this computer's addresses, gateway and DNS server " +
        "addresses, adapter names, DNS suffixes and proxy settings. Review it before " +
        "you share it.";

    public const string CopyFailed =
        "Could not copy: another program is using the clipboard. Try again.";

    /// <summary>
    /// The name is inserted as given, so "Wi-Fi" yields "The adapter you chose (Wi-Fi) is no longer
    /// present…", and a null name yields empty parentheses.
    /// </summary>
    public static string AdapterMissing(string name) =>
        $"The adapter you chose ({name}) is no longer present. Choose another " +
        "adapter, or Automatic. Nothing was sent.";

    /// <summary>
    /// Takes the amount already formatted as text, so units and rounding are decided by the caller
    /// and not here.
    /// </summary>
    public static string DisclosureTotal(string bytes) =>
        $"At most about {bytes} of small probes in total, both directions; usually " +
        "much less. Nothing about you is sent, and no setting is changed.";

    /// <summary>
    /// The page name comes from PageName, so any scenario other than Gaming is called the Internet
    /// page.
    /// </summary>
    public static string OtherPageRunning(DiagnosticScenario scenario) =>
        $"A diagnosis is running on the {PageName(scenario)} page. One diagnosis runs " +
        "at a time, so that their probes do not disturb each other's measurements.";

    /// <summary>
    /// Compares only against Gaming: every other value, including one added later, gets "Internet".
    /// </summary>
    public static string PageName(DiagnosticScenario scenario) =>
        scenario == DiagnosticScenario.Gaming ? "Gaming" : "Internet";

    /// <summary>
    /// The sampling time appears only when the scenario is Gaming and a duration was given;
    /// otherwise the plain sentence is used. Math.Round rounds halves to even, so 30.4 s gives
    /// "about 30 seconds" and 12.5 s gives "about 12 seconds".
    /// </summary>
    public static string Started(DiagnosticScenario scenario, TimeSpan? sampling) =>
        scenario == DiagnosticScenario.Gaming && sampling is { } s
            ? $"Gaming diagnosis started. Latency is sampled for about {Math.Round(s.TotalSeconds)} seconds."
            : "Diagnosis started.";

    /// <summary>
    /// Joins the two parts with a colon, so ("Degraded", "High latency") gives "Diagnosis finished.
    /// Degraded: High latency".
    /// </summary>
    public static string Finished(string outcome, string headline) =>
        $"Diagnosis finished. {outcome}: {headline}";

    /// <summary>
    /// Type and message are inserted verbatim in parentheses, for example ("IOException", "Disk
    /// full") gives "(IOException: Disk full)"; the sentence also explains why no result follows.
    /// </summary>
    public static string EngineFailed(string type, string message) =>
        $"The diagnosis stopped because of an unexpected error in NetDoctor " +
        $"({type}: {message}). Nothing was changed. No result is shown, because an " +
        $"unfinished diagnosis is never reported as working.";

    /// <summary>
    /// The discard arm covers Download as well as any unlisted direction, so a new direction is
    /// described as a download. Only the wordings that include an upload mention generated filler
    /// data.
    /// </summary>
    public static string LoadIntroduction(LoadDirection direction) =>
        direction switch
        {
            LoadDirection.Upload =>
                "The loaded-latency test saturates your connection with an upload of " +
                "generated filler data, to measure how latency rises under load.",
            LoadDirection.Both =>
                "The loaded-latency test saturates your connection with a download, " +
                "then an upload of generated filler data, to measure how latency rises " +
                "under load.",
            _ =>
                "The loaded-latency test saturates your connection with a download, to " +
                "measure how latency rises under load.",
        };

    /// <summary>
    /// Copied and Saved tell the user whether identifying details went with the report, matching
    /// the redaction choice that was passed in.
    /// </summary>
    public static string Copied(bool redacted) =>
        redacted
            ? "Copied the report, with identifying details removed."
            : "Copied the full report, including identifying details.";

    public static string Saved(string fileName, bool redacted) =>
        redacted
            ? $"Saved {fileName}, with identifying details removed."
            : $"Saved {fileName}, including identifying details.";

    /// <summary>
    /// The reason follows a colon with nothing after it, so it must supply its own closing
    /// punctuation.
    /// </summary>
    public static string SaveFailed(string reason) =>
        $"Could not save the report: {reason}";

    // -- Findings ---------------------------------------------------------

    /// <summary>
    /// The verdict. "Inconclusive" is deliberately neutral: an unfinished
    /// diagnosis is not reported as "No problem found".
    /// </summary>
    public static StatusLabel Outcome(VerdictOutcome outcome) => outcome switch
    {
        VerdictOutcome.Healthy => new StatusLabel("No problem found", Tone.Success),
        VerdictOutcome.Degraded => new StatusLabel("Degraded", Tone.Warning),
        VerdictOutcome.Failing => new StatusLabel("Failing", Tone.Danger),
        _ => new StatusLabel("Inconclusive", Tone.Neutral),
    };

    /// <summary>A test's own status, worded gently.</summary>
    public static StatusLabel TestStatusLabel(TestStatus status) => status switch
    {
        TestStatus.Passed => new StatusLabel("Passed", Tone.Success),
        TestStatus.Warning => new StatusLabel("Warning", Tone.Warning),
        TestStatus.Failed => new StatusLabel("Failed", Tone.Danger),
        TestStatus.Inconclusive => new StatusLabel("Inconclusive", Tone.Warning),
        TestStatus.Skipped => new StatusLabel("Skipped", Tone.Neutral),
        TestStatus.NotPermitted => new StatusLabel("Not permitted", Tone.Neutral),
        TestStatus.Unsupported => new StatusLabel("Not supported", Tone.Neutral),
        TestStatus.Interrupted => new StatusLabel("Interrupted", Tone.Warning),
        _ => new StatusLabel("Unknown status", Tone.Neutral),
    };

    /// <summary>
    /// Critical is shown as "Problem", not "Critical"; any value other than the three listed gets
    /// the neutral "Info".
    /// </summary>
    public static StatusLabel Severity(FindingSeverity severity) => severity switch
    {
        FindingSeverity.Problem => new StatusLabel("Problem", Tone.Danger),
        FindingSeverity.Warning => new StatusLabel("Warning", Tone.Warning),
        FindingSeverity.Notice => new StatusLabel("Notice", Tone.Info),
        _ => new StatusLabel("Info", Tone.Neutral),
    };

    /// <summary>
    /// Only Measured gets the Measured label; every other value, including an unknown one, is
    /// labelled Inferred, so an unrecognised basis can never show "Measured".
    /// </summary>
    public static StatusLabel Basis(EvidenceBasis basis) =>
        basis == EvidenceBasis.Measured
            ? new StatusLabel("Measured", Tone.Info)
            : new StatusLabel("Inferred", Tone.Neutral);

    /// <summary>
    /// Uses the same split as Basis, so a label and its explanation always agree.
    /// </summary>
    public static string BasisExplanation(EvidenceBasis basis) => basis switch
    {
        EvidenceBasis.Measured => "Measured: observed directly.",
        _ => "Inferred: concluded from several observations.",
    };

    /// <summary>
    /// Any value other than Medium and High, including an unknown one, is described as low
    /// confidence, the most cautious wording.
    /// </summary>
    public static string ConfidenceWord(Confidence confidence) => confidence switch
    {
        Confidence.Medium => "Medium confidence",
        Confidence.High => "High confidence",
        _ => "Low confidence",
    };

    /// <summary>
    /// Same split as ConfidenceWord; the last arm covers low and unknown confidence alike.
    /// </summary>
    public static string ConfidenceExplanation(Confidence confidence) => confidence switch
    {
        Confidence.Medium =>
            "Direct evidence supports this, but another explanation remains possible.",
        Confidence.High => "Several independent observations agree and nothing contradicts them.",
        _ =>
            "This rests on indirect or thin evidence, such as missing replies, few " +
            "samples or partial results.",
    };

    /// <summary>
    /// None has its own wording, "No problem located", which differs from the fallback "Not
    /// located" for an unknown area. AreaTitle and AreaExplanation must cover the same values.
    /// </summary>
    public static string AreaTitle(ProblemArea area) => area switch
    {
        ProblemArea.None => "No problem located",
        ProblemArea.ThisDevice => "This computer",
        ProblemArea.LocalNetwork => "Your local network",
        ProblemArea.Upstream => "Beyond your router",
        ProblemArea.Dns => "DNS (name lookup)",
        ProblemArea.Vpn => "The VPN",
        ProblemArea.Proxy => "The proxy",
        ProblemArea.CaptivePortal => "A sign-in page (captive portal)",
        ProblemArea.RemoteDestination => "A particular destination",
        _ => "Not located",
    };

    /// <summary>
    /// Each explanation spells out what the matching AreaTitle covers, and the fallback admits that
    /// the evidence does not place the problem.
    /// </summary>
    public static string AreaExplanation(ProblemArea area) => area switch
    {
        ProblemArea.None => "Nothing that was tested points to a problem.",
        ProblemArea.ThisDevice => "This computer: its adapters, address settings, clock, firewall or security software.",
        ProblemArea.LocalNetwork => "Your local network: the cable, the Wi-Fi or your router's local side.",
        ProblemArea.Upstream => "Beyond your router: its internet connection, the modem or your internet provider.",
        ProblemArea.Dns => "Name lookup: the DNS servers this computer uses, or how Windows reaches them.",
        ProblemArea.Vpn => "The VPN: its tunnel, its servers or its DNS.",
        ProblemArea.Proxy => "The proxy, or the script that configures it.",
        ProblemArea.CaptivePortal => "A sign-in or terms page that holds back web traffic.",
        ProblemArea.RemoteDestination => "One destination, not your connection as a whole.",
        _ => "The evidence does not show where the problem is.",
    };

    // -- Stages and probes ------------------------------------------------

    public static string Stage(DiagnosticStage stage) => stage switch
    {
        DiagnosticStage.Adapters => "Reading the network adapters",
        DiagnosticStage.Path => "Finding the route to the internet",
        DiagnosticStage.Addressing => "Checking addresses and DHCP",
        DiagnosticStage.Gateway => "Checking the default gateway",
        DiagnosticStage.Dns => "Checking name resolution (DNS)",
        DiagnosticStage.ControlDns => "Comparing with control DNS resolvers, if needed",
        DiagnosticStage.InternetConnectivity => "Reaching the internet by IP address",
        DiagnosticStage.Proxy => "Reading the proxy settings",
        DiagnosticStage.Web => "Checking web access",
        DiagnosticStage.CaptivePortal => "Looking for a sign-in page (captive portal)",
        DiagnosticStage.Wireless => "Reading the Wi-Fi link",
        DiagnosticStage.IdleLatency => "Sampling latency",
        DiagnosticStage.Stability => "Analysing stability",
        DiagnosticStage.AdapterComparison => "Comparing adapters",
        DiagnosticStage.UserEndpoint => "Measuring the endpoint you named",
        DiagnosticStage.LoadedLatency => "Measuring latency under load",
        DiagnosticStage.Analysis => "Drawing conclusions",
        _ => "Working",
    };

    /// <summary>
    /// An unlisted probe kind is shown as the generic "Probe".
    /// </summary>
    public static string ProbeKindName(ProbeKind kind) => kind switch
    {
        ProbeKind.IcmpEcho => "ICMP echo (ping)",
        ProbeKind.TcpConnect => "TCP connection set-up",
        ProbeKind.DnsQuery => "DNS query",
        ProbeKind.HttpRequest => "HTTP request",
        ProbeKind.HttpsRequest => "HTTPS request",
        ProbeKind.LoadDownload => "Load test download",
        ProbeKind.LoadUpload => "Load test upload",
        _ => "Probe",
    };

    /// <summary>
    /// ScopeTitle and ScopeDescription must cover the same scopes; an unknown scope falls into
    /// "Other destinations".
    /// </summary>
    public static string ScopeTitle(ProbeScope scope) => scope switch
    {
        ProbeScope.LocalNetwork => "Your local network",
        ProbeScope.ConfiguredDnsServer => "Your configured DNS servers",
        ProbeScope.PublicEndpoint => "Public internet endpoints",
        ProbeScope.UserSpecified => "The endpoint you named",
        ProbeScope.ProxyInfrastructure => "Your proxy configuration",
        ProbeScope.LoadTest => "The loaded-latency test server",
        _ => "Other destinations",
    };

    /// <summary>
    /// The fallback description says each destination of that kind is listed with its purpose, so
    /// the list of contacts stays complete even for an unknown scope.
    /// </summary>
    public static string ScopeDescription(ProbeScope scope) => scope switch
    {
        ProbeScope.LocalNetwork => "Equipment on your own network, such as your router.",
        ProbeScope.ConfiguredDnsServer => "The DNS servers this computer is set to use, asked through Windows or directly, for fixed test names only.",
        ProbeScope.PublicEndpoint => "Public servers of the named operators, used only as fixed reference points.",
        ProbeScope.UserSpecified => "The host you entered.",
        ProbeScope.ProxyInfrastructure => "Your proxy settings: Windows may download the configuration script, or look for one.",
        ProbeScope.LoadTest => "Contacted only if you confirm the loaded-latency test.",
        _ => "Destinations of a kind this version of NetDoctor does not describe; each is listed below with its purpose.",
    };

    /// <summary>
    /// An unlisted adapter kind becomes "Other adapter".
    /// </summary>
    public static string AdapterKindName(AdapterKind kind) => kind switch
    {
        AdapterKind.Ethernet => "Ethernet",
        AdapterKind.Wireless => "Wi-Fi",
        AdapterKind.Cellular => "Mobile broadband",
        AdapterKind.Vpn => "VPN",
        AdapterKind.VirtualSwitch => "Virtual switch",
        AdapterKind.TransitionTunnel => "IPv6 transition tunnel",
        AdapterKind.Bluetooth => "Bluetooth",
        AdapterKind.Loopback => "Loopback",
        _ => "Other adapter",
    };

    /// <summary>How Windows reports an adapter's state, in words.</summary>
    public static string AdapterStatusName(AdapterStatus status) => status switch
    {
        AdapterStatus.Connected => "connected",
        AdapterStatus.Disconnected => "not connected",
        AdapterStatus.NotConfiguredForIp => "not configured for IP",
        AdapterStatus.Disabled => "disabled",
        _ => "state unknown",
    };

    /// <summary>Whether NetDoctor found a local route to the internet.</summary>
    public static string PathStatusName(PathStatus status) => status switch
    {
        PathStatus.Available => "route to the internet",
        PathStatus.NoDefaultRoute => "no route to the internet",
        PathStatus.NoUsableAddress => "no usable address",
        PathStatus.NotConfigured => "not configured",
        _ => "unknown",
    };

    /// <summary>
    /// Same grouping as LoadIntroduction: Download and any unknown direction both read "Download".
    /// </summary>
    public static string LoadDirectionName(LoadDirection direction) => direction switch
    {
        LoadDirection.Upload => "Upload",
        LoadDirection.Both => "Download, then upload",
        _ => "Download",
    };

    /// <summary>
    /// Lower-case phrases with no full stop, for completing a sentence about the transfer; an
    /// unknown reason reads "stopped".
    /// </summary>
    public static string StopReason(LoadStopReason reason) => reason switch
    {
        LoadStopReason.DurationLimit => "reached its time limit",
        LoadStopReason.ByteLimit => "reached its data limit",
        LoadStopReason.Completed => "ended by the server",
        LoadStopReason.Cancelled => "cancelled",
        LoadStopReason.Failed => "failed",
        _ => "stopped",
    };

    /// <summary>
    /// Only the two loaded phases have their own wording; every other phase, including an unknown
    /// one, is called "idle".
    /// </summary>
    public static string PhaseName(SamplingPhase phase) => phase switch
    {
        SamplingPhase.LoadedDownload => "under download load",
        SamplingPhase.LoadedUpload => "under upload load",
        _ => "idle",
    };
}

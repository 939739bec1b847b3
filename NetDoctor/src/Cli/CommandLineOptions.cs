/*
 * Holds the parsed command-line selection as an immutable record and turns it into the
 * DiagnosticRequest the engine consumes. Derived properties report which option groups were used
 * and map the command word to a scenario. HasGamingOptions also counts Yes and every loaded-test
 * option, so any of those flags registers as gaming-mode use. ToRequest fills every unset override
 * from NetDoctorLimits or enum defaults, so sampling duration, interval and probe policy are
 * always populated, while Timeout, Target and the URLs may stay null.
 */
using NetDoctor.Contracts;

namespace NetDoctor.Cli;

/// <summary>
/// Typed command-line selection after exact-case argument tokenization. Network paths
/// must convert these options to bounded request objects and must not consume raw args.
/// </summary>
internal sealed record CommandLineOptions
{
    /// <summary>Top-level action selected by the command word.</summary>
    public Command Command { get; init; }

    /// <summary>Specific active probe selected; ignored when <see cref="Command"/> is not probes.</summary>
    public DiagnosticScenario ProbeScenario { get; init; }

    /// <summary>Requests exact JSON on stdout.</summary>
    public bool Json { get; init; }

    /// <summary>Requests stderr-only diagnostic timing lines.</summary>
    public bool Verbose { get; init; }

    /// <summary>True when help output is requested.</summary>
    public bool ShowHelp { get; init; }

    /// <summary>True when version output is requested.</summary>
    public bool ShowVersion { get; init; }

    /// <summary>Validated adapter interface name, when one was supplied.</summary>
    public string? Adapter { get; init; }

    /// <summary>Restricts paths to non-public test-only targets.</summary>
    public bool LocalOnly { get; init; }

    /// <summary>DNS comparison override from the exact command vocabulary.</summary>
    public ControlDnsMode? ControlDns { get; init; }

    /// <summary>Disables any explicitly implemented alternate-adapter comparison.</summary>
    public bool NoCompare { get; init; }

    /// <summary>Overall time limit for the run.</summary>
    public TimeSpan? Timeout { get; init; }

    /// <summary>Opt-in exact Wi-Fi details from the fixed native query set.</summary>
    public bool WifiDetails { get; init; }

    /// <summary>Gaming sampling duration override.</summary>
    public TimeSpan? Duration { get; init; }

    /// <summary>Gaming sample interval override.</summary>
    public TimeSpan? Interval { get; init; }

    /// <summary>Validated IP endpoint for gaming targets.</summary>
    public UserEndpoint? Target { get; init; }

    /// <summary>Explicit loaded-test opt-in for gaming scenarios.</summary>
    public bool Loaded { get; init; }

    /// <summary>Loaded-test direction override.</summary>
    public LoadDirection? LoadDirection { get; init; }

    /// <summary>Loaded-test wall-clock limit.</summary>
    public TimeSpan? LoadDuration { get; init; }

    /// <summary>Loaded-test byte limit.</summary>
    public long? LoadBytes { get; init; }

    /// <summary>Loaded-test download URL.</summary>
    public string? LoadUrl { get; init; }

    /// <summary>Loaded-test upload URL.</summary>
    public string? UploadUrl { get; init; }

    /// <summary>Bypasses interactive confirmation for implemented DNS changes.</summary>
    public bool Yes { get; init; }

    /// <summary>Indicates that any mode-specific gaming option was used.</summary>
    public bool HasGamingOptions => Duration is not null || Interval is not null || Target is not null || Loaded || HasLoadOptions || Yes;

    /// <summary>Indicates that any loaded-test-specific option was used.</summary>
    public bool HasLoadOptions =>
        LoadDirection is not null || LoadDuration is not null || LoadBytes is not null || LoadUrl is not null || UploadUrl is not null;

    /// <summary>Runtime scenario selected by the command-line tokens.</summary>
    public DiagnosticScenario Scenario => Command switch
    {
        Command.Gaming => DiagnosticScenario.Gaming,
        Command.Probes => ProbeScenario,
        _ => DiagnosticScenario.General
    };

    /// <summary>Converts parser output to a bounded request for the sole authorized engine.</summary>
    public DiagnosticRequest ToRequest(AdapterSelection adapter, bool includeLoad)
    {
        // The loaded-test block is built only when the user passed the loaded flag and the caller
        // also allows it through includeLoad; otherwise Gaming.LoadedLatency is null and any
        // loaded-test options are dropped. Unset limits fall back to
        // NetDoctorLimits.DefaultLoadDuration and 100,000,000 bytes, and an unset direction
        // becomes the enum's default value. The download and upload URLs pass through unchanged
        // and can be null.
        LoadedLatencyOptions? loaded = Loaded && includeLoad
            ? new LoadedLatencyOptions
            {
                UserInitiated = true,
                Direction = LoadDirection ?? default,
                MaxDuration = LoadDuration ?? NetDoctorLimits.DefaultLoadDuration,
                MaxBytes = LoadBytes ?? NetDoctorLimits.DefaultLoadBytes,
                DownloadUrl = LoadUrl,
                UploadUrl = UploadUrl
            }
            : null;

        // Scenario is Gaming for the gaming command, the selected probe for the probes command,
        // and quick active probes for any other command. The negative flags invert here: LocalOnly
        // false allows public endpoints, and NoCompare false allows alternate adapters. For
        // example, the gaming command with no Duration or Interval gets
        // NetDoctorLimits.DefaultSamplingDuration and DefaultSampleInterval. A null Timeout stays
        // null as TimeLimit, and the gaming options are filled even when the scenario is not
        // Gaming.
        return new DiagnosticRequest
        {
            Scenario = Scenario,
            Adapter = adapter,
            Probes = new ProbePolicy
            {
                AllowPublicEndpoints = !LocalOnly,
                ControlDns = ControlDns ?? default,
                AllowAlternateAdapters = !NoCompare
            },
            Gaming = new GamingOptions
            {
                SamplingDuration = Duration ?? NetDoctorLimits.DefaultSamplingDuration,
                SampleInterval = Interval ?? NetDoctorLimits.DefaultSampleInterval,
                Endpoint = Target,
                LoadedLatency = loaded
            },
            TimeLimit = Timeout,
            IncludeWirelessDetails = WifiDetails
        };
    }
}

/*
 * Drives the gaming diagnosis page: it holds the user's sampling, endpoint, adapter and load-test
 * choices and turns them into a DiagnosticRequest through BuildRequest. The base page builds a
 * description request for the disclosure list and later calls ProceedAsync with that request and a
 * freshly built disclosure. A run without a load test starts only if its key still matches. A run
 * with a load test stores the described request and its fingerprint, and then waits in the
 * ConfirmingLoad state. Only ConfirmLoadAsync, after a recheck and a second key match, may attach
 * a LoadConsent and run it. DiagnosisGate separately admits one scenario at a time.
 */
using System.Globalization;
using NetDoctor.Contracts;
using NetDoctor.Presentation.Input;
using NetDoctor.Presentation.Mvvm;
using NetDoctor.Presentation.Reports;

namespace NetDoctor.Presentation.ViewModels;

/// <summary>
/// Only one diagnosis runs at a time. A second attempt while one is running, or before the first has
/// stopped, is refused, so results from two diagnoses cannot interleave.
/// </summary>
public sealed partial class DiagnosisGate : ObservableObject
{
    private DiagnosticScenario? _current;

    public DiagnosticScenario? Current
    {
        get => _current;
        // Raising IsBusy alongside Current lets anything bound to IsBusy re-read it each time a
        // scenario enters or exits.
        private set
        {
            if (SetProperty(ref _current, value))
            {
                OnPropertyChanged(nameof(IsBusy));
            }
        }
    }

    /// <summary>
    /// Returns false without changing Current while IsBusy is set, so the caller that got true owns
    /// the gate until it calls Exit.
    /// </summary>
    public bool TryEnter(DiagnosticScenario scenario)
    {
        if (IsBusy)
        {
            return false;
        }

        Current = scenario;
        return true;
    }

    public void Exit() => Current = null;
}

/// <summary>One entry of a bounded choice list, shown with an unambiguous label.</summary>
public sealed record Choice<T>(T Value, string Title)
{
    public override string ToString() => Title;
}

/// <summary>
/// Loaded-latency options reach a request only through this type, which accepts only options for a
/// test the user started.
/// </summary>
public sealed class LoadConsent
{
    /// <summary>
    /// Internal, so only this assembly can mint a consent; every LoadedLatencyOptions reaching
    /// BuildRequest passes the UserInitiated check below first.
    /// </summary>
    internal LoadConsent(LoadedLatencyOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (!options.UserInitiated)
        {
            throw new ArgumentException("A consent is for a test the user started.", nameof(options));
        }

        Options = options;
    }

    public LoadedLatencyOptions Options { get; }
}

/// <summary>
/// Latency, jitter and packet loss to the router and to reference servers, tied to the selected
/// adapter. Optionally also under download or upload load (bufferbloat), started only after the
/// person confirms the listed limits.
/// </summary>
public sealed class GamingDiagnosisViewModel : DiagnosisPageViewModel
{
    /// <summary>How long the endpoint must stop changing before the list is re-read.</summary>
    internal static TimeSpan EndpointSettle { get; set; } = TimeSpan.FromMilliseconds(400);

    private Choice<int> _sampling;
    private Choice<int> _interval;
    private UserEndpoint? _endpoint;
    private string _endpointText = string.Empty;
    private string? _endpointProblem;
    private bool _includeWirelessDetails;

    private bool _loadRequested;
    private Choice<LoadDirection> _loadDirection;
    private Choice<int> _loadSeconds;
    private Choice<int> _loadMegabytes;
    private LoadDisclosureViewModel? _loadConfirmation;
    /// <summary>
    /// The request shown on the load confirmation screen and the disclosure fingerprint it was
    /// shown with; set only by ProceedAsync and cleared on confirm, decline or withdrawal.
    /// </summary>
    private (DiagnosticRequest Request, string Fingerprint)? _awaitingConsent;

    public IReadOnlyList<Choice<int>> SamplingChoices { get; } =
    [
        new(10, "10 seconds"),
        new(20, "20 seconds"),
        new(30, "30 seconds (recommended)"),
        new(60, "1 minute"),
        new(90, "1.5 minutes"),
        new(120, "2 minutes"),
    ];

    public IReadOnlyList<Choice<int>> IntervalChoices { get; } =
    [
        new(200, "every 200 ms"),
        new(250, "every 250 ms"),
        new(500, "every 500 ms (recommended)"),
        new(1000, "every second"),
        new(2000, "every 2 seconds"),
    ];

    public IReadOnlyList<Choice<LoadDirection>> LoadDirectionChoices { get; } =
    [
        new(LoadDirection.Download, "Download"),
        new(LoadDirection.Upload, "Upload"),
        new(LoadDirection.Both, "Download, then upload"),
    ];

    public IReadOnlyList<Choice<int>> LoadSecondsChoices { get; } =
    [
        new(3, "3 seconds"),
        new(5, "5 seconds"),
        new(10, "10 seconds"),
        new(15, "15 seconds"),
        new(20, "20 seconds"),
        new(30, "30 seconds"),
    ];

    public IReadOnlyList<Choice<int>> LoadMegabyteChoices { get; } =
    [
        new(5, "5 MB"),
        new(10, "10 MB"),
        new(25, "25 MB"),
        new(50, "50 MB"),
        new(100, "100 MB"),
        new(250, "250 MB"),
        new(500, "500 MB"),
        new(1000, "1,000 MB"),
    ];

    internal GamingDiagnosisViewModel(PageServices services)
        : base(DiagnosticScenario.Gaming, services)
    {
        // Each default from NetDoctorLimits must equal one listed value, or First throws and the
        // page cannot be built.
        _sampling = SamplingChoices.First(c => c.Value == (int)NetDoctorLimits.DefaultSamplingDuration.TotalSeconds);
        _interval = IntervalChoices.First(c => c.Value == (int)NetDoctorLimits.DefaultSampleInterval.TotalMilliseconds);
        _loadDirection = LoadDirectionChoices[0];
        _loadSeconds = LoadSecondsChoices.First(c => c.Value == (int)NetDoctorLimits.DefaultLoadDuration.TotalSeconds);
        // Picks the entry whose byte count is 100,000,000, that is the 100 MB choice, using the
        // same scale as LoadOptions.
        _loadMegabytes = LoadMegabyteChoices.First(c => c.Value * 1_000_000L == NetDoctorLimits.DefaultLoadBytes);
        // Confirm needs both the ConfirmingLoad state and a listed load disclosure; decline needs
        // only the state.
        ConfirmLoadCommand = new AsyncRelayCommand(ConfirmLoadAsync, () => State == PageState.ConfirmingLoad && LoadConfirmation is not null);
        DeclineLoadCommand = new RelayCommand(DeclineLoad, () => State == PageState.ConfirmingLoad);
    }

    public Choice<int> Sampling
    {
        get => _sampling;
        set
        {
            // A null from a cleared selector is ignored so Sampling is never null, which StartHelp
            // relies on when it reads Sampling.Value.
            if (value is not null && SetOption(ref _sampling, value))
            {
                OnPropertyChanged(nameof(StartHelp));
            }
        }
    }

    public Choice<int> Interval
    {
        get => _interval;
        set
        {
            if (value is not null)
            {
                SetOption(ref _interval, value);
            }
        }
    }

    /// <summary>A game server to test too. Blank is allowed; a bad value is reported as a problem.</summary>
    public string EndpointText
    {
        get => _endpointText;
        set
        {
            value ??= string.Empty;
            // Raising the notification with the field unchanged makes a bound editor re-read the
            // stored text, so an edit made while the page is locked is dropped.
            if (!IsEditable)
            {
                // Not applied, and it triggers nothing.
                OnPropertyChanged(nameof(EndpointText));
                return;
            }

            if (SetProperty(ref _endpointText, value))
            {
                // Every accepted change re-parses the text; a bad value leaves the parsed endpoint
                // as Parse returns it and records the problem text, which blocks the options
                // through OptionsAreValid.
                _endpoint = EndpointInput.Parse(value, out var problem);
                EndpointProblem = problem;
                // The settle delay lets the list wait until typing pauses instead of refreshing on
                // every keystroke.
                OnOptionsChanged(EndpointSettle);
            }
        }
    }

    public string? EndpointProblem
    {
        get => _endpointProblem;
        private set
        {
            if (SetProperty(ref _endpointProblem, value))
            {
                OnPropertyChanged(nameof(HasEndpointProblem));
                OnPropertyChanged(nameof(OptionsProblem));
            }
        }
    }

    public bool HasEndpointProblem => EndpointProblem is not null;

    private bool _compareAdapters = true;

    /// <summary>Whether to also measure over other adapters.</summary>
    public bool CompareAdapters
    {
        get => _compareAdapters;
        set => SetOption(ref _compareAdapters, value);
    }

    /// <summary>Whether Wi-Fi details such as signal, band and channel may be read.</summary>
    public bool IncludeWirelessDetails
    {
        get => _includeWirelessDetails;
        set => SetOption(ref _includeWirelessDetails, value);
    }

    /// <summary>Offers the optional loaded-latency phase. It runs only after the listed limits are confirmed.</summary>
    public bool LoadRequested
    {
        get => _loadRequested;
        set
        {
            if (SetOption(ref _loadRequested, value))
            {
                OnPropertyChanged(nameof(StartText));
                OnPropertyChanged(nameof(StartHelp));
            }
        }
    }

    public Choice<LoadDirection> LoadDirectionChoice
    {
        get => _loadDirection;
        set
        {
            if (value is not null)
            {
                SetOption(ref _loadDirection, value);
            }
        }
    }

    public Choice<int> LoadSeconds
    {
        get => _loadSeconds;
        set
        {
            if (value is not null)
            {
                SetOption(ref _loadSeconds, value);
            }
        }
    }

    public Choice<int> LoadMegabytes
    {
        get => _loadMegabytes;
        set
        {
            if (value is not null)
            {
                SetOption(ref _loadMegabytes, value);
            }
        }
    }

    /// <summary>The exact transfer the load test would make. Set only while confirming it.</summary>
    public LoadDisclosureViewModel? LoadConfirmation
    {
        get => _loadConfirmation;
        private set
        {
            if (SetProperty(ref _loadConfirmation, value))
            {
                OnPropertyChanged(nameof(IsConfirmingLoad));
            }
        }
    }

    public bool IsConfirmingLoad => LoadConfirmation is not null;

    public AsyncRelayCommand ConfirmLoadCommand { get; }

    public RelayCommand DeclineLoadCommand { get; }

    public string Heading => "Why is my ping spiking, or why am I losing packets?";

    public string Introduction =>
        "NetDoctor measures latency, jitter and packet loss to your router and to public reference servers over a sampling window, and tells problems on your own network from problems beyond your router. The reference servers are not game servers.";

    public string StartText => LoadRequested ? "_Start gaming diagnosis…" : "_Start gaming diagnosis";

    public string StartHelp => !LoadRequested
        ? string.Create(CultureInfo.CurrentCulture,
            $"Sends only the probes listed above, for about {Sampling.Value} seconds of sampling plus the connectivity checks.")
        : "The loaded-latency test asks for your confirmation first. Nothing is sent before that.";

    public string EndpointHelp =>
        "Optional: a game server you know, as host, host:port, an IP address or [IPv6]:port. NetDoctor cannot confirm it is the server a match uses, and many game servers ignore probes.";

    public string WirelessDetailsHelp =>
        "Windows treats reading Wi-Fi signal, band and channel as location access, so it may ask for permission or withhold the details.";

    public string LoadOptionText => "Also measure latency under load";

    public string LoadOptionHelp =>
        "A bounded download or upload saturates your connection while latency is sampled, to show queueing (\"bufferbloat\"). It runs only after you confirm what it will transfer.";

    public string LoadConfirmHeading => "Start the loaded-latency test?";

    public string LoadConfirmText => "Start, including the load test";

    public string LoadDeclineText => "_Back, do not start";

    public override string? OptionsProblem => EndpointProblem;

    protected override bool OptionsAreValid => EndpointProblem is null;

    /// <summary>
    /// LoadOptions always sets UserInitiated, so the LoadConsent built here never throws; the
    /// disclosure therefore lists the load test whenever the box is ticked.
    /// </summary>
    protected override DiagnosticRequest BuildDescriptionRequest() =>
        BuildRequest(LoadRequested ? new LoadConsent(LoadOptions()) : null);

    /// <summary>
    /// Both the described request and the run request come from here, so a change to any option
    /// shows up as a different KeyOf result.
    /// </summary>
    private DiagnosticRequest BuildRequest(LoadConsent? consent) => new()
    {
        Scenario = DiagnosticScenario.Gaming,
        Adapter = Adapters.Selection,
        Probes = new ProbePolicy { AllowAlternateAdapters = CompareAdapters },
        IncludeWirelessDetails = IncludeWirelessDetails,
        Gaming = new GamingOptions
        {
            SamplingDuration = TimeSpan.FromSeconds(Sampling.Value),
            SampleInterval = TimeSpan.FromMilliseconds(Interval.Value),
            Endpoint = _endpoint,
            LoadedLatency = consent?.Options,
        },
    };

    /// <summary>
    /// Megabytes are decimal: the 1,000 MB choice gives MaxBytes of 1,000,000,000, computed as
    /// long.
    /// </summary>
    private LoadedLatencyOptions LoadOptions() => new()
    {
        UserInitiated = true,
        Direction = LoadDirectionChoice.Value,
        MaxDuration = TimeSpan.FromSeconds(LoadSeconds.Value),
        MaxBytes = LoadMegabytes.Value * 1_000_000L,
    };

    private protected override Task ProceedAsync(DiagnosticRequest described, DisclosureViewModel fresh)
    {
        if (described.Gaming.LoadedLatency is null)
        {
            // No load test was requested, so this request never needs consent. It runs only if it
            // still matches the one shown; otherwise the list is refreshed.
            var current = BuildRequest(consent: null);
            // The request is rebuilt from the current options and run only if its key equals the
            // described one; any difference returns to Ready and refreshes the list.
            return KeyOf(current) == KeyOf(described) ? RunAsync(current) : Restart();
        }

        // The fresh disclosure reflects the current adapters and settings; if it no longer lists a
        // load transfer, the described load test cannot be confirmed.
        var consentListed = fresh.Load;
        if (consentListed is null)
        {
            // Without a listed load request nothing may run; go back to ready.
            State = PageState.Ready;
            ShowNotice(
                "What NetDoctor would contact changed since the list was shown, for example because an adapter or a VPN connected or disconnected. Nothing was sent. Review the updated list and start again.",
                Tone.Warning);
            return Task.CompletedTask;
        }

        // This test loads the connection, so its own consent screen follows the first one.
        _awaitingConsent = (described, fresh.Fingerprint);
        // The pending pair is stored before the state changes, so the confirm command always finds
        // it once ConfirmingLoad is set.
        LoadConfirmation = consentListed;
        State = PageState.ConfirmingLoad;
        // Spoken so a screen-reader user hears the limits when the second confirmation appears.
        Feedback.Announce("Start the loaded-latency test? " + consentListed.LimitsText);
        return Task.CompletedTask;
    }

    private async Task ConfirmLoadAsync()
    {
        // The positional pattern matches only a non-null tuple and unpacks it, so a missing
        // pending request ends the command here.
        if (State != PageState.ConfirmingLoad || _awaitingConsent is not var (described, fingerprint))
        {
            return;
        }

        // If the options changed since the list was shown, the confirmation no longer applies.
        if (!LoadRequested || KeyOf(BuildDescriptionRequest()) != KeyOf(described))
        {
            // Unticking the load box or changing any option since the list was shown withdraws the
            // confirmation instead of running.
            WithdrawConfirmation();
            return;
        }

        // Cleared before the await, so a repeated invocation during the recheck finds nothing
        // pending and returns at the first guard.
        _awaitingConsent = null;
        LoadConfirmation = null;

        // Rechecks against the fingerprint the user saw; a null result ends the attempt without a
        // run.
        var fresh = await RecheckAsync(described, fingerprint).ConfigureAwait(true);
        if (fresh is null)
        {
            return;
        }

        // ProceedAsync stores a described request only when its LoadedLatency is set, so the
        // null-forgiving operator holds; the consent wraps the options that were listed, not newly
        // read ones.
        var consent = new LoadConsent(described.Gaming.LoadedLatency!);
        var request = BuildRequest(consent);
        // The key comparison catches option or adapter changes made during the recheck.
        if (KeyOf(request) != KeyOf(described))
        {
            // The request differs from the one listed, so the consent does not apply; start over.
            await Restart().ConfigureAwait(true);
            return;
        }

        await RunAsync(request).ConfigureAwait(true);
    }

    private void DeclineLoad()
    {
        if (State != PageState.ConfirmingLoad)
        {
            // A stale or repeated command has no effect.
            return;
        }

        _awaitingConsent = null;
        LoadConfirmation = null;
        State = PageState.Ready;
        ShowNotice("The loaded-latency test was not started. Nothing was sent.", Tone.Info);
    }

    /// <summary>
    /// Returns unless a load confirmation is showing, so calling it in any other state changes
    /// nothing.
    /// </summary>
    private protected override void WithdrawConfirmation()
    {
        if (State != PageState.ConfirmingLoad)
        {
            return;
        }

        _awaitingConsent = null;
        LoadConfirmation = null;
        State = PageState.Ready;
        ShowNotice(
            "The adapters or settings changed, so the load test confirmation was withdrawn. Nothing was sent. Review the list and start again.",
            Tone.Warning);
    }

    private protected override void UpdateExtraCommands()
    {
        // The null-conditional calls make this a no-op until the constructor's last two lines have
        // assigned the commands.
        ConfirmLoadCommand?.NotifyCanExecuteChanged();
        DeclineLoadCommand?.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Returning to Ready before the refresh lets the refreshed list be shown and started again.
    /// </summary>
    private Task Restart()
    {
        State = PageState.Ready;
        return RefreshDisclosureAsync();
    }
}

/*
 * Drives one diagnosis page through its states. It asks the engine to describe the probes for the
 * current options and keys that list by the serialized request. When Start is pressed it describes
 * them again and compares fingerprints, then runs the diagnosis under a shared gate with a
 * cancellation source, progress and a final report view. Two counters, one for descriptions and
 * one for runs, go up on every new request and on Abandon, and each awaited continuation checks
 * the number it captured, so only the latest result reaches the page. Every state change re-raises
 * the derived display properties and re-queries all commands. Copy and export build the report
 * text off the UI thread, with or without redaction.
 */
using NetDoctor.Contracts;
using NetDoctor.Core;
using NetDoctor.Presentation.Formatting;
using NetDoctor.Presentation.Mvvm;
using NetDoctor.Presentation.Reports;
using NetDoctor.Presentation.Services;
using System.Runtime.CompilerServices;

namespace NetDoctor.Presentation.ViewModels;

/// <summary>
/// What the three diagnosis pages share. The three differ in their options, their
/// text, the report's light presentation, and what is in the exported file; they do
/// not differ in how a diagnosis is disclosed, started, confirmed, cancelled or files
/// away, and three implementations of that machinery would be three copies of the one
/// rule that the disclosure must be the report.
/// The states run Preparing → Ready → Checking → (ConfirmingLoad) → Running → (Stopping) →
/// (Finished | Failed). The disclosure is rebuilt from the options alone, by the engine's
/// DescribeProbesAsync, so it lists enough to authorize the run without sending anything.
/// A page may be left while a diagnosis runs on it; Abandon is what then
/// keeps a late completion from updating a page no one is looking at.
/// </summary>
public abstract class DiagnosisPageViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Source of the engine, the gate, the adapter picker, formatting, feedback, clipboard, files
    /// and time. The gate can be held by another scenario's page, which GateNote reports.
    /// </summary>
    private readonly PageServices _services;
    private PageState _state;
    private DisclosureViewModel? _disclosure;
    private DisclosureStatus _disclosureStatus;
    /// <summary>
    /// The serialized request that the shown disclosure was described from. CanStart requires it to
    /// equal the key of the options as they stand, so a list shown for earlier options cannot
    /// authorize a start.
    /// </summary>
    private string? _disclosureKey;
    /// <summary>
    /// Incremented by each describe, each settled change, each recheck and Abandon. A describe that
    /// returns to find a larger number drops its result: change A starts a describe at 3, change B
    /// takes 4, and when A returns 3 != 4 discards it.
    /// </summary>
    private int _disclosureGeneration;
    /// <summary>
    /// Incremented per run and by Abandon. Progress callbacks and the completion compare it with
    /// the number their run captured, so an abandoned run cannot write to the page.
    /// </summary>
    private int _runGeneration;
    /// <summary>
    /// Set only from the start of a run until the engine call returns, so Cancel and Abandon reach
    /// nothing outside that window.
    /// </summary>
    private CancellationTokenSource? _runCancellation;
    private RunProgressViewModel? _progress;
    private ReportViewModel? _report;
    private string? _notice;
    private string? _failureText;
    private bool _disposed;
    /// <summary>Kept so that Dispose can detach them from the shared adapter picker and gate.</summary>
    private readonly EventHandler _adaptersChanged;
    private readonly System.ComponentModel.PropertyChangedEventHandler _adapterStateChanged, _gateChanged;

    /// <summary>Describes the probes a diagnosis would send, from the options alone.</summary>
    protected abstract DiagnosticRequest BuildDescriptionRequest();

    /// <summary>
    /// The commands' predicates read page state but are re-evaluated only when UpdateCommands runs.
    /// PendingDisclosure starts completed, so awaiting it before any option change returns at once.
    /// </summary>
    internal DiagnosisPageViewModel(DiagnosticScenario scenario, PageServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        Scenario = scenario;
        _services = services;
        PendingDisclosure = Task.CompletedTask;

        StartCommand = new AsyncRelayCommand(StartAsync, () => CanStart);
        CancelCommand = new RelayCommand(Cancel, () => State is PageState.Running);
        // The pattern binds "Finished or Failed" before the &&, so the command needs this page's
        // run to have ended and no page to be holding the gate.
        NewDiagnosisCommand = new RelayCommand(NewDiagnosis, () => State is PageState.Finished or PageState.Failed && !Gate.IsBusy);
        RetryDisclosureCommand = new RelayCommand(RequestDisclosure,
            () => DisclosureStatus == DisclosureStatus.Failed && IsEditable);
        CopyReportCommand = new AsyncRelayCommand(CopyReportAsync, () => Report is not null);
        ExportReportCommand = new AsyncRelayCommand(ExportReportAsync, () => Report is not null);

        // The adapter selection and the adapter list both feed the request, so either change can
        // alter what would be contacted.
        Adapters.SelectionChanged += _adaptersChanged = (_, _) => OnOptionsChanged();
        Adapters.Refreshed += _adaptersChanged;
        // A 'can run' can depend on the adapter list loading or on the remembered
        // adapter being present, and a control's enabled state does not follow a
        // command by itself.
        Adapters.PropertyChanged += _adapterStateChanged = (_, e) =>
        {
            if (e.PropertyName is nameof(AdapterPickerViewModel.State) or nameof(AdapterPickerViewModel.SelectionIsMissing))
                UpdateCommands();
        };
        // A gate change can come from any page. It refreshes this page's note about another page's
        // run, and through UpdateCommands, Start and New diagnosis.
        Gate.PropertyChanged += _gateChanged = (_, _) =>
        {
            OnPropertyChanged(nameof(GateNote));
            UpdateCommands();
        };
    }

    public DiagnosticScenario Scenario { get; }
    public AdapterPickerViewModel Adapters => _services.Adapters;

    public PageState State
    {
        get => _state;
        // The display properties below are computed from the state rather than stored, so each has
        // to be raised here. One left out would keep its old value on screen.
        protected set
        {
            if (SetProperty(ref _state, value))
            {
                OnPropertyChanged(nameof(IsSetupExpanded));
                OnPropertyChanged(nameof(IsEditable));
                OnPropertyChanged(nameof(IsRunning));
                OnPropertyChanged(nameof(ShowsReport));
                OnPropertyChanged(nameof(ShowsPreviousResultLabel));
                OnPropertyChanged(nameof(StatusText));
                UpdateCommands();
            }
        }
    }

    /// <summary>
    /// Open while the list is being prepared, the options are being chosen, the list is
    /// being rechecked or a start waits to be confirmed. Closed while a diagnosis runs
    /// and once it has finished or failed.
    /// </summary>
    public bool IsSetupExpanded => State is PageState.Preparing or PageState.Ready or PageState.Checking or PageState.ConfirmingLoad;

    /// <summary>
    /// What may be altered: the options, while the list is being prepared or is shown
    /// to start from. Altering an option is what makes a shown disclosure stale.
    /// </summary>
    public bool IsEditable => State is PageState.Preparing or PageState.Ready;
    /// <summary>
    /// Stopping counts as running, so progress keeps being applied and the report stays hidden
    /// until the engine returns.
    /// </summary>
    public bool IsRunning => State is PageState.Running or PageState.Stopping;

    public DisclosureViewModel? Disclosure
    {
        get => _disclosure;
        private set => SetProperty(ref _disclosure, value);
    }

    public DisclosureStatus DisclosureStatus
    {
        get => _disclosureStatus;
        private set
        {
            // StatusText falls back to DisclosureMessage in Ready, Finished and Failed, so both
            // follow a status change.
            if (SetProperty(ref _disclosureStatus, value))
            {
                OnPropertyChanged(nameof(DisclosureMessage));
                OnPropertyChanged(nameof(StatusText));
                UpdateCommands();
            }
        }
    }

    /// <summary>
    /// Names what the description is doing or why there is no list to authorize. Null
    /// while a list is shown, whose own text already says nothing was sent.
    /// </summary>
    public string? DisclosureMessage => DisclosureStatus switch
    {
        DisclosureStatus.Loading => "Reading the network configuration to list what a diagnosis would contact. This sends nothing.",
        DisclosureStatus.Updating => "Updating the list for the options you chose. This sends nothing.",
        DisclosureStatus.Failed => "NetDoctor could not read the network configuration, so it cannot say what a diagnosis would contact. Nothing was sent.",
        DisclosureStatus.InvalidOptions => OptionsProblem,
        _ => null
    };

    public RunProgressViewModel? Progress
    {
        get => _progress;
        private set => SetProperty(ref _progress, value);
    }

    public ReportViewModel? Report
    {
        get => _report;
        private set
        {
            // The report drives both the lower result and the "previous result" label shown while
            // setup is open, so all three are re-raised together.
            if (SetProperty(ref _report, value))
            {
                OnPropertyChanged(nameof(ShowsReport));
                OnPropertyChanged(nameof(ShowsPreviousResultLabel));
                OnPropertyChanged(nameof(PreviousResultLabel));
                UpdateCommands();
            }
        }
    }

    /// <summary>The finished result, shown in the lower part of the page.</summary>
    public bool ShowsReport => Report is not null && !IsRunning && State != PageState.Failed;

    /// <summary>
    /// The result from a diagnosis before the one being set up, kept until the next
    /// one starts. Naming when it ran is what tells the two apart.
    /// </summary>
    public bool ShowsPreviousResultLabel => Report is not null && IsSetupExpanded;
    /// <summary>
    /// Empty rather than null when there is no report, so a bound label shows nothing.
    /// </summary>
    public string PreviousResultLabel => Report is null ? string.Empty : $"Previous result ({Report.StartedClock})";

    public string? Notice
    {
        get => _notice;
        protected set => SetProperty(ref _notice, value);
    }

    private Tone _noticeTone = Tone.Info;
    public Tone NoticeTone
    {
        get => _noticeTone;
        protected set => SetProperty(ref _noticeTone, value);
    }
    public string? FailureText
    {
        get => _failureText;
        private set => SetProperty(ref _failureText, value);
    }

    /// <summary>
    /// Defaults to true, so copy and export redact unless the user clears the option.
    /// </summary>
    private bool _redactForSharing = true;
    /// <summary>
    /// Whether a report copied or saved removes what identifies the network being
    /// diagnosed. Shown on each page on its own: the diagnostics are worth sharing
    /// precisely because they identify a network, and the wording has to match the
    /// file, which names the option once.
    /// </summary>
    public bool RedactForSharing
    {
        get => _redactForSharing;
        set => SetProperty(ref _redactForSharing, value);
    }

    public string RedactOption => "Remove identifying details (recommended for sharing)";
    public string RedactHelp => "Replaces this computer's addresses, public addresses in its configuration, adapter identifiers, DNS suffixes and policy names, proxy settings, the endpoint you named and the addresses it resolved to, captive-portal hosts, the issuers of rejected certificates and a load test server other than the default with placeholders. Adapter names and descriptions are kept. Review a report before you share it.";

    public string? GateNote
    {
        get
        {
            // Text appears only when the gate is held by a different scenario. A free gate, or one
            // held by this page, yields null.
            if (Gate.Current is { } current && current != Scenario) return Wording.OtherPageRunning(current);
            return null;
        }
    }

    /// <summary>
    /// What the page is doing, in words, for the window's automation name. The page
    /// has no heading of its own where this sits, and the heading is what a screen
    /// reader reads first, so without this a focus announcement names a page and says
    /// nothing about what to do on it. The same facts a
    /// sighted user reads.
    /// </summary>
    public string StatusText => State switch
    {
        PageState.Preparing => "Reading the network configuration to list what a diagnosis would contact. This sends nothing.",
        PageState.Checking => "Checking that the list is still current. This sends nothing.",
        PageState.ConfirmingLoad => "Start the loaded-latency test?",
        PageState.Running => "Diagnosing",
        PageState.Stopping => "Stopping. The result will show what was measured before.",
        _ => DisclosureMessage ?? string.Empty
    };

    public AsyncRelayCommand StartCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand NewDiagnosisCommand { get; }
    public RelayCommand RetryDisclosureCommand { get; }
    public AsyncRelayCommand CopyReportCommand { get; }
    public AsyncRelayCommand ExportReportCommand { get; }

    /// <summary>
    /// What the last change of a user's options set in motion, so a test can wait for
    /// it without sleeping. Already-completed when the options were built rather than
    /// assigned, and replaced on every change; a later disclosure in flight is not
    /// abandoned by it, because the key still guards whichever one lands.
    /// </summary>
    public Task PendingDisclosure { get; private set; }

    /// <summary>
    /// Every condition has to hold at the moment of asking. The last one builds and serializes the
    /// request on each query, which catches a shown list that belongs to options since changed,
    /// even when the status still reads Current.
    /// </summary>
    public bool CanStart =>
        State == PageState.Ready
        && !Gate.IsBusy
        && DisclosureStatus == DisclosureStatus.Current
        && Disclosure is { CanRun: true }
        && OptionsAreValid
        && !Adapters.SelectionIsMissing
        && Adapters.State != AdapterListState.Loading
        && _disclosureKey == TryKeyOfCurrentOptions();

    /// <summary>
    /// Shared helpers for derived pages. The gate and engine stay private, so only this class
    /// enters, leaves or calls them.
    /// </summary>
    protected ValueFormat Format => _services.Format;
    protected Feedback Feedback => _services.Feedback;
    private DiagnosisGate Gate => _services.Gate;
    private INetDoctorEngine Engine => _services.Engine;

    /// <summary>
    /// Whether the option values as they stand describe a diagnosis the engine would
    /// accept. The windows catch what the type system cannot say, a TTL outside 2
    /// through 255 or an interval below 100 ms, and say so instead of starting the
    /// probes and leaving them to fail as one incident apiece.
    /// </summary>
    protected virtual bool OptionsAreValid => true;

    /// <summary>What is wrong with the entered values, named in the window; null when valid.</summary>
    public virtual string? OptionsProblem => null;

    /// <summary>
    /// How finely the running page shows a measurement and how far it allows one to
    /// grow, taken from the request a diagnosis would run. Every run has a sample that
    /// arrives while it is still going, and how many of those one page keeps has to
    /// agree with how many the progress view can draw, or a sample the page read is
    /// dropped when it is drawn.
    /// </summary>
    protected virtual (TimeSpan Interval, long? MaxBytes) ProgressSettings(DiagnosticRequest request)
        => (request.Gaming.SampleInterval, request.Gaming.LoadedLatency is { } load ? load.MaxBytes : null);

    /// <summary>
    /// What to do, given the light request that was disclosed and a disclosure
    /// rechecked immediately before. The gaming pages ask whether the loaded-latency
    /// confirmation in <paramref name="fresh"/> comes into force; the health page has
    /// no such step and endorses.
    /// </summary>
    private protected virtual Task ProceedAsync(DiagnosticRequest described, DisclosureViewModel fresh)
        => RunAsync(described);

    /// <summary>
    /// Re-describes the options and displays what would be disclosed. Idempotent; a
    /// second call for the same options writes nothing. Setup sends no probes.
    /// </summary>
    public Task RefreshDisclosureAsync()
    {
        // Returns the task that RequestDisclosure just stored, so a caller awaits this describe
        // and not an earlier one.
        RequestDisclosure();
        return PendingDisclosure;
    }

    /// <summary>
    /// Called whenever the user changes an option, and whenever the adapter list
    /// changes: the list that was shown may no longer match what those describe.
    /// Keyed by the options, so a page's re-assignment of a value it already holds, and
    /// prefilling on restore, write nothing.
    /// </summary>
    protected void OnOptionsChanged()
        => OnOptionsChanged(TimeSpan.Zero);

    /// <param name="settle">
    /// How long to wait before re-describing, during which a further change supersedes
    /// this one. Zero for anything that is not a repeated gesture.
    /// </param>
    protected void OnOptionsChanged(TimeSpan settle)
    {
        // Raised before the editable check, so the validation text follows the values in every
        // state.
        OnPropertyChanged(nameof(OptionsProblem));
        // Withdrawn in every state, including Checking and ConfirmingLoad, so no confirmation
        // outlives the options it was given for.
        WithdrawConfirmation();

        // Outside setup no describe starts. A recheck in progress still notices the change,
        // because it compares the current key when the engine returns.
        if (!IsEditable)
        {
            UpdateCommands();
            return;
        }
        // A zero or negative settle describes at once, and LoadDisclosureAsync takes its own
        // generation.
        if (settle <= TimeSpan.Zero)
        {
            RequestDisclosure();
            return;
        }

        // The status changes at once; only the describe waits for the settle.
        var generation = ++_disclosureGeneration;
        DisclosureStatus = OptionsAreValid ? DisclosureStatus.Updating : DisclosureStatus.InvalidOptions;
        UpdateCommands();
        PendingDisclosure = SettleThenRequestAsync(generation, settle);
    }

    private async Task SettleThenRequestAsync(int generation, TimeSpan settle)
    {
        // Waits on the injected time provider, so a test can advance time. A superseded wait is
        // not cancelled; it runs out and stops at the generation check.
        await Task.Delay(settle, _services.Time, CancellationToken.None).ConfigureAwait(true);
        // The live validity state is already visible; this only rebuilds the request.
        if (generation == _disclosureGeneration && IsEditable && !_disposed)
            await LoadDisclosureAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Shared setter for an option a gaming page exposes. Alters only while setup is
    /// editable, so an automated control cannot change a diagnosis already under way.
    /// </summary>
    protected bool SetOption<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // The unchanged value is raised again so a bound control snaps back to what the field
        // still holds. The field is not written.
        if (!IsEditable)
        {
            OnPropertyChanged(propertyName);
            return false;
        }
        // Assigning a value already held writes nothing and starts no describe, which makes
        // prefilling harmless.
        if (!SetProperty(ref field, value, propertyName)) return false;
        OnOptionsChanged();
        return true;
    }

    /// <summary>
    /// Withdraws anything already set in motion for the options that were just
    /// replaced. A change to the gaming page withdraws the loaded-latency
    /// confirmation; the health page has nothing to withdraw.
    /// </summary>
    private protected virtual void WithdrawConfirmation()
    {
    }

    /// <summary>
    /// Called after every change to state, status, report or gate, because the commands do not
    /// observe the properties their predicates read.
    /// </summary>
    protected void UpdateCommands()
    {
        StartCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
        NewDiagnosisCommand.NotifyCanExecuteChanged();
        RetryDisclosureCommand.NotifyCanExecuteChanged();
        CopyReportCommand.NotifyCanExecuteChanged();
        ExportReportCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanStart));
        UpdateExtraCommands();
    }

    /// <summary>A command owned by a derived page; refreshed with the rest.</summary>
    private protected virtual void UpdateExtraCommands() { }

    /// <summary>
    /// Starts the describe without awaiting it and stores its task for tests and
    /// RefreshDisclosureAsync.
    /// </summary>
    private void RequestDisclosure() => PendingDisclosure = LoadDisclosureAsync();

    private async Task LoadDisclosureAsync()
    {
        // Taken before validation, so even invalid options supersede a describe already in flight.
        var generation = ++_disclosureGeneration;

        if (!OptionsAreValid)
        {
            DisclosureStatus = DisclosureStatus.InvalidOptions;
            return;
        }

        var request = BuildDescriptionRequest();
        var key = KeyOf(request);
        // Updating means a previous list is still on screen while its replacement is described.
        // Loading means there is none yet.
        DisclosureStatus = Disclosure is null ? DisclosureStatus.Loading : DisclosureStatus.Updating;

        ProbeDisclosure described;
        // The describe is never cancelled. A superseded one completes and is ignored by the
        // generation check.
        try { described = await Engine.DescribeProbesAsync(request, CancellationToken.None).ConfigureAwait(true); }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Only the latest describe may report failure. An older one failing after a newer one
            // started changes nothing.
            if (generation == _disclosureGeneration)
            {
                DisclosureStatus = DisclosureStatus.Failed;
                // The first description failed; the page can still be re-described
                // with Retry, and either way it is no longer 'preparing'.
                if (State == PageState.Preparing) State = PageState.Ready;
            }
            return;
        }
        // A result is applied only when this describe is still the latest and the page still
        // exists.
        if (generation != _disclosureGeneration || _disposed) return;

        // The list and its key are set together. The key comes from the request built before the
        // await, so it names the options the list was described for, not any later ones.
        Disclosure = new DisclosureViewModel(described, Format);
        _disclosureKey = key;
        DisclosureStatus = DisclosureStatus.Current;
        if (State == PageState.Preparing) State = PageState.Ready;
        UpdateCommands();
    }

    private async Task StartAsync()
    {
        // Guarded again because an execute can arrive without a fresh predicate check. The shown
        // list's fingerprint is what the recheck must reproduce.
        if (!CanStart || Disclosure is not { } shown) return;
        // This one request is both rechecked and run, so what runs is what was just compared.
        var request = BuildDescriptionRequest();

        // The list is described again and compared with the one shown before anything
        // is sent.
        var fresh = await RecheckAsync(request, shown.Fingerprint).ConfigureAwait(true);
        // Null means RecheckAsync has already put the page back in Ready and said why, or left it
        // to another path. Nothing more happens here.
        if (fresh is not null) await ProceedAsync(request, fresh).ConfigureAwait(true);
    }

    /// <summary>
    /// Re-describes and requires the list to be exactly what the user saw. Null when
    /// it changed, which is said once, or could not be read.
    /// </summary>
    private protected async Task<DisclosureViewModel?> RecheckAsync(DiagnosticRequest described, string shownFingerprint)
    {
        // The key and generation are captured before the await. Checking makes the page not
        // editable, so adapter changes during the wait do not re-describe, but they do change the
        // current key compared below.
        var key = KeyOf(described);
        var generation = ++_disclosureGeneration;
        State = PageState.Checking;
        // A notice from an earlier attempt would otherwise stay beside the new check.
        Notice = null;

        ProbeDisclosure recheck;
        try { recheck = await Engine.DescribeProbesAsync(described, CancellationToken.None).ConfigureAwait(true); }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Failure is shown whenever the page is still checking and not disposed, also after
            // Abandon superseded this recheck, so the page is never left in Checking.
            if (!_disposed && State == PageState.Checking)
            {
                DisclosureStatus = DisclosureStatus.Failed;
                State = PageState.Ready;
            }
            return null;
        }

        // Another path moved the page out of Checking, or it was disposed, so the result belongs
        // to no one.
        if (_disposed || State != PageState.Checking) return null;

        // The options changed while the list was being rechecked.
        if (generation != _disclosureGeneration || TryKeyOfCurrentOptions() != key)
        {
            State = PageState.Ready;
            RequestDisclosure();
            return null;
        }

        var fresh = new DisclosureViewModel(recheck, Format);
        // Any of three differences stops the start: a different fingerprint, a list that cannot
        // run now, or a shown list described for another key. For example, a VPN connecting
        // changes the fingerprint, the new list is shown with a warning, and the user must press
        // Start again.
        if (fresh.Fingerprint != shownFingerprint || !fresh.CanRun || key != _disclosureKey)
        {
            // The list changed: the new one is shown and the start asked for again.
            Disclosure = fresh;
            _disclosureKey = key;
            DisclosureStatus = DisclosureStatus.Current;
            State = PageState.Ready;
            // When the list still runs, the general "it changed" wording is shown; otherwise the
            // list's own stated problem is.
            ShowNotice(fresh.CanRun
                ? "What NetDoctor would contact changed since the list was shown, for example because an adapter or a VPN connected or disconnected. Nothing was sent. Review the updated list and start again."
                : fresh.Problem!, Tone.Warning);
            return null;
        }

        // Identical and runnable: handed to ProceedAsync, which may ask for a further confirmation
        // before running.
        return fresh;
    }

    private protected async Task RunAsync(DiagnosticRequest request)
    {
        // Another page holds the gate. The page leaves Checking or ConfirmingLoad for Ready, so
        // Start becomes possible again once the gate frees.
        if (!Gate.TryEnter(Scenario))
        {
            // What follows is a 'can run' again: the gate is part of it.
            State = PageState.Ready;
            ShowNotice(GateNote ?? Wording.OtherPageRunning(Scenario), Tone.Info);
            return;
        }

        // Each run gets its own generation and its own cancellation source. The source is disposed
        // in the outer finally however the run ends.
        var run = ++_runGeneration;
        var cancellation = new CancellationTokenSource();
        try
        {
            // Stored so Cancel and Abandon can reach this run's token.
            _runCancellation = cancellation;
            var (interval, maxBytes) = ProgressSettings(request);
            // The previous result is dropped only here, which is why it stays visible as
            // "previous" through setup.
            Report = null;
            FailureText = null;
            Notice = null;
            // The bounded buffer's resolution: once the buffer has filled, a
            // measurement is kept at most this far from the previous one, so the
            // progress chart must plot the buffer at the same spacing.
            Progress = new RunProgressViewModel(Scenario, Format, interval, maxBytes);
            State = PageState.Running;
            // Only the Gaming scenario announces a sampling duration; other pages pass null.
            Feedback.Announce(Wording.Started(Scenario,
                Scenario == DiagnosticScenario.Gaming ? request.Gaming.SamplingDuration : null));

            // Progress<T> posts to the context it was created on, which is the UI thread here. A
            // report that arrives after Abandon or after the run ended fails the check and is
            // dropped.
            var reporter = new Progress<DiagnosticProgress>(report =>
            {
                if (run == _runGeneration && IsRunning) Progress?.Apply(report);
            });

            DiagnosticReport? result = null;
            Exception? failure = null;
            try
            {
                result = await Engine.DiagnoseAsync(request, reporter, cancellation.Token).ConfigureAwait(true);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException) { failure = exception; }
            finally
            {
                // Always runs, so the gate is released and the token detached even for an
                // abandoned or failed run, before the generation check below returns.
                _runCancellation = null;
                Gate.Exit();
            }

            // Abandoned or disposed: the gate is already free, and nothing on the page is touched.
            if (run != _runGeneration || _disposed) return;

            ReportViewModel? view = null;
            if (result is not null)
            {
                // A report the view cannot build is treated like an engine failure.
                try { view = new ReportViewModel(result, Format); }
                catch (Exception exception) when (exception is not OutOfMemoryException) { failure = exception; }
            }

            // Cleared in both outcomes, so the live progress view never remains beside a result or
            // a failure.
            Progress = null;

            if (view is null)
            {
                // No report is shown as a failure, and 'nothing was measured' is a
                // result, not a failure: the engine asserts a report for every
                // outcome, so this arm is an internal error or a report no view
                // could construct. Either way the reader learns the engine's own
                // reason.
                var exception = failure ?? new InvalidOperationException("The engine returned no report.");
                // The reader sees the exception's type name and its message as passed through
                // ReportFacts.Show.
                FailureText = Wording.EngineFailed(exception.GetType().Name,
                    Reports.ReportFacts.Show(exception.Message, 300));
                State = PageState.Failed;
                Feedback.Announce(FailureText);
                // Reported after the page has already shown and announced the failure.
                _services.ReportError(exception);
                return;
            }

            // The report is set while the state is still Running, so ShowsReport turns true only
            // when Finished is raised.
            Report = view;
            State = PageState.Finished;
            // Cancellation reports what was measured before; it is a normal
            // completion with a reduced report, not an error.
            Feedback.Announce(result!.Completion == DiagnosticCompletion.Cancelled
                ? "Diagnosis cancelled. The result shows only what was measured before."
                : Wording.Finished(view.Verdict.Outcome.Text, view.Verdict.Headline));

            // The adapter list is refreshed without awaiting. Its Refreshed event then
            // re-describes through the handler wired in the constructor.
            if (result.Completion == DiagnosticCompletion.AdapterChanged && Adapters.IsEnabled)
                Adapters.RefreshAsync(CancellationToken.None);
        }
        finally
        {
            cancellation?.Dispose();
        }
    }

    private void Cancel()
    {
        // Only a running diagnosis stops. A second press finds Stopping and returns.
        if (State != PageState.Running) return;
        State = PageState.Stopping;
        Feedback.Announce("Stopping. The result will show what was measured before.");
        _runCancellation?.Cancel();
    }

    /// <summary>
    /// Switches the page away from a diagnosis that may still be running. The diagnosis
    /// is cancelled, the screen stops being refreshed from it and its completion, if it
    /// ever comes, is dropped.
    /// </summary>
    public void Abandon()
    {
        // The state is left as it is. RunAsync's finally still releases the gate, and any describe
        // or recheck returning later fails its generation check.
        _runGeneration++;
        _disclosureGeneration++;
        _runCancellation?.Cancel();
    }

    /// <summary>
    /// The report is kept, so it shows with its "previous result" label while the next diagnosis is
    /// set up.
    /// </summary>
    private void NewDiagnosis()
    {
        FailureText = null;
        Notice = null;
        State = PageState.Ready;
        // The list is described again for the options as they stand.
        RequestDisclosure();
    }

    private async Task CopyReportAsync()
    {
        if (Report is not { } report) return;
        // Read once before the await, so toggling the option while the text is built does not
        // change what is copied or how the copy message describes it.
        var redact = RedactForSharing;
        string text;
        try
        {
            // Built on the thread pool with the tool version. A failure here is shown with the
            // save-failed wording.
            text = await Task.Run(() => ReportExport.Text(report.Source, redact, Format, _services.ToolVersion)).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Feedback.ShowTransient(Wording.SaveFailed(Reports.ReportFacts.Show(exception.Message, 200)), isError: true);
            return;
        }

        // The clipboard can refuse. The message then says why, and the copy is not retried.
        var copied = _services.Clipboard.TrySetText(text);
        Feedback.ShowTransient(copied ? Wording.Copied(redact)
            : "Could not copy: another program is using the clipboard. Try again.", isError: !copied);
    }

    /// <summary>
    /// Writes the report to a path the user picks. Building the content runs off the
    /// UI thread.
    /// </summary>
    private async Task ExportReportAsync()
    {
        if (Report is not { } report) return;
        var redact = RedactForSharing;

        // The suggested name uses the JSON format. The picked target's own format decides what is
        // written.
        var target = _services.Files.PickTarget(ReportExport.FileName(report.Source, Services.ReportFormat.Json));
        // Null when the user dismissed the picker; nothing is built or written.
        if (target is null) return;

        try
        {
            // Build and write share one handler, so a failure in either is shown the same way.
            var content = await Task.Run(() => ReportExport.Create(report.Source, target.Format, redact, Format, _services.ToolVersion)).ConfigureAwait(true);
            await _services.Files.WriteAsync(target.Path, content, CancellationToken.None).ConfigureAwait(true);
            Feedback.ShowTransient(Wording.Saved(Path.GetFileName(target.Path), redact), isError: false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Feedback.ShowTransient(Wording.SaveFailed(Reports.ReportFacts.Show(exception.Message, 200)), isError: true);
        }
    }

    private protected void ShowNotice(string text, Tone tone)
    {
        // The tone is set before the text, so a bound notice never shows new text in the old tone.
        // Every notice is also announced.
        NoticeTone = tone;
        Notice = text;
        Feedback.Announce(text);
    }

    /// <summary>The request's key as it currently stands, or null while the options cannot build one.</summary>
    private string? TryKeyOfCurrentOptions()
    {
        // Null when the options are invalid or building the request throws ArgumentException, so
        // CanStart and the recheck do not match any stored key.
        if (!OptionsAreValid) return null;
        try { return KeyOf(BuildDescriptionRequest()); }
        catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// Identifies a request by what its disclosure depends on. Serialized, so it
    /// distinguishes exactly what the engine distinguishes.
    /// </summary>
    internal static string KeyOf(DiagnosticRequest request) => NetDoctorJson.Serialize(request);

    public void Dispose()
    {
        // Safe to call twice. Abandon cancels any run and invalidates pending describes, and
        // _disposed stops their late results from being applied. The shared picker and gate stop
        // reaching this page.
        if (_disposed) return;
        _disposed = true;
        Adapters.SelectionChanged -= _adaptersChanged;
        Adapters.Refreshed -= _adaptersChanged;
        Adapters.PropertyChanged -= _adapterStateChanged;
        Gate.PropertyChanged -= _gateChanged;
        Abandon();
        GC.SuppressFinalize(this);
    }
}

/*
 * Builds the shared services once and hands the same PageServices to both pages. As a result, they
 * share one adapter picker, one diagnosis gate, one feedback object and one formatter. A
 * subscription on the gate disables the adapter picker and re-announces IsBusy whenever a run
 * starts or ends on either page. The keyboard entry points, PrimaryAction and EscapeAction, act on
 * whichever page is current. InitializeAsync is meant to run after construction. Dispose releases
 * the pages and Feedback, and it also makes a still-running InitializeAsync stop early.
 */
using NetDoctor.Contracts;
using NetDoctor.Presentation.Mvvm;
using NetDoctor.Presentation.Services;

namespace NetDoctor.Presentation.ViewModels;

/// <summary>The application's page set and its shared one-diagnosis-at-a-time rule.</summary>
/// <remarks>
/// There are exactly two pages, and switching between them is free even mid-run — the run keeps
/// progressing in the background. Only starting or cancelling is gated, and the gate spans both
/// pages, because two diagnoses at once would be two times the probes and two results arriving
/// in an order nobody asked for.
/// </remarks>
public sealed class MainViewModel : ObservableObject, IDisposable
{
    private Page _selectedPage;
    private bool _disposed;

    public MainViewModel(
        INetDoctorEngine engine,
        IClipboardService clipboard,
        IReportFileService files,
        NetDoctor.Presentation.Formatting.ValueFormat format,
        TimeProvider time,
        string toolVersion)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(clipboard);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(format);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(toolVersion);

        // Feedback, Gate and Adapters must exist before PageServices, because they are passed into
        // it.
        Feedback = new Feedback(time);
        Gate = new DiagnosisGate();
        Adapters = new AdapterPickerViewModel(engine);

        // OnUnexpectedError is handed to the pages as a callback, so their failures surface
        // through this object's UnexpectedError event.
        var services = new PageServices(
            engine, Adapters, Gate, Feedback, clipboard, files, format, toolVersion, time, OnUnexpectedError);
        Internet = new GeneralDiagnosisViewModel(services);
        Gaming = new GamingDiagnosisViewModel(services);

        // Only IsBusy changes are acted on, and the adapter picker is enabled exactly when no run
        // is in progress on either page.
        Gate.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DiagnosisGate.IsBusy))
            {
                Adapters.IsEnabled = !Gate.IsBusy;
                OnPropertyChanged(nameof(IsBusy));
            }
        };
    }

    /// <summary>
    /// Raised when work that should not fail did so, so the window can report it rather than
    /// letting an exception tear a run down the wrong way.
    /// </summary>
    public event EventHandler<Exception>? UnexpectedError;

    public Feedback Feedback { get; }

    public DiagnosisGate Gate { get; }

    /// <summary>Interface choice for Windows' resolver and routing measurements; shared by both pages.</summary>
    public AdapterPickerViewModel Adapters { get; }

    /// <summary>"Why is my internet not working properly?" — listed first.</summary>
    public GeneralDiagnosisViewModel Internet { get; }

    /// <summary>The game server diagnosis, with its foreground load test.</summary>
    public GamingDiagnosisViewModel Gaming { get; }

    /// <summary>The visible page.</summary>
    public Page SelectedPage
    {
        get => _selectedPage;
        set
        {
            // The index and current page derive from SelectedPage, so they are only announced when
            // the value actually changed.
            if (SetProperty(ref _selectedPage, value))
            {
                OnPropertyChanged(nameof(SelectedPageIndex));
                OnPropertyChanged(nameof(CurrentPage));
            }
        }
    }

    /// <summary>The selected page as a zero-based index, for a tab control that binds to one.</summary>
    public int SelectedPageIndex
    {
        get => (int)SelectedPage;
        // Values outside the enum are ignored. For example, the -1 a tab control reports for no
        // selection leaves the page unchanged.
        set { if (Enum.IsDefined(typeof(Page), value)) SelectedPage = (Page)value; }
    }

    /// <summary>The page currently on screen.</summary>
    public DiagnosisPageViewModel CurrentPage =>
        SelectedPage == Page.Gaming ? Gaming : Internet;

    /// <summary>Whether a run is in progress anywhere in the window.</summary>
    public bool IsBusy => Gate.IsBusy;

    public string AppName => "NetDoctor";

    public string Tagline => "Why is my connection not working properly?";

    /// <summary>The trust statement is always visible, for sighted users and screen-reader users alike.</summary>
    public string TrustBadge => "Read-only · no telemetry";

    /// <summary>Fills the interface list and waits for both pages' disclosures.</summary>
    public async Task InitializeAsync()
    {
        // ConfigureAwait(true) resumes on the caller's synchronization context, so the page calls
        // below run there too.
        await Adapters.RefreshAsync(CancellationToken.None).ConfigureAwait(true);
        // Dispose may have run while the refresh was awaited; then nothing more is started.
        if (_disposed)
        {
            return;
        }

        // When the adapter list did not become ready, the pages refresh their disclosures themselves.
        if (Adapters.State != AdapterListState.Ready)
        {
            // These calls are not awaited here. Their completion is observed through
            // PendingDisclosure below.
            Internet.RefreshDisclosureAsync();
            Gaming.RefreshDisclosureAsync();
        }

        // Waits for both pages' disclosure tasks, whichever path started them.
        await Task.WhenAll(Internet.PendingDisclosure, Gaming.PendingDisclosure).ConfigureAwait(true);
    }

    /// <summary>Enter: starts a diagnosis on the current page, or a new one after a result.</summary>
    public bool PrimaryAction()
    {
        // Starting a run takes precedence. A new diagnosis is offered only when Start cannot
        // execute.
        var page = CurrentPage;
        if (page.StartCommand.CanExecute(null))
        {
            page.StartCommand.Execute(null);
            return true;
        }
        if (page.NewDiagnosisCommand.CanExecute(null))
        {
            page.NewDiagnosisCommand.Execute(null);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Escape backs out of whatever is happening: a pending load offer is declined first, then the
    /// run is cancelled.
    /// </summary>
    public bool EscapeAction()
    {
        // Declining is checked first and only on the gaming page. One Escape declines a pending
        // load offer without cancelling the run, and a second Escape cancels it.
        if (SelectedPage == Page.Gaming && Gaming.DeclineLoadCommand.CanExecute(null))
        {
            Gaming.DeclineLoadCommand.Execute(null);
            return true;
        }
        if (CurrentPage.CancelCommand.CanExecute(null))
        {
            CurrentPage.CancelCommand.Execute(null);
            return true;
        }
        return false;
    }

    /// <summary>See <see cref="UnexpectedError"/>.</summary>
    private void OnUnexpectedError(Exception exception) => UnexpectedError?.Invoke(this, exception);

    public void Dispose()
    {
        // Repeated calls do nothing. The flag is also what InitializeAsync checks after its await.
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        Internet.Dispose();
        Gaming.Dispose();
        Feedback.Dispose();
    }
}

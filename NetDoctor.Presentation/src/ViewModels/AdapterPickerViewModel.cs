/*
 * The adapter list both pages share. RefreshAsync reads the engine's inventory and lists Automatic
 * first, then every adapter by name. The chosen adapter is kept across refreshes by its id; when a
 * refresh no longer finds it, the selection stays and SelectionIsMissing says so, so a request is
 * never silently moved to another adapter. A failed read is reported in State, never thrown.
 * Refreshed is raised once a list is ready, and SelectionChanged when the user picks another entry.
 */
using NetDoctor.Contracts;
using NetDoctor.Presentation.Mvvm;
using NetDoctor.Presentation.Reports;

namespace NetDoctor.Presentation.ViewModels;

/// <summary>One entry of the adapter list: Automatic, or one adapter by its id.</summary>
public sealed record AdapterChoice(AdapterSelection Selection, string Title, string Detail)
{
    /// <summary>A list control that shows items by their text displays the title.</summary>
    public override string ToString() => Title;
}

/// <summary>Interface choice for the measurements, with Automatic as the default.</summary>
public sealed class AdapterPickerViewModel : ObservableObject
{
    private static readonly AdapterChoice AutomaticChoice =
        new(AdapterSelection.Automatic, Wording.AutomaticAdapterTitle, Wording.AutomaticAdapterDetail);

    private readonly INetDoctorEngine _engine;
    private IReadOnlyList<AdapterChoice> _choices = [AutomaticChoice];
    private AdapterChoice _selectedChoice = AutomaticChoice;
    private AdapterListState _state = AdapterListState.Loading;
    private bool _selectionIsMissing;
    private bool _isEnabled = true;

    public AdapterPickerViewModel(INetDoctorEngine engine)
    {
        ArgumentNullException.ThrowIfNull(engine);
        _engine = engine;
        RefreshCommand = new AsyncRelayCommand(() => RefreshAsync(CancellationToken.None), () => IsEnabled);
    }

    /// <summary>Raised when the user picks another entry.</summary>
    public event EventHandler? SelectionChanged;

    /// <summary>Raised each time a freshly read list is ready.</summary>
    public event EventHandler? Refreshed;

    /// <summary>Automatic first, then the adapters of the last inventory read.</summary>
    public IReadOnlyList<AdapterChoice> Choices
    {
        get => _choices;
        private set => SetProperty(ref _choices, value);
    }

    /// <summary>
    /// The entry shown as chosen. A null, such as a list control clearing its selection while its
    /// items are replaced, is dropped and the choice stays.
    /// </summary>
    public AdapterChoice SelectedChoice
    {
        get => _selectedChoice;
        set
        {
            if (value is null || !SetProperty(ref _selectedChoice, value)) return;
            OnPropertyChanged(nameof(Selection));
            SelectionIsMissing = false;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>What a request names: Automatic, or the chosen adapter's id.</summary>
    public AdapterSelection Selection => _selectedChoice.Selection;

    public AdapterListState State
    {
        get => _state;
        private set
        {
            if (SetProperty(ref _state, value)) OnPropertyChanged(nameof(Message));
        }
    }

    /// <summary>True when the chosen adapter was not in the last list read.</summary>
    public bool SelectionIsMissing
    {
        get => _selectionIsMissing;
        private set
        {
            if (SetProperty(ref _selectionIsMissing, value)) OnPropertyChanged(nameof(Message));
        }
    }

    /// <summary>False while a diagnosis runs on either page.</summary>
    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (SetProperty(ref _isEnabled, value)) RefreshCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>Reads the adapters again.</summary>
    public AsyncRelayCommand RefreshCommand { get; }

    /// <summary>
    /// What the list is doing, or why the chosen adapter cannot be used; null while a list is
    /// ready and the choice is present.
    /// </summary>
    public string? Message =>
        SelectionIsMissing ? Wording.AdapterMissing(_selectedChoice.Title)
        : State switch
        {
            AdapterListState.Loading => Wording.AdaptersLoading,
            AdapterListState.Failed => Wording.AdaptersFailed,
            _ => null,
        };

    /// <summary>Reads the inventory and rebuilds the list; a failure is shown in State.</summary>
    public async Task RefreshAsync(CancellationToken cancellationToken)
    {
        State = AdapterListState.Loading;
        NetworkInventory inventory;
        try { inventory = await _engine.GetInventoryAsync(cancellationToken).ConfigureAwait(true); }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The previous list and choice stay, so a failed read changes nothing a request names.
            State = AdapterListState.Failed;
            return;
        }

        var choices = new List<AdapterChoice> { AutomaticChoice };
        choices.AddRange(inventory.Adapters.Select(adapter => new AdapterChoice(
            AdapterSelection.ForAdapter(adapter.Id),
            ReportFacts.Show(adapter.Name, 200),
            Wording.AdapterKindName(adapter.Kind) + " · " + Wording.AdapterStatusName(adapter.Status))));
        Choices = choices;

        // The choice is matched by its selection, so a renamed adapter keeps being chosen. One
        // that is gone stays chosen and is reported missing. A kept choice is announced even when
        // equal, so a list control that cleared its selection while it was gone shows it again.
        var kept = choices.FirstOrDefault(choice => choice.Selection == _selectedChoice.Selection);
        if (kept is not null)
        {
            _selectedChoice = kept;
            OnPropertyChanged(nameof(SelectedChoice));
        }
        SelectionIsMissing = kept is null;

        State = AdapterListState.Ready;
        Refreshed?.Invoke(this, EventArgs.Empty);
    }
}

/*
 * Drives one live row in the check list. A row starts as Running with a busy cue, and Complete
 * turns the cue off and sets the final label. The Status setter also raises a change for
 * AccessibleText, since that property is derived from it.
 */
using NetDoctor.Contracts;
using NetDoctor.Presentation.Mvvm;

namespace NetDoctor.Presentation.ViewModels;

/// <summary>One line of the live check list: what is being checked now.</summary>
public sealed class StageRowViewModel : ObservableObject
{
    /// <summary>
    /// Every new row starts with the neutral "Running" label and IsRunning true, matching the
    /// constructor's promise.
    /// </summary>
    private StatusLabel _status = new("Running", Tone.Neutral);
    private bool _isRunning = true;

    /// <summary>Creates the row in the running state.</summary>
    public StageRowViewModel(DiagnosticStage stage)
    {
        Stage = stage;
        Title = Wording.Stage(stage);
    }

    /// <summary>The catalogue stage.</summary>
    public DiagnosticStage Stage { get; }
    /// <summary>Plain title, e.g. DNS control result.</summary>
    public string Title { get; }
    /// <summary>Current label: Running, then the reporting status.</summary>
    public StatusLabel Status { get => _status; private set { if (SetProperty(ref _status, value)) { OnPropertyChanged(nameof(AccessibleText)); } } }
    /// <summary>True while the stage is still running; drives a busy cue.</summary>
    public bool IsRunning { get => _isRunning; private set => SetProperty(ref _isRunning, value); }
    /// <summary>Screen-reader sentence: title and label.</summary>
    public string AccessibleText => Title + ": " + Status.Text;

    /// <summary>
    /// Called once the stage ends. IsRunning is cleared before Status changes, so bindings see the
    /// busy cue stop and then the final label.
    /// </summary>
    internal void Complete(TestStatus? status)
    {
        IsRunning = false;
        // A null status means the stage produced no test result, so it shows a neutral "Done"
        // instead of a test status label.
        Status = status is { } value ? Wording.TestStatusLabel(value) : new StatusLabel("Done", Tone.Neutral);
    }
}

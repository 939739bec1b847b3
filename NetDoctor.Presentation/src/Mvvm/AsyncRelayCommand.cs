/*
 * Wraps an asynchronous delegate as a command that refuses to start a second run while one is
 * still in flight. ExecuteAsync sets the running flag and raises CanExecuteChanged so bound
 * controls disable. It then awaits the delegate, and in a finally clears the flag and raises the
 * event again, so a delegate that throws still re-enables the command.
 */
using System.Windows.Input;

namespace NetDoctor.Presentation.Mvvm;

/// <summary>
/// Non-reentrant asynchronous command.
/// </summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    private bool _isRunning;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        ArgumentNullException.ThrowIfNull(execute);
        _execute = execute;
        _canExecute = canExecute;
    }

    public bool IsRunning => _isRunning;
    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => !_isRunning && (_canExecute?.Invoke() ?? true);

    public async void Execute(object? parameter) => await ExecuteAsync().ConfigureAwait(true);

    /// <summary>
    /// Awaitable entry point; does nothing while a run is already in progress.
    /// </summary>
    public async Task ExecuteAsync()
    {
        if (!CanExecute(null)) return;
        _isRunning = true;
        NotifyCanExecuteChanged();
        try
        {
            // ConfigureAwait(true) resumes on the captured synchronization context, so the flag
            // reset and CanExecuteChanged in the finally run there.
            await _execute().ConfigureAwait(true);
        }
        finally
        {
            _isRunning = false;
            NotifyCanExecuteChanged();
        }
    }

    public void NotifyCanExecuteChanged() =>
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

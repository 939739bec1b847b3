/*
 * Synchronous commands: RelayCommand runs a plain action, and RelayCommand<T> first checks that
 * the command parameter is a T. Both recheck the predicate inside Execute, so calling Execute
 * directly while disabled does nothing. Neither raises CanExecuteChanged on its own; owners call
 * NotifyCanExecuteChanged when the predicate's inputs change.
 */
using System.Windows.Input;

namespace NetDoctor.Presentation.Mvvm;

/// <summary>Parameterless command.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        ArgumentNullException.ThrowIfNull(execute);
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;
    public void Execute(object? parameter)
    {
        if (CanExecute(parameter)) _execute();
    }

    public void NotifyCanExecuteChanged() =>
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>Typed command; the parameter must convert to T.</summary>
public sealed class RelayCommand<T> : ICommand
{
    private readonly Action<T> _execute;
    private readonly Func<T, bool>? _canExecute;

    public RelayCommand(Action<T> execute, Func<T, bool>? canExecute = null)
    {
        ArgumentNullException.ThrowIfNull(execute);
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) =>
        TryConvert(parameter, out var value) && (_canExecute?.Invoke(value) ?? true);
    public void Execute(object? parameter)
    {
        if (TryConvert(parameter, out var value) && (_canExecute?.Invoke(value) ?? true))
            _execute(value);
    }

    public void NotifyCanExecuteChanged() =>
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Accepts an instance of T, and accepts null only when T can hold null, handing over default.
    /// With RelayCommand&lt;int&gt; a null parameter fails, so the command reports disabled; with
    /// RelayCommand&lt;string&gt; it runs with null. No conversion is attempted, so the string "5"
    /// never becomes an int.
    /// </summary>
    private static bool TryConvert(object? parameter, out T value)
    {
        if (parameter is T typed)
        {
            value = typed;
            return true;
        }

        if (parameter is null)
        {
            if (default(T) is null)
            {
                value = default!;
                return true;
            }
        }

        value = default!;
        return false;
    }
}

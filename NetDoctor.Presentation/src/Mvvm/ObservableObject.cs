/*
 * Base for bindable objects. SetProperty stores a new value and raises PropertyChanged under the
 * calling property's name, but only when the default equality comparer sees a change. It returns
 * whether a change happened.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace NetDoctor.Presentation.Mvvm;

/// <summary>
/// Property-change notification base.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

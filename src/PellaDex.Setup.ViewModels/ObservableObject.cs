using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PellaDex.Setup.ViewModels;

/// <summary>Base of the view models: tells the UI when a property changes.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Stores the value and raises <see cref="PropertyChanged"/>; false when it was already equal.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values raise nothing. Callers use the returned bool to raise the notifications of
        // dependent properties.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    /// <summary>
    /// With CallerMemberName in Set, name is the calling property's name.
    /// </summary>
    protected void OnPropertyChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

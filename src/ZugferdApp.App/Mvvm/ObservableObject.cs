using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZugferdApp.App.Mvvm;

/// <summary>Base of the view models: raises PropertyChanged for the bound views.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Sets the field and raises PropertyChanged; false when the value did not change.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values raise nothing, so a view writing back the same value does not loop.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }
        field = value;
        Raise(name);
        return true;
    }

    /// <summary>
    /// Call Raise alone to notify a property that is computed from others.
    /// </summary>
    protected void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/*
 * Base for view models that raises PropertyChanged only when a stored value actually changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DorreRio.App.Infrastructure;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Compares with the default equality comparer and returns whether the field was replaced. The
    /// compiler supplies the calling property's name.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    protected void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
}

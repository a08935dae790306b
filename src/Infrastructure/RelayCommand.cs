/*
 * Command built from delegates; with no predicate it is always executable.
 */
using System.Windows.Input;

namespace DorreRio.App.Infrastructure;

public sealed class RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => canExecute?.Invoke(parameter) ?? true;
    public void Execute(object? parameter) => execute(parameter);
    /// <summary>
    /// CanExecuteChanged fires only when Refresh is called, so callers must call it after the state
    /// behind canExecute changes.
    /// </summary>
    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

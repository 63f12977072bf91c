/*
 * Wraps a parameterless action as an ICommand; the command parameter is ignored.
 */
using System.Windows.Input;

namespace AVCue.App.ViewModels;

/// <summary>Small ICommand adapter.</summary>
public sealed class RelayCommand(Action execute, Func<bool>? canExecute = null) : ICommand
{
    private readonly Action _execute = execute ?? throw new ArgumentNullException(nameof(execute));
    private readonly Func<bool>? _canExecute = canExecute;

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// With no predicate the command can always execute.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();

    /// <summary>
    /// The event isn't tied to CommandManager, so bound controls refresh their enabled state only
    /// when this is called.
    /// </summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

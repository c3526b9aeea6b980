/*
 * Two ICommand implementations over delegates: RelayCommand runs an action, and AsyncCommand
 * awaits a task and refuses to start again until it ends. Both run only when the optional
 * predicate allows, and with no predicate they always run. The owner must call
 * RaiseCanExecuteChanged when the predicate's inputs change.
 */
using System.Windows.Input;

namespace PellaDex.Setup.ViewModels;

/// <summary>A command that runs an action.</summary>
public sealed class RelayCommand(Action execute, Func<bool>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;

    public void Execute(object? parameter)
    {
        // Execute checks again, so a call that bypasses the UI's enabled state does nothing.
        if (CanExecute(parameter)) execute();
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>A command that runs a task; it cannot start again while the task runs.</summary>
public sealed class AsyncCommand(Func<Task> execute, Func<bool>? canExecute = null) : ICommand
{
    private bool _running;

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => !_running && (canExecute?.Invoke() ?? true);

    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter)) return;
        // Set and announced before the await, so a bound button disables at once and a second
        // click is refused.
        _running = true;
        RaiseCanExecuteChanged();
        try
        {
            await execute().ConfigureAwait(true);
        }
        finally
        {
            // The finally block clears the flag even when the task throws; the exception itself is
            // not caught here.
            _running = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

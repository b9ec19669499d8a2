/*
 * Runs an async delegate as a WPF command and blocks re-entry with a flag that is set before the
 * delegate starts and cleared when its task ends, even if it faults. CanExecute combines that flag
 * with an optional predicate, and changes are signalled through CommandManager's global requery
 * event.
 */
using System.Windows.Input;

namespace WeChatDecrypt.Desktop.ViewModels;

/// <summary>
/// WPF command for async UI actions. CanExecute is false while the async operation
/// is in flight, preventing concurrent repairs or repeated button presses.
/// </summary>
public class AsyncRelayCommand : ICommand
{
    private readonly Func<object?, Task> _execute;
    private readonly Func<object?, bool>? _canExecute;
    private bool _isExecuting;

    public AsyncRelayCommand(Func<object?, Task> execute,
                             Func<object?, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>
    /// A null execute reaches the other constructor as null, which throws ArgumentNullException.
    /// </summary>
    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        : this(execute is null ? null! : _ => execute(),
               canExecute is null ? null : _ => canExecute())
    {
    }

    public event EventHandler? CanExecuteChanged
    {
        // No per-command event exists; every InvalidateRequerySuggested call notifies all
        // subscribers.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter)
        => !_isExecuting && (_canExecute?.Invoke(parameter) ?? true);

    /// <summary>
    /// Being async void, an exception from the delegate is raised on the synchronization context
    /// instead of reaching the caller, after the finally block resets the flag.
    /// </summary>
    public async void Execute(object? parameter)
    {
        // Guards direct calls made while the previous task is still running.
        if (_isExecuting)
        {
            return;
        }

        _isExecuting = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            await _execute(parameter).ConfigureAwait(true);
        }
        finally
        {
            _isExecuting = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}

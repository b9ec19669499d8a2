using System;

namespace AdbBackup;

/// <summary>
/// Delegates every presentation and execution decision to the inner command while the
/// gate allows it, and runs the blocked action instead when the gate is closed.
/// </summary>
internal sealed class ConditionalCommand : System.Windows.Input.ICommand
{
    private readonly System.Windows.Input.ICommand command;
    private readonly System.Func<bool> canExecute;
    private readonly System.Action blocked;

    internal ConditionalCommand(
        System.Windows.Input.ICommand command,
        System.Func<bool> canExecute,
        System.Action blocked)
    {
        this.command = command;
        this.canExecute = canExecute;
        this.blocked = blocked;
    }

    /// <summary>
    /// Both the gate and the inner command must allow execution.
    /// </summary>
    public bool CanExecute(object parameter)
    {
        return canExecute() && command.CanExecute(parameter);
    }

    public void Execute(object parameter)
    {
        // The gate is checked again because Execute can run without CanExecute. When the gate is
        // closed, the blocked action runs instead. When the inner command refuses, nothing
        // happens.
        if (!canExecute())
        {
            blocked();
            return;
        }

        if (command.CanExecute(parameter))
        {
            command.Execute(parameter);
        }
    }

    /// <summary>
    /// Only the inner command's change events are forwarded. A change in the gate alone does not
    /// make bindings re-query.
    /// </summary>
    public event EventHandler CanExecuteChanged
    {
        add { command.CanExecuteChanged += value; }
        remove { command.CanExecuteChanged -= value; }
    }
}

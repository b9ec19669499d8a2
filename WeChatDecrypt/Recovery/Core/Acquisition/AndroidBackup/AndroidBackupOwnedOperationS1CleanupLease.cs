/*
 * Lets the owner bind the task marking its end exactly once, and lets disposal start the root's
 * RunOperationAsync at most once, returning that same task to every caller. AwaitOwnerTerminal
 * waits first for a task to be bound, then for that task to finish.
 */
using System;
using System.Threading.Tasks;

namespace WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class AndroidBackupOwnedOperationS1CleanupLease : IAsyncDisposable
{
    private readonly AndroidBackupOwnedOperationRoot root;
    private Task? terminal;
    private readonly object terminalLock = new();
    private readonly TaskCompletionSource<Task> ownerTerminalBound = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal AndroidBackupOwnedOperationS1CleanupLease(
        AndroidBackupOwnedOperationRoot root)
    {
        this.root = root;
    }

    public void BindOwnerTerminal(Task terminal)
    {
        ArgumentNullException.ThrowIfNull(terminal);
        // A second bind throws rather than replacing the first bound task.
        if (!ownerTerminalBound.TrySetResult(terminal))
        {
            throw new InvalidOperationException(
                "android_backup_owner_terminal_already_bound");
        }
    }

    internal async Task AwaitOwnerTerminal()
    {
        var bound = await ownerTerminalBound.Task.ConfigureAwait(false);
        await bound.ConfigureAwait(false);
    }

    public ValueTask DisposeAsync()
    {
        lock (terminalLock)
        {
            terminal ??= root.RunOperationAsync().AsTask();
            return new ValueTask(terminal);
        }
    }
}

/*
 * Runs a fixed shutdown sequence: two cleanup actions, then a player command raced against a
 * timeout of at most ten seconds, then an exit action and a final action. Each step's failure is
 * caught and passed to the optional log sink instead of propagating, and the result reports
 * whether the command ended before the timeout.
 */
using System;
using System.Threading.Tasks;

namespace AdbBackup
{
    internal static class SafeExecutor
    {
        private static Action<string>? LogSink { get; set; }

        internal static async Task<bool> RunWithTimeoutAsync(
            Action clearTasks,
            Action cleanupTasks,
            Func<ValueTask> invokePlayerCommand,
            Action onExit,
            Action onFinally,
            TimeSpan timeout)
        {
            if (clearTasks is null)
            {
                throw new ArgumentNullException(nameof(clearTasks));
            }

            if (cleanupTasks is null)
            {
                throw new ArgumentNullException(nameof(cleanupTasks));
            }

            if (invokePlayerCommand is null)
            {
                throw new ArgumentNullException(nameof(invokePlayerCommand));
            }

            if (onExit is null)
            {
                throw new ArgumentNullException(nameof(onExit));
            }

            if (onFinally is null)
            {
                throw new ArgumentNullException(nameof(onFinally));
            }

            // The timeout must lie in (0, 10 s]: 10 s passes, while zero or 10.5 s throws before
            // any action runs.
            if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromSeconds(10))
            {
                throw new ArgumentOutOfRangeException(nameof(timeout));
            }

            bool completed = false;

            try
            {
                TryInvoke(clearTasks, Localization.UiStrings.asQ());
                TryInvoke(cleanupTasks, Localization.UiStrings.asq());

                Task? playerTask;
                // A synchronous throw from the command becomes a faulted task, so the race below
                // still has a task to await.
                try
                {
                    ValueTask commandTask = invokePlayerCommand();
                    playerTask = commandTask.AsTask();
                }
                catch
                {
                    Log(Localization.UiStrings.asR());
                    playerTask = Task.FromException(new InvalidOperationException("播放器命令执行失败"));
                }

                // ConfigureAwait(true) resumes on the caller's context, so onExit and onFinally
                // run there.
                Task completedTask = await Task.WhenAny(playerTask, Task.Delay(timeout)).ConfigureAwait(true);
                // This is true even when the command faulted quickly, since only which task ended
                // first counts.
                completed = completedTask == playerTask;
                if (completed)
                {
                    await ObserveTaskAsync(playerTask).ConfigureAwait(true);
                }
                else
                {
                    // A command that outlives the timeout keeps running, and its eventual fault is
                    // consumed in the background.
                    _ = ObserveTaskAsync(playerTask);
                }

                playerTask = null;
            }
            catch
            {
                Log(Localization.UiStrings.asS());
            }
            finally
            {
                // The nested finally runs onFinally even if onExit throws, and both run on
                // timeout, completion or failure.
                try
                {
                    TryInvoke(onExit, Localization.UiStrings.ass());
                }
                finally
                {
                    TryInvoke(onFinally, Localization.UiStrings.asT());
                }
            }

            return completed;
        }

        private static async Task ObserveTaskAsync(Task task)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A throwing sink is ignored so logging cannot interrupt the sequence.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                LogSink?.Invoke(message);
            }
            catch
            {
            }
        }

        private static void TryInvoke(Action action, string failureMessage)
        {
            try
            {
                action();
            }
            catch
            {
                Log(failureMessage);
            }
        }
    }
}

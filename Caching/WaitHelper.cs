/*
 * Waits for a task while racing it against a cancellation token and a separate signal task, and
 * throws if either of those finishes first. WaitHelper turns the token into a task through a
 * callback registration, keeps a process-wide count of open registrations reported to an optional
 * diagnostics sink, and observes any later fault of an abandoned task. EventSubscription attaches
 * one handler to two events and exposes a task that completes on the first event raised while it
 * is active.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Caching
{
    internal sealed class SignalLostException : Exception
    {
        internal SignalLostException() : base(Localization.UiStrings.ajQ())
        {
        }
    }

    internal static class WaitHelper
    {
        /// <summary>
        /// Number of token registrations currently open across all concurrent waits; changed only
        /// through Interlocked.
        /// </summary>
        private static int pendingCount;
        private static Action<string, int> diagnosticsSink;

        private static Action<string, int> DiagnosticsSink
        {
            get
            {
                return diagnosticsSink;
            }
            set
            {
                diagnosticsSink = value;
            }
        }

        /// <summary>
        /// Its source is never completed, so when the token cannot be canceled WhenAny effectively
        /// races only the task and the signal.
        /// </summary>
        private static readonly Task NeverCompleted = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously).Task;

        /// <summary>
        /// Returns normally only if task finishes first. A signal counts as finished in any state,
        /// faulted or canceled included.
        /// </summary>
        internal static async Task WaitUntilSignaled(Task task, Task signal, CancellationToken token)
        {
            ArgumentNullException.ThrowIfNull(task, Localization.UiStrings.BsC());
            ArgumentNullException.ThrowIfNull(signal, Localization.UiStrings.Bsc());
            TaskCompletionSource<bool> tcs = null;
            CancellationTokenRegistration registration = default(CancellationTokenRegistration);
            bool registered = false;
            try
            {
                Task cancellationTask = NeverCompleted;
                if (token.CanBeCanceled)
                {
                    tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    // The count goes up before registering, and the catch undoes it if
                    // registration throws. registered stays false in that case, so finally does
                    // not decrement a second time.
                    IncrementPending();
                    try
                    {
                        // The callback only completes tcs. RunContinuationsAsynchronously keeps
                        // this method's continuation off the thread that cancels the token.
                        registration = token.UnsafeRegister(CompleteSignal, tcs);
                        registered = true;
                    }
                    catch
                    {
                        DecrementPending();
                        throw;
                    }

                    cancellationTask = tcs.Task;
                }

                if (await Task.WhenAny(task, cancellationTask, signal).ConfigureAwait(false) == task)
                {
                    // Awaiting the completed task rethrows its own fault or cancellation.
                    await task.ConfigureAwait(false);
                    return;
                }

                // The abandoned task may fault later, and the continuation observes that fault.
                ObserveFault(task);
                // If cancellation and the signal have both happened, cancellation is reported.
                if (token.IsCancellationRequested)
                {
                    throw new OperationCanceledException(token);
                }

                throw new SignalLostException();
            }
            finally
            {
                // The registration is disposed and pendingCount restored on every exit path, but
                // only when registration succeeded.
                if (registered)
                {
                    registration.Dispose();
                    DecrementPending();
                }
            }
        }

        internal static async Task<T> WaitUntilSignaled<T>(Task<T> task, Task signal, CancellationToken token)
        {
            // This await throws unless task finished first, so the next await only reads an
            // already completed result.
            await WaitUntilSignaled((Task)task, signal, token).ConfigureAwait(false);
            return await task.ConfigureAwait(false);
        }

        private static void CompleteSignal(object state)
        {
            ((TaskCompletionSource<bool>)state).TrySetResult(true);
        }

        private static void LogTaskException(Task task)
        {
            // Reading Exception marks the fault as observed.
            _ = task.Exception;
            Report(Localization.UiStrings.Bsb(), 1);
        }

        private static void ObserveFault(Task task)
        {
            // Runs only when the task faults. TaskScheduler.Default keeps it off any ambient
            // scheduler.
            task.ContinueWith(LogTaskException, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        private static void IncrementPending()
        {
            int count = Interlocked.Increment(ref pendingCount);
            Report(Localization.UiStrings.ajq(), count);
        }

        private static void DecrementPending()
        {
            int count = Interlocked.Decrement(ref pendingCount);
            Report(Localization.UiStrings.ajq(), count);
        }

        private static void Report(string message, int count)
        {
            try
            {
                // Exceptions from the sink are swallowed, so diagnostics cannot break a wait or
                // its cleanup in finally.
                DiagnosticsSink?.Invoke(message, count);
            }
            catch
            {
            }
        }
    }

    internal sealed class EventSubscription : IDisposable
    {
        private readonly Action<EventHandler> unsubscribeFirst;
        private readonly Action<EventHandler> unsubscribeSecond;
        private readonly EventHandler handler;
        private readonly TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// 1 while subscribed. It is set to 0 by Dispose or by a failed subscription, and the
        /// Exchange in Dispose makes a second call do nothing.
        /// </summary>
        private int active;

        internal EventSubscription(Action<EventHandler> subscribeFirst, Action<EventHandler> unsubscribeFirst, Action<EventHandler> subscribeSecond, Action<EventHandler> unsubscribeSecond)
        {
            ArgumentNullException.ThrowIfNull(subscribeFirst, Localization.UiStrings.ajR());
            this.unsubscribeFirst = unsubscribeFirst ?? throw new ArgumentNullException(Localization.UiStrings.ajr());
            ArgumentNullException.ThrowIfNull(subscribeSecond, Localization.UiStrings.ajS());
            this.unsubscribeSecond = unsubscribeSecond ?? throw new ArgumentNullException(Localization.UiStrings.ajs());
            handler = OnEvent;
            // Set before subscribing, so an event raised during the second subscription still
            // completes the task.
            Volatile.Write(ref active, 1);
            try
            {
                subscribeFirst(handler);
                subscribeSecond(handler);
            }
            catch
            {
                // Both unsubscribes run even if the first subscription never happened, and their
                // errors are swallowed so the original exception is rethrown.
                Interlocked.Exchange(ref active, 0);
                SafeUnsubscribe(this.unsubscribeFirst, handler);
                SafeUnsubscribe(this.unsubscribeSecond, handler);
                throw;
            }
        }

        internal Task Completion
        {
            get
            {
                return completion.Task;
            }
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref active, 0) == 0)
            {
                return;
            }

            SafeUnsubscribe(unsubscribeFirst, handler);
            SafeUnsubscribe(unsubscribeSecond, handler);
        }

        private void OnEvent(object sender, EventArgs e)
        {
            // Events arriving after Dispose are ignored. TrySetResult makes repeated events
            // harmless.
            if (Volatile.Read(ref active) != 0)
            {
                completion.TrySetResult(true);
            }
        }

        private static void SafeUnsubscribe(Action<EventHandler> unsubscribe, EventHandler eventHandler)
        {
            try
            {
                unsubscribe(eventHandler);
            }
            catch
            {
            }
        }
    }
}

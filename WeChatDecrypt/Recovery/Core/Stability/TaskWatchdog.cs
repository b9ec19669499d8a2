/*
 * Watches a long-running operation and cancels Token when the caller's token is cancelled, when no
 * heartbeat arrives within the idle timeout, or when the hard timeout since construction runs out.
 * Every check goes through EvaluateTimeout, which is called by the constructor, by each Heartbeat
 * or ReportProgress, by a one-shot timer and by the external token's callback. It keeps the first
 * termination reason and re-arms the timer for the nearest deadline. Elapsed time comes from the
 * TimeProvider's monotonic timestamps, and the UTC values only feed GetSnapshot. Dispose stops the
 * timer and disposes the cancellation source, leaving that disposal to EvaluateTimeout while a
 * cancel is in progress.
 */
namespace WeChatDecrypt.Recovery.Core.Stability;

public sealed class UsbDevicePortLockTimeoutException : TimeoutException
{
    public string PortLockId { get; }

    public string OccupancySummary { get; }

    public string ReasonCode => "usb-device-port-lock-timeout";
}

public sealed record WatchdogSnapshot(
    DateTimeOffset StartedUtc,
    DateTimeOffset LastHeartbeatUtc,
    string? LastStage,
    long HeartbeatCount,
    WatchdogTerminationReason TerminationReason,
    string? ReasonCode
);

public sealed class TaskWatchdog : IDisposable
{
    /// <summary>
    /// Timers accept due times only up to uint.MaxValue - 1 milliseconds, so longer waits are
    /// capped here and simply re-checked when the timer fires.
    /// </summary>
    private static readonly TimeSpan MaximumTimerDelay = TimeSpan.FromMilliseconds(uint.MaxValue - 1);

    /// <summary>
    /// Guards all mutable fields; the timer callback, the external token callback and callers may
    /// run EvaluateTimeout at the same time.
    /// </summary>
    private readonly object stateGate = new();
    private readonly System.TimeProvider timeProvider;
    private readonly CancellationToken externalCancellation;
    private readonly CancellationTokenRegistration externalCancellationRegistration;
    private readonly ITimer timer;
    private readonly DateTimeOffset startedUtc;
    private readonly long startedTimestamp;
    private readonly TimeSpan idleTimeout;
    private readonly TimeSpan hardTimeout;
    /// <summary>
    /// Owned by the watchdog and exposed through Token; only EvaluateTimeout cancels it, and at
    /// most once.
    /// </summary>
    private readonly CancellationTokenSource linkedCancellation = new();
    private readonly CancellationToken token;

    private DateTimeOffset lastHeartbeatUtc;
    private long lastHeartbeatTimestamp;
    private long heartbeatCount;
    private string? lastStage;
    private WatchdogTerminationReason terminationReason;
    private bool isDisposed;
    /// <summary>
    /// True while EvaluateTimeout is cancelling outside the lock; Dispose then leaves disposal of
    /// linkedCancellation to that call.
    /// </summary>
    private bool isCancellationDeferred;

    public TaskWatchdog(TimeSpan idleTimeout, TimeSpan hardTimeout, System.TimeProvider? timeProvider = null, CancellationToken cancellationToken = default)
    {
        // Both timeouts must be positive; zero or negative throws ArgumentOutOfRangeException.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(idleTimeout, TimeSpan.Zero, nameof(idleTimeout));
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(hardTimeout, TimeSpan.Zero, nameof(hardTimeout));

        this.idleTimeout = idleTimeout;
        this.hardTimeout = hardTimeout;
        this.timeProvider = timeProvider ?? System.TimeProvider.System;
        this.externalCancellation = cancellationToken;
        this.startedUtc = this.lastHeartbeatUtc = this.timeProvider.GetUtcNow();
        this.startedTimestamp = this.lastHeartbeatTimestamp = this.timeProvider.GetTimestamp();
        this.token = this.linkedCancellation.Token;

        // Created unarmed so the callback cannot run before construction ends; the EvaluateTimeout
        // call at the end arms it.
        this.timer = this.timeProvider.CreateTimer(
            static state => ((TaskWatchdog)state!).EvaluateTimeout(),
            this,
            Timeout.InfiniteTimeSpan,
            Timeout.InfiniteTimeSpan);
        // If the token is already cancelled the callback runs at once, and the final
        // EvaluateTimeout then returns early because the reason is already set.
        this.externalCancellationRegistration = cancellationToken.UnsafeRegister(
            static state => ((TaskWatchdog)state!).EvaluateTimeout(),
            this);
        EvaluateTimeout();
    }

    public TimeSpan IdleTimeout => this.idleTimeout;

    public TimeSpan HardTimeout => this.hardTimeout;

    public CancellationToken Token => this.token;

    /// <summary>
    /// Heartbeats after termination or disposal are ignored and do not raise heartbeatCount.
    /// </summary>
    public void Heartbeat() => EvaluateTimeout(recordHeartbeat: true);

    /// <summary>
    /// The stage is stored only when the heartbeat is accepted.
    /// </summary>
    public void ReportProgress(string stage) => EvaluateTimeout(recordHeartbeat: true, stage);

    public WatchdogSnapshot GetSnapshot()
    {
        lock (this.stateGate) {
            string? reasonCode = this.terminationReason switch {
                WatchdogTerminationReason.ExternalCancellation => "task-cancelled",
                WatchdogTerminationReason.IdleTimeout => "task-stalled",
                WatchdogTerminationReason.HardTimeout => "task-hard-timeout",
                _ => null
            };
            return new(this.startedUtc, this.lastHeartbeatUtc, this.lastStage, this.heartbeatCount, this.terminationReason, reasonCode);
        }
    }

    private void EvaluateTimeout(bool recordHeartbeat = false, string? stage = null)
    {
        lock (this.stateGate) {
            // The first termination reason is final; all later calls return here.
            if (this.isDisposed || this.terminationReason != WatchdogTerminationReason.None) {
                return;
            }

            long currentTimestamp = this.timeProvider.GetTimestamp();
            // Monotonic timestamps keep the timeouts unaffected by wall-clock changes.
            TimeSpan hardElapsed = this.timeProvider.GetElapsedTime(this.startedTimestamp, currentTimestamp);
            TimeSpan idleElapsed = this.timeProvider.GetElapsedTime(this.lastHeartbeatTimestamp, currentTimestamp);
            TimeSpan hardRemaining = this.hardTimeout - hardElapsed;
            TimeSpan idleRemaining = this.idleTimeout - idleElapsed;

            // Order of precedence: external cancellation, then hard timeout, then idle timeout. A
            // heartbeat that comes after the idle deadline but before the timer fires still ends
            // the task as IdleTimeout, because this check runs before the heartbeat is recorded.
            if (this.externalCancellation.IsCancellationRequested) {
                this.terminationReason = WatchdogTerminationReason.ExternalCancellation;
            } else if (hardRemaining <= TimeSpan.Zero) {
                this.terminationReason = WatchdogTerminationReason.HardTimeout;
            } else if (idleRemaining <= TimeSpan.Zero) {
                this.terminationReason = WatchdogTerminationReason.IdleTimeout;
            }

            if (this.terminationReason == WatchdogTerminationReason.None) {
                if (recordHeartbeat) {
                    this.lastHeartbeatTimestamp = currentTimestamp;
                    this.lastHeartbeatUtc = this.timeProvider.GetUtcNow();
                    this.heartbeatCount++;
                    if (stage is not null) {
                        this.lastStage = stage;
                    }

                    // An accepted heartbeat restarts the full idle window.
                    idleRemaining = this.idleTimeout;
                }

                // Example: idle 30 s, hard 10 min, heartbeat at 2 min: hardRemaining is 8 min and
                // idleRemaining 30 s, so the timer fires at 2 min 30 s, and if no heartbeat has
                // come by then the task ends as IdleTimeout.
                TimeSpan nextWake = hardRemaining < idleRemaining ? hardRemaining : idleRemaining;
                this.timer.Change(nextWake < MaximumTimerDelay ? nextWake : MaximumTimerDelay, Timeout.InfiniteTimeSpan);
                return;
            }

            // The timer is stopped and the cancel is marked as in progress before the lock is
            // released.
            this.timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            this.isCancellationDeferred = true;
        }

        try {
            // Cancel runs token callbacks synchronously, so it is called outside the lock so that
            // they do not run while stateGate is held; an AggregateException from throwing
            // callbacks is swallowed.
            this.linkedCancellation.Cancel();
        } catch (AggregateException) {
        } finally {
            lock (this.stateGate) {
                this.isCancellationDeferred = false;
                // A Dispose that arrived during Cancel skipped disposing the source, so it is
                // disposed here instead.
                if (this.isDisposed) {
                    this.linkedCancellation.Dispose();
                }
            }
        }
    }

    public void Dispose()
    {
        lock (this.stateGate) {
            if (this.isDisposed) {
                return;
            }

            this.isDisposed = true;
            if (!this.isCancellationDeferred) {
                this.linkedCancellation.Dispose();
            }
        }

        // Runs outside the lock; a timer callback still in flight sees isDisposed and returns.
        this.timer.Dispose();
        this.externalCancellationRegistration.Unregister();
    }
}

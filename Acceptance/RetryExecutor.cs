using System.Net.Http;

namespace Acceptance;

/// <summary>
/// Runs one network operation, and when the caller marks it retryable, tries it again after a
/// transient network failure: three attempts in all, waiting on the given clock between them.
/// </summary>
internal sealed class RetryExecutor
{
    private const int RetryableAttempts = 3;
    private readonly TimeProvider timeProvider;
    private readonly Func<int, TimeSpan> backoff;

    /// <param name="backoff">The wait before attempt n + 1 (n from 1); null doubles from 500 ms.</param>
    internal RetryExecutor(TimeProvider timeProvider, Func<int, TimeSpan>? backoff)
    {
        this.timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        this.backoff = backoff ?? (attempt => TimeSpan.FromMilliseconds(500 * (1 << (attempt - 1))));
    }

    internal async Task<T> ExecuteAsync<T>(bool retryable, Func<CancellationToken, Task<T>> operation, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(operation);
        int attempts = retryable ? RetryableAttempts : 1;
        for (int attempt = 1; ; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return await operation(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (attempt < attempts && IsTransient(ex, cancellationToken))
            {
                await Task.Delay(backoff(attempt), timeProvider, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private static bool IsTransient(Exception error, CancellationToken cancellationToken) =>
        !cancellationToken.IsCancellationRequested
        && error is HttpRequestException or IOException or TimeoutException or TaskCanceledException;
}

using System.Net;
using App.Records;

namespace Acceptance;

internal sealed partial class PhotoRequestClient
{
    /// <summary>
    /// Sends the request and parses a successful answer. A 429 or 5xx answer is sent again after
    /// the server's delay or the fixed one, at most twice; any other failure is returned at once.
    /// </summary>
    private async Task<ResolutionResult<T>> SendWithRetryAsync<T>(Priority host, QzoneCommandPlan request, bool force,
        Func<ReadOnlyMemory<byte>, ResolutionResult<T>> parse, CancellationToken cancellationToken)
    {
        for (var attempt = 0; ; attempt++)
        {
            var sent = await SendAsync(host, request, force, true, static () => { }, cancellationToken).ConfigureAwait(false);
            if (!sent.IsSuccess || sent.Value == null) return Failure<T>(sent.Error, Localization.UiStrings.aij());
            var status = (int)sent.Value.GetStatusCode();
            if (status is >= 200 and < 300) return parse(sent.Value.GetBody());
            if (attempt >= RetryDelays.Length || status is not (429 or >= 500)) return Failure<T>(Localization.UiStrings.aij(), sent.Value);
            await Task.Delay(GetRetryDelay(sent.Value.GetRetryAfter(), attempt), timeProvider, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sends a request that changes the account exactly once: no retry, so a lost answer never
    /// repeats the change.
    /// </summary>
    private async Task<ResolutionResult<T>> SendOnceAsync<T>(Priority host, QzoneCommandPlan request, bool force,
        Func<ReadOnlyMemory<byte>, ResolutionResult<T>> parse, CancellationToken cancellationToken)
    {
        var sent = await SendAsync(host, request, force, false, static () => { }, cancellationToken).ConfigureAwait(false);
        if (!sent.IsSuccess || sent.Value == null) return Failure<T>(sent.Error, Localization.UiStrings.aij());
        return sent.Value.GetStatusCode() is >= HttpStatusCode.OK and < HttpStatusCode.Ambiguous
            ? parse(sent.Value.GetBody())
            : Failure<T>(Localization.UiStrings.aij(), sent.Value);
    }
}

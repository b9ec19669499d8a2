/*
 * Holds a gate decision and settles it at most once. A DeliveryDecision is an online allowance
 * with a token and ViaServer set, an offline license allowance with neither, or a denial that
 * carries only a message. DeliveryLease serializes completion and abort with a semaphore, consults
 * the gate's per-token outcome cache first, then calls the gate and records a terminal state;
 * disposing the lease aborts it.
 */
namespace WeChatDecrypt.Desktop.Services;

public sealed record DeliveryDecision(
    bool Allowed,
    string? DeliveryToken,
    string? DenyMessage,
    bool ViaServer,
    string? GrantType = null,
    string? CreditAction = null,
    string? Action = null,
    string? Username = null,
    DateTimeOffset? TokenExpiresAtUtc = null)
{
    /// <summary>
    /// Server-backed allowance; its token is what the gate later settles on completion or abort.
    /// </summary>
    public static DeliveryDecision AllowOnline(
        string token,
        string? grantType,
        string? creditAction,
        string? action,
        string? username,
        DateTimeOffset? tokenExpiresAtUtc) =>
        new(
            true,
            token,
            string.Empty,
            true,
            grantType,
            creditAction,
            action,
            username,
            tokenExpiresAtUtc);

    /// <summary>
    /// Local license allowance: no token and ViaServer false, so the gate's completion and abort
    /// return success without revoking anything.
    /// </summary>
    public static DeliveryDecision AllowOfflineLicense() =>
        new(
            true,
            null,
            string.Empty,
            false,
            null,
            null,
            null,
            null,
            null);

    public static DeliveryDecision Deny(string message) =>
        new(
            false,
            null,
            message,
            false,
            null,
            null,
            null,
            null,
            null);
}

public sealed class DeliveryLease
    : IAsyncDisposable
{
    private readonly DeliveryGate gate;
    private readonly SemaphoreSlim syncRoot = new(1, 1);
    private AuthResult? result;
    /// <summary>
    /// Unknown until this lease records a terminal state; while Unknown, State asks the gate
    /// instead.
    /// </summary>
    private DeliveryLeaseState state;

    internal DeliveryLease(
        DeliveryGate gate,
        DeliveryDecision decision)
    {
        this.gate = gate;
        Decision = decision;
    }

    public DeliveryDecision Decision { get; }
    public bool Allowed => Decision.Allowed;
    public string? DenyMessage => Decision.DenyMessage;

    public DeliveryLeaseState State
        => state == DeliveryLeaseState.Unknown
            ? gate.GetLeaseState(Decision)
            : state;

    /// <summary>
    /// Returns an already recorded result or a cached gate outcome first. A failed completion
    /// leaves the state Unknown so the caller can retry, unless the gate cached an outcome in the
    /// meantime.
    /// </summary>
    public async Task<AuthResult> CompleteAsync()
    {
        await syncRoot.WaitAsync();
        try
        {
            if (state != DeliveryLeaseState.Unknown)
            {
                return result!;
            }

            if (TryReadStatusLocked(out var status))
            {
                return status;
            }

            var outcome = await gate.CompleteAsync(Decision);
            if (outcome is { Success: true })
            {
                result = outcome;
                state = DeliveryLeaseState.Completed;
                return outcome;
            }

            return TryReadStatusLocked(out status)
                ? status
                : outcome;
        }
        finally
        {
            syncRoot.Release();
        }
    }

    public async Task<AuthResult> AbortAsync()
    {
        await syncRoot.WaitAsync();
        try
        {
            if (state != DeliveryLeaseState.Unknown)
            {
                return result!;
            }

            if (TryReadStatusLocked(out var status))
            {
                return status;
            }

            // Abort always ends in a terminal state: success becomes Completed, and any failure or
            // exception becomes Aborted.
            try
            {
                result = await gate.AbortAsync(Decision);
            }
            catch
            {
                result = AuthResult.Fail(
                    AuthErrorKind.Server,
                    AuthClient.MapErrorMessage(AuthErrorKind.Server));
            }

            state = result.Success
                ? DeliveryLeaseState.Completed
                : DeliveryLeaseState.Aborted;
            return result;
        }
        finally
        {
            syncRoot.Release();
        }
    }

    /// <summary>
    /// Disposing aborts; after a completion this only returns the recorded result.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await AbortAsync();
    }

    /// <summary>
    /// Copies a cached gate outcome into this lease's fields; callers hold syncRoot while calling
    /// it.
    /// </summary>
    private bool TryReadStatusLocked(out AuthResult status)
    {
        if (!gate.TryGetCachedResult(Decision, out status))
        {
            return false;
        }

        result = status;
        state = status.Success
            ? DeliveryLeaseState.Completed
            : DeliveryLeaseState.Aborted;
        return true;
    }
}

using WeChatDecrypt.Desktop.Services;

namespace App.Records;

/// <summary>
/// The outcome of removing one owned profile tree: how it ended, what was inspected, and a message
/// when it did not succeed.
/// </summary>
internal sealed record FetchResult(AccountKind Kind, int InspectedEntries, long InspectedBytes, string? Message);

/// <summary>
/// The counters of one sweep over stale profile folders; Truncated is set when the sweep stopped
/// early.
/// </summary>
internal sealed record RecoverySnapshot(int Scanned, int Deleted, int Limited, int Failed, bool Truncated);

/// <summary>
/// One media asset to load: its address and the scope its cache key is bound to.
/// </summary>
internal sealed record MediaAssetContract(Uri Location, string Scope);

/// <summary>
/// A granted delivery decision. Authenticating completes the delivery; the abort callback is kept
/// for the owner that releases it unused.
/// </summary>
internal sealed class DeliveryLease2
{
    private readonly Func<Task<AuthResult>> _completeAsync;

    internal DeliveryLease2(DeliveryDecision decision, Func<Task<AuthResult>> completeAsync, Func<Task<AuthResult>> abortAsync)
    {
        Decision = decision;
        _completeAsync = completeAsync;
        AbortAsync = abortAsync;
    }

    internal DeliveryDecision Decision { get; }

    internal Func<Task<AuthResult>> AbortAsync { get; }

    internal Task<AuthResult> AuthenticateAsync() => _completeAsync();
}

using System;
using System.Threading.Tasks;
using Acceptance;
using App.Records;
using Localization;
using WeChatDecrypt.Desktop.Services;

namespace Auth.Keys;

/// <summary>
/// Exposes delivery-gate callbacks as an account source. One operation asks for
/// a delivery lease; the other authenticates through a granted lease.
/// </summary>
internal sealed class DeliveryGateAdapter : IAccountSource
{
    private readonly Func<string, string?, Task<DeliveryDecision>> _beginDeliveryAsync;
    private readonly Func<DeliveryDecision, Task<AuthResult>> _beginPageAsync;
    private readonly Func<DeliveryDecision, Task<AuthResult>> _consumeAsync;
    private readonly string? _deliveryModule;

    internal DeliveryGateAdapter(DeliveryGate gate, string deliveryModule)
        : this(RequireGate(gate).BeginAsync, gate.CompleteAsync, gate.AbortAsync)
    {
        _deliveryModule = deliveryModule;
    }

    private DeliveryGateAdapter(
        Func<string, string?, Task<DeliveryDecision>> beginDeliveryAsync,
        Func<DeliveryDecision, Task<AuthResult>> beginPageAsync,
        Func<DeliveryDecision, Task<AuthResult>> consumeAsync)
    {
        ArgumentNullException.ThrowIfNull(beginDeliveryAsync);
        ArgumentNullException.ThrowIfNull(beginPageAsync);
        ArgumentNullException.ThrowIfNull(consumeAsync);

        _beginDeliveryAsync = beginDeliveryAsync;
        _beginPageAsync = beginPageAsync;
        _consumeAsync = consumeAsync;
    }

    public async Task<ResolutionResult<DeliveryLease2>> GetAccounts()
    {
        try
        {
            DeliveryDecision decision = await _beginDeliveryAsync(UiStrings.q(), _deliveryModule).ConfigureAwait(false);
            return decision is not null && decision.Allowed
                ? new ResolutionResult<DeliveryLease2>(
                    true,
                    new DeliveryLease2(
                        decision,
                        () => _beginPageAsync(decision),
                        () => _consumeAsync(decision)),
                    null)
                : Failure<DeliveryLease2>(decision?.DenyMessage == UiStrings.IV() ? UiStrings.Brw() : UiStrings.afi());
        }
        catch
        {
            return Failure<DeliveryLease2>(UiStrings.BrS());
        }
    }

    public async Task<ResolutionResult<LoginState>> GetAccountsFor(DeliveryLease2 lease)
    {
        if (lease is null)
        {
            return Failure<LoginState>(UiStrings.afG());
        }

        try
        {
            AuthResult? result = await lease.AuthenticateAsync().ConfigureAwait(false);
            if (result?.Success == true)
            {
                return new ResolutionResult<LoginState>(true, new LoginState(true, null), null);
            }

            string message = result?.ErrorKind switch
            {
                AuthErrorKind.Unauthorized => UiStrings.eG(),
                AuthErrorKind.LocalPersistence => UiStrings.Q(),
                _ => UiStrings.BrS(),
            };
            return Failure<LoginState>(message);
        }
        catch
        {
            return Failure<LoginState>(UiStrings.BrS());
        }
    }

    private static ResolutionResult<T> Failure<T>(string message)
    {
        return new ResolutionResult<T>(false, default!, new ErrorInfo(message, null, null));
    }

    private static DeliveryGate RequireGate(DeliveryGate gate)
    {
        ArgumentNullException.ThrowIfNull(gate);
        return gate;
    }
}

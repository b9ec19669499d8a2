/*
 * Decides whether a delivery action may run and settles the server token behind each allowed run.
 * BeginAsync counts the attempt, takes the client's heartbeat gate and refuses when disposing or
 * when the user already has an active delivery. BeginRawAsync then resumes leftover pending
 * deliveries, requests a token, registers it as pending, submits it and registers it as active for
 * this instance's owner id. When a local license is active it is the fallback for most online
 * failures. CompleteAsync, AbortAsync and disposal revoke tokens under one semaphore and cache
 * each final outcome per token, which leases read back; the in-flight count, tracked tokens and
 * that cache all share _leaseCountLock.
 */
using AdbBackup;
using Records;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WeChatDecrypt.Desktop;

namespace WeChatDecrypt.Desktop.Services;

public sealed class DeliveryGate : IDeliveryService, IAsyncDisposable
{
    /// <summary>
    /// Action identifiers for callers; BeginAsync passes the chosen one unchanged to the token
    /// request, to the pending-delivery registration and into the resulting decision.
    /// </summary>
    public const string ActionOneClick = "oneclick";
    public const string ActionIphoneBackup = "iphone-backup";
    public const string ActionAndroidAcquisition = "android-acq";
    public const string ActionExport = "export";
    public const string ActionQzonePhoto = "qzone-photo";
    public const string ActionToolbox = "toolbox";
    public const string ActionRepair = "repair";

    public const string LoginRequiredMessage = "该功能需要会员授权：请先登录会员账号（或使用离线卡密激活）后使用";
    public const string OnlineVerifyRequiredMessage = "交付功能需要在线验证会员，请检查网络后重试";
    public const string BusyMessage = "已有交付任务正在执行或等待结算，请完成后再试";

    private readonly LicenseService _license;
    private readonly AuthClient _auth;

    /// <summary>
    /// Random per-instance owner id; every active-delivery registration, check, resume and release
    /// passes it, so tokens leased by this gate are told apart from other owners' tokens.
    /// </summary>
    private readonly Guid _processLeaseOwnerId = Guid.NewGuid();
    /// <summary>
    /// Guards the in-flight count, drain completion, dispose task, tracked tokens and outcome
    /// cache, so disposal reads a consistent count and token set.
    /// </summary>
    private readonly object _leaseCountLock = new();
    /// <summary>
    /// Serializes revocations from CompleteAsync, AbortAsync and disposal, so the cache check and
    /// the resume for one token cannot interleave with another revoke.
    /// </summary>
    private readonly SemaphoreSlim _deliveryMutationLock = new(1, 1);
    /// <summary>
    /// Tokens registered as active by this instance and not yet released locally; disposal revokes
    /// whatever is still here.
    /// </summary>
    private readonly HashSet<string> _trackedDeliveryTokens =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Final outcome per token, written when a revoke succeeds or is allowed to cache a failure;
    /// later revokes and lease state reads return it instead of resuming again.
    /// </summary>
    private readonly Dictionary<string, AuthResult>
        _finalOutcomeHandoffsByToken =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Set once, under the lock, by DisposeAsync and never cleared; volatile because BeginAsync and
    /// BeginRawAsync also read it outside the lock.
    /// </summary>
    private volatile bool _disposing;
    /// <summary>
    /// Number of BeginAsync calls between TryEnterLeaseAttempt and FinishLeaseAttempt.
    /// </summary>
    private int _inFlightLeaseCount;
    /// <summary>
    /// Created by DisposeAsync only if attempts are in flight; completed and cleared by the attempt
    /// that brings the count back to zero.
    /// </summary>
    private TaskCompletionSource<bool>? _drainCompletion;
    /// <summary>
    /// Non-null once disposal has started; every later DisposeAsync call returns this same task.
    /// </summary>
    private Task? _disposeTask;

    public DeliveryGate(LicenseService license, AuthClient auth)
    {
        _license = license;
        _auth = auth;
    }

    /// <summary>
    /// Full membership comes from either an active local license or an active online membership;
    /// HasAnyMembership also accepts a credit balance.
    /// </summary>
    public bool HasFullMembership => _license.IsActive || _auth.IsMembershipActive;
    public bool HasAnyMembership => HasFullMembership || _auth.HasAnyCredits;

    public bool HasModuleMembership(string moduleId)
        => _auth.HasModuleAccess(moduleId) || _license.IsModuleLicensed(moduleId);

    public Task<DeliveryLease> BeginLeaseAsync(string action)
        => BeginLeaseAsync(action, null);

    /// <summary>
    /// Every decision, denials included, is wrapped in a lease so the caller has one object to
    /// complete, abort or dispose.
    /// </summary>
    public async Task<DeliveryLease> BeginLeaseAsync(string action, string? moduleId)
    {
        var decision = await BeginAsync(action, moduleId);
        return new DeliveryLease(this, decision);
    }

    public Task<DeliveryDecision> BeginAsync(string action)
        => BeginAsync(action, null);

    /// <summary>
    /// The finally block releases the heartbeat gate only if it was taken, and always ends the
    /// attempt, which may let a waiting DisposeAsync proceed.
    /// </summary>
    public async Task<DeliveryDecision> BeginAsync(string action, string? moduleId)
    {
        if (!TryEnterLeaseAttempt())
            return DeliveryDecision.Deny(Localization.UiStrings.IV());

        var heartbeatGateAcquired = false;
        try
        {
            if (!_auth.TryAcquireHeartbeatGate())
                return DeliveryDecision.Deny(Localization.UiStrings.IV());
            heartbeatGateAcquired = true;

            if (_disposing || _auth.HasActiveDeliveryForCurrentUser)
                return DeliveryDecision.Deny(Localization.UiStrings.IV());

            DeliveryDecision raw = await BeginRawAsync(action, moduleId);
            // Offline license allowances are rechecked against disposal after the awaits;
            // server-backed ones were already checked under the lock when registered.
            return ApplyGateLimits(raw);
        }
        finally
        {
            if (heartbeatGateAcquired)
                _auth.ReleaseHeartbeatGate();
            FinishLeaseAttempt();
        }
    }

    private async Task<DeliveryDecision> BeginRawAsync(string action, string? moduleId)
    {
        // Pending deliveries from earlier work are resumed before any new token is requested; a
        // failed resume ends the attempt here.
        if (_auth.HasPendingDeliveries)
        {
            var resumed = await _auth.ResumePendingDeliveriesAsync(null, null);
            if (!resumed.Success)
            {
                // Example: resume fails with a Network error and no local license is active,
                // giving a denial with the bfH message; with an active license and no moduleId the
                // result is an offline allowance instead.
                return TryBuildLocalLicenseDecision(moduleId)
                    ?? DeliveryDecision.Deny(resumed.Error == AuthErrorKind.Network
                        ? Localization.UiStrings.bfH()
                        : Localization.UiStrings.bfg());
            }
        }

        var identity = _auth.CurrentIdentity();
        // Online use needs an identity plus either active membership or a logged-in account that
        // supports credits; otherwise the local license is tried, and the denial text depends on
        // whether the user is logged in.
        if (identity == null
            || (!_auth.IsMembershipActive && (!_auth.IsLoggedIn || !_auth.SupportsCredits)))
        {
            return TryBuildLocalLicenseDecision(moduleId)
                ?? DeliveryDecision.Deny(_auth.IsLoggedIn
                    ? AuthClient.MapErrorMessage(AuthErrorKind.MembershipExpired)
                    : Localization.UiStrings.bfh());
        }

        var issued = await _auth.RequestDeliveryTokenAsync(action, identity, moduleId);
        if (!issued.Success || issued.Token == null)
        {
            return TryBuildLocalLicenseDecision(moduleId)
                ?? ResolveIssueFailureDecision(action, moduleId, issued);
        }

        // Built now but returned only after every later step succeeds; identity.Token is stored as
        // the Username.
        var decision = DeliveryDecision.AllowOnline(
            issued.Token,
            issued.GrantType,
            issued.CreditAction,
            action,
            identity.Token,
            issued.ExpiresAtUtc);

        // Records the token as pending before submission, which is what HasPendingDeliveries and
        // ResumePendingDeliveriesAsync work from; a missing expiry falls back to the current time.
        var registration = _auth.RegisterPendingDelivery(
            issued.Token,
            identity.Token,
            action,
            issued.ExpiresAtUtc ?? DateTimeOffset.UtcNow,
            Localization.UiStrings.Gp());
        if (registration.Handle != default)
        {
            await ReleaseIssuedTokenAsync(issued.Token, identity);
            return DeliveryDecision.Deny(
                AuthClient.MapErrorMessage(
                    AuthErrorKind.LocalPersistence));
        }

        // If disposal began or the identity changed during the awaits, the token is given back
        // before anything is submitted.
        if (_disposing || !_auth.IsIdentityCurrent(identity))
        {
            await ReleaseIssuedTokenAsync(issued.Token, identity);
            return DeliveryDecision.Deny(Localization.UiStrings.IV());
        }

        var submitted = await _auth.SubmitDeliveryAsync(issued.Token, identity);
        if (!submitted.Success)
        {
            // The local license is offered only when the token was both settled and removed from
            // the pending list; otherwise the submit error alone decides the message.
            if (await ReleaseIssuedTokenAsync(issued.Token, identity))
            {
                var localFallback = TryBuildLocalLicenseDecision(moduleId);
                if (localFallback != null)
                    return localFallback;
            }

            // Network, CreditsExhausted and Unauthorized get fixed messages; any other error shows
            // the server's own message.
            var reason = submitted.Error switch
            {
                AuthErrorKind.Network => Localization.UiStrings.bfH(),
                AuthErrorKind.CreditsExhausted =>
                    AuthClient.MapErrorMessage(AuthErrorKind.CreditsExhausted),
                AuthErrorKind.Unauthorized =>
                    AuthClient.MapErrorMessage(AuthErrorKind.Unauthorized),
                _ => submitted.Message
            };
            return DeliveryDecision.Deny(reason);
        }

        // SubmitDeliveryAsync awaited, so disposal and identity are checked again after the phase
        // is updated.
        _auth.UpdateDeliveryPhase(issued.Token, Localization.UiStrings.BFz());
        if (_disposing || !_auth.IsIdentityCurrent(identity))
        {
            await ReleaseIssuedTokenAsync(issued.Token, identity);
            return DeliveryDecision.Deny(Localization.UiStrings.IV());
        }

        bool registered;
        // Registration, tracking and the _disposing check happen under one lock, so either
        // disposal will find this token in the tracked set or the registration is refused.
        lock (_leaseCountLock)
        {
            registered = !_disposing
                && _auth.RegisterActiveDelivery(issued.Token, identity, _processLeaseOwnerId);
            if (registered)
                _trackedDeliveryTokens.Add(issued.Token);
        }

        if (!registered)
        {
            await ReleaseIssuedTokenAsync(issued.Token, identity);
            return DeliveryDecision.Deny(Localization.UiStrings.IV());
        }

        // A final identity check; the token is already tracked here, so the local lease is
        // released as well as the server token.
        if (!_auth.IsIdentityCurrent(identity))
        {
            await ReleaseIssuedTokenAsync(issued.Token, identity);
            ReleaseLocalLease(issued.Token);
            return DeliveryDecision.Deny(Localization.UiStrings.IV());
        }

        return decision;
    }

    /// <summary>
    /// Denials and offline allowances carry no server token and report success; a failed completion
    /// is not cached, so the token stays tracked and a later call resumes it again.
    /// </summary>
    public async Task<AuthResult> CompleteAsync(DeliveryDecision decision)
    {
        if (decision is null || !decision.Allowed || !decision.ViaServer
            || decision.DeliveryToken is null)
        {
            return AuthResult.Ok();
        }

        return await RevokeTokenAndAwaitAuthorityAsync(
                decision.DeliveryToken,
                allowCache: false);
    }

    /// <summary>
    /// Abort caches the outcome even on failure and releases the local lease, so a later revoke of
    /// this token returns that cached result.
    /// </summary>
    public async Task<AuthResult> AbortAsync(DeliveryDecision decision)
    {
        if (decision is null || !decision.Allowed || !decision.ViaServer
            || decision.DeliveryToken is null)
        {
            return AuthResult.Ok();
        }

        return await RevokeTokenAndAwaitAuthorityAsync(
                decision.DeliveryToken,
                allowCache: true);
    }

    /// <summary>
    /// Active until an outcome is cached for the token; a cached success maps to Completed and a
    /// cached failure to DurableRecoveryHandoff. Decisions without a token stay Active.
    /// </summary>
    internal DeliveryLeaseState GetLeaseState(DeliveryDecision decision)
    {
        var token = decision.DeliveryToken;
        if (token == null)
            return DeliveryLeaseState.Active;
        if (!TryGetCachedResult(decision, out var finalOutcome))
            return DeliveryLeaseState.Active;

        return finalOutcome?.Success == true
            ? DeliveryLeaseState.Completed
            : DeliveryLeaseState.DurableRecoveryHandoff;
    }

    /// <summary>
    /// False for decisions without a token or before any revoke has cached an outcome for it.
    /// </summary>
    internal bool TryGetCachedResult(
        DeliveryDecision decision,
        out AuthResult? finalOutcome)
    {
        var token = decision.DeliveryToken;
        if (token == null)
        {
            finalOutcome = null;
            return false;
        }

        lock (_leaseCountLock)
        {
            if (_finalOutcomeHandoffsByToken.TryGetValue(token, out var recorded))
            {
                finalOutcome = recorded;
                return true;
            }

            finalOutcome = null;
            return false;
        }
    }

    /// <summary>
    /// Only the first call starts disposal: it blocks new attempts, picks a drain task (already
    /// complete when nothing is in flight, otherwise the shared drain completion) and creates the
    /// dispose task. The background work is started outside the lock.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Task disposeTask;
        Task? drained = null;
        TaskCompletionSource<bool>? ownedCompletion = null;
        lock (_leaseCountLock)
        {
            if (_disposeTask is null)
            {
                _disposing = true;
                drained = _inFlightLeaseCount == 0
                    ? Task.CompletedTask
                    : (_drainCompletion ??= new TaskCompletionSource<bool>(
                        TaskCreationOptions.RunContinuationsAsynchronously)).Task;
                ownedCompletion = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                _disposeTask = ownedCompletion.Task;
            }

            disposeTask = _disposeTask;
        }
        if (ownedCompletion is not null)
            _ = CompleteDisposeAfterDrainAsync(
                drained!,
                ownedCompletion);
        return new ValueTask(disposeTask);
    }

    /// <summary>
    /// Waits for in-flight BeginAsync calls, then revokes the tracked tokens; any exception faults
    /// the dispose task instead of escaping.
    /// </summary>
    private async Task CompleteDisposeAfterDrainAsync(
        Task drained,
        TaskCompletionSource<bool> completion)
    {
        try
        {
            await drained.ConfigureAwait(false);
            List<string> tokens;
            lock (_leaseCountLock)
            {
                // Copied because ReleaseLocalLease removes entries from the set while the revokes
                // run.
                tokens = _trackedDeliveryTokens.ToList();
            }
            await ReleaseProcessLocalLeasesAsync(tokens).ConfigureAwait(false);
            completion.TrySetResult(true);
        }
        catch (Exception ex)
        {
            completion.TrySetException(ex);
        }
    }

    /// <summary>
    /// Revokes one token at a time with caching allowed, so each is released locally whatever the
    /// server says; the individual results are discarded.
    /// </summary>
    private async Task ReleaseProcessLocalLeasesAsync(IReadOnlyList<string> tokens)
    {
        foreach (var token in tokens)
        {
            await RevokeTokenAndAwaitAuthorityAsync(
                    token,
                    allowCache: true);
        }
    }

    /// <summary>
    /// A cached outcome wins; a token this process no longer holds as active or pending fails with
    /// DeliveryBusy; otherwise only that token is resumed with this gate's owner id, and an
    /// exception becomes a Server failure.
    /// </summary>
    private async Task<AuthResult> RevokeTokenAndAwaitAuthorityAsync(
        string token,
        bool allowCache)
    {
        await _deliveryMutationLock.WaitAsync();
        try
        {
            lock (_leaseCountLock)
            {
                if (_finalOutcomeHandoffsByToken.TryGetValue(token, out var cachedOutcome))
                    return cachedOutcome;
            }

            if (!_auth.HasActiveDelivery(token, _processLeaseOwnerId)
                || !_auth.HasPendingDeliveryToken(token))
            {
                return AuthResult.Fail(
                    AuthErrorKind.DeliveryBusy,
                    Localization.UiStrings.IV());
            }

            AuthResult outcome;
            try
            {
                outcome = await _auth.ResumePendingDeliveriesAsync(
                    token,
                    _processLeaseOwnerId);
            }
            catch
            {
                outcome = AuthResult.Fail(
                    AuthErrorKind.Server,
                    AuthClient.MapErrorMessage(AuthErrorKind.Server));
            }

            // Success is always cached and releases the local lease; a failure is cached only with
            // allowCache. Example: a Network failure from CompleteAsync leaves the token tracked
            // and uncached, while the same failure from AbortAsync is cached and the lease
            // released.
            if (outcome.Success | allowCache)
            {
                lock (_leaseCountLock)
                    _finalOutcomeHandoffsByToken[token] = outcome;
                ReleaseLocalLease(token);
            }
            return outcome;
        }
        finally
        {
            _deliveryMutationLock.Release();
        }
    }

    /// <summary>
    /// Tries to abandon the token and, if the server reports it already started or redeemed,
    /// confirms it instead. True only when that step succeeded and the token was removed from the
    /// pending list.
    /// </summary>
    private async Task<bool> ReleaseIssuedTokenAsync(string token, TokenRecord identity)
    {
        var result = await _auth.AbandonDeliveryAsync(token, identity);
        if (!result.Success
            && result.Error is AuthErrorKind.DeliveryAlreadyStarted
                or AuthErrorKind.DeliveryAlreadyRedeemed)
        {
            result = await _auth.ConfirmDeliveryAsync(token, identity);
        }

        if (!result.Success)
            return false;
        return _auth.RemovePendingDelivery(token);
    }

    /// <summary>
    /// Releases the client's active-delivery record for this owner, then drops the token from
    /// tracking so disposal skips it.
    /// </summary>
    private void ReleaseLocalLease(string token)
    {
        _auth.ReleaseActiveDelivery(token, _processLeaseOwnerId);
        lock (_leaseCountLock)
        {
            _trackedDeliveryTokens.Remove(token);
        }
    }

    /// <summary>
    /// Refuses once disposal has begun; otherwise counts the attempt so disposal waits for it.
    /// </summary>
    private bool TryEnterLeaseAttempt()
    {
        lock (_leaseCountLock)
        {
            if (_disposing)
                return false;
            _inFlightLeaseCount++;
            return true;
        }
    }

    /// <summary>
    /// The drain completion is taken and cleared under the lock but signalled outside it; its
    /// continuations run asynchronously because of how DisposeAsync created it.
    /// </summary>
    private void FinishLeaseAttempt()
    {
        TaskCompletionSource<bool>? drainCompletion = null;
        lock (_leaseCountLock)
        {
            _inFlightLeaseCount--;
            if (_inFlightLeaseCount == 0)
            {
                drainCompletion = _drainCompletion;
                _drainCompletion = null;
            }
        }

        drainCompletion?.TrySetResult(true);
    }

    /// <summary>
    /// Only offline license allowances are rechecked; denials and server-backed decisions pass
    /// through unchanged.
    /// </summary>
    private DeliveryDecision ApplyGateLimits(DeliveryDecision decision)
    {
        if (!decision.Allowed || decision.ViaServer)
            return decision;

        lock (_leaseCountLock)
        {
            return _disposing
                ? DeliveryDecision.Deny(Localization.UiStrings.IV())
                : decision;
        }
    }

    /// <summary>
    /// Returns null when no local license is active, leaving the caller to choose an online denial;
    /// denies with an upgrade prompt for a module the license does not cover; otherwise allows
    /// offline without a token.
    /// </summary>
    private DeliveryDecision? TryBuildLocalLicenseDecision(string? moduleId)
    {
        if (!_license.IsActive)
            return null;

        if (moduleId is not null && !_license.IsModuleLicensed(moduleId))
        {
            return DeliveryDecision.Deny(ProductShell.BuildModuleUpgradePrompt(moduleId));
        }

        return DeliveryDecision.AllowOfflineLicense();
    }

    /// <summary>
    /// ModuleNotLicensed gets the upgrade prompt only when a moduleId was given; any unlisted error
    /// falls through to the server's message.
    /// </summary>
    private static DeliveryDecision ResolveIssueFailureDecision(
        string action,
        string? moduleId,
        DeliveryTokenResult issueResult)
    {
        switch (issueResult.Error)
        {
            case AuthErrorKind.MembershipExpired:
                return DeliveryDecision.Deny(
                    AuthClient.MapErrorMessage(AuthErrorKind.MembershipExpired));
            case AuthErrorKind.CreditsExhausted:
                return DeliveryDecision.Deny(
                    AuthClient.MapErrorMessage(AuthErrorKind.CreditsExhausted));
            case AuthErrorKind.Network:
                return DeliveryDecision.Deny(Localization.UiStrings.bfH());
            case AuthErrorKind.Unauthorized:
                return DeliveryDecision.Deny(
                    AuthClient.MapErrorMessage(AuthErrorKind.Unauthorized));
            case AuthErrorKind.ModuleNotLicensed when moduleId is not null:
                return DeliveryDecision.Deny(
                    ProductShell.BuildModuleUpgradePrompt(moduleId));
        }

        return DeliveryDecision.Deny(issueResult.Message);
    }
}

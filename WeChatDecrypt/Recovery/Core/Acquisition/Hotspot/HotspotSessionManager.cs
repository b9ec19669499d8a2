/*
 * Runs a host hotspot session as a small state machine over an IHotspotHostBridge. StartAsync
 * checks that a QR payload can be built, asks the bridge for a firewall rule, starts tethering,
 * reads the gateway address and then builds the final payload. StartAsync, StopAsync and
 * DisposeAsync take turns on a single-slot semaphore: the first two return a busy result at once
 * instead of queueing, while disposal waits its turn. Two flags record which host steps were
 * taken. TeardownAsync, shared by stop, dispose and every start rollback, undoes only those steps
 * and clears each flag. Every step appends a UTC-stamped entry to an audit list, which readers
 * copy under its own lock.
 */
namespace WeChatDecrypt.Recovery.Core.Acquisition.Hotspot;

/// <summary>
/// Coordinates <see cref="IHotspotHostBridge"/> to present a Wi-Fi hotspot to the phone. All host
/// mutations go through the bridge; the state machine and audit log keep the UI honest about what
/// is actually running.
/// </summary>
public sealed class HotspotSessionManager : IAsyncDisposable
{
    /// <summary>
    /// Returned by StartAsync and StopAsync whenever the gate is already held, so a second caller
    /// fails at once instead of waiting.
    /// </summary>
    private const string BusyMessage = "热点会话正在执行其他操作（启动 / 停止 / 清理），请稍后重试。";
    private readonly IHotspotHostBridge _bridge;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Single permit: at most one start, stop or dispose runs at a time, and the session fields
    /// below are changed only while it is held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly List<HotspotAuditEvent> _audit = [];
    // Guards _audit so AuditEvents can take a consistent snapshot while entries are appended.
    private readonly object _auditGate = new();

    private HotspotSessionState _state = HotspotSessionState.Idle;
    private HotspotCredentials? _credentials;
    private string? _qrPayload;
    private string? _lastError;
    /// <summary>
    /// Port the firewall rule was requested for; TeardownAsync falls back to 8686 when this is
    /// null.
    /// </summary>
    private int? _firewallPort;
    private bool _tetheringStarted;       // will StopTetheringAsync need to run?
    private bool _firewallRuleRequested;  // will RemoveFirewallRuleAsync need to run?
    private bool _disposed;

    public HotspotSessionManager(
        IHotspotHostBridge bridge,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(bridge);
        _bridge = bridge;
        // An injected TimeProvider fixes the audit timestamps; without one the system clock is
        // used.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// These getters read fields with no lock, so a caller can see a state mid-transition while an
    /// operation holds the gate.
    /// </summary>
    public HotspotSessionState State => _state;

    public HotspotCredentials? Credentials => _credentials;

    public string? QrPayload => _qrPayload;

    public string? LastError => _lastError;

    public IReadOnlyList<HotspotAuditEvent> AuditEvents
    {
        get
        {
            // Lock prevents a torn snapshot if a concurrent writer appends mid-copy.
            // Caller gets an independent array; later _audit mutations don't leak out.
            lock (_auditGate)
            {
                return _audit.ToArray();
            }
        }
    }

    /// <summary>
    /// Validates the QR payload, requests a firewall rule, and turns tethering on.
    /// On any failure the partial host state is unwound before returning.
    /// </summary>
    public async Task<HotspotSessionStartResult> StartAsync(
        HotspotVendorQrMode mode,
        HotspotCredentials? credentials = null,
        CancellationToken cancellationToken = default)
    {
        // A zero timeout never blocks: WaitAsync returns false at once if the gate is held, and
        // this early return sits outside the try, so a permit that was never taken is not
        // released.
        if (!await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return new HotspotSessionStartResult(
                false,
                _state,
                null,
                null,
                BusyMessage);
        }

        try
        {
            if (_disposed)
            {
                return new HotspotSessionStartResult(
                    false,
                    _state,
                    null,
                    null,
                    "热点会话已释放，无法启动。");
            }

            // Only Idle, Stopped and Failed fall through to a new start.
            if (_state == HotspotSessionState.Active
                || _state == HotspotSessionState.Starting)
            {
                return new HotspotSessionStartResult(
                    false,
                    _state,
                    null,
                    null,
                    _state == HotspotSessionState.Active
                        ? "热点会话已处于激活状态，请先调用 StopAsync。"
                        : "热点会话正在启动，请稍后重试。");
            }

            if (_state == HotspotSessionState.Stopping)
            {
                return new HotspotSessionStartResult(
                    false,
                    _state,
                    null,
                    null,
                    "热点会话正在停止，请等待当前停止完成后再试。");
            }

            HotspotCredentials creds;
            try
            {
                // Without caller credentials, random ones are generated with port 8686 and the
                // bridge's gateway hint. An ArgumentException from generation or from the trial
                // payload build is caught below.
                creds = credentials ?? HotspotCredentials.CreateRandom(
                    8686,
                    _bridge.GatewayIpHint);
                // Build-only validation: ensures the payload generator accepts creds before any
                // host mutation. We discard the return value here so the state machine can stamp
                // _qrPayload after the host state is confirmed.
                _ = HotspotQrPayloadBuilder.Build(creds, mode);
            }
            catch (ArgumentException ex)
            {
                // This failure comes before any bridge call and before either host flag is set, so
                // nothing is rolled back here.
                _lastError = ex.Message;
                AppendAudit("hotspot.start.qrBuildFailed", ex.Message);
                _state = HotspotSessionState.Failed;
                return new HotspotSessionStartResult(
                    false,
                    _state,
                    null,
                    null,
                    "无法生成扫码载荷：" + ex.Message);
            }

            _state = HotspotSessionState.Starting;
            _lastError = null;
            _credentials = creds;
            _qrPayload = null;
            // Recorded before the rule request so that teardown removes the rule for this port
            // rather than the fallback.
            _firewallPort = creds.Port;

            AppendAudit(
                "hotspot.start.begin",
                "正在启动「" + HotspotQrPayloadBuilder.VendorDisplayName(mode) + "」扫码热点。");

            // Set before the bridge call, so teardown still tries to remove the rule if the
            // request fails or is cancelled partway.
            _firewallRuleRequested = true;

            var firewallResult = await _bridge.EnsureFirewallRuleAsync(creds.Port, cancellationToken)
                .ConfigureAwait(false);
            if (!firewallResult.Succeeded)
            {
                return await FailStartAsync(
                    firewallResult.Message,
                    "hotspot.start.firewallFailed",
                    cancellationToken).ConfigureAwait(false);
            }

            var startResult = await _bridge.StartTetheringAsync(creds, cancellationToken)
                .ConfigureAwait(false);
            if (!startResult.Succeeded)
            {
                return await FailStartAsync(
                    startResult.Message,
                    "hotspot.start.tetheringFailed",
                    cancellationToken).ConfigureAwait(false);
            }

            // Set only after a successful start. If StartTetheringAsync fails, teardown skips
            // StopTetheringAsync and only removes the firewall rule.
            _tetheringStarted = true;

            // See whether the OS already reports a gateway address, and stamp it
            // into the credentials record.
            var gatewayResult = await _bridge.TryGetHotspotGatewayIpAsync(cancellationToken)
                .ConfigureAwait(false);
            if (gatewayResult.Succeeded
                && !string.IsNullOrWhiteSpace(gatewayResult.GatewayIp))
            {
                var withGateway = creds with { GatewayIp = gatewayResult.GatewayIp.Trim() };
                creds = withGateway;
                _credentials = creds;
                AppendAudit(
                    "hotspot.start.gatewayObserved",
                    "主机已报告热点网关 " + creds.GatewayIp + "。");
            }
            else
            {
                // Not treated as a failure: the session still becomes Active, and the payload uses
                // whatever GatewayIp the credentials already carried.
                AppendAudit(
                    "hotspot.start.gatewayUnknown",
                    "主机暂未暴露网关地址：" + gatewayResult.Message + "。");
            }

            // Built only now so the payload carries any observed gateway address; this is the
            // value returned and exposed through QrPayload.
            _qrPayload = HotspotQrPayloadBuilder.Build(creds, mode);
            _state = HotspotSessionState.Active;
            AppendAudit(
                "hotspot.start.complete",
                "热点已启动，SSID=" + creds.Ssid + "，IP=" + creds.GatewayIp + "。");

            return new HotspotSessionStartResult(
                true,
                _state,
                creds,
                _qrPayload,
                "热点已启动。");
        }
        catch (OperationCanceledException)
        {
            AppendAudit("hotspot.start.cancelled", "热点会话启动已被取消。");
            // Rollback uses CancellationToken.None because the caller's token is already cancelled
            // and would abort the teardown bridge calls too.
            await AbortSessionAsync("启动已取消。", CancellationToken.None).ConfigureAwait(false);
            _state = HotspotSessionState.Failed;
            _credentials = null;
            _qrPayload = null;
            // Rethrows so the caller sees the cancellation, but only after the state has been set
            // to Failed and the session data cleared.
            throw;
        }
        catch (Exception ex)
        {
            AppendAudit(
                "hotspot.start.error",
                ex.GetType().Name + "：" + ex.Message);
            // Rollback errors are audited and swallowed, so the original exception's message is
            // the one that reaches LastError and the result.
            try
            {
                await AbortSessionAsync("启动过程中发生异常。", CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception rollbackEx)
            {
                AppendAudit(
                    "hotspot.start.rollback.error",
                    rollbackEx.GetType().Name + "：" + rollbackEx.Message);
            }

            _state = HotspotSessionState.Failed;
            _credentials = null;
            _qrPayload = null;
            _lastError = ex.Message;
            return new HotspotSessionStartResult(
                false,
                _state,
                null,
                null,
                "启动热点失败：" + ex.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Turns the hotspot off if it is currently running and removes the firewall rule that
    /// StartAsync requested.
    /// </summary>
    public async Task<HotspotSessionStopResult> StopAsync(
        CancellationToken cancellationToken = default)
    {
        // Same non-blocking acquisition as StartAsync; a busy gate yields a failed stop result
        // carrying the current state.
        if (!await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return new HotspotSessionStopResult(false, _state, BusyMessage);
        }

        try
        {
            // Idle returns success without any bridge call. Stopped and Failed still go through
            // TeardownAsync, which does nothing when both host flags are already clear.
            if (_state == HotspotSessionState.Idle)
            {
                return new HotspotSessionStopResult(true, _state, "热点已停止。");
            }

            _state = HotspotSessionState.Stopping;
            AppendAudit("hotspot.stop.begin", "正在停止热点。");

            // Teardown audits and swallows bridge failures other than cancellation, so a reported
            // stop or removal error still ends in Stopped, with the message left in LastError.
            try
            {
                await TeardownAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                AppendAudit("hotspot.stop.cancelled", "热点停止已被取消。");
                _state = HotspotSessionState.Failed;
                throw;
            }

            _state = HotspotSessionState.Stopped;
            _credentials = null;
            _qrPayload = null;
            _firewallPort = null;

            AppendAudit("hotspot.stop.complete", "热点已停止。");
            return new HotspotSessionStopResult(true, _state, "热点已停止。");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Teardown on dispose: stops tethering, removes the firewall rule, and clears
    /// in-memory state.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Quick unlocked check for repeated disposal; the same check is repeated under the gate
        // because two callers can both get past this one.
        if (_disposed)
        {
            return;
        }

        // Unlike start and stop, disposal waits for the gate, so it runs after any operation in
        // progress instead of being refused.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed)
            {
                return;
            }

            // Set before teardown so that a later StartAsync reports the session as released.
            _disposed = true;

            // When nothing was ever started there is no host state to undo, and no dispose audit
            // entry is written.
            if (_state == HotspotSessionState.Idle
                && !_tetheringStarted
                && !_firewallRuleRequested)
            {
                return;
            }

            // Disposal has no token, so teardown runs both steps to the end with
            // CancellationToken.None.
            await TeardownAsync(CancellationToken.None).ConfigureAwait(false);

            _state = HotspotSessionState.Stopped;
            _credentials = null;
            _qrPayload = null;
            _firewallPort = null;
            AppendAudit("hotspot.dispose.complete", "热点会话已释放。");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Shared by the firewall and tethering failure branches: reason becomes the audit event name,
    /// and message goes to LastError and into the result text.
    /// </summary>
    private async Task<HotspotSessionStartResult> FailStartAsync(
        string message,
        string reason,
        CancellationToken cancellationToken)
    {
        _lastError = message;
        AppendAudit(reason, message);
        // Passes the caller's token on, so a cancellation during rollback reaches StartAsync's
        // cancellation catch. That catch rolls back again with no token, and only the steps whose
        // flags are still set are retried.
        await AbortSessionAsync(message, cancellationToken).ConfigureAwait(false);
        _state = HotspotSessionState.Failed;
        _credentials = null;
        _qrPayload = null;
        return new HotspotSessionStartResult(
            false,
            _state,
            null,
            null,
            "启动热点失败：" + message);
    }

    private async Task AbortSessionAsync(
        string message,
        CancellationToken cancellationToken)
    {
        AppendAudit(
            "hotspot.start.rollback.begin",
            "正在回滚已部分应用的热点资源，原因：" + message);

        await TeardownAsync(cancellationToken).ConfigureAwait(false);

        // Cleared after teardown, not before, because TeardownAsync needs the port to remove the
        // rule.
        _firewallPort = null;
    }

    /// <summary>
    /// Stops tethering (only if it actually started) and removes the firewall rule (only if it
    /// was requested). Each step is wrapped in its own try/catch so a failure in one bridge call
    /// doesn't prevent the remaining step.
    /// </summary>
    private async Task TeardownAsync(CancellationToken cancellationToken)
    {
        // Cancellation is rethrown rather than audited, but the finally still clears the flag, so
        // a later teardown never calls StopTetheringAsync a second time.
        if (_tetheringStarted)
        {
            try
            {
                var stopResult = await _bridge.StopTetheringAsync(cancellationToken).ConfigureAwait(false);
                if (!stopResult.Succeeded)
                {
                    // A failed stop leaves its message in LastError while teardown carries on to
                    // the firewall step.
                    _lastError = stopResult.Message;
                }

                AppendAudit(
                    stopResult.Succeeded
                        ? "hotspot.tethering.stopped"
                        : "hotspot.tethering.stopWarn",
                    stopResult.Message);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                AppendAudit(
                    "hotspot.tethering.stopError",
                    ex.GetType().Name + "：" + ex.Message);
            }
            finally
            {
                _tetheringStarted = false;
            }
        }

        if (!_firewallRuleRequested)
        {
            return;
        }

        // The recorded port is used when present, so a session started on port 9000 removes the
        // rule for 9000; 8686 is used only when no port is recorded.
        var port = _firewallPort ?? 8686;
        try
        {
            var firewallRemove = await _bridge.RemoveFirewallRuleAsync(port, cancellationToken)
                .ConfigureAwait(false);
            if (!firewallRemove.Succeeded)
            {
                _lastError = firewallRemove.Message;
            }

            AppendAudit(
                firewallRemove.Succeeded
                    ? "hotspot.firewall.removed"
                    : "hotspot.firewall.removeWarn",
                firewallRemove.Message);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            AppendAudit(
                "hotspot.firewall.removeError",
                ex.GetType().Name + "：" + ex.Message);
        }
        finally
        {
            // Cleared even when removal failed or threw, so each requested rule gets at most one
            // removal attempt.
            _firewallRuleRequested = false;
        }
    }

    private void AppendAudit(string evt, string note)
    {
        lock (_auditGate)
        {
            // Entries are stamped in UTC from the injected provider and kept in call order, under
            // the same lock that AuditEvents copies with.
            _audit.Add(new HotspotAuditEvent(_timeProvider.GetUtcNow(), evt, note));
        }
    }
}

/*
 * Acts as the HTTP client for a licensing server. It logs in, rotates access and refresh tokens,
 * sends heartbeats, reads membership, module and credit data, and moves single-use delivery tokens
 * through start, redeem, cancel and settle calls. One in-memory session and a list of pending
 * delivery redeems are written to an IAuthTokenStore after each change, so unfinished deliveries
 * outlive restarts and logouts. Callers capture a TokenRecord tied to the current session
 * generation, and every state change re-checks it under _sessionGate, so a response that arrives
 * after logout, re-login or invalidation is dropped rather than applied. Authenticated calls go
 * through SendAuthenticatedAsync, which refreshes and retries once on a 401, and MapResponseError
 * turns failed responses into an AuthErrorKind. Where locks nest, _deliveryGate is taken before
 * _sessionGate, and _sessionGate before _attemptGate.
 */
using System.Net.Http.Headers;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Records;
using WeChatDecrypt.Recovery.Core.Licensing;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Talks to the authentication server.
/// </summary>
public sealed class AuthClient : IDisposable
{
    /// <summary>
    /// ResolveBaseUrl checks this variable first, and any non-blank value wins over the sidecar
    /// config file and the built-in default.
    /// </summary>
    public const string BaseUrlEnvironmentVariable = "WCD_AUTH_SERVER";
    /// <summary>
    /// Used by ResolveBaseUrl as the last fallback and by NormalizeBaseUrl for empty input. In both
    /// cases "/api/v1" is appended before use.
    /// </summary>
    public const string DefaultBaseUrl = "https://auth.example";

    internal const string StartCompleteMarker = "start-complete-v2";
    /// <summary>
    /// Camel case turns anonymous request bodies such as { Username, Password } into "username" and
    /// "password". System.Text.Json does not apply PropertyNamingPolicy to dictionary keys, so the
    /// Dictionary body in RequestDeliveryTokenAsync is sent with its keys exactly as written.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly HttpClient _httpClient;
    private readonly IAuthTokenStore _tokenStore;
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly Func<string> _machineFingerprint;
    /// <summary>
    /// Lets only one refresh run at a time. A caller that waited here re-reads the session
    /// snapshot, so it sends the refresh token left by the refresh before it.
    /// </summary>
    private readonly SemaphoreSlim _tokenRefreshGate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Held for the whole of ResumePendingDeliveriesAsync, so two resume passes never send
    /// settlement calls for pending entries at the same time.
    /// </summary>
    private readonly SemaphoreSlim _creditOperationGate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Taken only without waiting, through TryAcquireHeartbeatGate, and released through
    /// ReleaseHeartbeatGate. Each successful acquire needs exactly one release.
    /// </summary>
    private readonly SemaphoreSlim _secureOperationGate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Guards _pendingDeliveryRedeems. Code that also needs _sessionGate takes this lock first.
    /// </summary>
    private readonly object _deliveryGate = new object();
    /// <summary>
    /// Guards _session, _sessionGeneration, _sessionAccessTokenVersion and State.
    /// </summary>
    private readonly object _sessionGate = new object();
    /// <summary>
    /// Guards _deliveryAttempts. Where it nests with _sessionGate, it is taken second.
    /// </summary>
    private readonly object _attemptGate = new object();
    /// <summary>
    /// The working list of unfinished deliveries. _session and every saved snapshot get clones of
    /// it, so they never share entry objects with this list.
    /// </summary>
    private readonly List<PendingDeliveryRedeem> _pendingDeliveryRedeems;
    /// <summary>
    /// In-memory registry of deliveries now being run, keyed by delivery token with ordinal
    /// comparison. RegisterActiveDelivery allows at most one entry per username, compared
    /// case-insensitively, and nothing here is written to the store.
    /// </summary>
    private readonly Dictionary<string, TokenBinding> _deliveryAttempts = new(StringComparer.Ordinal);
    /// <summary>
    /// Null means logged out. Most updates replace it with a freshly built snapshot instead of
    /// editing fields, so a reader that copied the reference sees one consistent set of values.
    /// </summary>
    private AuthSession? _session;
    /// <summary>
    /// Incremented on login, logout and invalidation, but not on token refresh. A TokenRecord
    /// carries the value from when it was captured, and a mismatch marks that record as stale.
    /// </summary>
    private long _sessionGeneration;
    /// <summary>
    /// Incremented on login, logout, invalidation and each time membership data is applied through
    /// ApplyMembershipIfCurrentVersion. Requests record it when they are built, so a response built
    /// against an older version cannot overwrite newer membership data.
    /// </summary>
    private long _sessionAccessTokenVersion;
    private readonly string _baseUrl;

    /// <summary>
    /// Restores state from the store synchronously. Pending redeems come back even when the saved
    /// record holds no tokens, because PersistPendingDeliveryRedeems can save a session that
    /// contains only the pending list.
    /// </summary>
    public AuthClient(
        string baseUrl,
        IAuthTokenStore store,
        HttpMessageHandler? handler = null,
        Func<DateTimeOffset>? utcNow = null,
        Func<string>? machineFingerprint = null)
    {
        _baseUrl = NormalizeBaseUrl(baseUrl);
        _tokenStore = store;
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _machineFingerprint = machineFingerprint ?? MachineFingerprintProvider.GetMachineFingerprintHash;
        _httpClient = handler == null
            ? new HttpClient()
            : new HttpClient(handler);
        // An HttpClient timeout surfaces as a TaskCanceledException, which SendJsonAsync catches
        // as OperationCanceledException and reports as a transport failure, which maps to
        // AuthErrorKind.Network.
        _httpClient.Timeout = RequestTimeout;

        var restored = _tokenStore.Load();
        _pendingDeliveryRedeems = ClonePendingDeliveryRedeems(restored?.PendingDeliveryRedeems);
        // A saved record counts as a session only if it has an access token or a refresh token. A
        // record with just pending deliveries leaves the client logged out.
        _session = restored != null &&
                   (!string.IsNullOrEmpty(restored.AccessToken) || !string.IsNullOrEmpty(restored.RefreshToken))
            ? restored
            : null;
        if (_session != null)
        {
            // Starting both counters at 1 gives principals captured from the restored session a
            // non-zero generation. Any later login or logout moves past them.
            _sessionGeneration = 1;
            _sessionAccessTokenVersion = 1;
            // The restored session gets its own clone of the list, so edits to
            // _pendingDeliveryRedeems do not reach it through shared references.
            _session.PendingDeliveryRedeems = ClonePendingDeliveryRedeems(_pendingDeliveryRedeems);
        }
        // A restored session is marked Online without contacting the server. RestoreSessionAsync
        // then refreshes, and either confirms the session, moves it to offline grace or logs it
        // out.
        State = _session == null ? AuthSessionState.LoggedOut : AuthSessionState.Online;
    }

    public string BaseUrl => _baseUrl;
    public AuthSessionState State { get; private set; }
    public event EventHandler<AuthSessionTermination>? SessionTerminated;

    /// <summary>
    /// This is true for a restored session that holds only a refresh token. CurrentIdentity still
    /// returns null for it, because it needs a non-empty access token.
    /// </summary>
    public bool IsLoggedIn => _session != null;

    public string? GetAccessTokenSnapshot()
    {
        // _session is read once into a local without a lock, so the null check and the returned
        // token come from the same object even if another thread swaps the session.
        var current = _session;
        if (current == null || string.IsNullOrWhiteSpace(current.AccessToken))
        {
            return null;
        }

        return current.AccessToken;
    }

    public bool HasPersistedSession => _session != null;
    public string? Username => _session?.Username;
    public DateTimeOffset? MembershipExpiresAt => _session?.MembershipExpiresAt;
    /// <summary>
    /// Returns an empty array when logged out, so callers never get null.
    /// </summary>
    public IReadOnlyList<string> MembershipModules => _session?.Modules ?? Array.Empty<string>();
    /// <summary>
    /// Credits is null when the server omitted the credits object alongside membership data or sent
    /// an invalid one (see ApplyCredits). So false here means credits are unknown, not that they
    /// are zero.
    /// </summary>
    public bool SupportsCredits => _session?.Credits != null;
    public IReadOnlyDictionary<string, int>? CreditBalances => _session?.Credits;
    /// <summary>
    /// Any single positive balance is enough. Values are compared as stored, without adding in the
    /// visible balance.
    /// </summary>
    public bool HasAnyCredits => _session?.Credits?.Values.Any(V => V > 0) == true;
    internal bool HasPendingDeliveries
    {
        get
        {
            lock (_deliveryGate)
            {
                return _pendingDeliveryRedeems.Count > 0;
            }
        }
    }
    /// <summary>
    /// Adds the shared visible balance to the action's own balance. For example, with credits {"x":
    /// 3, visible: 5}, action "x" gives 8 and the visible action itself gives 5. The sum is taken
    /// as a long and clamped, so two int.MaxValue entries give int.MaxValue. Without a credits map
    /// the result is 0.
    /// </summary>
    public int GetCreditBalance(string action)
    {
        var credits = _session?.Credits;
        if (credits == null)
        {
            return 0;
        }

        long balance = credits.TryGetValue(action, out var value) ? value : 0;
        if (!string.Equals(action, ProductCreditActions.VisibleBalanceAction, StringComparison.Ordinal) &&
            credits.TryGetValue(ProductCreditActions.VisibleBalanceAction, out var general))
        {
            balance += general;
        }

        return (int)Math.Min(balance, int.MaxValue);
    }

    /// <summary>Server time = client clock + offset measured at login / membership refresh.</summary>
    public DateTimeOffset ServerNow => _utcNow() + (_session?.ServerTimeOffset ?? TimeSpan.Zero);

    /// <summary>
    /// Compares against ServerNow, so the offset measured from serverTime corrects local clock
    /// skew. A missing expiry counts as inactive.
    /// </summary>
    public bool IsMembershipActive
        => _session != null && _session.MembershipExpiresAt is { } exp && exp > ServerNow;

    /// <summary>
    /// Needs both an unexpired membership and a plan that ProductShell says includes the module.
    /// Listing the module alone is not enough.
    /// </summary>
    public bool HasModuleAccess(string moduleId)
        => IsMembershipActive && ProductShell.IsModuleIncludedInPlan(MembershipModules, moduleId);

    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Measured from LastServerContactUtc on the local clock, not on ServerNow.
    /// </summary>
    public static readonly TimeSpan OfflineGraceWindow = TimeSpan.FromHours(72);

    /// <summary>
    /// Example: last contact 70 hours ago leaves 2 hours, and 80 hours ago gives a negative value
    /// that is clamped to zero. Logged out also gives zero.
    /// </summary>
    public TimeSpan OfflineGraceRemaining
    {
        get
        {
            if (_session == null)
            {
                return TimeSpan.Zero;
            }

            var elapsed = _utcNow() - _session.LastServerContactUtc;
            var remaining = OfflineGraceWindow - elapsed;
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }
    }

    /// <summary>
    /// Rounds up, so 1.2 hours remaining shows as 2, and only zero remaining shows as 0.
    /// </summary>
    public int OfflineGraceRemainingHours => (int)Math.Ceiling(OfflineGraceRemaining.TotalHours);

    /// <summary>
    /// The comparison is strict, so exactly 72 hours since last contact counts as outside the grace
    /// window.
    /// </summary>
    public bool IsWithinOfflineGrace
        => _session != null && _utcNow() - _session.LastServerContactUtc < OfflineGraceWindow;

    /// <summary>
    /// Stores the session as auth-session.bin in the application data directory, through
    /// DpapiAuthTokenStore. The base URL comes from ResolveBaseUrl and is normalized by the
    /// constructor.
    /// </summary>
    public static AuthClient CreateDefault()
    {
        var tokenPath = Path.Combine(DataPaths.GetDataDirectory(), "auth-session.bin");
        return new AuthClient(ResolveBaseUrl(), new DpapiAuthTokenStore(tokenPath));
    }

    /// <summary>
    /// Order of precedence is the environment variable, then the commercial sidecar JSON next to
    /// the executable, then DefaultBaseUrl. The value is returned as found, and the constructor
    /// adds "/api/v1".
    /// </summary>
    public static string ResolveBaseUrl()
    {
        var env = Environment.GetEnvironmentVariable(BaseUrlEnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(env))
        {
            return env.Trim();
        }

        // Read and parse errors, and a property that is not a string, all fall through to the
        // default instead of failing startup.
        try
        {
            var commercialPath = Path.Combine(AppContext.BaseDirectory, ProductCommercialConfig.FileName);
            if (File.Exists(commercialPath))
            {
                using var document = JsonDocument.Parse(File.ReadAllText(commercialPath));
                // The value is read at RootPropertyName, then DefaultAuthServerPropertyName inside
                // it. A missing level or a blank string falls through to the default.
                if (document.RootElement.TryGetProperty(
                        ProductCommercialConfig.RootPropertyName,
                        out var commercial) &&
                    commercial.TryGetProperty(
                        ProductCommercialConfig.DefaultAuthServerPropertyName,
                        out var authServer) &&
                    !string.IsNullOrWhiteSpace(authServer.GetString()))
                {
                    return authServer.GetString()!;
                }
            }
        }
        catch (Exception)
        {
            // Embedded defaults remain available when the sidecar is missing or invalid.
        }

        return DefaultBaseUrl;
    }

    public static string NormalizeBaseUrl(string? baseUrl)
    {
        var value = (baseUrl ?? string.Empty).Trim().TrimEnd('/');
        if (value.Length == 0)
        {
            value = DefaultBaseUrl;
        }

        if (!value.EndsWith("/api/v1", StringComparison.OrdinalIgnoreCase))
        {
            value = value + "/api/v1";
        }

        return value;
    }

    /// <summary>
    /// Gives the user-facing message for each error kind. Kinds not listed, including Server and
    /// None, get the generic retry message.
    /// </summary>
    public static string MapErrorMessage(AuthErrorKind kind) => kind switch
    {
        AuthErrorKind.InvalidCredentials => "用户名或密码不正确。",
        AuthErrorKind.RateLimited => "登录尝试过多，请稍后重试。",
        AuthErrorKind.MachineMismatch => "该账号已绑定其他设备，请联系管理员重置绑定。",
        AuthErrorKind.MembershipExpired => "会员已到期，请续费后继续使用。",
        AuthErrorKind.ModuleNotLicensed => "当前账户没有覆盖该功能模块。",
        AuthErrorKind.CreditsExhausted => "云端积分不足，请购买积分后继续使用。",
        AuthErrorKind.DeliveryTokenExpired => "云端授权已过期，请重新执行本次任务。",
        AuthErrorKind.DeliveryAlreadyStarted => "本次联网任务已启动，请恢复任务或等待结果。",
        AuthErrorKind.DeliveryCancelled => "本次联网任务已取消。",
        AuthErrorKind.DeliveryAlreadyRedeemed => "该云端授权已结算，本地恢复已通过。",
        AuthErrorKind.DeliveryStartRequired => "当前服务器不支持加密联网任务，请升级服务器。",
        AuthErrorKind.DeliveryNotStarted => "本次联网任务尚未启动。",
        AuthErrorKind.LegacySettlementRequired => "尚未授权本次可恢复结算，请联系管理员。",
        AuthErrorKind.LegacySettlementExpired => "本次结算授权已过期，请等待恢复扫描重新准备。",
        AuthErrorKind.DeliveryBusy => "本次联网任务仍在处理中，请稍后恢复。",
        AuthErrorKind.LocalPersistence => "本地恢复凭据保存失败，请关闭重复实例后重试。",
        AuthErrorKind.Network => "无法连接云端授权服务器，请检查网络或稍后重试。",
        AuthErrorKind.Unauthorized => "登录状态已过期，请重新登录。",
        _ => "操作失败，请稍后重试。"
    };

    /// <summary>
    /// The username is trimmed but the password is sent exactly as entered. An empty value after
    /// that returns InvalidCredentials without any request.
    /// </summary>
    public async Task<AuthResult> LoginAsync(string username, string password)
    {
        username = username.Trim();
        if (username.Length == 0 || password.Length == 0)
        {
            return AuthResult.Fail(AuthErrorKind.InvalidCredentials, "请输入有效的账户名和密码。");
        }

        // Login sends the machine fingerprint hash with the credentials and no bearer token. The
        // server can then answer MachineMismatch, which shows up here as a failed AuthResult.
        using var response = await SendJsonAsync(() => CreatePostRequest(
            CommercialEndpointRegistry.AuthenticationPath,
            new { Username = username, Password = password, MachineFingerprintHash = _machineFingerprint() },
            null));

        // A 2xx reply with an empty or non-JSON body also fails here, because Document stays null
        // in that case.
        if (!response.IsSuccessStatusCode() || response.Document == null)
        {
            return AuthResult.Fail(response.GetErrorKind(), MapErrorMessage(response.GetErrorKind()));
        }

        // A missing or mistyped accessToken, expiresIn or refreshToken makes GetProperty or
        // GetInt64 throw, and that is reported as a Server error. expiresIn is in seconds, so 3600
        // gives an expiry one hour from now.
        try
        {
            var root = response.Document.RootElement;
            var session = new AuthSession
            {
                Username = username,
                AccessToken = root.GetProperty("accessToken").GetString()!,
                AccessExpiresAtUtc = _utcNow() + TimeSpan.FromSeconds(root.GetProperty("expiresIn").GetInt64()),
                RefreshToken = root.GetProperty("refreshToken").GetString()!,
                LastServerContactUtc = _utcNow()
            };
            // Membership can sit at the top level or under a nested "membership" object. Both
            // layouts are accepted.
            ApplyMembership(root, session);
            // PersistSession increments the generation, so any TokenRecord captured before this
            // login becomes stale.
            PersistSession(session);
            return AuthResult.Ok();
        }
        catch (Exception)
        {
            return AuthResult.Fail(AuthErrorKind.Server, MapErrorMessage(AuthErrorKind.Server));
        }
    }

    /// <summary>
    /// Needs a current access token. A session restored with only a refresh token gets Unauthorized
    /// here.
    /// </summary>
    public Task<AuthResult> RefreshAsync()
    {
        var principal = CurrentIdentity();
        return principal == null
            ? Task.FromResult(AuthResult.Fail(AuthErrorKind.Unauthorized, MapErrorMessage(AuthErrorKind.Unauthorized)))
            : RefreshAsync(principal);
    }

    /// <summary>Serializes access and refresh-token mutation and persists successful rotations.</summary>
    private async Task<AuthResult> RefreshAsync(TokenRecord principal)
    {
        await _tokenRefreshGate.WaitAsync();
        try
        {
            AuthSession snapshot;
            long accessTokenVersion;
            lock (_sessionGate)
            {
                // If logout, invalidation or re-login happened while waiting for the gate, this
                // returns DeliveryBusy rather than sending a refresh token for a session the
                // caller no longer owns.
                if (!IsIdentityCurrentLocked(principal))
                {
                    return AuthResult.Fail(AuthErrorKind.DeliveryBusy, MapErrorMessage(AuthErrorKind.DeliveryBusy));
                }

                // The refresh token and the version are read together under the lock, so the
                // payload is applied against the version that matched this snapshot.
                snapshot = _session!;
                accessTokenVersion = _sessionAccessTokenVersion;
            }

            using var response = await SendJsonAsync(() => CreatePostRequest(
                CommercialEndpointRegistry.RefreshPath,
                new { snapshot.RefreshToken },
                null));

            if (!response.IsSuccessStatusCode() || response.Document == null)
            {
                // Only a result mapped to Unauthorized, which is a 401 without a listed error
                // code, logs the user out. A 401 carrying InvalidRefreshToken maps to
                // DeliveryTokenExpired and leaves the session in place.
                if (response.GetErrorKind() == AuthErrorKind.Unauthorized)
                {
                    InvalidateSession(principal, MapErrorMessage(AuthErrorKind.Unauthorized));
                }
                return AuthResult.Fail(response.GetErrorKind(), MapErrorMessage(response.GetErrorKind()));
            }

            try
            {
                var root = response.Document.RootElement;
                // False means the session changed during the request. The rotated tokens are then
                // dropped and the caller gets DeliveryBusy.
                if (!PersistRefreshedAccessToken(
                        principal,
                        root.GetProperty("accessToken").GetString()!,
                        _utcNow() + TimeSpan.FromSeconds(root.GetProperty("expiresIn").GetInt64()),
                        root.GetProperty("refreshToken").GetString()!,
                        root,
                        accessTokenVersion))
                {
                    return AuthResult.Fail(AuthErrorKind.DeliveryBusy, MapErrorMessage(AuthErrorKind.DeliveryBusy));
                }

                return AuthResult.Ok();
            }
            catch (Exception)
            {
                return AuthResult.Fail(AuthErrorKind.Server, MapErrorMessage(AuthErrorKind.Server));
            }
        }
        finally
        {
            _tokenRefreshGate.Release();
        }
    }

    /// <summary>
    /// Used after startup to confirm a restored session. A network failure inside the offline grace
    /// window keeps the session in OfflineGrace. Outside the window the session is invalidated. Any
    /// other failure is returned unchanged, and a refresh that got Unauthorized has already logged
    /// out.
    /// </summary>
    public async Task<AuthResult> RestoreSessionAsync()
    {
        var principal = CurrentIdentity();
        if (principal == null)
        {
            return AuthResult.Fail(AuthErrorKind.Unauthorized, MapErrorMessage(AuthErrorKind.Unauthorized));
        }

        var refreshed = await RefreshAsync(principal);
        if (refreshed.Success)
        {
            return refreshed;
        }

        if (refreshed.Error == AuthErrorKind.Network)
        {
            // The grace check and the state change both re-check the principal, so a session
            // replaced during the refresh is neither kept nor moved.
            if (IsWithinOfflineGraceFor(principal) &&
                TransitionSessionState(principal, AuthSessionState.OfflineGrace))
            {
                return AuthResult.Ok();
            }

            InvalidateSession(principal, "登录状态已过期，请重新登录。");
            return AuthResult.Fail(AuthErrorKind.Unauthorized, "登录状态已过期，请重新登录。");
        }

        return refreshed;
    }

    /// <summary>
    /// The callback updates accessTokenVersion each time a request is built. After a 401 retry, the
    /// version of the request that was actually answered is the one checked.
    /// </summary>
    public async Task<AuthResult> HeartbeatAsync()
    {
        long accessTokenVersion;
        if (!TryGetCurrentIdentity(out var principal, out accessTokenVersion))
        {
            return AuthResult.Fail(AuthErrorKind.Unauthorized, MapErrorMessage(AuthErrorKind.Unauthorized));
        }

        using var response = await SendAuthenticatedAsync(
            principal,
            accessToken => CreatePostRequest(
                CommercialEndpointRegistry.HeartbeatPath,
                new { MachineFingerprintHash = _machineFingerprint() },
                accessToken),
            version => accessTokenVersion = version);

        if (response.IsSuccessStatusCode() && response.Document != null)
        {
            // With touchContact set, LastServerContactUtc is updated even if membership could not
            // be applied. ReadMode.Two means the session changed or the payload named another
            // user.
            if (ApplySessionPayload(principal, accessTokenVersion, response.Document.RootElement, touchContact: true) == ReadMode.Two)
            {
                return AuthResult.Fail(AuthErrorKind.DeliveryBusy, MapErrorMessage(AuthErrorKind.DeliveryBusy));
            }
            TransitionSessionState(principal, AuthSessionState.Online);
            return AuthResult.Ok();
        }

        // These two answers end the session at once. A heartbeat that gets them does not fall back
        // to offline grace.
        if (response.GetErrorKind() is AuthErrorKind.MachineMismatch or AuthErrorKind.MembershipExpired)
        {
            var message = MapErrorMessage(response.GetErrorKind());
            InvalidateSession(principal, message);
            return AuthResult.Fail(response.GetErrorKind(), message);
        }

        if (response.GetErrorKind() == AuthErrorKind.Network)
        {
            // Moves only from Online to OfflineGrace. A session already in grace or logged out
            // keeps its state, and the next successful heartbeat sets Online again.
            TransitionSessionState(principal, AuthSessionState.OfflineGrace, AuthSessionState.Online);
        }

        return AuthResult.Fail(response.GetErrorKind(), MapErrorMessage(response.GetErrorKind()));
    }

    public Task<AuthResult> GetMembershipAsync() => GetMembershipAsync(false);

    /// <summary>
    /// With strictChange, used by ApplyDeliverySessionAsync, a reply whose membership could not be
    /// applied because the version moved on (ReadMode.One) is reported as DeliveryBusy rather than
    /// success.
    /// </summary>
    private async Task<AuthResult> GetMembershipAsync(bool strictChange)
    {
        long accessTokenVersion;
        if (!TryGetCurrentIdentity(out var principal, out accessTokenVersion))
        {
            return AuthResult.Fail(AuthErrorKind.Unauthorized, MapErrorMessage(AuthErrorKind.Unauthorized));
        }

        using var response = await SendAuthenticatedAsync(
            principal,
            accessToken => new HttpRequestMessage(HttpMethod.Get, BaseUrl + CommercialEndpointRegistry.MembershipPath)
            {
                Headers = { Authorization = new AuthenticationHeaderValue("Bearer", accessToken) }
            },
            version => accessTokenVersion = version);

        if (response.IsSuccessStatusCode() && response.Document != null)
        {
            var applyState = ApplySessionPayload(principal, accessTokenVersion, response.Document.RootElement, touchContact: false);
            if (applyState == ReadMode.Two)
            {
                return AuthResult.Fail(AuthErrorKind.DeliveryBusy, MapErrorMessage(AuthErrorKind.DeliveryBusy));
            }
            if (strictChange && applyState == ReadMode.One)
            {
                return AuthResult.Fail(AuthErrorKind.DeliveryBusy, MapErrorMessage(AuthErrorKind.DeliveryBusy));
            }
            return AuthResult.Ok();
        }

        // Only a plain Unauthorized ends the session here. Other failures leave it as it is.
        if (response.GetErrorKind() == AuthErrorKind.Unauthorized)
        {
            InvalidateSession(principal, MapErrorMessage(AuthErrorKind.Unauthorized));
        }

        return AuthResult.Fail(response.GetErrorKind(), MapErrorMessage(response.GetErrorKind()));
    }

    public Task<DeliveryTokenResult> AcquireDeliveryTokenAsync(string action) =>
        AcquireDeliveryTokenAsync(action, null);

    /// <summary>
    /// After a successful request the identity is checked again. If the user changed during the
    /// call, the issued token is discarded and the caller gets DeliveryBusy instead.
    /// </summary>
    public async Task<DeliveryTokenResult> AcquireDeliveryTokenAsync(
        string action,
        string? module = null)
    {
        var principal = CurrentIdentity();
        if (principal == null)
        {
            return new DeliveryTokenResult(false, AuthErrorKind.Unauthorized, MapErrorMessage(AuthErrorKind.Unauthorized), null, 0);
        }

        var result = await RequestDeliveryTokenAsync(action, principal, module);
        return result.Success && !IsIdentityCurrent(principal)
            ? new DeliveryTokenResult(false, AuthErrorKind.DeliveryBusy, MapErrorMessage(AuthErrorKind.DeliveryBusy), null, 0)
            : result;
    }

    /// <summary>
    /// Asks for delivery protocol revision 2. The server must answer with revision 2 or higher and
    /// supportedReporterPhases set to true, otherwise the result is DeliveryStartRequired, even
    /// though the HTTP call succeeded.
    /// </summary>
    internal async Task<DeliveryTokenResult> RequestDeliveryTokenAsync(
        string action,
        TokenRecord principal,
        string? module)
    {
        // These keys are sent exactly as written, because naming policies do not rename dictionary
        // keys.
        var body = new Dictionary<string, object>
        {
            ["action"] = action,
            ["deliveryProtocolRevision"] = 2,
            [CommercialApiFieldNames.MachineFingerprintHash] = _machineFingerprint()
        };
        if (!string.IsNullOrWhiteSpace(module))
        {
            body[CommercialApiFieldNames.Module] = module;
        }

        using var response = await SendAuthenticatedAsync(
            principal,
            accessToken => CreatePostRequest(CommercialEndpointRegistry.ShortDeliveryTokenPath, body, accessToken));

        if (!response.IsSuccessStatusCode() || response.Document == null)
        {
            // Either answer ends the local session before the failure is returned.
            if (response.GetErrorKind() is AuthErrorKind.MachineMismatch or AuthErrorKind.MembershipExpired)
            {
                InvalidateSession(principal, MapErrorMessage(response.GetErrorKind()));
            }
            return new DeliveryTokenResult(false, response.GetErrorKind(), MapErrorMessage(response.GetErrorKind()), null, 0);
        }

        try
        {
            var root = response.Document.RootElement;
            // A missing or non-integer revision counts as 0, which fails the check below.
            var revision = root.TryGetProperty("deliveryProtocolRevision", out var revisionElement) &&
                revisionElement.TryGetInt32(out var parsedRevision)
                ? parsedRevision
                : 0;
            // Only a JSON boolean true passes. A string such as "true" or a missing property
            // counts as false.
            var supportedPhases = root.TryGetProperty(
                    "supportedReporterPhases",
                    out var phaseElement) &&
                (phaseElement.ValueKind is JsonValueKind.True or JsonValueKind.False) &&
                phaseElement.GetBoolean();
            if (revision < 2 || !supportedPhases)
            {
                return new DeliveryTokenResult(
                    false,
                    AuthErrorKind.DeliveryStartRequired,
                    MapErrorMessage(AuthErrorKind.DeliveryStartRequired),
                    null,
                    0);
            }
            // The absolute expiry uses the local clock plus expiresInSeconds, so 300 gives five
            // minutes from now. The action and module the server echoes back are passed on as
            // given, or as null when absent.
            return new DeliveryTokenResult(
                true,
                AuthErrorKind.None,
                string.Empty,
                root.GetProperty("deliveryToken").GetString(),
                root.GetProperty("expiresInSeconds").GetInt32(),
                GetOptionalString(root, "action"),
                GetOptionalString(root, "module"),
                _utcNow() + TimeSpan.FromSeconds(root.GetProperty("expiresInSeconds").GetInt32()),
                revision,
                supportedPhases);
        }
        catch (Exception)
        {
            return new DeliveryTokenResult(false, AuthErrorKind.Server, MapErrorMessage(AuthErrorKind.Server), null, 0);
        }
    }

    /// <summary>
    /// Sent without a bearer token. The identity is captured first, so a successful reply is
    /// applied only to the session that was current when the call began. When logged out, success
    /// is returned without applying anything.
    /// </summary>
    public async Task<AuthResult> RedeemDeliveryTokenAsync(string deliveryToken)
    {
        var hasIdentity = TryGetCurrentIdentity(out var principal, out var accessTokenVersion);
        using var response = await SendJsonAsync(() => CreatePostRequest(
            CommercialEndpointRegistry.RedeemPath,
            new { DeliveryToken = deliveryToken },
            null));

        if (!response.IsSuccessStatusCode())
        {
            return AuthResult.Fail(response.GetErrorKind(), MapErrorMessage(response.GetErrorKind()));
        }

        if (!hasIdentity || response.Document == null)
        {
            return AuthResult.Ok();
        }

        return await ApplyDeliverySessionAsync(principal, accessTokenVersion, response.Document.RootElement);
    }

    /// <summary>
    /// These wrappers map delivery steps to the operation paths start, redeem, cancel and settle.
    /// The ForCurrent forms resolve the principal when called and fail with Unauthorized when there
    /// is no access token.
    /// </summary>
    internal Task<AuthResult> SubmitDeliveryAsync(string deliveryToken, TokenRecord principal) =>
        PostDeliveryTokenAsync(CommercialEndpointRegistry.DeliveryOperationPath("start"), deliveryToken, principal);

    internal Task<AuthResult> SubmitDeliveryForCurrentAsync(string deliveryToken) =>
        PostDeliveryTokenForCurrentAsync(CommercialEndpointRegistry.DeliveryOperationPath("start"), deliveryToken);

    internal Task<AuthResult> ConfirmDeliveryAsync(string deliveryToken, TokenRecord principal) =>
        PostDeliveryTokenAsync(CommercialEndpointRegistry.DeliveryOperationPath("redeem"), deliveryToken, principal);

    internal Task<AuthResult> ConfirmDeliveryForCurrentAsync(string deliveryToken) =>
        PostDeliveryTokenForCurrentAsync(CommercialEndpointRegistry.DeliveryOperationPath("redeem"), deliveryToken);

    internal Task<AuthResult> AbandonDeliveryAsync(string deliveryToken, TokenRecord principal) =>
        PostDeliveryTokenAsync(CommercialEndpointRegistry.DeliveryOperationPath("cancel"), deliveryToken, principal);

    internal Task<AuthResult> AbandonDeliveryForCurrentAsync(string deliveryToken) =>
        PostDeliveryTokenForCurrentAsync(CommercialEndpointRegistry.DeliveryOperationPath("cancel"), deliveryToken);

    private Task<AuthResult> SettleLegacyDeliveryAsync(string deliveryToken, TokenRecord principal) =>
        PostDeliveryTokenAsync(CommercialEndpointRegistry.DeliveryOperationPath("settle"), deliveryToken, principal);

    private Task<AuthResult> PostDeliveryTokenForCurrentAsync(string endpoint, string deliveryToken)
    {
        var principal = CurrentIdentity();
        return principal == null
            ? Task.FromResult(AuthResult.Fail(AuthErrorKind.Unauthorized, MapErrorMessage(AuthErrorKind.Unauthorized)))
            : PostDeliveryTokenAsync(endpoint, deliveryToken, principal);
    }

    /// <summary>
    /// The version starts at -1 and is overwritten when the request is built. If the principal is
    /// already stale, SelectAccessToken also reports -1, and ApplySessionPayload rejects the
    /// payload.
    /// </summary>
    private async Task<AuthResult> PostDeliveryTokenAsync(string endpoint, string deliveryToken, TokenRecord principal)
    {
        long accessTokenVersion = -1;
        using var response = await SendAuthenticatedAsync(
            principal,
            accessToken => CreatePostRequest(endpoint, new { DeliveryToken = deliveryToken }, accessToken),
            version => accessTokenVersion = version);

        if (!response.IsSuccessStatusCode())
        {
            return AuthResult.Fail(response.GetErrorKind(), MapErrorMessage(response.GetErrorKind()));
        }

        // A successful reply without a JSON body counts as success, and no membership data is
        // applied.
        if (response.Document == null)
        {
            return AuthResult.Ok();
        }

        return await ApplyDeliverySessionAsync(principal, accessTokenVersion, response.Document.RootElement);
    }

    /// <summary>
    /// Adds the entry only if its token is not already listed, compared by ordinal. The list is
    /// written to the store in both cases. A failed write still leaves the entry in memory, and the
    /// caller gets LoadState.One with the persistence message instead of LoadState.Zero.
    /// </summary>
    internal SessionBinding RegisterPendingDelivery(
        string deliveryToken,
        string username,
        string action,
        DateTimeOffset expiresAtUtc,
        string phase = "executable")
    {
        lock (_deliveryGate)
        {
            if (!_pendingDeliveryRedeems.Any(item => string.Equals(item.DeliveryToken, deliveryToken, StringComparison.Ordinal)))
            {
                _pendingDeliveryRedeems.Add(new PendingDeliveryRedeem
                {
                    DeliveryToken = deliveryToken,
                    Username = username,
                    Action = action,
                    ExpiresAtUtc = expiresAtUtc,
                    Phase = phase
                });
            }

            return PersistPendingDeliveryRedeems()
                ? new SessionBinding(LoadState.Zero, null)
                : new SessionBinding(LoadState.One, MapErrorMessage(AuthErrorKind.LocalPersistence));
        }
    }

    /// <summary>
    /// Has two modes. With onlyDeliveryToken, it settles one entry owned by a registration from
    /// RegisterActiveDelivery whose entryId must match, using that registration's principal.
    /// Without it, it drains every pending entry for the current user, one per loop pass, and
    /// refuses while that user has any active delivery.
    /// </summary>
    internal async Task<AuthResult> ResumePendingDeliveriesAsync(string? onlyDeliveryToken = null, Guid? entryId = null)
    {
        TokenRecord? principal;
        if (onlyDeliveryToken != null)
        {
            // Checked here and again after the gate is taken, because the registration can be
            // released while this call waits for _creditOperationGate.
            if (!entryId.HasValue ||
                !TryGetActiveDelivery(onlyDeliveryToken, entryId.Value, out principal))
            {
                return AuthResult.Fail(AuthErrorKind.DeliveryBusy, MapErrorMessage(AuthErrorKind.DeliveryBusy));
            }
        }
        else
        {
            principal = CurrentIdentity();
            if (principal == null)
            {
                return AuthResult.Fail(AuthErrorKind.Unauthorized, MapErrorMessage(AuthErrorKind.Unauthorized));
            }
        }

        if (onlyDeliveryToken == null && HasActiveDeliveryForCurrentUser)
        {
            return AuthResult.Fail(AuthErrorKind.DeliveryBusy, MapErrorMessage(AuthErrorKind.DeliveryBusy));
        }

        await _creditOperationGate.WaitAsync();
        try
        {
            if (onlyDeliveryToken != null)
            {
                if (!entryId.HasValue ||
                    !TryGetActiveDelivery(onlyDeliveryToken, entryId.Value, out var activePrincipal))
                {
                    return AuthResult.Fail(AuthErrorKind.DeliveryBusy, MapErrorMessage(AuthErrorKind.DeliveryBusy));
                }
                principal = activePrincipal;
            }

            while (true)
            {
                // In bulk mode a user change between passes stops the loop. The single-entry mode
                // keeps its registered principal instead.
                if (onlyDeliveryToken == null && !IsIdentityCurrent(principal))
                {
                    return AuthResult.Fail(AuthErrorKind.DeliveryBusy, MapErrorMessage(AuthErrorKind.DeliveryBusy));
                }

                // CurrentIdentity and RegisterActiveDelivery build the principal with the username
                // in Token, so entries are matched to it case-insensitively.
                var username = principal.Token;
                PendingDeliveryRedeem? pending;
                lock (_deliveryGate)
                {
                    var match = _pendingDeliveryRedeems.FirstOrDefault(item =>
                        string.Equals(item.Username, username, StringComparison.OrdinalIgnoreCase) &&
                        (onlyDeliveryToken == null ||
                         string.Equals(item.DeliveryToken, onlyDeliveryToken, StringComparison.Ordinal)));
                    // Working on a clone lets the network calls below run without holding
                    // _deliveryGate.
                    pending = match == null ? null : ClonePendingDeliveryRedeem(match);
                }

                if (pending == null)
                {
                    // In bulk mode no match means everything is settled. In single mode it means
                    // the entry disappeared from the list, which is reported as LocalPersistence.
                    return onlyDeliveryToken == null
                        ? AuthResult.Ok()
                        : AuthResult.Fail(AuthErrorKind.LocalPersistence, MapErrorMessage(AuthErrorKind.LocalPersistence));
                }
                // Bulk mode stops at an entry that another caller registered as running, rather
                // than settling it underneath that caller.
                if (onlyDeliveryToken == null && IsDeliveryInProgress(pending.DeliveryToken))
                {
                    return AuthResult.Fail(AuthErrorKind.DeliveryBusy, MapErrorMessage(AuthErrorKind.DeliveryBusy));
                }
                // The current list is written to the store before any server call. If that write
                // fails, nothing is sent.
                lock (_deliveryGate)
                {
                    if (!PersistPendingDeliveryRedeems())
                    {
                        return AuthResult.Fail(AuthErrorKind.LocalPersistence, MapErrorMessage(AuthErrorKind.LocalPersistence));
                    }
                }

                // An entry without a phase is a legacy entry and goes through the settle endpoint.
                var legacy = string.IsNullOrEmpty(pending.Phase);
                var legacySettled = legacy;
                AuthResult result;
                // A started delivery is cancelled first. If the server says it already started or
                // was already redeemed, it is redeemed instead. Each call is retried once, only on
                // a network failure.
                if (pending.Phase == DeliveryPhases.Started)
                {
                    result = await AbandonDeliveryAsync(pending.DeliveryToken, principal);
                    if (!result.Success && result.Error == AuthErrorKind.Network)
                    {
                        result = await AbandonDeliveryAsync(pending.DeliveryToken, principal);
                    }

                    if (!result.Success &&
                        result.Error is AuthErrorKind.DeliveryAlreadyStarted or AuthErrorKind.DeliveryAlreadyRedeemed)
                    {
                        result = await ConfirmDeliveryAsync(pending.DeliveryToken, principal);
                        if (!result.Success && result.Error == AuthErrorKind.Network)
                        {
                            result = await ConfirmDeliveryAsync(pending.DeliveryToken, principal);
                        }
                    }
                }
                else if (pending.Phase == DeliveryPhases.CredentialsTranslated)
                {
                    // At this phase the delivery is redeemed directly, with one retry on a network
                    // failure.
                    result = await ConfirmDeliveryAsync(pending.DeliveryToken, principal);
                    if (!result.Success && result.Error == AuthErrorKind.Network)
                    {
                        result = await ConfirmDeliveryAsync(pending.DeliveryToken, principal);
                    }
                }
                else if (legacy)
                {
                    result = await SettleLegacyDeliveryAsync(pending.DeliveryToken, principal);
                    if (!result.Success && result.Error == AuthErrorKind.Network)
                    {
                        result = await SettleLegacyDeliveryAsync(pending.DeliveryToken, principal);
                    }
                }
                else
                {
                    // Any other phase stops the pass with a Server error and leaves the entry
                    // stored.
                    return AuthResult.Fail(AuthErrorKind.Server, MapErrorMessage(AuthErrorKind.Server));
                }

                // Whichever path led here, a LegacySettlementRequired answer falls back to the
                // settle endpoint. That also lets a later LegacySettlementExpired count as final.
                if (!result.Success && result.Error == AuthErrorKind.LegacySettlementRequired)
                {
                    legacySettled = true;
                    result = await SettleLegacyDeliveryAsync(pending.DeliveryToken, principal);
                    if (!result.Success && result.Error == AuthErrorKind.Network)
                    {
                        result = await SettleLegacyDeliveryAsync(pending.DeliveryToken, principal);
                    }
                }

                // Two failures still count as finished. A legacy entry the server reports as
                // already redeemed is removed and triggers a membership reload. An expired
                // settlement after a settle attempt is removed as final.
                var requiresMembershipRefresh = legacy && result.Error == AuthErrorKind.DeliveryAlreadyRedeemed;
                var legacyFinalized = legacySettled && result.Error == AuthErrorKind.LegacySettlementExpired;
                // Any other failure keeps the entry, writes the list again and ends the pass.
                // Later entries wait for the next call.
                if (!result.Success && !requiresMembershipRefresh && !legacyFinalized)
                {
                    lock (_deliveryGate)
                    {
                        PersistPendingDeliveryRedeems();
                    }
                    return result;
                }

                // The removal must be saved before continuing. Otherwise the entry could be
                // settled again after a restart.
                if (!RemovePendingDelivery(pending.DeliveryToken))
                {
                    return AuthResult.Fail(AuthErrorKind.LocalPersistence, MapErrorMessage(AuthErrorKind.LocalPersistence));
                }

                // The membership reload is skipped if the user changed during settlement.
                if (requiresMembershipRefresh && IsIdentityCurrent(principal))
                {
                    await GetMembershipAsync();
                }

                if (onlyDeliveryToken != null)
                {
                    return AuthResult.Ok();
                }
            }
        }
        finally
        {
            _creditOperationGate.Release();
        }
    }

    /// <summary>
    /// Clears the session but keeps pending redeems. The store then holds only that list, or is
    /// cleared when the list is empty. Incrementing the generation makes every in-flight principal
    /// stale.
    /// </summary>
    public void Logout()
    {
        lock (_sessionGate)
        {
            _session = null;
            _sessionGeneration++;
            _sessionAccessTokenVersion++;
            State = AuthSessionState.LoggedOut;
        }

        lock (_deliveryGate)
        {
            PersistPendingDeliveryRedeems();
        }
    }

    public void Dispose()
    {
        _httpClient.Dispose();
        _tokenRefreshGate.Dispose();
        _secureOperationGate.Dispose();
        _creditOperationGate.Dispose();
    }

    /// <summary>
    /// Attaches a clone of the pending list before saving. A failed save is ignored, and the
    /// session still becomes current with a new generation and version.
    /// </summary>
    private void PersistSession(AuthSession session)
    {
        lock (_deliveryGate)
        {
            session.PendingDeliveryRedeems = ClonePendingDeliveryRedeems(_pendingDeliveryRedeems);
            lock (_sessionGate)
            {
                try
                {
                    _tokenStore.Save(session);
                }
                catch (Exception)
                {
                    // Login remains in-memory only.
                }

                _session = session;
                _sessionGeneration++;
                _sessionAccessTokenVersion++;
                State = AuthSessionState.Online;
            }
        }
    }

    /// <summary>
    /// Builds a new snapshot instead of editing _session. The generation is left unchanged so
    /// existing principals stay valid across rotation. Membership from the reply is applied only if
    /// no other apply happened since the refresh request was built.
    /// </summary>
    private bool PersistRefreshedAccessToken(
        TokenRecord principal,
        string accessToken,
        DateTimeOffset accessExpiresAtUtc,
        string refreshToken,
        JsonElement payload,
        long expectedAccessTokenVersion)
    {
        lock (_deliveryGate)
        {
            lock (_sessionGate)
            {
                if (!IsIdentityCurrentLocked(principal))
                {
                    return false;
                }

                var snapshot = CreateSessionSnapshot(_session!, ClonePendingDeliveryRedeems(_pendingDeliveryRedeems));
                snapshot.AccessToken = accessToken;
                snapshot.AccessExpiresAtUtc = accessExpiresAtUtc;
                snapshot.RefreshToken = refreshToken;
                snapshot.LastServerContactUtc = _utcNow();
                ApplyMembershipIfCurrentVersion(snapshot, payload, expectedAccessTokenVersion);

                // The in-memory session switches to the new tokens even if saving fails.
                try
                {
                    _tokenStore.Save(snapshot);
                }
                catch (Exception)
                {
                    // Keep the access token for this process; persistence can be retried on next refresh.
                }

                _session = snapshot;
                State = AuthSessionState.Online;
                return true;
            }
        }
    }

    /// <summary>
    /// Returns Two when the session changed or the payload names a different user. Returns One when
    /// the version moved on since the request was built, and then saves only a contact-time update
    /// (touchContact) or nothing. Returns Zero when membership was applied. Example: a heartbeat
    /// built at version 5 while a refresh raised it to 6 updates contact time and returns One.
    /// </summary>
    private ReadMode ApplySessionPayload(
        TokenRecord principal,
        long expectedAccessTokenVersion,
        JsonElement payload,
        bool touchContact)
    {
        lock (_deliveryGate)
        {
            lock (_sessionGate)
            {
                if (!IsIdentityCurrentLocked(principal))
                {
                    return ReadMode.Two;
                }

                var username = GetOptionalString(payload, "username");
                if (username != null &&
                    !string.Equals(username, principal.Token, StringComparison.OrdinalIgnoreCase))
                {
                    return ReadMode.Two;
                }

                // If the versions differ and there is no contact time to record, there is nothing
                // to save, so the method returns before snapshotting.
                var versionMatches = _sessionAccessTokenVersion == expectedAccessTokenVersion;
                if (!versionMatches && !touchContact)
                {
                    return ReadMode.One;
                }

                var snapshot = CreateSessionSnapshot(_session!, ClonePendingDeliveryRedeems(_pendingDeliveryRedeems));
                if (versionMatches)
                {
                    ApplyMembershipIfCurrentVersion(snapshot, payload, expectedAccessTokenVersion);
                }
                if (touchContact)
                {
                    snapshot.LastServerContactUtc = _utcNow();
                }

                // Save errors are ignored. The in-memory session is still replaced.
                try
                {
                    _tokenStore.Save(snapshot);
                }
                catch (Exception)
                {
                }

                _session = snapshot;
                return versionMatches ? ReadMode.Zero : ReadMode.One;
            }
        }
    }

    /// <summary>
    /// A payload that could not be applied because of a version change is followed by a strict
    /// membership reload. That reload turns a second version change into DeliveryBusy instead of
    /// quietly keeping older data.
    /// </summary>
    private async Task<AuthResult> ApplyDeliverySessionAsync(
        TokenRecord principal,
        long accessTokenVersion,
        JsonElement payload)
    {
        var applyState = ApplySessionPayload(principal, accessTokenVersion, payload, touchContact: false);
        if (applyState == ReadMode.Two)
        {
            return AuthResult.Fail(AuthErrorKind.DeliveryBusy, MapErrorMessage(AuthErrorKind.DeliveryBusy));
        }

        if (applyState != ReadMode.One || !IsIdentityCurrent(principal))
        {
            return AuthResult.Ok();
        }

        return await GetMembershipAsync(strictChange: true);
    }

    /// <summary>
    /// Callers must hold _sessionGate. Incrementing the version after applying stops any request
    /// built before this point from overwriting the data just written.
    /// </summary>
    private bool ApplyMembershipIfCurrentVersion(AuthSession session, JsonElement payload, long expectedAccessTokenVersion)
    {
        if (_sessionAccessTokenVersion != expectedAccessTokenVersion)
        {
            return false;
        }

        ApplyMembership(payload, session);
        _sessionAccessTokenVersion++;
        return true;
    }

    /// <summary>
    /// Callers hold _deliveryGate. Writes the session with the current list, a tokenless record
    /// holding only the list, or clears the store when there is neither. Any store exception
    /// returns false. This form also updates the live session's list.
    /// </summary>
    private bool PersistPendingDeliveryRedeems()
    {
        try
        {
            lock (_sessionGate)
            {
                if (_session != null)
                {
                    _session.PendingDeliveryRedeems = ClonePendingDeliveryRedeems(_pendingDeliveryRedeems);
                    _tokenStore.Save(_session);
                }
                else if (_pendingDeliveryRedeems.Count > 0)
                {
                    _tokenStore.Save(new AuthSession { PendingDeliveryRedeems = ClonePendingDeliveryRedeems(_pendingDeliveryRedeems) });
                }
                else
                {
                    _tokenStore.Clear();
                }
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Writes the given list without touching memory. UpdateDeliveryPhase and RemovePendingDelivery
    /// call this first and change memory only after the store accepted the write.
    /// </summary>
    private bool PersistPendingDeliveryRedeems(IReadOnlyList<PendingDeliveryRedeem> pending)
    {
        try
        {
            var snapshot = ClonePendingDeliveryRedeems(pending);
            lock (_sessionGate)
            {
                if (_session != null)
                {
                    _tokenStore.Save(CreateSessionSnapshot(_session, snapshot));
                }
                else
                {
                    _tokenStore.Save(new AuthSession { PendingDeliveryRedeems = snapshot });
                }
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The principal check stops a late failure from ending a newer session. The event fires
    /// outside both locks. The result is true only if, after the handlers ran, the session is still
    /// the one this termination ended; a handler that logs in again makes it false.
    /// </summary>
    private bool InvalidateSession(TokenRecord principal, string reason)
    {
        long generation;
        lock (_sessionGate)
        {
            if (!IsIdentityCurrentLocked(principal))
            {
                return false;
            }

            _session = null;
            _sessionGeneration++;
            _sessionAccessTokenVersion++;
            generation = _sessionGeneration;
            State = AuthSessionState.LoggedOut;
        }

        lock (_deliveryGate)
        {
            PersistPendingDeliveryRedeems();
        }

        var termination = new AuthSessionTermination(reason, generation);
        SessionTerminated?.Invoke(this, termination);
        return IsSessionTerminationCurrent(termination);
    }

    internal bool HasPendingDeliveryToken(string deliveryToken)
    {
        lock (_deliveryGate)
        {
            return _pendingDeliveryRedeems.Any(item =>
                string.Equals(item.DeliveryToken, deliveryToken, StringComparison.Ordinal));
        }
    }

    /// <summary>
    /// Wait(0) returns at once. Releasing without a successful acquire makes SemaphoreSlim throw,
    /// because its maximum count is 1.
    /// </summary>
    internal bool TryAcquireHeartbeatGate()
    {
        return _secureOperationGate.Wait(0);
    }

    internal void ReleaseHeartbeatGate()
    {
        _secureOperationGate.Release();
    }

    /// <summary>
    /// Built from the username, the current generation and the access token. Returns null when
    /// logged out or when the access token is empty.
    /// </summary>
    internal TokenRecord? CurrentIdentity()
    {
        lock (_sessionGate)
        {
            var current = _session;
            return current is { AccessToken.Length: > 0 }
                ? new TokenRecord(current.Username, _sessionGeneration, current.AccessToken)
                : null;
        }
    }

    /// <summary>
    /// Captures the principal and the access-token version under one lock, so both describe the
    /// same moment.
    /// </summary>
    private bool TryGetCurrentIdentity(out TokenRecord principal, out long accessTokenVersion)
    {
        lock (_sessionGate)
        {
            var current = _session;
            if (current is { AccessToken.Length: > 0 })
            {
                principal = new TokenRecord(current.Username, _sessionGeneration, current.AccessToken);
                accessTokenVersion = _sessionAccessTokenVersion;
                return true;
            }

            principal = null!;
            accessTokenVersion = 0;
            return false;
        }
    }

    internal bool IsIdentityCurrent(TokenRecord principal)
    {
        lock (_sessionGate)
        {
            return IsIdentityCurrentLocked(principal);
        }
    }

    /// <summary>
    /// True only while the client is still logged out at the generation recorded by the
    /// termination. Any later login or logout makes an earlier termination out of date.
    /// </summary>
    public bool IsSessionTerminationCurrent(AuthSessionTermination termination)
    {
        lock (_sessionGate)
        {
            return _session == null &&
                _sessionGeneration == termination.SessionGeneration &&
                State == AuthSessionState.LoggedOut;
        }
    }

    /// <summary>
    /// Changes State only for a current principal. When requiredSessionState is given, it also
    /// changes State only if the current State equals it.
    /// </summary>
    private bool TransitionSessionState(
        TokenRecord principal,
        AuthSessionState state,
        AuthSessionState? requiredSessionState = null)
    {
        lock (_sessionGate)
        {
            if (!IsIdentityCurrentLocked(principal)
                || (requiredSessionState is { } required && State != required))
            {
                return false;
            }
            State = state;
            return true;
        }
    }

    private bool IsWithinOfflineGraceFor(TokenRecord principal)
    {
        lock (_sessionGate)
        {
            if (!IsIdentityCurrentLocked(principal))
            {
                return false;
            }

            var lastContact = _session!.LastServerContactUtc;
            return _utcNow() - lastContact < OfflineGraceWindow;
        }
    }

    /// <summary>
    /// Callers must hold _sessionGate. The principal's ExpiresAtUnix is compared with the
    /// generation it was built from, and its Token with the username. The access token is not
    /// compared, so refreshes leave principals valid.
    /// </summary>
    private bool IsIdentityCurrentLocked(TokenRecord principal)
    {
        return _session != null &&
               _sessionGeneration == principal.ExpiresAtUnix &&
               string.Equals(_session.Username, principal.Token, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// For a stale principal this returns the access token captured in Detail, with version -1, so
    /// any payload from that request is rejected rather than applied.
    /// </summary>
    private string SelectAccessToken(TokenRecord principal, out long accessTokenVersion)
    {
        lock (_sessionGate)
        {
            if (IsIdentityCurrentLocked(principal))
            {
                accessTokenVersion = _sessionAccessTokenVersion;
                return _session!.AccessToken;
            }

            accessTokenVersion = -1;
            return principal.Detail;
        }
    }

    /// <summary>
    /// The username is read under _sessionGate, then released before _attemptGate is taken, so the
    /// two reads are not atomic together.
    /// </summary>
    internal bool HasActiveDeliveryForCurrentUser
    {
        get
        {
            var username = CurrentIdentity()?.Token;
            if (username == null)
            {
                return false;
            }

            lock (_attemptGate)
            {
                return _deliveryAttempts.Values.Any(item =>
                    string.Equals(item.TokenRecord.Token, username, StringComparison.OrdinalIgnoreCase));
            }
        }
    }

    /// <summary>
    /// Refuses a stale principal, a token that is already registered, or a user who already has any
    /// active delivery. So each user runs at most one delivery at a time.
    /// </summary>
    internal bool RegisterActiveDelivery(string deliveryToken, TokenRecord principal, Guid entryId)
    {
        lock (_sessionGate)
        {
            if (!IsIdentityCurrentLocked(principal))
            {
                return false;
            }

            lock (_attemptGate)
            {
                if (_deliveryAttempts.ContainsKey(deliveryToken) ||
                    _deliveryAttempts.Values.Any(item =>
                        string.Equals(item.TokenRecord.Token, principal.Token, StringComparison.OrdinalIgnoreCase)))
                {
                    return false;
                }

                _deliveryAttempts.Add(deliveryToken, new TokenBinding(entryId, principal));
                return true;
            }
        }
    }

    /// <summary>
    /// Both the token and the entryId must match, so a different caller holding the same token
    /// cannot take over the registration.
    /// </summary>
    internal bool TryGetActiveDelivery(
        string deliveryToken,
        Guid entryId,
        out TokenRecord principal)
    {
        lock (_attemptGate)
        {
            if (_deliveryAttempts.TryGetValue(deliveryToken, out var registration) &&
                registration.Identifier == entryId)
            {
                principal = registration.TokenRecord;
                return true;
            }

            principal = null!;
            return false;
        }
    }

    internal bool HasActiveDelivery(string deliveryToken, Guid entryId)
    {
        return TryGetActiveDelivery(deliveryToken, entryId, out _);
    }

    private bool IsDeliveryInProgress(string deliveryToken)
    {
        lock (_attemptGate)
        {
            return _deliveryAttempts.ContainsKey(deliveryToken);
        }
    }

    /// <summary>
    /// Only the holder of the matching entryId can remove the registration. Any other caller gets
    /// false and the entry stays.
    /// </summary>
    internal bool ReleaseActiveDelivery(string deliveryToken, Guid entryId)
    {
        lock (_attemptGate)
        {
            if (!_deliveryAttempts.TryGetValue(deliveryToken, out var registration) ||
                registration.Identifier != entryId)
            {
                return false;
            }

            return _deliveryAttempts.Remove(deliveryToken);
        }
    }

    /// <summary>
    /// Copies Modules, Credits and the pending list into new collections, so later edits to the
    /// snapshot cannot reach the source session.
    /// </summary>
    private static AuthSession CreateSessionSnapshot(AuthSession source, List<PendingDeliveryRedeem> pendingDeliveryRedeems)
    {
        return new AuthSession
        {
            Username = source.Username,
            AccessToken = source.AccessToken,
            AccessExpiresAtUtc = source.AccessExpiresAtUtc,
            RefreshToken = source.RefreshToken,
            MembershipExpiresAt = source.MembershipExpiresAt,
            Modules = source.Modules.ToArray(),
            MembershipStatus = source.MembershipStatus,
            Credits = source.Credits == null
                ? null
                : new Dictionary<string, int>(source.Credits, StringComparer.Ordinal),
            PendingDeliveryRedeems = ClonePendingDeliveryRedeems(pendingDeliveryRedeems),
            LastServerContactUtc = source.LastServerContactUtc,
            ServerTimeOffsetSeconds = source.ServerTimeOffsetSeconds
        };
    }

    /// <summary>
    /// A null source gives an empty list. Entries with a blank delivery token are dropped from
    /// every copy.
    /// </summary>
    private static List<PendingDeliveryRedeem> ClonePendingDeliveryRedeems(IEnumerable<PendingDeliveryRedeem>? source)
    {
        return source?
            .Where(item => !string.IsNullOrWhiteSpace(item.DeliveryToken))
            .Select(ClonePendingDeliveryRedeem)
            .ToList() ?? new List<PendingDeliveryRedeem>();
    }

    private static PendingDeliveryRedeem ClonePendingDeliveryRedeem(PendingDeliveryRedeem source)
    {
        return new PendingDeliveryRedeem
        {
            DeliveryToken = source.DeliveryToken,
            Username = source.Username,
            Action = source.Action,
            ExpiresAtUtc = source.ExpiresAtUtc,
            Phase = source.Phase
        };
    }

    /// <summary>
    /// Sends an API request, transparently refreshing a 401 access token only once for that exact principal.
    /// </summary>
    private async Task<AuthHttpResponse> SendAuthenticatedAsync(
        TokenRecord principal,
        Func<string, HttpRequestMessage> buildRequest,
        Action<long>? requestStarted = null)
    {
        // The token is resolved each time a request is built, so the retry after a refresh carries
        // the new access token and reports its version to requestStarted.
        HttpRequestMessage BuildAuthorizedRequest()
        {
            var accessToken = SelectAccessToken(principal, out var accessTokenVersion);
            requestStarted?.Invoke(accessTokenVersion);
            return buildRequest(accessToken);
        }

        var response = await SendJsonAsync(BuildAuthorizedRequest);
        // A non-401 answer, or a 401 for a principal that is already stale, is returned without
        // trying to refresh.
        if (response.GetStatusCode() != 401 || !IsIdentityCurrent(principal))
        {
            return response;
        }

        var refreshed = await RefreshAsync(principal);
        if (refreshed.Success && IsIdentityCurrent(principal))
        {
            response.Dispose();
            return await SendJsonAsync(BuildAuthorizedRequest);
        }

        // A refresh that failed on the network becomes a transport failure, so callers see Network
        // rather than Unauthorized.
        if (refreshed.Error == AuthErrorKind.Network)
        {
            response.Dispose();
            return AuthHttpResponse.CreateTransportFailure();
        }

        // For any other refresh failure the original 401 is returned. It maps to Unauthorized, or
        // to a more specific kind from its error code.
        return response;
    }

    /// <summary>
    /// Serializes the body with the camel-case options. A null bearer sends no Authorization
    /// header, which the login, refresh and redeem calls rely on.
    /// </summary>
    private HttpRequestMessage CreatePostRequest(string path, object body, string? bearer)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + path)
        {
            Content = new StringContent(JsonSerializer.Serialize(body, JsonOptions), Encoding.UTF8, "application/json")
        };
        if (bearer != null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        }

        return request;
    }

    /// <summary>
    /// Takes a factory because an HttpRequestMessage cannot be sent twice. The parsed JsonDocument
    /// belongs to the returned response and is freed when it is disposed. Only HttpRequestException
    /// and OperationCanceledException become transport failures, and other exceptions propagate.
    /// </summary>
    private async Task<AuthHttpResponse> SendJsonAsync(Func<HttpRequestMessage> buildRequest)
    {
        try
        {
            using var request = buildRequest();
            using var response = await _httpClient.SendAsync(request);
            var content = response.Content == null
                ? string.Empty
                : await response.Content.ReadAsStringAsync();

            var parsed = new AuthHttpResponse();
            parsed.SetStatusCode((int)response.StatusCode);
            // An empty body leaves Document null, so callers treat a successful status with no
            // body as a reply without data.
            if (content.Length > 0)
            {
                try
                {
                    parsed.Document = JsonDocument.Parse(content);
                    // Only a string "error" property is kept as the error code. Other shapes leave
                    // it empty, which maps to Server for non-401 statuses.
                    if (parsed.Document.RootElement.TryGetProperty("error", out var errorElement) &&
                        errorElement.ValueKind == JsonValueKind.String)
                    {
                        parsed.SetBody(errorElement.GetString() ?? string.Empty);
                    }
                }
                catch (JsonException)
                {
                    // Non-JSON bodies are treated as server errors by the response mapper.
                }
            }

            return parsed;
        }
        catch (HttpRequestException)
        {
            return AuthHttpResponse.CreateTransportFailure();
        }
        catch (OperationCanceledException)
        {
            return AuthHttpResponse.CreateTransportFailure();
        }
    }

    /// <summary>
    /// Fields that are absent or of the wrong type leave existing values alone. For example,
    /// {"membership":{"modules":["a"]}} changes only Modules and then clears Credits, because a
    /// nested object counts as membership data. The username is replaced only by a non-blank
    /// string.
    /// </summary>
    private void ApplyMembership(JsonElement payload, AuthSession session)
    {
        var membership = payload;
        var hasNestedMembership = payload.TryGetProperty("membership", out var nested) &&
            nested.ValueKind == JsonValueKind.Object;
        if (hasNestedMembership)
        {
            membership = nested;
        }

        // This flag decides whether a missing credits property clears Credits or leaves it as it
        // was.
        var hasMembershipData = hasNestedMembership ||
            membership.TryGetProperty("expiresAt", out _) ||
            membership.TryGetProperty("modules", out _) ||
            membership.TryGetProperty("status", out _);

        if (membership.TryGetProperty("expiresAt", out var expiresAtElement) &&
            expiresAtElement.ValueKind == JsonValueKind.String &&
            DateTimeOffset.TryParse(expiresAtElement.GetString(), out var expiresAt))
        {
            session.MembershipExpiresAt = expiresAt;
        }

        if (membership.TryGetProperty("modules", out var modulesElement) && modulesElement.ValueKind == JsonValueKind.Array)
        {
            session.Modules = modulesElement.EnumerateArray()
                .Where(element => element.ValueKind == JsonValueKind.String)
                .Select(element => element.GetString())
                .ToArray()!;
        }

        if (membership.TryGetProperty("status", out var statusElement) && statusElement.ValueKind == JsonValueKind.String)
        {
            session.MembershipStatus = statusElement.GetString() ?? string.Empty;
        }

        if (membership.TryGetProperty("username", out var usernameElement) &&
            usernameElement.ValueKind == JsonValueKind.String &&
            !string.IsNullOrWhiteSpace(usernameElement.GetString()))
        {
            session.Username = usernameElement.GetString();
        }

        ApplyCredits(membership, session, hasMembershipData);

        // serverTime is read from the top-level payload even when membership is nested.
        ApplyServerTimeOffset(payload, session);
    }

    /// <summary>
    /// Offset is server time minus local time. A server reading of 12:00:10 against a local
    /// 12:00:00 gives plus ten seconds, which ServerNow adds to the local clock.
    /// </summary>
    private void ApplyServerTimeOffset(JsonElement source, AuthSession target)
    {
        if (source.TryGetProperty("serverTime", out var serverTimeElement) &&
            serverTimeElement.ValueKind == JsonValueKind.String &&
            DateTimeOffset.TryParse(serverTimeElement.GetString(), out var serverTime))
        {
            target.ServerTimeOffset = serverTime - _utcNow();
        }
    }

    /// <summary>
    /// Any invalid entry (a blank key, a non-number, a value outside int, or a negative amount)
    /// discards the whole map. For example, {"a": 2, "b": -1} gives null, not {"a": 2}. A credits
    /// value that is not an object also gives null.
    /// </summary>
    private static void ApplyCredits(JsonElement source, AuthSession target, bool hasMembershipEnvelope)
    {
        if (!source.TryGetProperty("credits", out var credits))
        {
            if (hasMembershipEnvelope)
            {
                target.Credits = null;
            }

            return;
        }

        if (credits.ValueKind != JsonValueKind.Object)
        {
            target.Credits = null;
            return;
        }

        var values = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var property in credits.EnumerateObject())
        {
            if (string.IsNullOrWhiteSpace(property.Name) ||
                property.Value.ValueKind != JsonValueKind.Number ||
                !property.Value.TryGetInt32(out var amount) ||
                amount < 0)
            {
                target.Credits = null;
                return;
            }

            values[property.Name] = amount;
        }

        target.Credits = values;
    }

    /// <summary>
    /// Changes a clone and writes it first. Memory and the session copy are updated only after the
    /// store accepted the new phase, and false means nothing changed.
    /// </summary>
    internal bool UpdateDeliveryPhase(string deliveryToken, string phase)
    {
        lock (_deliveryGate)
        {
            var pending = ClonePendingDeliveryRedeems(_pendingDeliveryRedeems);
            var current = pending.FirstOrDefault(item => string.Equals(item.DeliveryToken, deliveryToken, StringComparison.Ordinal));
            if (current == null)
            {
                return false;
            }

            current.Phase = phase;
            if (!PersistPendingDeliveryRedeems(pending))
            {
                return false;
            }

            var memory = _pendingDeliveryRedeems.FirstOrDefault(item => string.Equals(item.DeliveryToken, deliveryToken, StringComparison.Ordinal));
            if (memory != null)
            {
                memory.Phase = phase;
            }

            lock (_sessionGate)
            {
                if (_session != null)
                {
                    _session.PendingDeliveryRedeems = ClonePendingDeliveryRedeems(pending);
                }
            }
            return true;
        }
    }

    /// <summary>
    /// An unknown token returns true without writing. Otherwise the filtered list is saved first
    /// and then removed from memory, so a failed save leaves the entry both stored and listed.
    /// </summary>
    internal bool RemovePendingDelivery(string deliveryToken)
    {
        lock (_deliveryGate)
        {
            var pending = _pendingDeliveryRedeems
                .Where(item => !string.Equals(item.DeliveryToken, deliveryToken, StringComparison.Ordinal))
                .Select(ClonePendingDeliveryRedeem)
                .ToList();

            if (pending.Count == _pendingDeliveryRedeems.Count)
            {
                return true;
            }

            if (!PersistPendingDeliveryRedeems(pending))
            {
                return false;
            }

            _pendingDeliveryRedeems.RemoveAll(item => string.Equals(item.DeliveryToken, deliveryToken, StringComparison.Ordinal));
            lock (_sessionGate)
            {
                if (_session != null)
                {
                    _session.PendingDeliveryRedeems = ClonePendingDeliveryRedeems(pending);
                }
            }
            return true;
        }
    }

    private static string? GetOptionalString(JsonElement payload, string propertyName)
    {
        if (!payload.TryGetProperty(propertyName, out var property) || property.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return property.GetString();
    }

    /// <summary>
    /// A transport failure wins over any status. Otherwise the status and the server's error code
    /// together pick the kind. For example, 409 with "DeliveryCancelled" gives DeliveryCancelled, a
    /// 401 with any other code gives Unauthorized, and an unlisted pair such as 403 with an unknown
    /// code gives Server.
    /// </summary>
    private static AuthErrorKind MapResponseError(int statusCode, string errorCode, bool hasNetworkError)
    {
        if (hasNetworkError)
        {
            return AuthErrorKind.Network;
        }

        return statusCode switch
        {
            401 when errorCode == "InvalidCredentials" => AuthErrorKind.InvalidCredentials,
            401 when errorCode == "InvalidRefreshToken" => AuthErrorKind.DeliveryTokenExpired,
            401 when errorCode == "DeliveryAlreadyRedeemed" => AuthErrorKind.DeliveryAlreadyRedeemed,
            401 => AuthErrorKind.Unauthorized,
            429 when errorCode == "RateLimited" => AuthErrorKind.RateLimited,
            403 when errorCode == "MachineMismatch" => AuthErrorKind.MachineMismatch,
            403 when errorCode == "MembershipExpired" => AuthErrorKind.MembershipExpired,
            403 when errorCode == "ModuleNotLicensed" => AuthErrorKind.ModuleNotLicensed,
            403 when errorCode == "CreditsExhausted" => AuthErrorKind.CreditsExhausted,
            410 when errorCode == "InvalidRefreshToken" => AuthErrorKind.DeliveryTokenExpired,
            410 when errorCode == "LegacySettlementExpired" => AuthErrorKind.LegacySettlementExpired,
            409 when errorCode == "DeliveryAlreadyRedeemed" => AuthErrorKind.DeliveryAlreadyRedeemed,
            409 when errorCode == "DeliveryCancelled" => AuthErrorKind.DeliveryCancelled,
            409 when errorCode == "DeliveryAlreadyStarted" => AuthErrorKind.DeliveryAlreadyStarted,
            409 when errorCode == "DeliveryNotStarted" => AuthErrorKind.DeliveryNotStarted,
            426 when errorCode == "SecureDeliveryRequired" => AuthErrorKind.DeliveryStartRequired,
            426 when errorCode == "DeliveryStartRequired" => AuthErrorKind.DeliveryStartRequired,
            426 when errorCode == "LegacySettlementRequired" => AuthErrorKind.LegacySettlementRequired,
            _ => AuthErrorKind.Server
        };
    }

    /// <summary>
    /// Holds the status, the transport-failure flag, the server's error code in the body field and
    /// the parsed document. Disposing it frees the document, so callers read from Document only
    /// inside their using scope.
    /// </summary>
    private sealed class AuthHttpResponse : IDisposable
    {
        private int _statusCode;
        private bool _transportFailure;
        private string _body = string.Empty;

        public JsonDocument? Document { get; set; }

        public int GetStatusCode() => _statusCode;

        public void SetStatusCode(int statusCode) => _statusCode = statusCode;

        public bool HasTransportFailure() => _transportFailure;

        private void SetTransportFailure(bool transportFailure) => _transportFailure = transportFailure;

        public string GetBody() => _body;

        public void SetBody(string body) => _body = body;

        /// <summary>
        /// Status 0, which is set only for transport failures, is never treated as success.
        /// </summary>
        public bool IsSuccessStatusCode()
        {
            var statusCode = GetStatusCode();
            return statusCode >= 200 && statusCode <= 299;
        }

        public AuthErrorKind GetErrorKind() => MapResponseError(GetStatusCode(), GetBody(), HasTransportFailure());

        /// <summary>
        /// Status 0 plus the failure flag. GetErrorKind always returns Network for such a response.
        /// </summary>
        public static AuthHttpResponse CreateTransportFailure()
        {
            var response = new AuthHttpResponse();
            response.SetStatusCode(0);
            response.SetTransportFailure(true);
            return response;
        }

        public void Dispose()
        {
            Document?.Dispose();
        }
    }
}

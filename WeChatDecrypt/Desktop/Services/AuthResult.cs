namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// NotActivated is 0, so an unset status means not activated.
/// </summary>
public enum LicenseStatus { NotActivated, Active, Expired, MachineMismatch }

public enum AuthSessionState
{
    LoggedOut,
    Online,
    OfflineGrace
}

public enum AuthErrorKind
{
    None,
    Network,
    InvalidCredentials,
    RateLimited,
    Unauthorized,
    MachineMismatch,
    MembershipExpired,
    CreditsExhausted,
    DeliveryTokenExpired,
    DeliveryAlreadyStarted,
    DeliveryCancelled,
    DeliveryNotStarted,
    DeliveryStartRequired,
    LegacySettlementRequired,
    LegacySettlementExpired,
    DeliveryBusy,
    DeliveryAlreadyRedeemed,
    LocalPersistence,
    Server,
    ModuleNotLicensed
}

/// <summary>
/// Success and ErrorKind are independent. Nothing here forces ErrorKind to None when Success is
/// true.
/// </summary>
public sealed class AuthResult
{
    public bool Success { get; init; }
    public AuthErrorKind ErrorKind { get; init; } = AuthErrorKind.None;
    public string? Message { get; init; }
    public LicenseVerifyResponse? License { get; init; }
    public bool ServerValidated { get; init; }
    public bool PreviewAvailable { get; init; }
    public bool FullAccess { get; init; }
    public AuthErrorKind Error => ErrorKind;

    public static AuthResult Ok() => new() { Success = true };

    public static AuthResult Fail(AuthErrorKind errorKind, string? message) => new() { ErrorKind = errorKind, Message = message };
}

public enum UpdateCheckStatus { UpdateAvailable, UpToDate, Failed }

public enum DeliveryLeaseState
{
    Active,
    Completed,
    DurableRecoveryHandoff,
    Unknown,
    Aborted
}

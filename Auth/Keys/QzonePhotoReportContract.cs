namespace Auth.Keys;

/// <summary>
/// The names of the QZone photo recovery report on disk: its folders, its file and its kind.
/// </summary>
internal static class QzonePhotoReportContract
{
    internal const string RootDirectoryName = "qzone-photo-reports";
    internal const string AttemptDirectoryName = "attempts";
    internal const string ReportFileName = "report.json";
    internal const string ReportKind = "qzone-photo-recovery-report";
}

/// <summary>
/// Why a QZone photo recovery stopped, as lowercase kebab-case tokens written into the report.
/// </summary>
internal static class QzonePhotoRecoveryReasonCode
{
    internal const string NotQzoneCapability = "not-qzone-capability";
    internal const string LocalMediaUnavailable = "local-media-unavailable";
    internal const string ProtectedCredentialUnavailable = "protected-credential-unavailable";
    internal const string InvalidInput = "invalid-input";
    internal const string MatchingStateUnavailable = "matching-state-unavailable";
    internal const string ResultsLimitReached = "results-limit-reached";
    internal const string DecodeFailed = "decode-failed";
    internal const string EncryptedWeChatMedia = "encrypted-wechat-media";
    internal const string InvalidCredential = "invalid-credential";
    internal const string UnsupportedProfile = "unsupported-profile";
    internal const string InsufficientDisk = "insufficient-disk";
    internal const string WritePermission = "write-permission";
    internal const string PathTooLong = "path-too-long";
    internal const string NameCollisionUnresolved = "name-collision-unresolved";
    internal const string Cancelled = "cancelled";
    internal const string Unknown = "unknown";
}

/// <summary>
/// What a derived alias names; each purpose gives unrelated aliases for the same value.
/// </summary>
internal static class AliasPurpose
{
    internal const string Generation = "generation";
    internal const string DestinationRoot = "destination-root";
    internal const string AssetFile = "asset-file";
    internal const string Candidate = "candidate";
}

namespace WeChatDecrypt.Desktop.Services;

/// <summary>Closed rejection vocabulary for the authenticated-voice stage.</summary>
public static class MediaIndexRejectionReasons
{
    /// <summary>
    /// This is a closed set of lowercase underscore tokens. Adding or renaming one changes what
    /// consumers of rejection reasons can see.
    /// </summary>
    public const string MissingMessageIdentity = "missing_message_identity";
    public const string MissingPackedInfo = "missing_packed_info";
    public const string MissingMd5 = "missing_md5";
    public const string MissingVoiceData = "missing_voice_data";
    public const string VoiceDataEmpty = "voice_data_empty";
    public const string VoiceDataTooShort = "voice_data_too_short";
    public const string VoiceExportFailed = "voice_export_failed";
    public const string AmbiguousSameSecond = "ambiguous_same_second";
}

/// <summary>Identifies the database generation spoken by a member database.</summary>
public enum MemberChannel
{
    /// <summary>
    /// Pc4x is 0, so an unset channel reads as Pc4x.
    /// </summary>
    Pc4x,
    IosBackup,
    Awb
}

/// <summary>Container advertised independently of Silk codec headers.</summary>
public enum VoiceContainerFormat
{
    /// <summary>
    /// Unknown is 0, the default container.
    /// </summary>
    Unknown,
    Wave,
    Silk,
    Amr,
    Aac
}

/// <summary>Structured local-playback failure categories.</summary>
public enum VoicePlaybackFailureKind
{
    /// <summary>
    /// SourceMissing is 0, so an unset failure kind reads as SourceMissing.
    /// </summary>
    SourceMissing,
    ComponentMissing,
    UnsupportedFormat,
    DecodeFailed,
    LaunchFailed,
}

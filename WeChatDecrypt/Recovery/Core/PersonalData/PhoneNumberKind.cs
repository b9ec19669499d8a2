namespace WeChatDecrypt.Recovery.Core.PersonalData;

/// <summary>号码归属的种类。</summary>
public enum PhoneNumberKind
{
    Unknown,
    ChinaMobile,
    ChinaLandline,
    ChinaServiceShortCode,
    ChinaGeographic,
    InternationalGeographic,
}

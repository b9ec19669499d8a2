namespace WeChatDecrypt.Recovery.Core;

/// <summary>Roles, tables, kinds and statuses of the emoticon database that EmoticonParser reads.</summary>
public static class EmoticonRecoveryDatabase
{
    public const string CurrentRole = "emoticon";
    public const string CustomEmoticonTable = "kNonStoreEmoticonTable";
    public const string CurrentCaptionsClassification = "store-file";
    public const string HistoricalCaptionStatus = "historical_caption";
    public const string PersonalOriginalKind = "personal-emoji-decrypted";
    public const string PersonalThumbnailKind = "personal-thumbnail-decrypted";
    public const string StoreOriginalContainerKind = "store-package-decrypted";
    public const string StoreThumbnailContainerKind = "store-package-panel-decrypted";
    public const string StorePackageIconKind = "store-package-tab-decrypted";
    public const string EncryptedLocalResourceStatus = "available";
    public const string MissingResourceStatus = "missing";
}

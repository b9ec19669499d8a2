namespace WeChatDecrypt.Desktop.Models;

/// <summary>Provenance of emoticon caption and preference rows.</summary>
public static class EmoticonSourceDatabaseInspection
{
    public const string RoleEmoticon = WeChatDecrypt.Recovery.Core.EmoticonRecoveryDatabase.CurrentRole;
    public const string OpenQueCaptionTable = "kStoreEmoticonCaptionsTable";
    public const string CustomPreferenceTable = "kExpressRecentUseEemoticonTable";
}

/// <summary>Row and identity statuses of the favourite search index.</summary>
public static class RuntimeSchema
{
    public const string Unknown = "unknown";
    public const string Indexed = "indexed";
    public const string Unresolved = "unresolved";
}

/// <summary>Parse status of a hard-link media row that no parser has set.</summary>
public static class HardlinkMediaParseStatus
{
    public const string Empty = "";
}

/// <summary>Roles of the message databases.</summary>
public static class WeChatMessageDatabaseRoles
{
    public const string Business = "biz_message";
}

/// <summary>Where a recovered iOS note came from.</summary>
public static class IosNoteRecovery
{
    public const string WalRecoverySource = "wal";
}

/// <summary>Database roles of Moments rows.</summary>
public static class DatabaseRoles
{
    public const string Resources = "sns";
}

/// <summary>The message stores whose rows carry a platform role (WeChatAndroidImportReader.SourceRole, IosBackupParser.MessageSourceRole).</summary>
public static class MessageStoreSourceKinds
{
    public const string Android = "wechat-android-enmicromsg";
    public const string Ios = "ios-message";
}

/// <summary>Association status that Moments interactions share with their timeline.</summary>
public static class SnsCoreContract
{
    public static string AssociationResolved => Localization.UiStrings.PD();
}

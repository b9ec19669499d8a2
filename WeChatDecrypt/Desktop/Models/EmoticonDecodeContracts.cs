/*
 * Immutable records describing emoticon caption rows, custom preference key/value rows, and local
 * resource files with their on-disk status. Caption and preference records default their source
 * role and table to constants on EmoticonSourceDatabaseInspection. Because of those defaults, an
 * initializer that sets only the data fields still names where the row came from.
 * SourceDatabasePath and SourceRowId then pin a record to one row.
 */
namespace WeChatDecrypt.Desktop.Models;

public sealed record EmoticonCaptionRecord
{
    public string PackageId { get; init; } = string.Empty;

    public string Md5 { get; init; } = string.Empty;

    public string Language { get; init; } = string.Empty;

    public string Caption { get; init; } = string.Empty;

    /// <summary>
    /// Stays at the fixed label "EmoticonCaption" unless an initializer overrides it.
    /// </summary>
    public string Classification { get; init; } = "EmoticonCaption";

    public string SourceDatabaseRole { get; init; } = EmoticonSourceDatabaseInspection.RoleEmoticon;

    public string SourceDatabasePath { get; init; } = string.Empty;

    public string SourceTable { get; init; } = EmoticonSourceDatabaseInspection.OpenQueCaptionTable;

    public long SourceRowId { get; init; }
}

public sealed record EmoticonPreferenceRecord
{
    public string Key { get; init; } = string.Empty;

    /// <summary>
    /// Each value kind has its own nullable field, so a missing value shows as null, not as zero or
    /// an empty string.
    /// </summary>
    public long? ValueInt64 { get; init; }

    public double? ValueDouble { get; init; }

    public string? ValueString { get; init; }

    /// <summary>
    /// Unlike the other value fields, this one defaults to an empty array rather than null, so an
    /// unset blob reads as zero bytes; it only becomes null if set so explicitly.
    /// </summary>
    public byte[]? ValueBlob { get; init; } = Array.Empty<byte>();

    public string SourceDatabaseRole { get; init; } = EmoticonSourceDatabaseInspection.RoleEmoticon;

    public string SourceDatabasePath { get; init; } = string.Empty;

    public string SourceTable { get; init; } = EmoticonSourceDatabaseInspection.CustomPreferenceTable;

    public long SourceRowId { get; init; }
}

public sealed record EmoticonLocalResourceRecord
{
    public string OwnerKey { get; init; } = string.Empty;

    public string Kind { get; init; } = string.Empty;

    public string RelativePath { get; init; } = string.Empty;

    public string PhysicalPath { get; init; } = string.Empty;

    public long PhysicalSize { get; init; }

    public bool IsBlockAligned { get; init; }

    public string Status { get; init; } = string.Empty;

    public string? FailureReason { get; init; }
}

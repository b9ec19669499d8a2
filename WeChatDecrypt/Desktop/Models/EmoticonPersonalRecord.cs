namespace WeChatDecrypt.Desktop.Models;

/// <summary>One personal sticker row, read-only.</summary>
public sealed record class EmoticonPersonalRecord
{
    /// <summary>Raw emoticon <c>type</c> marker.</summary>
    public int Type { get; init; }

    /// <summary>Full-image CDN/cache key from <c>md5</c>.</summary>
    public string Md5 { get; init; } = string.Empty;

    /// <summary>User caption from the raw row.</summary>
    public string? Caption { get; init; } = string.Empty;

    /// <summary>Owning-product identifier from the raw row.</summary>
    public string? ProductId { get; init; } = string.Empty;

    /// <summary>CDN AES key from the raw row, when present.</summary>
    public string CdnAesKey { get; init; } = string.Empty;

    /// <summary>Official thumbnail URL from the raw row, when present.</summary>
    public string? ThumbnailUrl { get; init; } = string.Empty;

    /// <summary>Third-party full-image URL verbatim.</summary>
    public string? ThirdPartyUrl { get; init; } = string.Empty;

    /// <summary>CDN authentication from the raw row, when present.</summary>
    public string AuthKey { get; init; } = string.Empty;

    /// <summary>Official full-image URL from the raw row, when present.</summary>
    public string? CdnUrl { get; init; } = string.Empty;

    /// <summary>External URL from the raw row, when present.</summary>
    public string? ExternalUrl { get; init; } = string.Empty;

    /// <summary>External MD5 from the raw row, when known.</summary>
    public string? ExternalMd5 { get; init; } = string.Empty;

    /// <summary>Encrypted-resource URL verbatim.</summary>
    public string? EncryptUrl { get; init; } = string.Empty;

    /// <summary>User ordering value.</summary>
    public int FavoriteOrder { get; init; }

    /// <summary>Provenance role for the database the row came from.</summary>
    public string SourceDatabaseRole { get; init; } = WeChatDecrypt.Recovery.Core.EmoticonRecoveryDatabase.CurrentRole;

    /// <summary>Full selected database path the row came from.</summary>
    public string SourceDatabasePath { get; init; } = string.Empty;

    /// <summary>Source table name.</summary>
    public string SourceTable { get; init; } = WeChatDecrypt.Recovery.Core.EmoticonRecoveryDatabase.CustomEmoticonTable;

    /// <summary>SQLite rowid in the source table.</summary>
    public long SourceRowId { get; init; }
}

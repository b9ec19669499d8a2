namespace WeChatDecrypt.Desktop.Models;

/// <summary>
/// Holds metadata and a preview of a binary column. No complete binary payload is retained.
/// </summary>
public sealed record GeneralBlobDescriptor
{
    public string ColumnName { get; init; } = string.Empty;
    /// <summary>
    /// Length of the full payload; only its hash and a hex preview are kept.
    /// </summary>
    public long Size { get; init; }
    public string Sha256 { get; init; } = string.Empty;
    public string PreviewHex { get; init; } = string.Empty;
    public bool PreviewTruncated { get; init; }
    public bool WasDeclaredAsText { get; init; }
}

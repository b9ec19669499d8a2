namespace WeChatDecrypt.Desktop.Models;

/// <summary>
/// Diagnostic metadata for an SNS buffer-carrier column: its byte length,
/// a SHA-256 digest and a short hex preview.
/// </summary>
public sealed record SnsBlobDescriptor
{
    public string ColumnName { get; init; } = string.Empty;

    /// <summary>
    /// As a record, two descriptors are equal only when every property matches, not just the
    /// digest.
    /// </summary>
    public long Size { get; init; }

    public string Sha256 { get; init; } = string.Empty;

    public string PreviewHex { get; init; } = string.Empty;

    public bool PreviewTruncated { get; init; }

    public bool WasDeclaredAsText { get; init; }
}

/*
 * Data shapes for importing files listed in an Android ADB sync manifest. Each entry holds one
 * file's relative path, size and SHA-256 text, and the result object's public setters let the
 * import fill in line, file, byte, category and mtime tallies.
 */
using System.Security.Cryptography;

namespace WeChatDecrypt.Desktop.Models;

public sealed class AndroidAcquisitionManifestEntry
{
    /// <summary>
    /// RelativePath and Sha256 are required members, so any object initializer must set both; Size
    /// is optional and defaults to 0.
    /// </summary>
    public required string RelativePath { get; init; }
    public long Size { get; init; }
    public required string Sha256 { get; init; }
}

/// <summary>
/// Result of importing validated Android ADB sync-manifest files.
/// </summary>
public sealed class AndroidAcquisitionImportResult
{
    public bool Success { get; set; }
    public string? ErrorReason { get; set; }
    public int ManifestLineCount { get; set; }
    public int MalformedLineCount { get; set; }
    public int ImportedFileCount { get; set; }
    public long ImportedBytes { get; set; }

    /// <summary>
    /// Category key → file count.
    /// </summary>
    public Dictionary<string, int> CategoryCounts { get; } =
        new(StringComparer.Ordinal);

    public int MtimeResolvedCount { get; set; }
    public long? EarliestMtime { get; set; }
    public long? LatestMtime { get; set; }
    public RecoveredEvidenceReplaceResult? Replace { get; set; }
}

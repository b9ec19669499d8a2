/*
 * Holds the outcome of a batch image decryption: a read-only copy of the decrypted path map, plus
 * how many discovered files fell into each encryption format. The constructor checks every count
 * before storing anything, so the derived failed count is never negative.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace WeChatDecrypt.Desktop.Models;

/// <summary>
/// Summary returned by the all-image decryption worker.  The per-format counters together
/// cover every discovered source file; files without a decrypted path count as failed.
/// </summary>
public sealed class ImageBatchDecryptResult
{
    public ImageBatchDecryptResult(
        IReadOnlyDictionary<string, string> paths,
        int totalFiles,
        int v1Files,
        int v2Files,
        int legacyFiles,
        int unknownFiles
    )
    {
        ArgumentNullException.ThrowIfNull(paths);
        // Rejects a negative total or more paths than files; e.g. 5 paths with totalFiles 4
        // throws.
        if (totalFiles < 0 || paths.Count > totalFiles)
        {
            throw new ArgumentOutOfRangeException(nameof(totalFiles));
        }
        // Every format counter must be zero or more and all four must add up to the total, e.g. 3
        // + 1 + 0 + 1 = 5.
        if (v1Files < 0 || v2Files < 0 || legacyFiles < 0 || unknownFiles < 0
            || v1Files + v2Files + legacyFiles + unknownFiles != totalFiles)
        {
            throw new ArgumentOutOfRangeException(
                nameof(totalFiles),
                "Format counters do not cover the discovered source set.");
        }

        // Copies the input into a case-insensitive dictionary, so later changes by the caller
        // don't show here; keys differing only by letter case make this copy throw.
        Paths = new ReadOnlyDictionary<string, string>(
            new Dictionary<string, string>(paths, StringComparer.OrdinalIgnoreCase));
        TotalFiles = totalFiles;
        V1Files = v1Files;
        V2Files = v2Files;
        LegacyFiles = legacyFiles;
        UnknownFiles = unknownFiles;
    }

    public IReadOnlyDictionary<string, string> Paths { get; }
    public int TotalFiles { get; }
    public int V1Files { get; }
    public int V2Files { get; }
    public int LegacyFiles { get; }
    public int UnknownFiles { get; }
    public int DecryptedFiles => Paths.Count;
    /// <summary>
    /// Files with no path entry count as failed, e.g. 10 total with 7 paths gives 3.
    /// </summary>
    public int FailedFiles => TotalFiles - DecryptedFiles;
}

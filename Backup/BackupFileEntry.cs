/*
 * Holds the outcome for one archive entry: where it sits, its raw path bytes, whether it was
 * mapped to an output path, its flags and size, and its diagnostics.
 */
using AndroidBackupCrypto;
using WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

namespace Backup;

internal sealed record BackupFileEntry(
    long EntryOffset,
    ReadOnlyMemory<byte> ArchivePathUtf8,
    string ContentHash,
    bool IsMaterialized,
    string? MaterializedRelativePath,
    string? KnownDomain,
    PayloadKind DomainKind,
    DecodeState EntryFlags,
    long FileSize,
    string DisplayPath,
    IReadOnlyList<AndroidBackupDiagnostic> Diagnostics)
{
    internal long GetEntryOffset() => EntryOffset;

    internal string GetContentHash() => ContentHash;

    internal bool GetIsMaterialized() => IsMaterialized;

    internal PayloadKind GetDomainKind() => DomainKind;

    internal DecodeState GetEntryFlags() => EntryFlags;

    internal long GetFileSize() => FileSize;

    internal string GetDisplayPath() => DisplayPath;

    internal IReadOnlyList<AndroidBackupDiagnostic> GetDiagnostics() => Diagnostics;
}

/*
 * Describes one extracted backup entry by its ordinal, archive path, materialized path, directory
 * flag, size and Sha256 string; only this assembly can create it or set its values.
 */
namespace WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

public sealed class AndroidBackupArtifactEntry
{
    internal AndroidBackupArtifactEntry()
    {
    }

    public long EntryOrdinal { get; internal init; }

    public string ArchivePath { get; internal init; } = string.Empty;

    public string MaterializedPath { get; internal init; } = string.Empty;

    public bool IsDirectory { get; internal init; }

    public long Size { get; internal init; }

    public string Sha256 { get; internal init; }

    internal object Payload { get; init; }
}

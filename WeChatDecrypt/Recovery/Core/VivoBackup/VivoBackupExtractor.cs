/*
 * Extracts one vivo backup file into a work folder. A raw TAR is unpacked (entries escaping the
 * folder are counted and skipped); the encrypted vivo containers are not decrypted here and stop
 * with an InvalidDataException naming the file.
 */
using WeChatDecrypt.Recovery.Core.OppoBackup;

namespace WeChatDecrypt.Recovery.Core.VivoBackup;

public enum VivoInnerFormat
{
    Unknown,
    SpareV10,
    VbkEncryptedTar,
    RawTar,
}

public sealed record VivoBackupExtractionResult(
    VivoInnerFormat InnerFormat,
    bool KeyReverseEngineered,
    IReadOnlyList<string> Files,
    long TotalBytes,
    int BlockedTraversalEntries,
    int CloneDomains);

public static class VivoBackupExtractor
{
    public static async Task<VivoBackupExtractionResult> ExtractAsync(
        string backupFile,
        string workRoot,
        string? key,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(backupFile);
        ArgumentException.ThrowIfNullOrWhiteSpace(workRoot);
        var kind = LocalArchiveExtraction.Probe(backupFile);
        if (kind != LocalArchiveKind.Tar)
        {
            throw new InvalidDataException("The vivo backup is encrypted or of an unsupported format: " + Path.GetFileName(backupFile));
        }

        var contents = new LocalArchiveContents();
        await LocalArchiveExtraction.ExtractAsync(backupFile, kind, workRoot, contents, cancellationToken).ConfigureAwait(false);
        return new VivoBackupExtractionResult(
            VivoInnerFormat.RawTar,
            KeyReverseEngineered: false,
            contents.Files.AsReadOnly(),
            contents.TotalBytes,
            contents.BlockedTraversalEntries,
            contents.CloneUsers.Count);
    }
}

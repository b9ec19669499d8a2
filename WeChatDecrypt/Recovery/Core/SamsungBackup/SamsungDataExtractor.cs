/*
 * Extracts one Samsung Smart Switch backup file into a work folder. Plain ZIP and unencrypted TAR
 * containers are unpacked (entries escaping the folder are counted and skipped). The encrypted
 * Smart Switch containers are recognised by their layout but not decrypted here: they stop with a
 * SamsungDataExtractionException, PasswordRequired when no password was given.
 */
using WeChatDecrypt.Recovery.Core.OppoBackup;

namespace WeChatDecrypt.Recovery.Core.SamsungBackup;

public enum SamsungDataFormat
{
    Unknown,
    NormalV4,
    SpareV5,
    PlaintextZip,
    UnencryptedTar,
}

public enum SamsungDataExtractionIssue
{
    UnsupportedFormat,
    PasswordRequired,
    WrongPassword,
}

public sealed class SamsungDataExtractionException : IOException
{
    public SamsungDataExtractionException(SamsungDataExtractionIssue issue, string message)
        : base(message)
    {
        Issue = issue;
    }

    public SamsungDataExtractionIssue Issue { get; }
}

public sealed record SamsungDataExtractionResult(
    SamsungDataFormat Format,
    IReadOnlyList<string> Files,
    long TotalBytes,
    int BlockedTraversalEntries,
    int CloneDomains);

public static class SamsungDataExtractor
{
    public static async Task<SamsungDataExtractionResult> ExtractAsync(
        string backupFile,
        string workRoot,
        string? password,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(backupFile);
        ArgumentException.ThrowIfNullOrWhiteSpace(workRoot);
        var kind = LocalArchiveExtraction.Probe(backupFile);
        var format = kind switch
        {
            LocalArchiveKind.Zip => SamsungDataFormat.PlaintextZip,
            LocalArchiveKind.Tar => SamsungDataFormat.UnencryptedTar,
            _ => SamsungDataFormat.Unknown,
        };
        if (format == SamsungDataFormat.Unknown)
        {
            throw new SamsungDataExtractionException(
                string.IsNullOrEmpty(password) ? SamsungDataExtractionIssue.PasswordRequired : SamsungDataExtractionIssue.UnsupportedFormat,
                "The Samsung backup is encrypted or of an unsupported format: " + Path.GetFileName(backupFile));
        }

        var contents = new LocalArchiveContents();
        await LocalArchiveExtraction.ExtractAsync(backupFile, kind, workRoot, contents, cancellationToken).ConfigureAwait(false);
        return new SamsungDataExtractionResult(
            format,
            contents.Files.AsReadOnly(),
            contents.TotalBytes,
            contents.BlockedTraversalEntries,
            contents.CloneUsers.Count);
    }
}

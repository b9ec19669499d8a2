/*
 * Extracts an OPPO/OnePlus local backup: the layout detector lists its archives, and each one is
 * unpacked into its own numbered folder under the work root. Archives the detector lists by
 * suffix but that are encrypted ("oppoencrypt" containers, encrypted Android backups) or of an
 * unknown format stop the run with an OppoBackupExtractionException naming the issue.
 */
using System.Formats.Tar;

namespace WeChatDecrypt.Recovery.Core.OppoBackup;

public enum OppoBackupArchiveFormat
{
    Unknown,
    PaxTar,
    UstarTar,
    GnuTar,
    Zip,
}

public sealed record OppoBackupExtractionResult(
    OppoBackupArchiveFormat DetectedFormat,
    OppoLocalBackupLayoutKind DetectedLayout,
    IReadOnlyList<string> Files,
    long TotalBytes,
    int BlockedTraversalEntries,
    bool HasCloneDomain,
    IReadOnlyList<string> FoundWeChatDatabases,
    IReadOnlyList<string> FoundPersonalDataFiles,
    IReadOnlyList<string> Notes);

public static class OppoLocalBackupExtractor
{
    private static readonly byte[] EncryptedContainerPrefix = "oppoencrypt"u8.ToArray();

    public static async Task<OppoBackupExtractionResult> ExtractAsync(
        string backupRoot,
        string workRoot,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(backupRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(workRoot);
        var layout = OppoLocalBackupLayoutDetector.Detect(backupRoot);
        var contents = new LocalArchiveContents();
        var notes = new List<string>();
        var format = OppoBackupArchiveFormat.Unknown;
        var sources = layout.Archives.Count > 0
            ? layout.Archives.Select(static archive => archive.Path).ToList()
            : File.Exists(layout.Root) ? [layout.Root] : [];
        for (var index = 0; index < sources.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var archive = sources[index];
            var kind = LocalArchiveExtraction.Probe(archive);
            if (kind is LocalArchiveKind.EncryptedAndroidBackup || StartsWithEncryptedPrefix(archive))
            {
                throw new OppoBackupExtractionException(OppoBackupExtractionIssue.EncryptedArchive,
                    "The OPPO backup archive is encrypted: " + Path.GetFileName(archive));
            }

            if (kind is LocalArchiveKind.Unknown)
            {
                throw new OppoBackupExtractionException(OppoBackupExtractionIssue.UnsupportedArchive,
                    "The OPPO backup archive has an unsupported format: " + Path.GetFileName(archive));
            }

            var target = sources.Count == 1 ? workRoot : Path.Combine(workRoot, (index + 1).ToString("00"));
            var before = contents.Files.Count;
            contents.TarFormat = TarEntryFormat.Unknown;
            await LocalArchiveExtraction.ExtractAsync(archive, kind, target, contents, cancellationToken).ConfigureAwait(false);
            if (sources.Count > 1)
            {
                for (var file = before; file < contents.Files.Count; file++)
                {
                    contents.Files[file] = (index + 1).ToString("00") + "/" + contents.Files[file];
                }
            }

            if (format == OppoBackupArchiveFormat.Unknown)
            {
                format = kind == LocalArchiveKind.Zip ? OppoBackupArchiveFormat.Zip : contents.TarFormat switch
                {
                    TarEntryFormat.Pax => OppoBackupArchiveFormat.PaxTar,
                    TarEntryFormat.Ustar or TarEntryFormat.V7 => OppoBackupArchiveFormat.UstarTar,
                    TarEntryFormat.Gnu => OppoBackupArchiveFormat.GnuTar,
                    _ => OppoBackupArchiveFormat.Unknown,
                };
            }

            notes.Add(Path.GetFileName(archive) + ": " + (contents.Files.Count - before) + " files.");
        }

        var databases = contents.Files
            .Where(static file => file.Contains("com.tencent.mm/", StringComparison.OrdinalIgnoreCase)
                && file.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
            .Select(file => Path.Combine(workRoot, file))
            .ToArray();
        return new OppoBackupExtractionResult(
            format,
            layout.Kind,
            contents.Files.AsReadOnly(),
            contents.TotalBytes,
            contents.BlockedTraversalEntries,
            layout.HasCloneDomain || contents.CloneUsers.Count > 0,
            databases,
            layout.PersonalDataFiles,
            notes.AsReadOnly());
    }

    private static bool StartsWithEncryptedPrefix(string path)
    {
        var head = new byte[EncryptedContainerPrefix.Length];
        using var stream = File.OpenRead(path);
        return stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false) == head.Length
            && head.AsSpan().SequenceEqual(EncryptedContainerPrefix);
    }
}

/*
 * Unpacks one local phone-backup archive into a work folder: ZIP, TAR (ustar, PAX or GNU), and an
 * unencrypted Android backup ("ANDROID BACKUP" header, then a TAR stream, zlib-compressed or
 * stored). Entries whose names are rooted or step outside the work folder are counted and
 * skipped, never written. Links and devices are skipped. The caller gets the written files
 * (relative to the work folder, '/'-separated), their total size, the blocked count, and the
 * number of Android clone profiles (user folders other than 0) the paths showed.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Text;

namespace WeChatDecrypt.Recovery.Core.OppoBackup;

internal enum LocalArchiveKind
{
    Unknown,
    Zip,
    Tar,
    AndroidBackup,
    EncryptedAndroidBackup,
}

internal sealed class LocalArchiveContents
{
    public List<string> Files { get; } = [];

    public long TotalBytes { get; set; }

    public int BlockedTraversalEntries { get; set; }

    public HashSet<string> CloneUsers { get; } = new(StringComparer.Ordinal);

    public TarEntryFormat TarFormat { get; set; } = TarEntryFormat.Unknown;
}

internal static class LocalArchiveExtraction
{
    private static readonly byte[] AndroidBackupMagic = "ANDROID BACKUP\n"u8.ToArray();

    internal static LocalArchiveKind Probe(string path)
    {
        var head = new byte[512];
        int read;
        using (var stream = File.OpenRead(path))
        {
            read = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        }

        var span = head.AsSpan(0, read);
        if (span.StartsWith("PK\u0003\u0004"u8)) return LocalArchiveKind.Zip;
        if (read >= 262 && span.Slice(257, 5).SequenceEqual("ustar"u8)) return LocalArchiveKind.Tar;
        if (span.StartsWith(AndroidBackupMagic))
        {
            var lines = Encoding.ASCII.GetString(span[AndroidBackupMagic.Length..]).Split('\n');
            return lines.Length > 2 && lines[2] == "none" ? LocalArchiveKind.AndroidBackup : LocalArchiveKind.EncryptedAndroidBackup;
        }

        return LocalArchiveKind.Unknown;
    }

    internal static async Task ExtractAsync(string archivePath, LocalArchiveKind kind, string workRoot, LocalArchiveContents contents, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(workRoot);
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(workRoot)) + Path.DirectorySeparatorChar;
        switch (kind)
        {
            case LocalArchiveKind.Zip:
                using (var zip = ZipFile.OpenRead(archivePath))
                {
                    foreach (var entry in zip.Entries)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\')) continue;
                        var target = Resolve(root, entry.FullName, contents);
                        if (target is null) continue;
                        await using var source = entry.Open();
                        await WriteAsync(source, target, root, contents, cancellationToken).ConfigureAwait(false);
                    }
                }

                break;
            case LocalArchiveKind.Tar:
                await using (var stream = File.OpenRead(archivePath))
                {
                    await ExtractTarAsync(stream, root, contents, cancellationToken).ConfigureAwait(false);
                }

                break;
            case LocalArchiveKind.AndroidBackup:
                await using (var stream = File.OpenRead(archivePath))
                {
                    var compressed = SkipAndroidBackupHeader(stream);
                    if (compressed)
                    {
                        await using var inflated = new ZLibStream(stream, CompressionMode.Decompress);
                        await ExtractTarAsync(inflated, root, contents, cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        await ExtractTarAsync(stream, root, contents, cancellationToken).ConfigureAwait(false);
                    }
                }

                break;
            default:
                throw new InvalidDataException("The archive format is not supported.");
        }
    }

    // Reads the four header lines (magic, version, compression flag, encryption) and says whether
    // the payload is zlib-compressed.
    private static bool SkipAndroidBackupHeader(Stream stream)
    {
        string? compression = null;
        for (var line = 0; line < 4; line++)
        {
            var builder = new StringBuilder();
            int value;
            while ((value = stream.ReadByte()) is not -1 and not '\n')
            {
                builder.Append((char)value);
            }

            if (value == -1) throw new InvalidDataException("The Android backup header is truncated.");
            if (line == 2) compression = builder.ToString();
        }

        return compression == "1";
    }

    private static async Task ExtractTarAsync(Stream stream, string root, LocalArchiveContents contents, CancellationToken cancellationToken)
    {
        using var reader = new TarReader(stream, leaveOpen: true);
        TarEntry? entry;
        while ((entry = await reader.GetNextEntryAsync(copyData: false, cancellationToken).ConfigureAwait(false)) is not null)
        {
            if (contents.TarFormat == TarEntryFormat.Unknown) contents.TarFormat = entry.Format;
            if (entry.EntryType is not (TarEntryType.RegularFile or TarEntryType.V7RegularFile or TarEntryType.ContiguousFile)
                || entry.DataStream is null)
            {
                continue;
            }

            var target = Resolve(root, entry.Name, contents);
            if (target is null) continue;
            await WriteAsync(entry.DataStream, target, root, contents, cancellationToken).ConfigureAwait(false);
        }
    }

    private static string? Resolve(string root, string entryName, LocalArchiveContents contents)
    {
        var name = entryName.Replace('\\', '/');
        var segments = name.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (name.StartsWith('/') || segments.Length == 0 || segments.Any(static segment => segment is "." or ".." || segment.Contains(':')))
        {
            contents.BlockedTraversalEntries++;
            return null;
        }

        var target = Path.GetFullPath(Path.Combine(root, Path.Combine(segments)));
        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            contents.BlockedTraversalEntries++;
            return null;
        }

        for (var index = 0; index + 1 < segments.Length; index++)
        {
            if (segments[index] == "user" && segments[index + 1] != "0" && segments[index + 1].All(char.IsAsciiDigit))
            {
                contents.CloneUsers.Add(segments[index + 1]);
            }
        }

        return target;
    }

    private static async Task WriteAsync(Stream source, string target, string root, LocalArchiveContents contents, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        await using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await source.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
            contents.TotalBytes += output.Length;
        }

        var relative = Path.GetRelativePath(root, target).Replace('\\', '/');
        if (!contents.Files.Contains(relative)) contents.Files.Add(relative);
    }
}

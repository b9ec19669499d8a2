/*
 * The container line(s) before the header fields that AndroidBackupReader parses: either the adb
 * magic line ("ANDROID BACKUP") alone, or a Xiaomi ALLBACKUP envelope of six lines (magic, format,
 * payload length, compression, cipher, "-1") followed by that magic line. ContainerHeader records
 * the container kind, the envelope format (0 for a bare adb stream) and how many source bytes the
 * container lines took.
 */
using WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

namespace AndroidBackupCrypto;

internal sealed record ContainerHeader(AndroidBackupContainerKind Format, int Version, long Length);

internal static class ContainerHeaderReader
{
    private const string AndroidBackupMagic = "ANDROID BACKUP";
    private const string XiaomiEnvelopeMagic = "ALLBACKUP";
    private const int SupportedEnvelopeFormat = 2;

    internal static async ValueTask<ContainerHeader> ReadAsync(BackupStream reader, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(reader);
        var magic = await reader.ReadLineCore(AndroidBackupStage.AndroidHeader, cancellationToken).ConfigureAwait(false);
        var kind = AndroidBackupContainerKind.AndroidBackup;
        var version = 0;
        if (string.Equals(magic, XiaomiEnvelopeMagic, StringComparison.Ordinal))
        {
            var lines = new string[5];
            for (var index = 0; index < lines.Length; index++)
            {
                lines[index] = await reader.ReadLineCore(AndroidBackupStage.MiuiEnvelope, cancellationToken).ConfigureAwait(false);
            }

            // Format, payload length, compression and cipher must be present and the last line "-1".
            if (!int.TryParse(lines[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out version)
                || Array.Exists(lines, static line => line.Length == 0) || lines[4] != "-1")
            {
                throw Failure(AndroidBackupIssueCode.InvalidMiuiEnvelope, AndroidBackupStage.MiuiEnvelope);
            }

            if (version != SupportedEnvelopeFormat)
            {
                throw Failure(AndroidBackupIssueCode.UnsupportedMiuiEnvelopeVersion, AndroidBackupStage.MiuiEnvelope);
            }

            kind = AndroidBackupContainerKind.XiaomiAllBackup;
            magic = await reader.ReadLineCore(AndroidBackupStage.AndroidHeader, cancellationToken).ConfigureAwait(false);
        }

        if (!string.Equals(magic, AndroidBackupMagic, StringComparison.Ordinal))
        {
            throw Failure(AndroidBackupIssueCode.InvalidAndroidBackupHeader, AndroidBackupStage.AndroidHeader);
        }

        return new ContainerHeader(kind, version, reader.TotalBytesRead);
    }

    private static BudgetException Failure(AndroidBackupIssueCode code, AndroidBackupStage stage) =>
        new(new AndroidBackupIssue(code, stage));
}

/// <summary>Whether a backup's key material is protected, and how.</summary>
internal enum CryptoProfile
{
    None,
    Aes256,
}

/// <summary>The compression flag of an adb backup header: 0 stored, 1 zlib.</summary>
internal enum CompressionKind
{
    Stored,
    Deflate,
    Zlib = Deflate,
}

/// <summary>
/// How a password was turned into key bytes: UTF-8, or the legacy one-byte form, which is the
/// low-8-bit fallback that only version 1 sessions try. None is the unset value. The artifact
/// manifest names the same three values Capable, Incapable and Unknown.
/// </summary>
internal enum ChecksumKind
{
    None,
    Utf8,
    Legacy,
    Low8Fallback = Legacy,
    Capable = None,
    Incapable = Utf8,
    Unknown = Legacy,
}

/// <summary>Messages of the backup streams.</summary>
internal static class AndroidBackupText
{
    internal const string Invalid_read_range = "The read range lies outside the buffer.";
}

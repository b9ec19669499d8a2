/*
 * The first line of an adb backup ("ANDROID BACKUP"), read before the header fields that
 * AndroidBackupReader parses. ContainerHeader records the container kind and how many source
 * bytes the magic line took.
 */
using WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

namespace AndroidBackupCrypto;

internal sealed record ContainerHeader(AndroidBackupContainerKind Kind, long HeaderBytes);

internal static class ContainerHeaderReader
{
    private const string AndroidBackupMagic = "ANDROID BACKUP";

    internal static async ValueTask<ContainerHeader> ReadAsync(BackupStream reader, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(reader);
        var magic = await reader.ReadLineCore(AndroidBackupStage.AndroidHeader, cancellationToken).ConfigureAwait(false);
        if (!string.Equals(magic, AndroidBackupMagic, StringComparison.Ordinal))
        {
            throw new BudgetException(new AndroidBackupIssue(
                AndroidBackupIssueCode.InvalidAndroidBackupHeader,
                AndroidBackupStage.AndroidHeader));
        }

        return new ContainerHeader(AndroidBackupContainerKind.AndroidBackup, reader.TotalBytesRead);
    }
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
/// How a password was turned into key bytes (UTF-8, the legacy one-byte form, or its low-8-bit
/// fallback), and whether a device can produce a key checksum. None is the unset value.
/// </summary>
internal enum ChecksumKind
{
    None,
    Utf8,
    Legacy,
    Low8Fallback,
    Capable,
    Incapable,
    Unknown,
}

/// <summary>Messages of the backup streams.</summary>
internal static class AndroidBackupText
{
    internal const string Invalid_read_range = "The read range lies outside the buffer.";
}

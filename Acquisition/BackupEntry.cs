/*
 * Immutable records describe one backup entry, a per-category/format count, and a segment's layout
 * with its list of counts; EnumPair and BackupSegment validate in their constructors, so neither
 * can hold an undefined enum value or a negative number.
 */
using Backup;
using WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

namespace Acquisition;

/// <summary>
/// The positional record performs no argument checks, unlike the two records below.
/// </summary>
internal sealed record BackupEntry(
    ArtifactInfo Kind,
    string Name,
    string Path,
    long Size,
    string Hash,
    FileIdentity Start,
    FileIdentity End,
    long Offset,
    AndroidBackupMetrics Metrics);

internal sealed record EnumPair
{
    internal EnumPair(EntryCategory category, EntryFormat format, int count)
    {
        // A count of zero passes; only negative counts or enum values outside the declared
        // members, such as a cast 99, are rejected.
        if (!Enum.IsDefined(category) || !Enum.IsDefined(format) || count < 0)
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.InvalidEnumPair());
        }

        Category = category;
        Format = format;
        Count = count;
    }

    internal EntryCategory Category { get; }
    internal EntryFormat Format { get; }
    internal int Count { get; }
}

internal sealed record BackupSegment
{
    internal BackupSegment(
        WorkRootCheckStatus segment,
        int alignment,
        int blockSize,
        int padding,
        int headerLength,
        int trailerLength,
        int checksumLength,
        IReadOnlyList<EnumPair> entries)
    {
        // The null check runs first, so a null list throws ArgumentNullException even when other
        // arguments are also out of range.
        ArgumentNullException.ThrowIfNull(entries, Resources.Messages.EntriesParameterName());
        if (!Enum.IsDefined(segment) || alignment < 0 || blockSize < 0 || padding < 0 || headerLength < 0 || trailerLength < 0 || checksumLength < 0)
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.InvalidBackupSegment());
        }

        Segment = segment;
        Alignment = alignment;
        BlockSize = blockSize;
        Padding = padding;
        HeaderLength = headerLength;
        TrailerLength = trailerLength;
        ChecksumLength = checksumLength;
        // ToArray copies the list, so later changes to the caller's list are not seen here.
        Entries = Array.AsReadOnly(entries.ToArray());
    }

    internal WorkRootCheckStatus Segment { get; }
    internal int Alignment { get; }
    internal int BlockSize { get; }
    internal int Padding { get; }
    internal int HeaderLength { get; }
    internal int TrailerLength { get; }
    internal int ChecksumLength { get; }
    /// <summary>
    /// Record equality compares this wrapper by reference, so two segments with identical entries
    /// are not equal.
    /// </summary>
    internal IReadOnlyList<EnumPair> Entries { get; }
}

/*
 * Opens an inode's file content through its validated extent map and reads it at file offsets.
 * OpenAsync reads the extent tree, decides whether the inode's payload can be read as the expected
 * type, and hands back a FileReadOutcome holding this reader when it can. Reads map each file
 * offset to its extent: holes and unwritten ranges read as zeros, data comes from the image.
 */
using WeChatDecrypt.Recovery.Core.DiskImages;
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

namespace Acquisition;

internal sealed class ExtentFileReader
{
    private const uint CompressedFlag = 0x4;
    private const uint EncryptedFlag = 0x800;
    private const uint VerityFlag = 0x100000;
    private const uint ExtendedAttributeInodeFlag = 0x200000;
    private const int FlagsOffset = 0x20;

    private readonly IRandomAccessImageSource source;
    private readonly Ext4ExtentTreeReadResult readResult;
    private readonly IReadOnlyList<Ext4ExtentSegment> segments;
    private readonly Ext4InodeRecord inode;

    private ExtentFileReader(IRandomAccessImageSource source, Ext4ExtentTreeReadResult readResult, ExtentPayloadKind kind)
    {
        this.source = source;
        this.readResult = readResult;
        inode = readResult.InodeReadResult.Inode!;
        segments = readResult.ExtentMap!.Segments;
        Kind = kind;
    }

    internal ExtentPayloadKind Kind { get; }

    internal static async ValueTask<FileReadOutcome> OpenAsync(
        IRandomAccessImageSource source,
        uint inodeNumber,
        Ext4FileType expectedType,
        ExtentPayloadKind kind,
        Ext4ExtentTreeReadOptions? options,
        CancellationToken cancellationToken)
    {
        Ext4ExtentTreeReadResult tree = await Ext4ExtentTreeReader.ReadAsync(source, inodeNumber, options, cancellationToken).ConfigureAwait(false);
        if (tree.Status != Ext4MetadataReadStatus.Success)
            return new FileReadOutcome(tree.Status, tree, null, null, Array.Empty<Ext4FilePayloadIssue>());
        FilePayloadDecision decision = ValidatePayload(tree.InodeReadResult.Inode!, expectedType, PayloadValidationMode.Strict);
        if (!decision.HasPayload)
            return new FileReadOutcome(Ext4MetadataReadStatus.Pending, tree, decision, null, new[] { decision.Issue! });
        return new FileReadOutcome(Ext4MetadataReadStatus.Success, tree, decision, new ExtentFileReader(source, tree, kind), Array.Empty<Ext4FilePayloadIssue>());
    }

    /// <summary>
    /// The payload is readable when the inode has the expected type and is neither compressed,
    /// encrypted, verity-protected nor an extended-attribute value inode.
    /// </summary>
    internal static FilePayloadDecision ValidatePayload(Ext4InodeRecord inode, Ext4FileType expectedType, PayloadValidationMode mode)
    {
        ArgumentNullException.ThrowIfNull(inode);
        long flagsOffset = checked(inode.SourceOffset + FlagsOffset);
        Ext4FilePayloadIssueCode code =
            inode.FileType != expectedType ? Ext4FilePayloadIssueCode.UnsupportedFileType
            : (inode.FlagsRaw & EncryptedFlag) != 0 || inode.IsEncrypted ? Ext4FilePayloadIssueCode.EncryptedPayload
            : (inode.FlagsRaw & CompressedFlag) != 0 ? Ext4FilePayloadIssueCode.CompressedPayload
            : (inode.FlagsRaw & VerityFlag) != 0 ? Ext4FilePayloadIssueCode.VerityPayloadUnverified
            : (inode.FlagsRaw & ExtendedAttributeInodeFlag) != 0 ? Ext4FilePayloadIssueCode.ExtendedAttributeValueInode
            : Ext4FilePayloadIssueCode.Successful;
        if (code == Ext4FilePayloadIssueCode.Successful)
            return FilePayloadDecision.Create(true, null, inode);
        long offset = code == Ext4FilePayloadIssueCode.UnsupportedFileType ? inode.SourceOffset : flagsOffset;
        return FilePayloadDecision.Create(false, new Ext4FilePayloadIssue(code, offset, inode.InodeNumber), inode);
    }

    internal Ext4ExtentTreeReadResult GetReadResult() => readResult;

    internal uint GetInodeNumber() => inode.InodeNumber;

    internal ulong GetFileSize() => inode.Size;

    /// <summary>Reads from a file offset; fewer bytes than asked come back only at the end of the file.</summary>
    internal async ValueTask<int> ReadAsync(ulong fileOffset, Memory<byte> destination, CancellationToken cancellationToken = default)
    {
        int total = 0;
        while (total < destination.Length && fileOffset < inode.Size)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Ext4ExtentSegment segment = FindSegment(fileOffset)
                ?? throw new InvalidDataException(nameof(fileOffset));
            ulong inSegment = fileOffset - segment.FileOffset;
            int count = (int)Math.Min((ulong)(destination.Length - total), Math.Min(segment.Length - inSegment, inode.Size - fileOffset));
            Memory<byte> target = destination.Slice(total, count);
            if (segment.Kind == Ext4ExtentSegmentKind.Data && segment.SourceOffset is long start)
            {
                int read = 0;
                while (read < count)
                {
                    int step = await source.ReadAtAsync(checked(start + (long)inSegment + read), target[read..], cancellationToken).ConfigureAwait(false);
                    if (step <= 0) throw new EndOfStreamException();
                    read += step;
                }
            }
            else
            {
                target.Span.Clear();
            }

            total += count;
            fileOffset += (ulong)count;
        }

        return total;
    }

    private Ext4ExtentSegment? FindSegment(ulong fileOffset)
    {
        foreach (Ext4ExtentSegment segment in segments)
        {
            if (fileOffset >= segment.FileOffset && fileOffset - segment.FileOffset < segment.Length) return segment;
        }

        return null;
    }
}

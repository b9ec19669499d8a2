/*
 * Marks a byte range in the source image by its start offset and length.
 */
namespace WeChatDecrypt.Recovery.Core.DiskImages.Ntfs;

public sealed record NtfsSourceSegment(
    long SourceOffset,
    int Length);

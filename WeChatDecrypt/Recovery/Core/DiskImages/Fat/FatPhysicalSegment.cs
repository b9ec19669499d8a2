namespace WeChatDecrypt.Recovery.Core.DiskImages.Fat;

/// <summary>
/// Readable physical run of the image.
/// </summary>
public sealed record FatPhysicalSegment(long SourceOffset, long Length);

/*
 * Bitmap caching settings: page size in bytes and the maximum number of cached pages.
 */
namespace WeChatDecrypt.Recovery.Core.DiskImages.Ntfs;

public sealed record NtfsMetadataReadOptions(
    int BitmapPageBytes = 4096,
    int MaximumCachedBitmapPages = 8);

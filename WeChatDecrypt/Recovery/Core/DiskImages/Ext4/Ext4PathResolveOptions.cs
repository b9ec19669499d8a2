namespace WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

/// <summary>
/// Explicit deterministic limits for authenticated path resolution.
/// </summary>
/// <param name="DirectoryBudget">Optional already initialized directory-entry continuation budget.</param>
/// <param name="MaximumPathBytes">Maximum UTF-8 path bytes, including a bounded symbolic-link target.</param>
/// <param name="MaximumComponents">Maximum accepted path components or prepended symbolic-link elements.</param>
/// <param name="MaximumInodeReads">Maximum authenticated inode reads, including the initial root inode.</param>
/// <param name="MaximumDirectoryReads">Maximum directory inodes visited during the walk.</param>
/// <param name="MaximumSymlinkTargetBytes">Maximum symbolic-link target bytes.</param>
public sealed record Ext4PathResolveOptions(
    Ext4DirectoryReadOptions? DirectoryBudget = null,
    int MaximumPathBytes = 4096,
    int MaximumComponents = 256,
    int MaximumInodeReads = 1024,
    int MaximumDirectoryReads = 256,
    int MaximumSymlinkTargetBytes = 4096);

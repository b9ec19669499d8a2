/*
 * Derives two inode facts from volume feature bits and raw inode fields: a scaled block count and
 * whether content fits inside the inode. HasInlineStorage chains ComputeBlockCount into
 * IsInlineFitting, and the inode reader calls both directly.
 */
namespace Acquisition;

using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

internal static class InodeRules {
  private const uint readOnlyCompatibleHugeFile = 0x0000_0008U;
  private const uint incompatibleExtendedAttributeInode = 0x0000_0400U;
  private const uint inodeHugeFile = 0x0004_0000U;

  /// <summary>
  /// When incompatible bit 0x400 is set, content fits for sizes 1..59; otherwise it needs a
  /// non-inline fork and zero blocks.
  /// </summary>
  internal static bool IsInlineFitting(
      Ext4VolumeDescriptor descriptor,
      ulong size,
      Ext4InodeForkKind fork,
      ulong blocksCount) =>
      (descriptor.FeatureIncompat & 0x0000_0400U) != 0
          ? size > 0 && size < 60
          : fork != Ext4InodeForkKind.InlineData && blocksCount == 0;

  internal static bool HasInlineStorage(
      Ext4VolumeDescriptor descriptor,
      Ext4InodeRecord inode) =>
      IsInlineFitting(
          descriptor,
          inode.Size,
          inode.ForkKind,
          ComputeBlockCount(
              inode.BlocksCountRaw,
              inode.FlagsRaw,
              descriptor.FeatureReadOnlyCompatible,
              descriptor.BlockSize));

  internal static ulong ComputeBlockCount(
      ulong rawCount,
      uint flags,
      uint readOnlyCompatible,
      int blockSize) {
    // Without bit 0x8 only the low 32 bits count. With it and the inode's huge-file flag, the
    // count is scaled by blockSize/512, so 10 blocks at 4096 bytes give 80; the checked multiply
    // throws on overflow.
    bool extended = (readOnlyCompatible & 0x0000_0008U) != 0;
    ulong low = extended
        ? rawCount
        : rawCount & 0xFFFF_FFFFUL;
    return (flags & inodeHugeFile) != 0 && extended
        ? checked(low * ((ulong)blockSize / 512))
        : low;
  }
}

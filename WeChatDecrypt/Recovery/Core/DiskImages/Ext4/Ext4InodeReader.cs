/*
 * Reads one inode from an ext4 volume inside a whole-medium image and returns either a filled
 * record or a single rejection issue. ReadAsync probes the volume, maps the inode number to a
 * group and slot, reads that group's descriptor and checks the inode bitmap. It then reads the raw
 * inode bytes and checks, in order, the extra size, checksum, flags, upper size half, block count,
 * extended-attribute block and extent root. Each failing stage returns at once through Early, with
 * one issue giving the absolute byte offset of the field at fault. Results built before the
 * partition reader exists go through Finish, and later ones through rawSource.Observe.
 */
namespace WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

using System;
using System.Threading;
using System.Threading.Tasks;
using Acquisition;
using App.NtfsStreams;
using WeChatDecrypt.Recovery.Core;
using global::Acquisition;

/// <summary>Positions one inode entry without interpreting regular content.</summary>
public static class Ext4InodeReader {
  private const uint superblockBase = 1024U;
  private const uint superblockLength = 128U;
  /// <summary>
  /// Bits tested against the 32-bit flags word read from the inode.
  /// </summary>
  private const uint inodeExtents = 0x0008_0000U;
  private const uint inodeEncrypted = 0x0000_0800U;
  private const uint inodeInline = 0x1000_0000U;
  /// <summary>
  /// Byte offsets into the raw inode buffer; the field at 130 is read only after extraSize proves
  /// those bytes exist.
  /// </summary>
  private const int flagsField = 32;
  private const int blocksLowerField = 28;
  private const int blockMapField = 40;
  private const int blockMapLength = 60;
  private const int generationField = 100;
  private const int fileAclLowerField = 104;
  private const int fileSizeUpperField = 108;
  private const int blocksUpperField = 116;
  private const int fileAclUpperField = 118;
  private const int checksumLowerField = 124;
  private const int extraSizeField = 128;
  private const int checksumUpperField = 130;

  /// <summary>Probes one ext4 partition and interprets one inode table entry.</summary>
  /// <param name="source">Opened whole-medium image source.</param>
  /// <param name="inodeNumber">Nonzero one-based inode number.</param>
  /// <param name="options">Optional explicit partition selection.</param>
  /// <param name="cancellationToken">Token observed during staged evidence gathering.</param>
  /// <returns>Structured, nonterminal inode metadata result.</returns>
  /// <exception cref="ArgumentOutOfRangeException">
  /// Thrown when the inode number is zero or exceeds the volume's inode count.
  /// </exception>
  public static async ValueTask<Ext4InodeReadResult> ReadAsync(
      IRandomAccessImageSource source,
      uint inodeNumber,
      Ext4ProbeOptions? options = null,
      CancellationToken cancellationToken = default) {
    // Cancellation is checked before any argument validation or I/O.
    cancellationToken.ThrowIfCancellationRequested();
    ArgumentNullException.ThrowIfNull(source, nameof(source));
    if (inodeNumber == 0) {
      throw new ArgumentOutOfRangeException(nameof(inodeNumber));
    }

    // Without options the probe runs with a default built from offset 0.
    Ext4ProbeOptions probeOptions = options ??
        new Ext4ProbeOptions(0, null);
    Ext4ProbeResult probe = await Ext4VolumeProbe.ProbeAsync(
        source,
        probeOptions,
        cancellationToken).ConfigureAwait(false);
    // A Success probe whose volume is not traversal-ready falls to the default arms below, so it
    // becomes Rejected with VolumeProbeRejected, not Pending.
    if (probe.Status != Ext4ProbeStatus.Success || probe.Volume is null ||
        !probe.Volume.IsTraversalReady) {
      Ext4MetadataReadStatus probeStatus = probe.Status switch {
        Ext4ProbeStatus.NotFound => Ext4MetadataReadStatus.NotFound,
        Ext4ProbeStatus.Pending => Ext4MetadataReadStatus.Pending,
        _ => Ext4MetadataReadStatus.Rejected,
      };
      Ext4MetadataIssueCode probeCode = probe.Status switch {
        Ext4ProbeStatus.NotFound => Ext4MetadataIssueCode.VolumeNotFound,
        Ext4ProbeStatus.Pending => Ext4MetadataIssueCode.VolumeNotTraversalReady,
        _ => Ext4MetadataIssueCode.VolumeProbeRejected,
      };
      // GroupNumber may yield null here because the probe's volume can be null.
      return Finish(
          source,
          cancellationToken,
          Early(
              probeStatus,
              probe.Volume,
              Ext4InodeAllocationState.Unknown,
              new Ext4MetadataIssue(
                  probeCode,
                  ProbeOffset(probe, probeOptions.PartitionOffset),
                  GroupNumber: GroupNumber(probe.Volume, inodeNumber),
                  InodeNumber: inodeNumber)));
    }

    Ext4VolumeDescriptor volume = probe.Volume;
    // The upper bound on the inode number is enforced only after a usable probe, so an
    // out-of-range number against an unreadable volume returns a result instead of throwing.
    if (inodeNumber > volume.InodesCount) {
      throw new ArgumentOutOfRangeException(nameof(inodeNumber));
    }

    // Inode numbers are one-based. With 8192 inodes per group, inode 8193 gives index 8192, group
    // 1, slot 0, and inode 1 gives group 0, slot 0.
    uint logicalIndex = inodeNumber - 1U;
    uint groupNumber = logicalIndex / volume.InodesPerGroup;
    uint inodeInGroup = logicalIndex % volume.InodesPerGroup;
    // Bit 0x400 of the read-only-compatible features decides whether the inode checksum is
    // compared further down.
    bool checksumRequired = (volume.FeatureReadOnlyCompatible &
        0x400U) != 0;
    // When that bit is set and the creator OS value is nonzero, the read stays Pending, with the
    // issue pointing 72 bytes into the superblock.
    if (checksumRequired && volume.CreatorOperatingSystem != 0) {
      return Finish(
          source,
          cancellationToken,
          Early(
              Ext4MetadataReadStatus.Pending,
              volume,
              Ext4InodeAllocationState.Unknown,
              new Ext4MetadataIssue(
                  Ext4MetadataIssueCode.UnsupportedCreatorOperatingSystem,
                  checked(volume.SuperblockOffset + 72L),
                  GroupNumber: groupNumber,
                  InodeNumber: inodeNumber)));
    }

    // From here on, reads are partition-relative through this reader, and every result passes
    // through its Observe.
    var rawSource = new Ext4PartitionReader(source, volume, cancellationToken);
    Ext4GroupDescriptorReadResult descriptorResult =
        await Ext4GroupDescriptorReader.ReadFromPartitionAsync(
            rawSource,
            groupNumber).ConfigureAwait(false);
    // A failed descriptor read passes its own status and volume through, and its issues are tagged
    // with this inode.
    if (descriptorResult.Status != Ext4MetadataReadStatus.Success ||
        descriptorResult.Descriptor is null) {
      return rawSource.Observe(Early(
          descriptorResult.Status,
          descriptorResult.Volume,
          Ext4InodeAllocationState.Unknown,
          RemapDescriptorIssues(
              descriptorResult.Issues,
              groupNumber,
              inodeNumber)));
    }
    Ext4GroupDescriptor descriptor = descriptorResult.Descriptor;

    // The bitmap check must succeed before the inode table is read; on failure its allocation
    // state and optional issue are forwarded.
    MetadataReadResult bitmap = await InodeBitmapInspector
        .ValidateInodeBitmapAsync(rawSource, inodeNumber, descriptor).ConfigureAwait(false);
    if (bitmap.GetStatus() != Ext4MetadataReadStatus.Success) {
      return rawSource.Observe(Early(
          bitmap.GetStatus(),
          volume,
          bitmap.GetAllocationState(),
          bitmap.GetMetadataIssue() is null
              ? Array.Empty<Ext4MetadataIssue>()
              : [bitmap.GetMetadataIssue()]));
    }

    long inodeOffset;
    try {
      // Table offset is first block × block size, and entry offset is slot × inode size. For
      // example, block 1060 × 4096 = 4341760, plus slot 5 × 256 = 1280, gives 4343040 within the
      // partition. Overflow and out-of-partition errors both blame the field 8 bytes into the
      // group descriptor.
      ulong tableOffset = checked(
          descriptor.InodeTableFirstBlock * (ulong)volume.BlockSize);
      ulong offsetInTable = checked(
          inodeInGroup * (ulong)volume.InodeSize);
      inodeOffset = rawSource.ToAbsoluteOffset(
          checked(tableOffset + offsetInTable),
          (ulong)volume.InodeSize);
    } catch (OverflowException) {
      return rawSource.Observe(Early(
          Ext4MetadataReadStatus.Rejected,
          volume,
          Ext4InodeAllocationState.Allocated,
          Issue(
              Ext4MetadataIssueCode.ArithmeticOverflow,
              descriptor,
              8,
              inodeNumber)));
    } catch (ArgumentOutOfRangeException) {
      return rawSource.Observe(Early(
          Ext4MetadataReadStatus.Rejected,
          volume,
          Ext4InodeAllocationState.Allocated,
          Issue(
              Ext4MetadataIssueCode.RangeOutsidePartition,
              descriptor,
              8,
              inodeNumber)));
    }

    // The buffer is exactly one inode long, so every fixed-offset read below stays inside the span
    // that was read.
    byte[] inode = new byte[volume.InodeSize];
    int bytesRead = await rawSource.ReadAsync(inodeOffset, inode).ConfigureAwait(false);
    // A short read is reported at the byte where data stopped.
    if (bytesRead != inode.Length) {
      return rawSource.Observe(Early(
          Ext4MetadataReadStatus.Rejected,
          volume,
          Ext4InodeAllocationState.Allocated,
          new Ext4MetadataIssue(
              Ext4MetadataIssueCode.TruncatedMetadata,
              checked(inodeOffset + bytesRead),
              GroupNumber: groupNumber,
              InodeNumber: inodeNumber)));
    }

    // The extra size at 128 exists only when the inode is larger than 128 bytes. It must be a
    // multiple of 4 and fit in the remainder: with 256-byte inodes, 32 passes while 30 and 132 are
    // rejected.
    ushort extraSize = volume.InodeSize > extraSizeField ? ReadUInt16(inode, extraSizeField) : (ushort)0;
    if ((extraSize & 3) != 0 || extraSize > volume.InodeSize - extraSizeField) {
      return rawSource.Observe(Early(
          Ext4MetadataReadStatus.Rejected,
          volume,
          Ext4InodeAllocationState.Allocated,
          Issue(
              Ext4MetadataIssueCode.InvalidExtraInodeSize,
              inodeOffset,
              extraSizeField,
              groupNumber,
              inodeNumber)));
    }

    bool verifiedChecksum = false;
    if (checksumRequired) {
      // The checksum's upper half sits at 130..131, inside the extra area, so it counts only when
      // that area is at least 4 bytes; otherwise only the low 16 bits are compared.
      bool checksumExtended = extraSize >= 4;
      uint computed = Ext4Checksum.ComputeInodeChecksum(
          volume.MetadataChecksumSeed,
          inodeNumber,
          inode,
          checksumExtended);
      uint stored = ReadUInt16(inode, checksumLowerField);
      if (checksumExtended) {
        stored |= (uint)ReadUInt16(inode, checksumUpperField) << 16;
      }
      if (checksumExtended ? computed != stored : (ushort)computed != (ushort)stored) {
        return rawSource.Observe(Early(
            Ext4MetadataReadStatus.Rejected,
            volume,
            Ext4InodeAllocationState.Allocated,
            Issue(
                Ext4MetadataIssueCode.InodeChecksumMismatch,
                inodeOffset,
                checksumLowerField,
                groupNumber,
                inodeNumber)));
      }
      // The flag is set only after a real comparison; otherwise the record's integrity level falls
      // back to the descriptor's.
      verifiedChecksum = true;
    }

    uint flags = ReadUInt32(inode, flagsField);
    bool usesExtents = (flags & inodeExtents) != 0;
    bool hasInlineData = (flags & inodeInline) != 0;
    // The extents and inline-data flags exclude each other, so an inode with both is rejected.
    if (usesExtents && hasInlineData) {
      return rawSource.Observe(Early(
          Ext4MetadataReadStatus.Rejected,
          volume,
          Ext4InodeAllocationState.Allocated,
          Issue(
              Ext4MetadataIssueCode.InvalidInodeFlags,
              inodeOffset,
              flagsField,
              groupNumber,
              inodeNumber)));
    }

    ushort mode = ReadUInt16(inode, 0);
    Ext4FileType type = FileType(mode);
    uint sizeLow = ReadUInt32(inode, 4);
    uint sizeHigh = ReadUInt32(inode, fileSizeUpperField);
    // Because && binds tighter than ||, regular files always use the upper size half, directories
    // only when incompatible bit 0x4000 is set, and all other types must have it zero.
    bool usesHighSize = type == Ext4FileType.RegularFile || type == Ext4FileType.Directory &&
        (volume.FeatureIncompat & 0x4000U) != 0;
    if (!usesHighSize && sizeHigh != 0) {
      return rawSource.Observe(Early(
          Ext4MetadataReadStatus.Rejected,
          volume,
          Ext4InodeAllocationState.Allocated,
          Issue(
              Ext4MetadataIssueCode.InvalidInodeSizeHigh,
              inodeOffset,
              fileSizeUpperField,
              groupNumber,
              inodeNumber)));
    }
    // For example, sizeLow 0x10 with sizeHigh 1 on a regular file gives 0x1_0000_0010.
    ulong size = sizeLow |
        (usesHighSize ? (ulong)sizeHigh << 32 : 0);
    uint blocksLow = ReadUInt32(inode, blocksLowerField);
    ushort blocksHigh = ReadUInt16(inode, blocksUpperField);
    // The raw count is 48 bits wide: 32 low bits plus 16 high bits shifted by 32.
    ulong blocksRaw = blocksLow | (ulong)blocksHigh << 32;
    ulong blocksCount;
    try {
      blocksCount = InodeRules.ComputeBlockCount(
          blocksRaw,
          flags,
          volume.FeatureReadOnlyCompatible,
          volume.BlockSize);
    } catch (OverflowException) {
      return rawSource.Observe(Early(
          Ext4MetadataReadStatus.Rejected,
          volume,
          Ext4InodeAllocationState.Allocated,
          Issue(
              Ext4MetadataIssueCode.ArithmeticOverflow,
              inodeOffset,
              blocksLowerField,
              groupNumber,
              inodeNumber)));
    }
    uint fileAclLow = ReadUInt32(inode, fileAclLowerField);
    // The upper 16 bits of the extended-attribute block count only when incompatible bit 0x80 is
    // set; otherwise they are ignored.
    ushort fileAclHigh = (volume.FeatureIncompat &
        0x80U) != 0 ? ReadUInt16(inode, fileAclUpperField) : (ushort)0;
    ulong fileAcl = fileAclLow | (ulong)fileAclHigh << 32;
    // A nonzero block must lie strictly after the first data block and below the volume's block
    // count.
    if (fileAcl != 0 && (fileAcl <= volume.FirstDataBlock ||
        fileAcl >= volume.BlocksCount)) {
      // The upper field is blamed only when its half is nonzero and the low half alone would be
      // valid. With first block 0, 1000 blocks, low 500 and high 1, the issue points at the upper
      // field.
      bool lowerValid = fileAclLow == 0 || fileAclLow > volume.FirstDataBlock &&
          fileAclLow < volume.BlocksCount;
      int field = fileAclHigh != 0 && lowerValid ? fileAclUpperField : fileAclLowerField;
      return rawSource.Observe(Early(
          Ext4MetadataReadStatus.Rejected,
          volume,
          Ext4InodeAllocationState.Allocated,
          Issue(
              Ext4MetadataIssueCode.InvalidFileAclBlock,
              inodeOffset,
              field,
              groupNumber,
              inodeNumber)));
    }

    // All 60 block-map bytes are copied into the record whatever the fork kind.
    byte[] blockMapBytes = inode.AsSpan(blockMapField, blockMapLength).ToArray();
    Ext4InodeForkKind fork;
    if (hasInlineData) {
      fork = Ext4InodeForkKind.InlineData;
    } else if (usesExtents) {
      fork = Ext4InodeForkKind.ExtentTree;
    } else {
      fork = Ext4InodeForkKind.RawBlockMap;
    }

    Ext4InodeForkKind effectiveFork = fork;
    bool effectiveFast = false;
    // A symlink with an extended-attribute block is read as a raw block map and marked. One whose
    // target IsInlineFitting accepts is also read as a raw block map, but unmarked, so no extent
    // root is parsed.
    if (type == Ext4FileType.SymbolicLink) {
      if (fileAcl != 0) {
        effectiveFork = Ext4InodeForkKind.RawBlockMap;
        effectiveFast = true;
      } else if (InodeRules.IsInlineFitting(
          volume,
          size,
          fork,
          blocksCount)) {
        effectiveFork = Ext4InodeForkKind.RawBlockMap;
      }
    }

    Ext4ExtentRoot? extentRoot = null;
    if (effectiveFork == Ext4InodeForkKind.ExtentTree) {
      extentRoot = new Ext4ExtentRoot(
          ReadUInt16(inode, blockMapField + 0),
          ReadUInt16(inode, blockMapField + 2),
          ReadUInt16(inode, blockMapField + 4),
          ReadUInt16(inode, blockMapField + 6),
          ReadUInt32(inode, blockMapField + 8));
      // The root must carry magic 0xF30A, allow 1–4 entries, not exceed that count and have depth
      // at most 5, and a non-leaf root needs at least one entry. For example, maximum 4, 0
      // entries, depth 0 passes.
      bool malformedRoot = extentRoot.Magic != 0xF30A ||
          extentRoot.MaximumEntries is < 1 or > 4 ||
          extentRoot.Entries > extentRoot.MaximumEntries ||
          extentRoot.Depth > 5 ||
          extentRoot.Depth > 0 && extentRoot.Entries == 0;
      if (malformedRoot) {
        return rawSource.Observe(Early(
            Ext4MetadataReadStatus.Rejected,
            volume,
            Ext4InodeAllocationState.Allocated,
            Issue(
                Ext4MetadataIssueCode.InvalidExtentRoot,
                inodeOffset,
                blockMapField,
                groupNumber,
                inodeNumber)));
      }
    }

    // Two 32-bit values are assembled from a 16-bit low half at 2 or 24 and a high half at 120 or
    // 122.
    var record = new Ext4InodeRecord(
        inodeNumber,
        groupNumber,
        inodeInGroup,
        inodeOffset,
        mode,
        type,
        unchecked((uint)(ReadUInt16(inode, 2) |
            ReadUInt16(inode, 120) << 16)),
        unchecked((uint)(ReadUInt16(inode, 24) |
            ReadUInt16(inode, 122) << 16)),
        ReadUInt16(inode, 26),
        size,
        ReadUInt32(inode, 20),
        flags,
        ReadUInt32(inode, generationField),
        blocksRaw,
        extraSize,
        (flags & inodeEncrypted) != 0,
        effectiveFork,
        blockMapBytes,
        extentRoot,
        checksumRequired,
        verifiedChecksum,
        verifiedChecksum
            ? Ext4MetadataIntegrityLevel.MetadataChecksumVerified
            : descriptor.IntegrityLevel);
    // The extended-attribute block and the symlink mark are applied after construction rather than
    // through the constructor.
    record.SetExtendedFlags(fileAcl);
    record.SetMarked(effectiveFast);

    return rawSource.Observe(new Ext4InodeReadResult(
        Ext4MetadataReadStatus.Success,
        volume,
        descriptor,
        Ext4InodeAllocationState.Allocated,
        record,
        Array.Empty<Ext4MetadataIssue>()));
  }

  /// <summary>
  /// Wraps a single issue for the overload below.
  /// </summary>
  private static Ext4InodeReadResult Early(
      Ext4MetadataReadStatus status,
      Ext4VolumeDescriptor? volume,
      Ext4InodeAllocationState allocation,
      Ext4MetadataIssue issue) =>
      Early(status, volume, allocation, [issue]);

  /// <summary>
  /// Early results never carry a descriptor or a record.
  /// </summary>
  private static Ext4InodeReadResult Early(
      Ext4MetadataReadStatus status,
      Ext4VolumeDescriptor? volume,
      Ext4InodeAllocationState allocation,
      System.Collections.Generic.IEnumerable<Ext4MetadataIssue> issues) =>
      new(status, volume, null, allocation, null, issues);

  /// <summary>
  /// Copies the issues, filling the group only where missing and always overwriting the inode
  /// number.
  /// </summary>
  private static System.Collections.Generic.IReadOnlyList<Ext4MetadataIssue> RemapDescriptorIssues(
      System.Collections.Generic.IReadOnlyList<Ext4MetadataIssue> issues,
      uint group,
      uint inode) {
    var local = new Ext4MetadataIssue[issues.Count];
    for (int i = 0; i < local.Length; i++) {
      Ext4MetadataIssue issue = issues[i];
      local[i] = issue with {
        GroupNumber = issue.GroupNumber ?? group,
        InodeNumber = inode,
      };
    }
    return local;
  }

  /// <summary>
  /// Returns null instead of dividing when there is no volume, no inodes per group, or inode zero.
  /// </summary>
  private static uint? GroupNumber(Ext4VolumeDescriptor? volume, uint inode) {
    if (volume is null || volume.InodesPerGroup == 0 || inode == 0) {
      return null;
    }
    return (inode - 1U) / volume.InodesPerGroup;
  }

  /// <summary>
  /// The offset is relative to where the group descriptor was read.
  /// </summary>
  private static Ext4MetadataIssue Issue(
      Ext4MetadataIssueCode code,
      Ext4GroupDescriptor descriptor,
      int relativeOffset,
      uint inode) => new(
      code,
      checked(descriptor.SourceOffset + relativeOffset),
      descriptor.GroupNumber,
      inode);

  private static Ext4MetadataIssue Issue(
      Ext4MetadataIssueCode code,
      long offset,
      int relativeOffset,
      uint group,
      uint inode) => new(
      code,
      checked(offset + relativeOffset),
      GroupNumber: group,
      InodeNumber: inode);

  /// <summary>
  /// The top four mode bits select the type; unlisted values map to Unknown.
  /// </summary>
  private static Ext4FileType FileType(ushort mode) =>
      (mode & 0xF000) switch {
        0x1000 => Ext4FileType.Fifo,
        0x2000 => Ext4FileType.CharacterDevice,
        0x4000 => Ext4FileType.Directory,
        0x6000 => Ext4FileType.BlockDevice,
        0x8000 => Ext4FileType.RegularFile,
        0xA000 => Ext4FileType.SymbolicLink,
        0xC000 => Ext4FileType.Socket,
        _ => Ext4FileType.Unknown,
      };

  private static ushort ReadUInt16(ReadOnlySpan<byte> span, int offset) =>
      System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(
          span.Slice(offset, 2));

  private static uint ReadUInt32(ReadOnlySpan<byte> span, int offset) =>
      System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(
          span.Slice(offset, 4));

  /// <summary>
  /// The first probe issue with an offset wins; otherwise the requested offset is used, clamped to
  /// 0.
  /// </summary>
  private static long ProbeOffset(Ext4ProbeResult probe, long requestedOffset) {
    foreach (Ext4ProbeIssue issue in probe.Issues) {
      if (issue.Offset is long offset) {
        return offset;
      }
    }
    return requestedOffset < 0 ? 0 : requestedOffset;
  }

  /// <summary>
  /// Cancellation is checked on both sides of VerifyUnchanged, so a cancel during verification
  /// still throws.
  /// </summary>
  private static T Finish<T>(
      IRandomAccessImageSource source,
      CancellationToken cancellationToken,
      T value) {
    cancellationToken.ThrowIfCancellationRequested();
    source.VerifyUnchanged();
    cancellationToken.ThrowIfCancellationRequested();
    return value;
  }
}

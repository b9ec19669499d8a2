/*
 * Immutable records hold parsed NTFS record data: the context for parsing, data runs mapping
 * virtual clusters to logical clusters, and attribute metadata with sizes, flags and resident
 * bytes.
 */
using System.Collections.Generic;

namespace WeChatDecrypt.Recovery.Core.DiskImages.Ntfs;

public sealed record NtfsRecordParseContext(
    NtfsBootSector Boot,
    uint? ExpectedRecordNumber = null);

public sealed record NtfsDataRun(
    long StartVcn,
    long ClusterCount,
    long? Lcn,
    bool IsSparse);

public sealed record NtfsAttributeMetadata(
    uint Type,
    string? Name,
    ushort Instance,
    ushort Flags,
    bool IsNonResident,
    byte CompressionUnit,
    byte ResidentFlags,
    byte[]? ResidentValue,
    long? AllocatedSize,
    long? DataSize,
    long? ValidDataLength,
    long? TotalAllocated,
    long LowestVcn,
    long HighestVcn,
    IReadOnlyList<NtfsDataRun> Runs)
{
    public int AttributeOffsetInRecord { get; init; }
    public int? ResidentValueOffsetInRecord { get; init; }

    /// <summary>
    /// Any set bit in the low byte of Flags marks the attribute compressed, while the encrypted and
    /// sparse checks each test a single high bit.
    /// </summary>
    public bool IsCompressed => (Flags & 0x00FF) != 0;
    public bool IsEncrypted => (Flags & 0x4000) != 0;
    public bool IsSparse => (Flags & 0x8000) != 0;
}

/*
 * The values a partition or NTFS layout probe hands on: one detected partition, one NTFS volume,
 * one layout issue, and the options of the layout probe.
 */
using System;
using WeChatDecrypt.Recovery.Core.DiskImages.Ntfs;

namespace WeChatDecrypt.Recovery.Core.DiskImages;

/// <summary>A partition found by the universal probe, numbered in offset order.</summary>
public sealed record DetectedPartition(
    int Index,
    long PartitionOffset,
    long PartitionLength,
    DetectedFileSystem FileSystem,
    string Scheme,
    string? Name);

/// <summary>An NTFS volume located by the layout probe, with its parsed boot sector.</summary>
public sealed record NtfsVolumeDescriptor(
    DiskLayoutKind Location,
    long PartitionOffset,
    long PartitionLength,
    int LogicalSectorSize,
    int EntryIndex,
    byte? MbrPartitionType,
    Guid? GptPartitionTypeGuid,
    Guid? GptUniquePartitionGuid,
    NtfsBootSector Boot);

/// <summary>One problem the layout probe met, at an image offset and partition entry when known.</summary>
public sealed record DiskLayoutIssue(DiskLayoutIssueCode Code, long? Offset, int? EntryIndex);

/// <summary>
/// An explicit partition offset skips the partition tables; the GPT entry array is read only up to
/// the given number of bytes.
/// </summary>
public sealed record DiskLayoutProbeOptions(long? ExplicitPartitionOffset, long MaxGptEntryArrayBytes);

/*
 * Holds the outcome of one disk image scan: the found files, whether the scan finished,
 * per-file-system scan results, partition details and carved byte ranges. Only code in the same
 * assembly can build it, and its properties are read-only, so callers read Items and call
 * GetSelection to collect file Ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Carving;
using WeChatDecrypt.Recovery.Core.Models;

namespace WeChatDecrypt.Recovery.Core.Recovery;

public sealed class DiskPhotoScanSession
{
    /// <summary>
    /// Only the file system, source, items and completion flag are required; the rest default to
    /// null, false or zero.
    /// </summary>
    internal DiskPhotoScanSession(
        DiskPhotoFileSystemKind fileSystem,
        WeChatDecrypt.Recovery.Core.DiskImages.ImageSourceIdentity source,
        IReadOnlyList<DiskPhotoCandidateItem> items,
        bool isComplete,
        DiskImageRecoveryReport? report = null,
        Ext4MediaScanResult? ext4 = null,
        WeChatDecrypt.Recovery.Core.DiskImages.Fat.FatMediaScanResult? fat = null,
        bool isRawVolume = false,
        long partitionOffset = 0,
        IReadOnlyList<WeChatDecrypt.Recovery.Core.DiskImages.DetectedPartition>? detectedPartitions = null,
        IReadOnlyList<CarvedLocation>? universalCarvedLocations = null)
    {
        FileSystem = fileSystem;
        SourceIdentity = source;
        Items = items;
        IsComplete = isComplete;
        RecoveryReport = report;
        Ext4Scan = ext4;
        FatScan = fat;
        IsRawVolume = isRawVolume;
        PartitionOffset = partitionOffset;
        // Null lists become empty arrays, so DetectedPartitions and CarvedLocations are never null
        // while RecoveryReport, Ext4Scan and FatScan may be.
        DetectedPartitions = detectedPartitions ?? Array.Empty<WeChatDecrypt.Recovery.Core.DiskImages.DetectedPartition>();
        CarvedLocations = universalCarvedLocations ?? Array.Empty<CarvedLocation>();
    }

    public DiskPhotoFileSystemKind FileSystem { get; }

    public IReadOnlyList<DiskPhotoCandidateItem> Items { get; }

    public bool IsComplete { get; }

    internal WeChatDecrypt.Recovery.Core.DiskImages.ImageSourceIdentity SourceIdentity { get; }

    internal DiskImageRecoveryReport? RecoveryReport { get; }

    internal Ext4MediaScanResult? Ext4Scan { get; }

    internal WeChatDecrypt.Recovery.Core.DiskImages.Fat.FatMediaScanResult? FatScan { get; }

    public bool IsRawVolume { get; }

    public long PartitionOffset { get; }

    public IReadOnlyList<WeChatDecrypt.Recovery.Core.DiskImages.DetectedPartition> DetectedPartitions { get; }

    internal IReadOnlyList<CarvedLocation> CarvedLocations { get; }

    public IReadOnlyList<string> GetSelection(bool onlyDeleted)
    {
        // With onlyDeleted false every Id is kept in Items order; with true only deleted ones are,
        // so three items with one deleted yield one Id, in a new array.
        return Items.Where(item => !onlyDeleted || item.IsDeleted).Select(item => item.Id).ToArray();
    }
}

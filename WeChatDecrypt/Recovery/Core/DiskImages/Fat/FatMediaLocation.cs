/*
 * Holds what a FAT media scan produces and accepts: each found item with its physical segments,
 * the volume kind and geometry, a completion flag, and the options that bound the scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace WeChatDecrypt.Recovery.Core.DiskImages.Fat;
public sealed record FatMediaLocation(FatMediaItem Item, IReadOnlyList<FatPhysicalSegment> Segments);
public sealed class FatMediaScanResult
{
    private readonly IReadOnlyList<FatMediaLocation> items;
    /// <summary>
    /// Locations is wrapped rather than copied, so later changes to that list show through
    /// GetLocations. Items is an array built here, one item per location in the same order, so it
    /// does not change.
    /// </summary>
    internal FatMediaScanResult(FatVolumeKind Kind, FatGeometry Geometry, List<FatMediaLocation> Locations, bool IsComplete) { this.Kind = Kind; this.Geometry = Geometry; this.items = Locations.AsReadOnly(); this.Items = Array.AsReadOnly(Locations.Select(x => x.Item).ToArray()); this.IsComplete = IsComplete; }
    internal IReadOnlyList<FatMediaLocation> GetLocations() => items;
    public FatVolumeKind Kind { get; }
    public FatGeometry Geometry { get; }
    public IReadOnlyList<FatMediaItem> Items { get; }
    public bool IsComplete { get; }
}
/// <summary>
/// Byte limits: 256L * 1024 * 1024 is 256 MiB per file, and carved files get 32 MiB.
/// </summary>
public sealed record FatMediaScanOptions(
    long PartitionOffset = 0,
    int MaxDirectories = 4096,
    int MaxEntries = 200000,
    int MaxFiles = 65536,
    long MaximumFileBytes = 256L * 1024 * 1024,
    long MaximumCarvedFileBytes = 32L * 1024 * 1024,
    long MaximumScannedBytes = long.MaxValue,
    int MaximumCandidates = 10000,
    bool ScanUnallocatedCarving = true)
{ public bool IncludeAllFileTypes { get; init; } public IProgress<WeChatDecrypt.Recovery.Core.Recovery.Universal.UniversalCarveProgress>? Progress { get; init; } }

namespace WeChatDecrypt.Recovery.Core.DiskImages.Fat;

/// <summary>
/// Validated geometry of one physical FAT offset.
/// </summary>
public sealed record FatGeometry {
    /// <summary>
    /// Detected FAT type.
    /// </summary>
    public required FatVolumeKind Kind { get; init; }

    /// <summary>
    /// Absolute image byte offset of the partition boot sector.
    /// </summary>
    public required long PartitionOffset { get; init; }

    /// <summary>
    /// Declared partition length.
    /// </summary>
    public required long PartitionLength { get; init; }

    /// <summary>
    /// Logical sector size.
    /// </summary>
    public required int BytesPerSector { get; init; }

    /// <summary>
    /// Cluster size in sectors.
    /// </summary>
    public required int SectorsPerCluster { get; init; }

    /// <summary>
    /// Absolute FAT table offset.
    /// </summary>
    public required long FatOffset { get; init; }

    /// <summary>
    /// FAT table length in bytes.
    /// </summary>
    public required long FatLengthBytes { get; init; }

    /// <summary>
    /// FAT table copy count.
    /// </summary>
    public required int FatCount { get; init; }

    /// <summary>
    /// Absolute cluster-heap offset.
    /// </summary>
    public required long ClusterHeapOffset { get; init; }

    /// <summary>
    /// Usable data cluster count.
    /// </summary>
    public required long ClusterCount { get; init; }

    /// <summary>
    /// First root directory cluster.
    /// </summary>
    public required long RootDirectoryCluster { get; init; }

    /// <summary>
    /// Whether exFAT chainless metadata can be interpreted.
    /// </summary>
    public required bool SupportsNoFatChain { get; init; }

    /// <summary>
    /// Cluster size in bytes.
    /// </summary>
    public int BytesPerCluster => checked(BytesPerSector * SectorsPerCluster);

    /// <summary>
    /// Largest valid cluster address.
    /// </summary>
    public long MaxCluster => ClusterCount + 1;

    /// <summary>
    /// Absolute data area end.
    /// </summary>
    public long DataEnd => ClusterHeapOffset + (ClusterCount * BytesPerCluster);

    /// <summary>
    /// Returns whether a cluster index is within the usable range.
    /// </summary>
    public bool IsValidCluster(long cluster)
        => cluster >= 2 && cluster <= MaxCluster;

    /// <summary>
    /// Converts a cluster index to an absolute image offset.
    /// </summary>
    public long ClusterToOffset(long cluster)
        => ClusterHeapOffset + ((cluster - 2) * BytesPerCluster);
}

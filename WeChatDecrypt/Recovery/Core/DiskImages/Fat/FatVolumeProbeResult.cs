namespace WeChatDecrypt.Recovery.Core.DiskImages.Fat;

/// <summary>
/// FAT boot validation result for a physical partition offset.
/// </summary>
public sealed record FatVolumeProbeResult(
    FatVolumeProbeStatus Status,
    FatGeometry? Volume,
    FatVolumeProbeIssue Issue,
    long? IssueOffset = null) {
    /// <summary>
    /// Creates successful result.
    /// </summary>
    internal static FatVolumeProbeResult CreateSuccess(FatGeometry geometry)
        => new(FatVolumeProbeStatus.Success, geometry, FatVolumeProbeIssue.None);

    /// <summary>
    /// Creates not-found result.
    /// </summary>
    internal static FatVolumeProbeResult CreateNotFound()
        => new(FatVolumeProbeStatus.NotFound, null, FatVolumeProbeIssue.InvalidSignature);

    /// <summary>
    /// Creates rejected result.
    /// </summary>
    internal static FatVolumeProbeResult CreateRejected(FatVolumeProbeIssue issue, long? offset = null)
        => new(FatVolumeProbeStatus.Rejected, null, issue, offset);
}

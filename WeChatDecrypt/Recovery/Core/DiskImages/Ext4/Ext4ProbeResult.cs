/*
 * Holds an ext4 probe's outcome: status, optional volume and issues.
 */
namespace WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

public sealed record Ext4ProbeResult(
    Ext4ProbeStatus Status,
    Ext4VolumeDescriptor? Volume,
    IReadOnlyList<Ext4ProbeIssue> Issues);

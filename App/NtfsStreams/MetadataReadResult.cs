/*
 * Holds the outcome of an inode metadata read: its status, the inode's allocation state and an
 * optional issue, all fixed at construction.
 */
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

namespace App.NtfsStreams;

internal sealed class MetadataReadResult
{
    private readonly Ext4MetadataReadStatus _status;
    private readonly Ext4InodeAllocationState _allocationState;
    /// <summary>
    /// Stored as given, without any check against the status.
    /// </summary>
    private readonly Ext4MetadataIssue? _issue;

    internal MetadataReadResult(
        Ext4MetadataReadStatus status,
        Ext4InodeAllocationState allocationState,
        Ext4MetadataIssue? issue)
    {
        _status = status;
        _allocationState = allocationState;
        _issue = issue;
    }

    internal Ext4MetadataReadStatus GetStatus() => _status;

    internal Ext4InodeAllocationState GetAllocationState() => _allocationState;

    internal Ext4MetadataIssue? GetMetadataIssue() => _issue;
}

/*
 * Exposes a directory read as a public, immutable result by copying every value out of an internal
 * DirectoryReadSnapshot when it is constructed. All consistency checks run when the snapshot is
 * built, so this class only projects what the snapshot already settled. The extent-tree result is
 * taken from the snapshot's read session, not from its prior directory outcome.
 */
namespace WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

using global::App.NtfsStreams;
using global::Acquisition;
using global::Ext4Storage;

/// <summary>
/// Result of the cumulative ext4 directory block reading stage.
/// </summary>
public sealed class Ext4DirectoryReadResult {
    /// <summary>
    /// Initializes a strictly verified read result for construction by this assembly.
    /// </summary>
    /// <param name="result">Directory operation accepted by the canonical core.</param>
    internal Ext4DirectoryReadResult(DirectoryReadSnapshot result) {
        // A null snapshot is rejected before any getter runs. Each property is read once here, and
        // no reference to the snapshot is kept afterwards.
        ArgumentNullException.ThrowIfNull(result, "result");
        Status = result.GetStatus();
        DirectoryInodeNumber = result.GetInodeNumber();
        ParentInodeNumber = result.GetParentInodeNumber();
        // This comes through GetPayload, which returns the read session. It therefore reports the
        // descriptor-level stage even when Status is Pending or Rejected and Entries is empty.
        ExtentTreeReadResult = result.GetPayload().ExtentTreeResult;
        Entries = result.GetEntries();
        Issues = result.GetIssues();
        Metrics = result.GetMetrics();
    }
    /// <summary>
    /// Gets the three-state projection of the directory operation's coherent result.
    /// </summary>
    public Ext4MetadataReadStatus Status { get; }
    /// <summary>
    /// Gets the expected directory inode.
    /// </summary>
    public uint DirectoryInodeNumber { get; }
    /// <summary>
    /// Gets the parent inode stored by the first ext4 directory block's pseudo “..” record.
    /// </summary>
    public uint? ParentInodeNumber { get; }
    /// <summary>
    /// Gets the exact extent-descriptor stage selected by the composed directory operation.
    /// </summary>
    public Ext4ExtentTreeReadResult ExtentTreeReadResult { get; }
    /// <summary>
    /// Gets valid non-pseudo directory entries from verified data blocks in block order.
    /// </summary>
    public IReadOnlyList<Ext4DirectoryEntry> Entries { get; }
    /// <summary>
    /// Gets structured directory issues in deterministic discovery order.
    /// </summary>
    public IReadOnlyList<Ext4DirectoryIssue> Issues { get; }
    /// <summary>
    /// Gets deterministic directory traversal metrics.
    /// </summary>
    public Ext4DirectoryReadMetrics Metrics { get; }
}

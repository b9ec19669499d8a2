/*
 * Freezes a finished directory scan into a read-only view for callers that walk directories. The
 * constructor checks that the scan's completeness matches requireDotEntries, copies the entries,
 * and derives read metrics and an integrity level. The getters only return those stored values,
 * and the IExt4InodeView members forward to them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Acquisition;
using App.NtfsStreams;
using Ext4Storage;
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

namespace Ext4Directories;

internal sealed class DirectoryReadResult : IExt4InodeView
{
    private readonly InodeReadHandle _handle;
    private readonly Ext4InodeRecord _inodeRecord;
    private readonly bool _metadataChecksumValidated;
    private readonly uint? _dotDotInodeNumber;
    private readonly IReadOnlyList<Ext4DirectoryEntry> _entries;
    private readonly Ext4DirectoryReadMetrics _metrics;

    private DirectoryReadResult(
        DirectoryScanAccumulator scan,
        bool requireDotEntries)
    {
        ArgumentNullException.ThrowIfNull(scan);

        // A scan counts as complete when BlocksRead equals the inode size and the scan reports
        // completion, a final block and a final value.
        var isComplete = scan.BlocksRead == scan.InodeRecord.Size &&
                         scan.IsComplete &&
                         scan.HasFinalBlock &&
                         scan.FinalValue.HasValue;
        // requireDotEntries must match completeness both ways: a complete scan needs true and an
        // incomplete one needs false, otherwise the constructor throws.
        if (requireDotEntries && !isComplete)
        {
            throw new ArgumentException(
                "A required-dot directory result must expose in-block dot metadata.",
                nameof(scan));
        }

        if (!requireDotEntries && isComplete)
        {
            throw new ArgumentException(
                "An unrequired-dot directory result must not expose required-dot metadata.",
                nameof(scan));
        }

        _handle = scan.Context;
        _inodeRecord = scan.InodeRecord;
        // HasInode returns this flag, which is simply the requireDotEntries argument.
        _metadataChecksumValidated = requireDotEntries;
        _dotDotInodeNumber = scan.FinalValue;
        // Entries are copied into a new list before wrapping, so later changes to scan.Entries do
        // not show through.
        _entries = new ReadOnlyCollection<Ext4DirectoryEntry>(new List<Ext4DirectoryEntry>(scan.Entries));
        // Validated needs at least one record and FileCount equal to RecordCount. Zero records, or
        // 5 files out of 6 records, give PartiallyVerified.
        var integrity = scan.RecordCount > 0 &&
                        scan.FileCount == scan.RecordCount
            ? Ext4MetadataIntegrityLevel.Validated
            : Ext4MetadataIntegrityLevel.PartiallyVerified;
        _metrics = new Ext4DirectoryReadMetrics(
            scan.RecordCount,
            scan.BytesRead,
            scan.EntryTotal,
            scan.EntryCount,
            scan.NameByteTotal,
            scan.FileCount,
            integrity);
    }

    internal static DirectoryReadResult Create(
        DirectoryScanAccumulator scan,
        bool requireDotEntries)
    {
        return new DirectoryReadResult(scan, requireDotEntries);
    }

    internal InodeReadHandle GetHandle() => _handle;

    internal Ext4InodeRecord GetInode() => _inodeRecord;

    internal bool HasInode() => _metadataChecksumValidated;

    internal uint? GetParentInode() => _dotDotInodeNumber;

    internal IReadOnlyList<Ext4DirectoryEntry> GetEntries() => _entries;

    internal Ext4DirectoryReadMetrics GetReadMetrics() => _metrics;

    InodeReadHandle IExt4InodeView.GetHandle() => GetHandle();

    Ext4InodeRecord IExt4InodeView.GetInode() => GetInode();

    bool IExt4InodeView.HasInode() => HasInode();

    uint? IExt4InodeView.GetParentInode() => GetParentInode();

    IReadOnlyList<Ext4DirectoryEntry> IExt4InodeView.GetEntries() => GetEntries();

    Ext4DirectoryReadMetrics IExt4InodeView.GetReadMetrics() => GetReadMetrics();

    /// <summary>
    /// Binding succeeds only for the very handle object this result holds, and only while that
    /// handle still matches its own inode number and read session.
    /// </summary>
    bool IExt4InodeView.BindHandle(InodeReadHandle handle) =>
        ReferenceEquals(GetHandle(), handle) &&
        handle.Matches(handle.GetInodeNumber(), handle.GetReadSession());
}

/*
 * Holds the hooks and limits for moving a backup directory tree, putting a default in place of
 * each one the caller leaves null and checking the reserve once, at construction. The plan never
 * changes after that: each hook sits in a readonly field and is handed back unchanged through a
 * matching property. Progress reporting, child checkpoint cleanup and both tree allocation hooks
 * have no default, so they stay null when omitted and consumers must check them before calling.
 */
using System.IO;

using Platform;

namespace Backup;

internal sealed class TreeMigrationPlan
{
    private readonly IBufferFiller _fileSystem;
    private readonly System.Func<string, long> _availableSpaceProbe;
    private readonly System.Action<SlotIndex> _progressReporter;
    private readonly IFileIo _repository;
    private readonly System.Action<string, string> _directoryMover;
    private readonly System.Action<string> _childCheckpointCleaner;
    /// <summary>
    /// Null means no reserve was given; when it is set, it is never negative, because the
    /// constructor rejects that before storing it.
    /// </summary>
    private readonly System.Nullable<long> _reservedBytes;
    private readonly System.Action<string, long> _treeAllocationCheckpoint;
    private readonly System.Func<string, int, long, System.Array> _treeAllocationFactory;

    internal TreeMigrationPlan(
        IBufferFiller fileSystem = null,
        System.Func<string, long> availableFreeSpace = null,
        System.Action<SlotIndex> progressReporter = null,
        IFileIo repository = null,
        System.Action<string, string> directoryMove = null,
        System.Action<string> cleanupChildCheckpoint = null,
        System.Nullable<long> reservedBytes = default,
        System.Action<string, long> expectedTreeAllocationCheckpoint = null,
        System.Func<string, int, long, System.Array> expectedTreeAllocationFactory = null)
    {
        _fileSystem = fileSystem ?? SystemRandomSource.Shared;
        // Without a probe, free space comes from NativeFreeSpace, which queries the volume at the
        // path's root.
        _availableSpaceProbe = availableFreeSpace ?? NativeFreeSpace;
        _progressReporter = progressReporter;
        _repository = repository ?? FileStreamAccessor.GetInstance();
        // Because the default is Directory.Move, a replacement must take the source first and the
        // destination second.
        _directoryMover = directoryMove ?? System.IO.Directory.Move;
        _childCheckpointCleaner = cleanupChildCheckpoint;
        // The lifted comparison is false for null, so an absent reserve passes: -1 throws, while
        // null and 0 are both stored as given.
        if (reservedBytes < 0)
        {
            throw new System.ArgumentOutOfRangeException(nameof(reservedBytes));
        }
        _reservedBytes = reservedBytes;
        _treeAllocationCheckpoint = expectedTreeAllocationCheckpoint;
        _treeAllocationFactory = expectedTreeAllocationFactory;
    }

    internal IBufferFiller FileSystem => _fileSystem;

    internal System.Func<string, long> AvailableSpaceProbe => _availableSpaceProbe;

    internal System.Action<SlotIndex> ProgressReporter => _progressReporter;

    internal IFileIo Repository => _repository;

    internal System.Action<string, string> DirectoryMover => _directoryMover;

    internal System.Action<string> ChildCheckpointCleaner => _childCheckpointCleaner;

    internal System.Nullable<long> ReservedBytes => _reservedBytes;

    internal System.Action<string, long> TreeAllocationCheckpoint => _treeAllocationCheckpoint;

    internal System.Func<string, int, long, System.Array> TreeAllocationFactory => _treeAllocationFactory;

    /// <summary>Default free-space query: the free bytes the volume holding the path reports.</summary>
    private static long NativeFreeSpace(string path)
    {
        // GetPathRoot returns null for a null path, and that case surfaces as an IOException
        // rather than reaching DriveInfo.
        var root = System.IO.Path.GetPathRoot(path)
                   ?? throw new System.IO.IOException("Could not resolve the populate volume root.");
        // AvailableFreeSpace is the space open to the current user, which quotas can make smaller
        // than the volume's total free space.
        return new System.IO.DriveInfo(root).AvailableFreeSpace;
    }
}

/// <summary>
/// All ten fields are strings, including Mode and the four timestamps, so record equality compares
/// them as ordinal text.
/// </summary>
internal sealed record FileEntry(
    string Path,
    string Name,
    string Owner,
    string Group,
    string Mode,
    string Created,
    string Modified,
    string Accessed,
    string Changed,
    string Target)
{
    internal string GetPath() => Path;
    internal string GetName() => Name;
    internal string GetOwner() => Owner;
    internal string GetGroup() => Group;
    internal string GetMode() => Mode;
    internal string GetCreated() => Created;
    internal string GetModified() => Modified;
    internal string GetAccessed() => Accessed;
    internal string GetChanged() => Changed;
    internal string GetTarget() => Target;
}

internal sealed record Snapshot(
    long Length,
    string Path,
    string Label,
    bool IsComplete,
    long Timestamp,
    string Sha256,
    FileIdentity Metadata);

/// <summary>
/// This has the same fields as Snapshot without Metadata, yet the two record types never compare
/// equal, even when their shared values match.
/// </summary>
internal sealed record SnapshotSummary(
    long Length,
    string Path,
    string Label,
    bool IsComplete,
    long Timestamp,
    string Sha256);

/// <summary>
/// Exception keeps reference equality, so two outcomes carrying different exception instances
/// compare unequal even with the same message.
/// </summary>
internal sealed record Outcome(
    bool Succeeded,
    System.Exception Error)
{
    internal bool GetSucceeded() => Succeeded;
    internal System.Exception GetError() => Error;
}

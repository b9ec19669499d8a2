/*
 * Records describe a device's supported acquisition methods and a database copy whose files are
 * tagged by kind; HasAny and the presence flags query those lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WeChatDecrypt.Recovery.Core.Acquisition;
public sealed record AcquisitionReport(
    string DeviceId,
    string DeviceModel,
    string AndroidVersion,
    DateTimeOffset CheckedAt,
    IReadOnlyList<AcquisitionCapability> Capabilities)
{
    public bool HasAny(params AcquisitionLevel[] levels)
    {
        foreach (var capability in Capabilities)
        {
            // A capability counts only when Available is true and its Level is among the requested
            // levels; with no levels passed, HasAny returns false.
            if (capability.Available && Array.IndexOf(levels, capability.Level) >= 0) return true;
        }
        return false;
    }
}
public sealed record DatabaseSnapshotFile(string Kind, string SourcePath, string SnapshotPath, long SizeBytes, string Sha256);
public sealed record ConsistentDatabaseSnapshotResult(
    string SourceDatabasePath,
    string SnapshotDatabasePath,
    string SnapshotWalPath,
    string SnapshotShmPath,
    int Attempts,
    IReadOnlyList<DatabaseSnapshotFile> Files)
{
    /// <summary>
    /// Kind matching is exact and case-sensitive, so a file tagged "Database" would not count.
    /// </summary>
    public bool MainDatabasePresent => Files.Any(d => d.Kind == "database");
    public bool WalPresent => Files.Any(d => d.Kind == "wal");
    public bool ShmPresent => Files.Any(d => d.Kind == "shm");
}

/*
 * Immutable records for photo recovery: one per photo asset, and a scan report that bundles
 * assets, counts, failure state and diagnostics.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace WeChatDecrypt.Recovery.Core.PersonalData;

public sealed record IosPhotoAssetItem(
    long AssetId,
    string FileName,
    string Directory,
    string RelativePath,
    long CreatedUnixSeconds,
    long? TrashedUnixSeconds,
    bool IsTrashed,
    bool IsHidden,
    bool IsDeleted,
    string RecoverySource);

public sealed record IosPhotosReport(
    string DatabasePath,
    string TableName,
    bool Succeeded,
    string FailureReason,
    int TotalCount,
    int ActiveCount,
    int RecentlyDeletedCount,
    int HiddenCount,
    IReadOnlyList<IosPhotoAssetItem> Assets,
    IReadOnlyList<string> Diagnostics)
{
    /// <summary>
    /// Snapshots the caller's sequence into a new array behind a read-only wrapper, so later
    /// changes to that list don't reach the report.
    /// </summary>
    public IReadOnlyList<IosPhotoAssetItem> Assets { get; } = Array.AsReadOnly(Assets.ToArray());

    /// <summary>
    /// Same snapshot as Assets, for the diagnostic messages.
    /// </summary>
    public IReadOnlyList<string> Diagnostics { get; } = Array.AsReadOnly(Diagnostics.ToArray());
}

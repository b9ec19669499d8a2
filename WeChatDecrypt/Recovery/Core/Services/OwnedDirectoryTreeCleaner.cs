/*
 * Removes a recovery work folder that this program created: only a direct child of a known root,
 * only when the folder and its ownership marker still have the identities recorded at creation,
 * and only within an entry, byte and time budget.
 */
using Caching;
using Microsoft.Win32.SafeHandles;

namespace WeChatDecrypt.Recovery.Core.Services;

public enum OwnedDirectoryCleanupStatus
{
    Deleted = 0,
    AlreadyAbsent = 1,
    NotOwned = 2,
    BudgetExhausted = 3,
    Cancelled = 4,
    Failed = 5
}

public sealed record OwnedDirectoryCleanupBudget(int MaximumEntries, long MaximumBytes, TimeSpan MaximumDuration);

public sealed record OwnedDirectoryCleanupResult(OwnedDirectoryCleanupStatus Status, int InspectedEntries, long InspectedBytes);

public interface IOwnedDirectoryTreeCleaner
{
}

/// <summary>
/// A cleaner that checks the folder against the identities recorded when it was made.
/// </summary>
public interface IIdentityBoundOwnedDirectoryTreeCleaner : IOwnedDirectoryTreeCleaner
{
    Task<OwnedDirectoryCleanupResult> DeleteDirectChildAsync(
        string rootPath,
        string childPath,
        OwnedDirectoryIdentityBinding binding,
        OwnedDirectoryCleanupBudget budget,
        CancellationToken cancellationToken);
}

public sealed class OwnedDirectoryTreeCleaner : IIdentityBoundOwnedDirectoryTreeCleaner
{
    public Task<OwnedDirectoryCleanupResult> DeleteDirectChildAsync(
        string rootPath,
        string childPath,
        OwnedDirectoryIdentityBinding binding,
        OwnedDirectoryCleanupBudget budget,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(binding);
        ArgumentNullException.ThrowIfNull(budget);
        return Task.Run(() => DeleteDirectChild(rootPath, childPath, binding, budget, cancellationToken), CancellationToken.None);
    }

    private static OwnedDirectoryCleanupResult DeleteDirectChild(
        string rootPath,
        string childPath,
        OwnedDirectoryIdentityBinding binding,
        OwnedDirectoryCleanupBudget budget,
        CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return new OwnedDirectoryCleanupResult(OwnedDirectoryCleanupStatus.Cancelled, 0, 0);
        }
        if (!OpenedFile.TryCanonicalDirectory(rootPath, out string root)
            || !OpenedFile.TryCanonicalDirectory(childPath, out string child)
            || !string.Equals(Path.GetDirectoryName(child), root, StringComparison.OrdinalIgnoreCase))
        {
            return new OwnedDirectoryCleanupResult(OwnedDirectoryCleanupStatus.NotOwned, 0, 0);
        }
        var info = new DirectoryInfo(child);
        if (!info.Exists)
        {
            return new OwnedDirectoryCleanupResult(OwnedDirectoryCleanupStatus.AlreadyAbsent, 0, 0);
        }
        if (info.LinkTarget is not null || !IsBoundTo(child, binding))
        {
            return new OwnedDirectoryCleanupResult(OwnedDirectoryCleanupStatus.NotOwned, 0, 0);
        }

        // The whole tree is counted before anything is deleted, so a tree over budget stays whole.
        DateTime deadline = DateTime.UtcNow + budget.MaximumDuration;
        var entries = new List<FileSystemInfo>();
        long bytes = 0;
        var pending = new Stack<DirectoryInfo>();
        pending.Push(info);
        while (pending.Count > 0)
        {
            if (cancellationToken.IsCancellationRequested || DateTime.UtcNow > deadline)
            {
                return new OwnedDirectoryCleanupResult(OwnedDirectoryCleanupStatus.Cancelled, entries.Count, bytes);
            }
            foreach (FileSystemInfo entry in pending.Pop().EnumerateFileSystemInfos())
            {
                entries.Add(entry);
                if (entry is FileInfo file)
                {
                    bytes += file.Length;
                }
                else if (entry.LinkTarget is null && entry is DirectoryInfo directory)
                {
                    pending.Push(directory);
                }
                if (entries.Count > budget.MaximumEntries || bytes > budget.MaximumBytes)
                {
                    return new OwnedDirectoryCleanupResult(OwnedDirectoryCleanupStatus.BudgetExhausted, entries.Count, bytes);
                }
            }
        }

        try
        {
            // Deepest first; a link is removed itself, never what it points to.
            for (int index = entries.Count - 1; index >= 0; index--)
            {
                FileSystemInfo entry = entries[index];
                if (entry is DirectoryInfo directory)
                {
                    directory.Delete(recursive: false);
                }
                else
                {
                    entry.Attributes = FileAttributes.Normal;
                    entry.Delete();
                }
            }
            info.Delete(recursive: false);
            return new OwnedDirectoryCleanupResult(OwnedDirectoryCleanupStatus.Deleted, entries.Count, bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new OwnedDirectoryCleanupResult(OwnedDirectoryCleanupStatus.Failed, entries.Count, bytes);
        }
    }

    /// <summary>
    /// The folder must have the recorded identity and hold a file with the marker's identity. File
    /// identities are read through Windows handles; elsewhere ownership cannot be shown.
    /// </summary>
    private static bool IsBoundTo(string child, OwnedDirectoryIdentityBinding binding)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }
        try
        {
            using SecureDirectory directory = SecureDirectory.OpenDirectory(child);
            if (!directory.MatchesIdentity(binding.RootVolumeSerialNumber, binding.RootFileIndex))
            {
                return false;
            }
            foreach (string file in Directory.EnumerateFiles(child))
            {
                using SafeFileHandle handle = File.OpenHandle(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                FileKeyInfo key = OpenedFile.GetKeyInfo(handle);
                if (key.GetVolumeSerial() == binding.ChildVolumeSerialNumber && key.GetFileIndex() == binding.ChildFileIndex)
                {
                    return true;
                }
            }
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}

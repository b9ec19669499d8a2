/*
 * The one permission to remove workspace trees and entries: a caller first takes it with its
 * ChildIdentityToken, and each removal checks that the token in hand is the one holding it.
 * RemoveTreeAsync deletes a directory's contents without following reparse points, no deeper than
 * the depth limit; Cancel stops a removal that is running.
 */
using System.Runtime.Versioning;

namespace Backup;

/// <summary>Value0: the authority was taken (or no mode is set); Value1: another token holds it.</summary>
internal enum Flag
{
    Value0 = 0,
    Value1 = 1,
}

/// <summary>Who may remove under a workspace root: the root's volume and file id and the names below it.</summary>
internal sealed record ChildIdentityToken(ulong VolumeSerial, ulong FileId, string Owner, string Group, string Target);

[SupportedOSPlatform("windows")]
internal sealed class AuthorityVerifier
{
    private readonly object sync = new();
    private readonly TreeMigrationPlan hooks;
    private readonly ArchiveWriter leases;
    private readonly Flag mode;
    private readonly int maximumDepth;
    private ChildIdentityToken? holder;
    private CancellationTokenSource cancellation = new();

    internal AuthorityVerifier(TreeMigrationPlan hooks, ArchiveWriter leases, Flag mode, int maximumDepth)
    {
        this.hooks = hooks ?? throw new ArgumentNullException(nameof(hooks));
        this.leases = leases ?? throw new ArgumentNullException(nameof(leases));
        this.mode = mode;
        this.maximumDepth = maximumDepth;
    }

    /// <summary>Cancels a removal in progress; later removals run under a fresh token.</summary>
    internal void Cancel()
    {
        lock (sync)
        {
            cancellation.Cancel();
            cancellation.Dispose();
            cancellation = new CancellationTokenSource();
        }
    }

    internal Flag TryAcquire(ChildIdentityToken token)
    {
        lock (sync)
        {
            if (holder is not null && holder != token)
            {
                return Flag.Value1;
            }

            holder = token;
            return mode;
        }
    }

    internal void Release(ChildIdentityToken token)
    {
        lock (sync)
        {
            if (holder == token)
            {
                holder = null;
            }
        }
    }

    /// <summary>Deletes everything inside the target's directory; the directory itself stays.</summary>
    internal ValueTask RemoveTreeAsync(BackupTarget tree, CancellationToken cancellationToken, ChildIdentityToken token)
    {
        RequireHolder(token);
        CancellationToken stop;
        lock (sync)
        {
            stop = cancellation.Token;
        }

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, stop);
        tree.Verify(linked.Token);
        RemoveContents(new DirectoryInfo(tree.GetPath()), 1, linked.Token);
        return ValueTask.CompletedTask;
    }

    /// <summary>Removes one checked entry: an empty directory or a file, a reparse point as the link itself.</summary>
    internal void Remove(BackupArchive entry, ChildIdentityToken token)
    {
        RequireHolder(token);
        if (entry.IsDirectory())
        {
            Directory.Delete(entry.Path, false);
        }
        else
        {
            File.SetAttributes(entry.Path, FileAttributes.Normal);
            File.Delete(entry.Path);
        }
    }

    private void RemoveContents(DirectoryInfo directory, int depth, CancellationToken cancellationToken)
    {
        if (depth > maximumDepth)
        {
            throw new IOException(directory.FullName);
        }

        foreach (var entry in directory.EnumerateFileSystemInfos())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var isDirectory = (entry.Attributes & FileAttributes.Directory) != 0;
            if (isDirectory && (entry.Attributes & FileAttributes.ReparsePoint) == 0)
            {
                RemoveContents((DirectoryInfo)entry, depth + 1, cancellationToken);
            }

            if (isDirectory)
            {
                Directory.Delete(entry.FullName, false);
            }
            else
            {
                entry.Attributes = FileAttributes.Normal;
                entry.Delete();
            }
        }
    }

    private void RequireHolder(ChildIdentityToken token)
    {
        lock (sync)
        {
            if (holder is null || holder != token)
            {
                throw new InvalidOperationException("The removal authority is not held by this token.");
            }
        }
    }
}

/*
 * Recursively walks a source folder tree, hashes each regular file over its full length, and
 * records relative paths, lengths and digests through a ChunkReader. It can later re-open a stored
 * manifest file, check its identity, size and hash, and then yield its entries. Both paths share
 * the source and limits state and use ReadPathAsync for hashing. DisposeAsync runs once and waits
 * on the gate semaphore before closing anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Acquisition;
using Microsoft.Win32.SafeHandles;

namespace Backup;

internal sealed partial class BackupArchive2 : IAsyncDisposable
{
    /// <summary>
    /// The handle is captured before the stream is disposed, so the finally block still disposes it
    /// if DisposeAsync throws, for example while flushing buffered writes.
    /// </summary>
    private static async ValueTask CloseStreamAsync(FileStream stream)
    {
        SafeFileHandle handle = stream.SafeFileHandle;
        try
        {
            await stream.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            handle.Dispose();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The first caller swaps 0 to 1 and proceeds; every later or concurrent caller sees 1 and
        // returns at once, so the close sequence runs only once.
        if (Interlocked.Exchange(ref disposeState, 1) != 0)
            return;

        // Waiting here keeps the stream from being closed while another holder of the gate is
        // inside. The gate is disposed after its release, so nothing may wait on it afterwards.
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (outputStream is not null)
            {
                await CloseStreamAsync(outputStream).ConfigureAwait(false);
                outputStream = null;
            }

            hash?.Dispose();
            hash = null;
        }
        finally
        {
            gate.Release();
            gate.Dispose();
        }
    }

    /// <summary>
    /// Recurses depth-first over one directory level. relativePath is empty for the root and uses
    /// '/' as its separator, which is mapped to the platform separator to build fullPath.
    /// Directories are marked in the reader before their contents; files are marked with their
    /// length and digest and then bound in context.
    /// </summary>
    private async ValueTask WriteManifestAsync(
        string root,
        DirectoryHandle directory,
        string relativePath,
        ChunkReader reader,
        CancellationToken cancellationToken,
        CaptureContext context,
        bool openThroughDirectory)
    {
        cancellationToken.ThrowIfCancellationRequested();
        directory.EnsureValid();
        string fullPath = relativePath.Length == 0
            ? root
            : Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar));
        source.Leases.Verify(fullPath);
        ArchiveFile.Flush(fullPath);

        foreach (FileSystemInfo info in new DirectoryInfo(fullPath).EnumerateFileSystemInfos())
        {
            cancellationToken.ThrowIfCancellationRequested();
            directory.EnsureValid();

            string name = info.Name;
            // Empty names and names containing a slash, backslash or colon are rejected, so a
            // child name can never point outside its parent.
            if (name.Length == 0 || name.IndexOfAny(new[] { '/', '\\', ':' }) >= 0)
                throw new ArchiveFormatException(Resources.Messages.bOf());

            string childRelative = relativePath.Length == 0
                ? name
                : string.Concat(relativePath, Resources.Messages.EN(), name);
            string childFullPath = Path.GetFullPath(info.FullName);
            // Containment check: rootPrefix always ends in one separator. With root C:\data, the
            // child C:\database\x fails and C:\data\x passes. The comparison ignores case.
            string rootPrefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
            if (!childFullPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                throw new ArchiveFormatException(Resources.Messages.bOG());

            FileAttributes attributes = info.Attributes;
            // Reparse points are refused, not followed, so the walk cannot leave the tree through
            // a link.
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new ArchiveFormatException(Resources.Messages.bOg());

            bool isDirectory = (attributes & FileAttributes.Directory) != 0;
            // One reserved relative path is skipped silently when it is a file and rejected when
            // it is a directory.
            if (string.Equals(childRelative, Resources.Messages.BXl(), StringComparison.Ordinal))
            {
                if (!isDirectory)
                    continue;
                throw new ArchiveFormatException(Resources.Messages.bOH());
            }

            if (isDirectory)
            {
                // Each nesting level holds its own open child handle, which is disposed when the
                // recursion for that child returns.
                await using (DirectoryHandle child = await DirectoryHandle.OpenAsync(childFullPath, cancellationToken).ConfigureAwait(false))
                {
                    directory.EnsureValid();
                    source.ValidateIdentity(child.GetIdentity());
                    source.Leases.Verify(childFullPath);
                    ArchiveFile.Flush(childFullPath);
                    reader.MarkDirectory(childRelative);
                    await WriteManifestAsync(root, child, childRelative, reader, cancellationToken, context, openThroughDirectory).ConfigureAwait(false);
                    ArchiveFile.Flush(childFullPath);
                    source.Leases.Verify(childFullPath);
                    child.EnsureValid();
                }
                continue;
            }

            using SafeFileHandle handle = openThroughDirectory
                ? ArchiveFile.OpenHandle(directory, childFullPath)
                : source.Hooks.Repository.OpenHandle(childFullPath, FileAccessMode.ReadShared);
            // The handle is opened either through the directory handle or through source, as
            // openThroughDirectory chooses. The path its identity reports must equal
            // childFullPath, ignoring case, or the file is rejected.
            FileIdentity identity = ArchiveFile.GetIdentity(handle);
            if (!string.Equals(identity.Path, childFullPath, StringComparison.OrdinalIgnoreCase))
                throw new ArchiveFormatException(Resources.Messages.bOh());

            source.ValidateIdentity(identity);
            ArchiveFile.Flush(childFullPath);
            // The length is read once here, and the same value is both hashed over and recorded in
            // the reader with the digest.
            long length = RandomAccess.GetLength(handle);
            string digest = await ReadPathAsync(handle, length, cancellationToken).ConfigureAwait(false);
            ArchiveFile.Flush(childFullPath);
            source.Leases.Verify(handle);
            reader.MarkFile(childRelative, length, digest);
            context.Bind(childRelative, identity);
        }

        ArchiveFile.Flush(fullPath);
        source.Leases.Verify(fullPath);
        directory.EnsureValid();
    }

    /// <summary>
    /// Before anything is yielded, the folder identity must match entry.End, the file identity must
    /// match entry.Start, the length must match entry.Size, and the digest must equal entry.Hash
    /// ordinally. Any mismatch throws ArchiveFormatException.
    /// </summary>
    private async IAsyncEnumerable<SnapshotSummary> EnumerateEntriesAsync(BackupEntry entry, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await TryMaterializeAsync(entry, null, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        source.VerifyStaging();

        await using DirectoryHandle directory = await DirectoryHandle.OpenAsync(entry.Name, cancellationToken).ConfigureAwait(false);
        if (!SameSourceIdentity(entry.End, directory.GetIdentity()))
            throw new ArchiveFormatException(Resources.Messages.bOI());

        using SafeFileHandle handle = ArchiveFile.OpenHandle(directory, entry.Path);
        FileIdentity identity = ArchiveFile.GetIdentity(handle);
        if (!SameSourceIdentity(entry.Start, identity) || RandomAccess.GetLength(handle) != entry.Size)
            throw new ArchiveFormatException(Resources.Messages.bOi());

        source.ValidateIdentity(identity);
        ArchiveFile.Flush(entry.Path);
        source.Leases.Verify(handle);
        string digest = await ReadPathAsync(handle, entry.Size, cancellationToken).ConfigureAwait(false);
        if (!string.Equals(digest, entry.Hash, StringComparison.Ordinal))
            throw new ArchiveFormatException(Resources.Messages.bOJ());

        using ManifestReader manifest = new ManifestReader(handle, entry.Size, entry.Kind, limits.Limits, entry.Metrics, entry.Offset, entry.Name, cancellationToken);
        // Entries are yielded lazily, with cancellation checked before each one. The checks after
        // the loop run only when the caller enumerates to the end.
        while (manifest.TryReadEntry(out SnapshotSummary item))
        {
            cancellationToken.ThrowIfCancellationRequested();
            directory.EnsureValid();
            source.VerifyStaging();
            yield return item;
        }

        ArchiveFile.Flush(entry.Path);
        source.Leases.Verify(handle);
        directory.EnsureValid();
        source.VerifyStaging();
    }
}

/*
 * Archives backup entries into a staging store. StartWriteAsync handles directory entries and
 * records a snapshot with no content. The stream and reader overloads wrap their input as a chunk
 * delegate and pass it to WriteFromRecordAsync, which charges the size budget and opens the
 * destination. It then streams chunks through a SHA-256 hashing sink, checks the byte count, file
 * identity and length, and reopens the committed file to compare all three before importing the
 * snapshot. Every write calls CloseAsync first, releases the gate in a finally block on every
 * exit, and hands any failure to FailAsync before rethrowing it.
 */
using System.Security.Cryptography;
using AndroidBackupCrypto;
using WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

namespace Backup;

internal sealed partial class BackupArchive2 : IAsyncDisposable
{
    public async ValueTask<Snapshot> StartWriteAsync(BackupFileEntry request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request, Resources.Messages.Bym());
        await this.CloseAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            try
            {
                this.EnsureUsable();
                // Only entries of kind PayloadKind.Directory reach this path; file payloads use
                // PayloadKind.File in WriteFromRecordAsync.
                RequireEntryMode(request, PayloadKind.Directory);
                DirectoryHandle directory = await this.source.OpenDirectoryAsync(request.MaterializedRelativePath, cancellationToken).ConfigureAwait(false);
                await using (directory)
                {
                    this.source.VerifyStaging();
                    // Directory snapshots pass true, a zero length and a null hash where file
                    // snapshots pass false, the entry size and the committed hash.
                    Snapshot snapshot = new(request.GetEntryOffset(), request.GetContentHash(), request.MaterializedRelativePath, true, 0L, null, directory.GetIdentity());
                    await this.ImportAsync(request, snapshot, cancellationToken).ConfigureAwait(false);
                    return snapshot;
                }
            }
            catch (Exception exception)
            {
                // The failure is recorded and then rethrown unchanged, so the caller still sees
                // the original exception.
                await this.FailAsync(exception, false).ConfigureAwait(false);
                throw;
            }
        }
        finally
        {
            // Runs on success and on failure, so the gate is released exactly once per call on
            // this path.
            this.gate.Release();
        }
    }

    public async ValueTask<Snapshot> WriteFromStreamAsync(BackupFileEntry request, Stream stream, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request, Resources.Messages.Bym());
        ArgumentNullException.ThrowIfNull(stream, Resources.Messages.il());
        // A stream that cannot be read is rejected before any archive work or budget charge
        // happens.
        if (!stream.CanRead)
        {
            throw new ArgumentException(Resources.Messages.bOn(), Resources.Messages.il());
        }
        // Pairs the request with the stream so that CopyAsync can serve as the chunk source fed
        // into the shared write path.
        StreamCopier copier = new();
        copier.Source = request;
        copier.Input = stream;
        return await this.WriteFromRecordAsync(request, new ChunkSinkDelegate(copier.CopyAsync), cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<Snapshot> WriteFromSourceAsync(BackupFileEntry request, TarEntryReader reader, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request, Resources.Messages.Bym());
        ArgumentNullException.ThrowIfNull(reader, Resources.Messages.bOO());
        // Pairs the reader with the request so that its WriteToAsync can serve as the chunk
        // source.
        LengthVerifier verifier = new();
        verifier.Inner = reader;
        verifier.Source = request;
        return await this.WriteFromRecordAsync(request, new ChunkSinkDelegate(verifier.WriteToAsync), cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<Snapshot> WriteFromRecordAsync(BackupFileEntry request, ChunkSinkDelegate chunkSink, CancellationToken cancellationToken)
    {
        // The sink carries this call's state: entry, owner, open file, running hash and written
        // count. Its WriteAsync is what the chunk delegate receives.
        HashingSink sink = new();
        sink.Source = request;
        sink.Owner = this;
        ArgumentNullException.ThrowIfNull(chunkSink, Resources.Messages.bOo());
        await this.CloseAsync(cancellationToken).ConfigureAwait(false);
        sink.File = null;
        try
        {
            try
            {
                this.EnsureUsable();
                RequireEntryMode(sink.Source, PayloadKind.File);
                cancellationToken.ThrowIfCancellationRequested();
                string sourcePath = sink.Source.MaterializedRelativePath;
                // The entry's declared size is charged against the total-written budget before
                // any directory or file is opened.
                this.limits.ChargeDimension(AndroidBackupBudgetDimension.TotalWrittenBytes, sink.Source.GetFileSize(), AndroidBackupStage.AcquireOrValidateEnvelope, null, sink.Source.GetEntryOffset(), sink.Source.GetDisplayPath());
                this.source.ReserveSpace(sink.Source.GetFileSize(), AndroidBackupStage.Materialization);
                // Slashes become the platform separator before GetDirectoryName. For example,
                // "a/b/c.db" yields "a\b" on Windows, and a null result becomes an empty string.
                string? directory = Path.GetDirectoryName(sourcePath.Replace('/', Path.DirectorySeparatorChar));
                sink.Progress = await this.source.OpenDirectoryAsync(directory ?? string.Empty, cancellationToken).ConfigureAwait(false);
                await using (sink.Progress)
                {
                    string tempPath = this.source.ResolveSafePath(sourcePath);
                    this.source.Hooks.ProgressReporter?.Invoke(SlotIndex.Slot03);
                    sink.Progress.EnsureValid();
                    sink.File = this.source.Hooks.Repository.OpenStream(this.source.Leases, tempPath, FileAccessMode.ReadShared, out bool blocked);
                    // A blocked open and a null file are handled the same way, as an entry issue.
                    if (blocked || sink.File is null)
                    {
                        throw CreateEntryIssue(sink.Source);
                    }
                    this.source.Hooks.Repository.CloseStream(sink.File, FileAccessMode.ReadShared);
                    this.source.Leases.Verify(sink.File);
                    // The identity captured right after opening is the reference for both later
                    // identity checks.
                    FileIdentity sourceIdentity = ArchiveFile.GetIdentity(sink.File.SafeFileHandle);
                    this.source.ValidateIdentity(sourceIdentity);
                    string hashHex;
                    using (sink.Hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                    {
                        sink.Written = 0L;
                        await chunkSink(sink.WriteAsync, cancellationToken).ConfigureAwait(false);
                        // The chunk source must deliver exactly the declared size. For example,
                        // 4000 bytes written for a 4096-byte entry throws IOException before any
                        // identity check.
                        if (sink.Written != sink.Source.GetFileSize())
                        {
                            throw new IOException(Resources.Messages.bOP());
                        }
                        this.source.Hooks.ProgressReporter?.Invoke(SlotIndex.Slot05);
                        await this.source.Hooks.Repository.FlushAsync(sink.File, FileAccessMode.ReadShared, cancellationToken).ConfigureAwait(false);
                        this.source.Hooks.Repository.Release(sink.File, FileAccessMode.ReadShared);
                        FileIdentity writtenIdentity = ArchiveFile.GetIdentity(sink.File.SafeFileHandle);
                        // After flushing, the same handle must still have the original identity
                        // and a length equal to the declared size.
                        if (!SameSourceIdentity(sourceIdentity, writtenIdentity) || sink.File.Length != sink.Source.GetFileSize())
                        {
                            throw CreateEntryIssue(sink.Source);
                        }
                        // The 32-byte SHA-256 digest becomes 64 lowercase hex characters, matching
                        // the ordinal comparison below.
                        hashHex = Convert.ToHexString(sink.Hash.GetHashAndReset()).ToLowerInvariant();
                    }
                    await CloseStreamAsync(sink.File).ConfigureAwait(false);
                    // Clearing the reference stops the catch block from closing the file a second
                    // time.
                    sink.File = null;
                    this.source.Hooks.ProgressReporter?.Invoke(SlotIndex.Slot06);
                    sink.Progress.EnsureValid();
                    this.source.VerifyStaging();
                    (FileIdentity committedIdentity, long committedLength, string committedHash) = await OpenSourceAsync(tempPath, this.source, this.source.Hooks, FileAccessMode.ReadShared, cancellationToken).ConfigureAwait(false);
                    // Identity, length and hash must all match; any mismatch rejects the entry
                    // before a snapshot is imported.
                    if (!SameSourceIdentity(sourceIdentity, committedIdentity) || committedLength != sink.Source.GetFileSize() || !string.Equals(hashHex, committedHash, StringComparison.Ordinal))
                    {
                        throw CreateEntryIssue(sink.Source);
                    }
                    Snapshot snapshot = new(sink.Source.GetEntryOffset(), sink.Source.GetContentHash(), sourcePath, false, sink.Source.GetFileSize(), committedHash, committedIdentity);
                    await this.ImportAsync(sink.Source, snapshot, cancellationToken).ConfigureAwait(false);
                    return snapshot;
                }
            }
            catch (Exception exception)
            {
                // Closing is best effort: errors while closing are swallowed so that the original
                // exception reaches FailAsync and the caller.
                if (sink.File is not null)
                {
                    try
                    {
                        await CloseStreamAsync(sink.File).ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                }
                await this.FailAsync(exception, false).ConfigureAwait(false);
                throw;
            }
        }
        finally
        {
            this.gate.Release();
        }
    }
}

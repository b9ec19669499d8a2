/*
 * Checks a staged backup archive and its manifest rows, then writes the recovery output.
 * RunStageAsync opens the destination directory and the archive, checks both against recorded
 * identities, size and SHA-256, then collects file records, writes the manifest and commits the
 * directory. CaptureAsync builds the header from a backup entry and runs that stage in resume
 * mode, and the three materialize helpers wrap it for one name or many. CommitRowAsync checks one
 * manifest row's file by length and hash. WriteAsync opens the output on its first call, then
 * writes, hashes and counts every chunk.
 */
namespace Backup
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Security.Cryptography;
    using System.Threading;
    using System.Threading.Tasks;
    using Acquisition;
    using AndroidBackupCrypto;
    using Microsoft.Win32.SafeHandles;
    using WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

	internal sealed partial class BackupArchive2 : IAsyncDisposable
	{
		/// <summary>
		/// Cancellation is rethrown only when this token asked for it, and budget-exceeded or
		/// free-space budget errors pass through unchanged. Other budget, format and artifact
		/// errors, and missing-file IO errors, become a stage issue for the given stage. Any other
		/// exception propagates as is.
		/// </summary>
		private async ValueTask<CaptureResult> RunStageAsync(CommitResult header, string destinationDir, AndroidBackupStage stage, CancellationToken cancellationToken, string selectionArg, bool isResume, CaptureContext selection)
		{
			try
			{
				cancellationToken.ThrowIfCancellationRequested();
				source.VerifyStaging();
				source.Hooks.ProgressReporter?.Invoke(SlotIndex.Slot32);
				await using DirectoryHandle directory = await DirectoryHandle.OpenAsync(destinationDir, cancellationToken).ConfigureAwait(false);
				// The destination directory must belong to the same source whose identity the run
				// is bound to.
				if (!SameSourceIdentity(source.ReadyIdentity, directory.GetIdentity()))
				{
					throw new ArchiveFormatException(Resources.Messages.bOp());
				}
				source.Leases.Verify(destinationDir);
				ArchiveFile.Flush(destinationDir);
				string targetPath = Path.Combine(destinationDir, Resources.Messages.BXl());
				using SafeFileHandle handle = isResume
					? ArchiveFile.OpenHandle(directory, targetPath)
					: source.Hooks.Repository.OpenHandle(targetPath, FileAccessMode.WriteShared);
				// Volume serial, file id, case-insensitive full path and exact length must all
				// match the header, so a file that was replaced, moved or resized is rejected
				// before hashing.
				FileIdentity identity = ArchiveFile.GetIdentity(handle);
				if (identity.VolumeSerial != header.Identity().VolumeSerial
					|| identity.FileId != header.Identity().FileId
					|| !string.Equals(identity.Path, Path.GetFullPath(targetPath), StringComparison.OrdinalIgnoreCase)
					|| RandomAccess.GetLength(handle) != header.Size())
				{
					throw new ArchiveFormatException(Resources.Messages.bOQ());
				}
				source.ValidateIdentity(identity);
				ArchiveFile.Flush(targetPath);
				// Hashes exactly header.Size() bytes and compares ordinally, so the recorded hash
				// must match in case as well.
				string actualHash = await ReadPathAsync(handle, header.Size(), cancellationToken).ConfigureAwait(false);
				if (!string.Equals(actualHash, header.Hash(), StringComparison.Ordinal))
				{
					throw new ArchiveFormatException(Resources.Messages.bOq());
				}
				using ChunkReader reader = CollectFileRecords(handle, header.Size(), header, destinationDir, cancellationToken);
				// Registers the archive itself as both added and marked, with its header size and
				// hash, before the manifest pass.
				reader.AddFile(Resources.Messages.BXl(), header.Size(), header.Hash());
				reader.MarkFile(Resources.Messages.BXl(), header.Size(), header.Hash());
				source.Leases.Verify(handle);
				// An explicit selection wins, and selectionArg is used only when selection is
				// null.
				CaptureContext context = selection ?? new CaptureContext(selectionArg);
				await WriteManifestAsync(destinationDir, directory, string.Empty, reader, cancellationToken, context, isResume).ConfigureAwait(false);
				// Completeness and selection are checked before the flushes and Commit, so any
				// failure leaves the directory uncommitted.
				reader.VerifyComplete();
				context.Validate();
				ArchiveFile.Flush(targetPath);
				ArchiveFile.Flush(destinationDir);
				directory.Complete();
				source.VerifyStaging();
				return new CaptureResult(identity, context.GetResolvedId());
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				throw;
			}
			catch (BudgetException ex) when (ex.Issue.Code is AndroidBackupIssueCode.BudgetExceeded or AndroidBackupIssueCode.InsufficientFreeSpace)
			{
				throw;
			}
			catch (BudgetException)
			{
				throw CreateStageIssue(stage);
			}
			catch (Exception ex) when (ex is ArchiveFormatException || ex is ArtifactException)
			{
				throw CreateStageIssue(stage);
			}
			catch (IOException ex) when (IsMissingFileError(ex))
			{
				throw CreateStageIssue(stage);
			}
		}

		internal async ValueTask<FileIdentity?> TryMaterializeAsync(BackupEntry entry, string name, CancellationToken cancellationToken)
		{
			source.Hooks.ProgressReporter?.Invoke(SlotIndex.Slot24);
			return await ResolveMaterializedAsync(entry, name, cancellationToken).ConfigureAwait(false);
		}

		internal async ValueTask<IReadOnlyDictionary<string, FileIdentity>> LoadMaterializedAsync(BackupEntry entry, IReadOnlyCollection<string> names, CancellationToken cancellationToken)
		{
			CaptureContext context = new CaptureContext(names);
			await CaptureAsync(entry, context, cancellationToken).ConfigureAwait(false);
			return context.GetBindings();
		}

		internal async ValueTask<FileIdentity?> ResolveMaterializedAsync(BackupEntry entry, string name, CancellationToken cancellationToken)
		{
			CaptureResult captured = await CaptureAsync(entry, new CaptureContext(name), cancellationToken).ConfigureAwait(false);
			return captured.Second;
		}

		/// <summary>
		/// Resume mode means the existing archive is opened rather than created, with the entry's
		/// name used as the destination directory.
		/// </summary>
		internal async ValueTask<CaptureResult> CaptureAsync(BackupEntry entry, CaptureContext selection, CancellationToken cancellationToken)
		{
			ArgumentNullException.ThrowIfNull(entry, Resources.Messages.BkP());
			using CommitResult header = new CommitResult(entry.Kind, entry.Path, entry.Size, entry.Hash, entry.Start, entry.Offset);
			CaptureResult captured = await RunStageAsync(header, entry.Name, AndroidBackupStage.PostCommit, cancellationToken, null, true, selection).ConfigureAwait(false);
			// After a successful stage, the source identity must still equal the entry's end
			// identity, otherwise it is reported as a post-commit failure.
			if (!SameSourceIdentity(entry.End, source.ReadyIdentity))
			{
				throw CreateStageIssue(AndroidBackupStage.PostCommit);
			}
			return captured;
		}

		private async ValueTask CommitRowAsync(ChunkWriter row, CancellationToken cancellationToken)
		{
			// Checks the AndroidManifestBytes budget with row.GetLength(), the ordinal and a
			// length-prefixed SHA-256 of the archive path.
			limits.RequireDimensionWithin(AndroidBackupBudgetDimension.AndroidManifestBytes, row.GetLength(), AndroidBackupStage.TargetVerification, null, row.GetOrdinal(), HashLengthPrefixedSha256(row.GetArchivePath()));
			// The whole file is read into one array, so values above int.MaxValue are rejected.
			// For example, 3,000,000,000 fails here, which also keeps the checked cast below from
			// overflowing.
			if (row.GetLength() > int.MaxValue)
			{
				throw CreateRowIssue(AndroidBackupIssueCode.TargetManifestMismatch, row);
			}
			string path = source.ResolveSafePath(row.GetRelativePath());
			using SafeFileHandle handle = source.Hooks.Repository.OpenHandle(path, FileAccessMode.ReadShared);
			FileIdentity identity = ArchiveFile.GetIdentity(handle);
			source.ValidateIdentity(identity);
			long length = RandomAccess.GetLength(handle);
			// The on-disk length must equal the row value exactly.
			if (length != row.GetLength())
			{
				throw CreateRowIssue(AndroidBackupIssueCode.TargetManifestMismatch, row);
			}
			byte[] buffer = new byte[checked((int)length)];
			await ReadFileAsync(handle, buffer, 0L, cancellationToken).ConfigureAwait(false);
			// Compares lowercase hex, so row.Sha256 must be stored in lowercase to match.
			if (!string.Equals(Convert.ToHexString(SHA256.HashData(buffer)).ToLowerInvariant(), row.Sha256, StringComparison.Ordinal))
			{
				throw CreateRowIssue(AndroidBackupIssueCode.TargetManifestMismatch, row);
			}
			// Content is validated only after the length and hash have matched.
			ValidateManifest(buffer, row);
		}

		private async ValueTask WriteAsync(ReadOnlyMemory<byte> bytes, CancellationToken cancellationToken)
		{
			source.Hooks.ProgressReporter?.Invoke(SlotIndex.Slot08);
			source.VerifyStaging();
			// Only the first call opens the output, then sets disposed to true so later calls skip
			// straight to writing.
			if (!disposed)
			{
				outputStream = source.Hooks.Repository.OpenStream(source.Leases, source.Paths.GetChanged(), FileAccessMode.Write, out bool existed);
				// Exclusive create: if a file already exists or no stream comes back, nothing is
				// overwritten.
				if (existed || outputStream == null)
				{
					throw new IOException(Resources.Messages.bOr());
				}
				// With FileStreamAccessor, CloseStream does nothing, so the stream stays writable
				// after this call.
				source.Hooks.Repository.CloseStream(outputStream, FileAccessMode.Write);
				source.Leases.Verify(outputStream);
				result = ArchiveFile.GetIdentity(outputStream.SafeFileHandle);
				source.ValidateIdentity(result);
				// The hash starts before the first write, so it covers every byte written.
				hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
				disposed = true;
			}
			await source.Hooks.Repository.WriteAsync(outputStream, bytes, FileAccessMode.Write, cancellationToken).ConfigureAwait(false);
			hash.AppendData(bytes.Span);
			// Checked addition throws rather than wrapping if the total overflows.
			bytesWritten = checked(bytesWritten + bytes.Length);
		}

		/// <summary>
		/// A producer pushes chunks into the given sink, for example WriteAsync, which matches its
		/// signature.
		/// </summary>
		internal delegate ValueTask ChunkSinkDelegate(Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> sink, CancellationToken cancellationToken);
	}
}

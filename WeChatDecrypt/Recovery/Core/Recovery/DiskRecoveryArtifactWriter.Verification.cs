/*
 * Checks deleted-file candidates against live disk metadata, reads their bytes back from the
 * source image, writes them to a new file, and then re-checks the written file.
 * VerifyNtfsMetadataAddressContractAsync checks a whole batch against an NTFS metadata snapshot:
 * each MFT record must be free and each cluster run must be unallocated. ReadExactNtfsValueAsync
 * re-parses a candidate's file record and either returns its resident data or validates its
 * non-resident layout. WriteRawArtifactAsync streams the bytes into a newly created file through
 * ExecuteOutputAsync. MaterializeAndVerifyAsync re-opens that file and requires its length, hash,
 * format, integrity and confidence to match what the candidate recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using App.NtfsStreams;
using WeChatDecrypt.Recovery.Core.DiskImages;
using WeChatDecrypt.Recovery.Core.DiskImages.Ntfs;
using WeChatDecrypt.Recovery.Core.Models;

namespace WeChatDecrypt.Recovery.Core.Recovery;

public static partial class DiskRecoveryArtifactWriter
{
    /// <summary>
    /// Re-opens the written file and checks it against the candidate in two stages: first the exact
    /// length and ordinal SHA-256, then a fresh MediaRecoveryPlanner pass over bytes 0 to Length.
    /// That pass must accept the file, report the same format (case-insensitive) and the same
    /// integrity, and its confidence must still equal the stored confidence. A failure in
    /// the first stage raises HashMismatch and a failure in the second raises VerificationFailed.
    /// </summary>
    public static async ValueTask MaterializeAndVerifyAsync(
        DiskRecoveryCandidate candidate,
        string path,
        CancellationToken cancellationToken)
    {
        ValidateArtifactPath(path);
        try
        {
            await using FileImageSource source = await FileImageSource.OpenAsync(path, cancellationToken: cancellationToken).ConfigureAwait(false);
            if (source.Length != candidate.CandidateLength ||
                !string.Equals(source.Identity.Sha256, candidate.ArtifactSha256, StringComparison.Ordinal))
            {
                throw CreateIssue(
                    DiskRecoveryMaterializationIssueCode.HashMismatch,
                    $"{Resources.Messages.CandidateChanged()}{candidate.OccurrenceKey}{Resources.Messages.SourceSuffix()}");
            }
            DiskRecoveryResult verification = await MediaRecoveryPlanner.RecoverFromImageAsync(
                source,
                0,
                source.Length,
                RequiresStrictMatch(candidate),
                cancellationToken).ConfigureAwait(false);
            if (!verification.IsAccepted ||
                !string.Equals(verification.ContainerPath, candidate.Format, StringComparison.OrdinalIgnoreCase) ||
                verification.Integrity != candidate.ContainerIntegrity ||
                verification.Confidence != candidate.Confidence)
            {
                throw CreateIssue(
                    DiskRecoveryMaterializationIssueCode.VerificationFailed,
                    $"{Resources.Messages.CandidateChanged()}{candidate.OccurrenceKey}{Resources.Messages.VerificationContractSuffix()}" +
                    $"Match={verification.IsAccepted}, Format={verification.ContainerPath}, " +
                    $"Integrity={verification.Integrity}.");
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (DiskRecoveryMaterializationException)
        {
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw CreateIssue(
                DiskRecoveryMaterializationIssueCode.OutputIo,
                Resources.Messages.SourceIoFailed(),
                ex);
        }
    }

    private static async ValueTask WriteRawArtifactAsync(
        DiskRecoveryCandidate candidate,
        MftRecoveryContext context,
        IRandomAccessImageSource source,
        string outputPath,
        Action<int> onChunkWritten,
        CancellationToken cancellationToken)
    {
        // The context carries the candidate, its MFT provenance, the image and the progress
        // callback, so ExecuteOutputAsync only has to invoke writeContext.WriteAsync.
        CandidateWriteContext writeContext = new CandidateWriteContext
        {
            Candidate = candidate,
            Provenance = context,
            Source = source,
            Cancellation = cancellationToken,
            OnChunkWritten = onChunkWritten,
        };
        try
        {
            // CreateNew never truncates or overwrites an existing file.
            writeContext.Output = new FileStream(
                outputPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 64 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
        }
        catch (Exception ex) when (IsOutputIoException(ex))
        {
            throw CreateIssue(
                DiskRecoveryMaterializationIssueCode.OutputIo,
                Resources.Messages.OutputCreateDenied(),
                ex);
        }

        await ExecuteOutputAsync(
            writeContext.Output,
            DiskRecoveryMaterializationIssueCode.OutputIo,
            writeContext.WriteAsync).ConfigureAwait(false);
    }

    /// <summary>
    /// Fills the whole destination from one contiguous source offset, tolerating short reads. For
    /// example, with a 4096-byte destination and a first read of 1000 bytes, the next call reads at
    /// sourceOffset + 1000 into destination[1000..].
    /// </summary>
    private static async ValueTask ReadExactAtAsync(
        IRandomAccessImageSource source,
        long sourceOffset,
        Memory<byte> destination,
        CancellationToken cancellationToken)
    {
        for (int offset = 0; offset < destination.Length;)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int read = await source.ReadAtAsync(
                checked(sourceOffset + offset),
                destination[offset..],
                cancellationToken).ConfigureAwait(false);
            // A zero read means the image ended early, and a read larger than the remaining space
            // is impossible. Both are treated as the physical run having changed, not as a partial
            // success.
            if (read <= 0 || read > destination.Length - offset)
            {
                throw new DiskRecoveryMaterializationException(
                    DiskRecoveryMaterializationIssueCode.CandidateChanged,
                    Resources.Messages.PhysicalRunChanged());
            }

            offset = checked(offset + read);
        }
    }

    /// <summary>
    /// Concatenates the physical runs in list order into one buffer. For example, runs of 1024 and
    /// 3072 bytes fill a 4096-byte buffer at offsets 0 and 1024, and the runs must cover the buffer
    /// exactly.
    /// </summary>
    private static async ValueTask ReadExactAtAsync(
        IRandomAccessImageSource source,
        IReadOnlyList<PhysicalRun> runs,
        Memory<byte> destination,
        CancellationToken cancellationToken)
    {
        int offset = 0;
        foreach (PhysicalRun run in runs)
        {
            // The bound is checked before the int cast, so an oversized run fails as invalid
            // provenance instead of overflowing.
            if (run.Length > destination.Length - offset)
            {
                throw new DiskRecoveryMaterializationException(
                    DiskRecoveryMaterializationIssueCode.InvalidProvenance,
                    Resources.Messages.LogicalRunsOutOfBounds());
            }

            int count = checked((int)run.Length);
            await ReadExactAtAsync(source, run.SourceOffset, destination.Slice(offset, count), cancellationToken).ConfigureAwait(false);
            offset = checked(offset + count);
        }

        if (offset != destination.Length)
        {
            throw new DiskRecoveryMaterializationException(
                DiskRecoveryMaterializationIssueCode.InvalidProvenance,
                Resources.Messages.LogicalRunsLengthMismatch());
        }
    }

    /// <summary>
    /// Re-reads the candidate's MFT record and checks that it still describes the same deleted
    /// file. With wantsResident set, it returns a copy of the resident data value. Otherwise it
    /// validates the non-resident attribute and returns an empty array.
    /// </summary>
    private static async ValueTask<byte[]> ReadExactNtfsValueAsync(
        MftRecoveryContext context,
        DiskRecoveryCandidate candidate,
        IRandomAccessImageSource source,
        bool wantsResident,
        CancellationToken cancellationToken)
    {
        NtfsVolumeDescriptor volume = context.GetVolume();
        ValidateMftContext(candidate, context);
        // The record buffer holds recovered file metadata, so it is wiped in the finally block on
        // every path.
        byte[] recordBytes = new byte[volume.Boot.FileRecordSize];
        try
        {
            await ReadExactAtAsync(source, candidate.MftRecordSourceSegments, recordBytes, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // Verification happens after the read, so a source that changed underneath the read is
            // rejected before its bytes are parsed.
            source.VerifyUnchanged();
            if (candidate.MftRecordNumber is not { } recordNumberValue)
            {
                throw new DiskRecoveryMaterializationException(
                    DiskRecoveryMaterializationIssueCode.InvalidProvenance,
                    Resources.Messages.MissingRecordNumber());
            }

            uint recordNumber = checked((uint)recordNumberValue);
            NtfsFileRecordParseResult recordParse = NtfsRecordParser.Parse(
                recordBytes,
                new NtfsRecordParseContext(volume.Boot, recordNumber),
                cancellationToken);
            NtfsFileRecord? record = recordParse.Record;
            // The record must parse cleanly and keep the recorded sequence number. It must be
            // free, not a directory and a base record, with no flag bit set other than the lowest.
            // The candidate's logical offset must equal recordNumber times the record size; for
            // example, record 37 with 1024-byte records must sit at 37888.
            if (recordParse.Status != NtfsRecordParseStatus.Ok ||
                record == null ||
                record.SequenceNumber != candidate.MftSequenceNumber ||
                record.IsInUse ||
                record.IsDirectory ||
                (record.Flags & ~1) != 0 ||
                record.BaseFileReference != 0 ||
                record.Attributes.Any(static attribute => attribute.IsEncrypted) ||
                candidate.MftLogicalOffset != checked(recordNumber * volume.Boot.FileRecordSize))
            {
                throw new DiskRecoveryMaterializationException(
                    DiskRecoveryMaterializationIssueCode.CandidateChanged,
                    Resources.Messages.BinderRecordBoundaryChanged());
            }

            NtfsAttributeMetadata[] data = record.Attributes
                .Where(static attribute => attribute.Type == DataAttributeType)
                .ToArray();
            // Exactly one DATA attribute is allowed, and it must be unnamed, so alternate streams
            // or a split value cause a rejection instead of a guess.
            if (data.Length != 1 || data[0].Name != null)
            {
                throw new DiskRecoveryMaterializationException(
                    DiskRecoveryMaterializationIssueCode.CandidateChanged,
                    Resources.Messages.BinderUnnamedDataAttributeChanged());
            }

            NtfsAttributeMetadata attribute = data[0];
            // Residency must match the caller's request, because IsNonResident equal to
            // wantsResident means the wrong kind. Compressed, encrypted or sparse values are
            // refused, and so are resident values with flags or non-resident values not starting
            // at VCN 0.
            if (attribute.Instance != candidate.AttributeInstance ||
                attribute.IsNonResident == wantsResident ||
                attribute.IsCompressed ||
                attribute.IsEncrypted ||
                attribute.IsSparse ||
                (!attribute.IsNonResident && attribute.ResidentFlags != 0) ||
                (attribute.IsNonResident && attribute.LowestVcn != 0))
            {
                throw new DiskRecoveryMaterializationException(
                    DiskRecoveryMaterializationIssueCode.CandidateChanged,
                    Resources.Messages.BinderValueContractChanged());
            }

            if (!wantsResident)
            {
                ValidateNonResidentValue(candidate, volume, attribute);
                return Array.Empty<byte>();
            }

            // The resident value must sit at the recorded offset inside the record and have
            // exactly the candidate length.
            if (attribute.ResidentValue is not { } value ||
                attribute.ResidentValueOffsetInRecord != candidate.ResidentValueOffsetInRecord ||
                value.Length != candidate.CandidateLength)
            {
                throw new DiskRecoveryMaterializationException(
                    DiskRecoveryMaterializationIssueCode.CandidateChanged,
                    Resources.Messages.ResidentBytesChanged());
            }

            // The caller gets its own array, independent of the parsed record.
            return (byte[])value.Clone();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(recordBytes);
        }
    }

    /// <summary>
    /// Runs against a metadata snapshot before anything is written. It rejects the whole batch as
    /// invalid provenance if any candidate's MFT record is out of range or in use, or if any of its
    /// cluster runs overlaps allocated space.
    /// </summary>
    private static async ValueTask VerifyNtfsMetadataAddressContractAsync(
        IReadOnlyList<DiskRecoveryCandidate> candidates,
        NtfsMetadataSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        foreach (DiskRecoveryCandidate candidate in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (IsMftCandidate(candidate))
            {
                // Only candidates that IsMftCandidate accepts reach this point. Their record
                // number must lie in [0, RecordCount) and must be unused in the snapshot.
                long number = candidate.MftRecordNumber.Value;
                if (number < 0 ||
                    number >= snapshot.RecordCount ||
                    await snapshot.IsRecordInUseAsync(number, cancellationToken).ConfigureAwait(false))
                {
                    throw new DiskRecoveryMaterializationException(
                        DiskRecoveryMaterializationIssueCode.InvalidProvenance,
                        Resources.Messages.MetadataContractInvalid());
                }
            }

            // A candidate with no cluster runs has nothing to check against the allocation map.
            if (candidate.Runs.Count == 0)
            {
                continue;
            }

            // Each run is converted to a cluster offset and count, and all of a candidate's runs
            // are checked in a single call.
            bool allFree = await snapshot.AllocationMap.ContainsOnlyFreeRunsAsync(
                candidate.Runs.Select(static run => new NtfsDataRun(0, run.ClusterCount ?? 0, run.StartLcn, false)).ToArray(),
                cancellationToken).ConfigureAwait(false);
            if (!allFree)
            {
                throw new DiskRecoveryMaterializationException(
                    DiskRecoveryMaterializationIssueCode.InvalidProvenance,
                    Resources.Messages.MatTakeoverMatchesLiveMetadata());
            }
        }
    }
}

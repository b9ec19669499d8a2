/*
 * Recovers deleted files from a disk image into an output folder using temporary copies that are
 * checked before they are published. MaterializeAsync checks the inputs and the report, reopens
 * the NTFS volume through ReopenNtfsVolumeAsync and reads its metadata. It then extracts each
 * candidate to a temporary file, validates it, and groups the files by SHA-256, so a repeated hash
 * keeps only the first copy. Before publishing, every kept copy is validated again, and copies
 * that match an existing output file are dropped as reused. Between steps it checks for
 * cancellation and calls source.VerifyUnchanged.
 */
using WeChatDecrypt.Recovery.Core.DiskImages;
using WeChatDecrypt.Recovery.Core.DiskImages.Ntfs;
using WeChatDecrypt.Recovery.Core.Models;

namespace WeChatDecrypt.Recovery.Core.Recovery;

/// <summary>
/// Materializes disk-recovery artifacts from a revalidated NTFS volume,
/// deduplicating by content hash and reusing matching existing files.
/// </summary>
public static partial class DiskRecoveryArtifactWriter
{
    /// <summary>Atomically materializes recovery artifacts.</summary>
    public static async ValueTask<DiskRecoveryMaterializationResult>
        MaterializeAsync(IRandomAccessImageSource source,
            DiskImageRecoveryReport report,
            IReadOnlyCollection<
                string> occurrenceKeys,
            string outputDirectory,
            IProgress<long> progress,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(occurrenceKeys);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);

        // Cancellation is honoured before any validation or I/O work starts.
        cancellationToken.ThrowIfCancellationRequested();
        // Provenance is validated against the caller's report before the
        // output directory exists, so stale or tampered provenance cannot
        // create it.
        IReadOnlyDictionary<string, DiskRecoveryCandidate> provenanceRows =
            ValidatedProvenanceRowsByKey(
                source,
                report);
        // The order of this array sets the order of the occurrences and of the returned artifacts.
        DiskRecoveryCandidate[] candidates =
            ValidatedCandidateSnapshots(
                occurrenceKeys,
                provenanceRows);
        // The output path is normalized and checked against the image's own path before anything
        // is created on disk.
        string outputPath = NormalizedRootPath(
            outputDirectory,
            nameof(outputDirectory));
        ValidateSourceBinding(outputPath, source.Identity.AbsolutePath,
            nameof(outputDirectory));
        // The image is checked even on the empty path, so an altered image fails instead of
        // returning an empty result.
        source.VerifyUnchanged();
        // No candidates means the volume is never reopened and no output or staging directory is
        // created; both counts are zero.
        if (candidates.Length == 0)
            return new DiskRecoveryMaterializationResult
            {
                NewlyWrittenCount = 0,
                ReusedCount = 0,
                Artifacts = Array.Empty<DiskRecoveryMaterializedArtifact>()
            };

        NtfsVolumeDescriptor volume = await
            ReopenNtfsVolumeAsync(source,
                    report,
                    cancellationToken)
               .ConfigureAwait(
                    false);
        // Candidates are checked again against the reopened volume, not just against the caller's
        // report.
        ValidateProvenanceSurvived(candidates,
            volume);
        NtfsMetadataReadResult metadataResult =
            await NtfsMetadataReader.ReadAsync(
                    source,
                    volume,
                    new(4096, 8),
                    cancellationToken)
               .ConfigureAwait(
                    false);
        // Any status other than Complete, or null metadata, ends the run with OutputIo, and the
        // issue code is put in the message.
        if (metadataResult.Status !=
            NtfsMetadataReadStatus.Complete ||
            metadataResult.Metadata is null)
            throw new
                DiskRecoveryMaterializationException(DiskRecoveryMaterializationIssueCode
                        .OutputIo,
                    "NTFS metadata required to hydrate hardlinked deleted-file " +
                    "artifacts was unavailable: " +
                    $"{metadataResult.IssueCode}.");
        await
            HydrateResidentArtifactsAsync(candidates,
                    metadataResult.Metadata,
                    cancellationToken)
               .ConfigureAwait(false);
        // The context is built only when at least one candidate needs it; otherwise
        // ExtractArtifactAsync receives null.
        MftRecoveryContext? mftContext = candidates.Any(RequiresMftRecoveryContext)
            ? new(volume,
                metadataResult.Metadata.MftRuns,
                metadataResult.Metadata.MftFileSize,
                metadataResult
                   .Metadata
                   .MftValidDataLength)
            : null;

        cancellationToken.ThrowIfCancellationRequested();
        source.VerifyUnchanged();
        // Once the directory exists, the path is normalized and bound to the source again, because
        // the created path can resolve differently from the requested one.
        CreateRootDirectoryOrThrow(outputPath,
            DiskRecoveryMaterializationIssueCode.OutputIo);
        outputPath = NormalizedRootPath(
            outputPath,
            nameof(outputDirectory));
        ValidateSourceBinding(outputPath, source.Identity.AbsolutePath,
            nameof(outputDirectory));
        using StagingDirectoryLease stagingLease =
            AcquireStagingDirectoryLease(outputPath,
                DiskRecoveryMaterializationIssueCode.OutputIo,
                nameof(outputDirectory));
        // From here on, every staged and recovered path is derived from the lease root rather than
        // the caller's directory.
        outputPath = stagingLease.RootPath;
        ValidateSourceBinding(stagingLease,
            source.Identity.AbsolutePath,
            nameof(outputDirectory),
            DiskRecoveryMaterializationIssueCode.ArtifactValidationFailed);

        // Ordinal comparison means two hashes match only when their characters are exactly equal,
        // including case.
        Dictionary<string,
                ArtifactFileRecord> artifactsByHash =
            new(StringComparer.Ordinal);
        List<ArtifactOccurrence> occurrences = new(candidates.Length);
        List<string> stagedPaths = new();
        // The running total spans all candidates; for example, chunks of 100 and 150 bytes report
        // 100 and then 250.
        long bytesCopied = 0;
        // Cleared when a binding check fails after staging, so the finally block leaves staged
        // files untouched.
        bool cleanupStaged = true;

        try
        {
            foreach (
                DiskRecoveryCandidate candidate in
                candidates)
            {
                cancellationToken.ThrowIfCancellationRequested();
                source.VerifyUnchanged();
                // The GUID suffix keeps names distinct even when two candidates share a hash, so a
                // duplicate never overwrites the first staged copy.
                string stagedPath =
                    Path.Combine(outputPath,
                        $"wedecrypt-recovery-artifact-{candidate.ArtifactSha256}.{Guid.NewGuid():N}.tmp");
                // The path is tracked before extraction, so a partly written file is still removed
                // if extraction throws.
                stagedPaths.Add(stagedPath);

                await
                    ExtractArtifactAsync(source,
                            candidate,
                            mftContext,
                            stagedPath,
                            count =>
                            {
                                bytesCopied += count;
                                // A null progress is tolerated; bytes are still counted.
                                progress?.Report(bytesCopied);
                            },
                            cancellationToken)
                       .ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                source.VerifyUnchanged();

                await
                    ValidateStagedArtifactAsync(stagedPath, candidate,
                            cancellationToken)
                       .ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                source.VerifyUnchanged();
                // For a hash seen earlier in this batch, the new copy is deleted and the
                // occurrence is linked to the first copy with its duplicate flag set.
                if (artifactsByHash.TryGetValue(candidate
                       .ArtifactSha256, out ArtifactFileRecord? artifact))
                {
                    DeleteStagedArtifact(stagedPath,
                        DiskRecoveryMaterializationIssueCode.OutputIo);
                    stagedPaths
                       .Remove(stagedPath);
                    occurrences.Add(new
                    (
                        candidate,
                        artifact,
                        true
                    ));
                }
                else
                {
                    // For a new hash, the staged copy becomes the file later published to this
                    // path.
                    string recoveredPath = RecoveredArtifactPath(outputPath,
                        candidate);
                    artifact = new
                    (
                        candidate,
                        stagedPath,
                        recoveredPath
                    );
                    artifactsByHash.Add(candidate.ArtifactSha256,
                        artifact);
                    occurrences.Add(new(candidate,
                        artifact,
                        false));
                }
            }

            using OutputSession outputSession =
                await
                    CreateOutputSessionAsync(outputPath,
                            cancellationToken)
                       .ConfigureAwait(
                            false);

            try
            {
                // If the binding has changed, staged files are left in place instead of being
                // deleted through a path that may now point elsewhere.
                ValidateSourceBinding(stagingLease,
                    source.Identity.AbsolutePath,
                    nameof(outputDirectory),
                    DiskRecoveryMaterializationIssueCode.ArtifactValidationFailed);
            }
            catch
            {
                cleanupStaged = false;
                throw;
            }

            // Each kept copy is validated a second time just before publishing, because time has
            // passed since it was extracted.
            foreach (ArtifactFileRecord artifact in artifactsByHash.Values)
            {
                await
                    ValidateStagedArtifactAsync(artifact.StagedPath,
                            artifact.Candidate,
                            cancellationToken)
                       .ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
            }

            foreach (ArtifactFileRecord currentArtifact in artifactsByHash.Values)
            {
                // When a file already at the target path matches, that file is kept and the staged
                // copy is discarded.
                if (await
                        ExistingArtifactMatchesAsync(currentArtifact.ArtifactPath,
                                currentArtifact.Candidate,
                                cancellationToken)
                           .ConfigureAwait(false))
                {
                    currentArtifact.Reused = true;
                    DeleteStagedArtifact(currentArtifact.StagedPath,
                        DiskRecoveryMaterializationIssueCode.OutputIo);
                    stagedPaths.Remove(currentArtifact.StagedPath);
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
            source.VerifyUnchanged();
            // This is the last binding check before publishing, and it follows the same no-cleanup
            // rule on failure.
            try
            {
                ValidateSourceBinding(stagingLease,
                    source.Identity.AbsolutePath,
                    nameof(outputDirectory),
                    DiskRecoveryMaterializationIssueCode.ArtifactValidationFailed);
            }
            catch
            {
                cleanupStaged = false;
                throw;
            }

            // Only artifacts not marked Reused are published; the rest are either duplicates or
            // already on disk.
            PublishStagedArtifacts(
                artifactsByHash.Values
                   .Where(static artifact => !artifact.Reused)
                   .ToArray(),
                DiskRecoveryMaterializationIssueCode.OutputIo);

            List<DiskRecoveryMaterializedArtifact> returned =
                new(occurrences.Count);
            long newlyWritten = 0;
            long reused = 0;
            // For example, occurrences A, A and B with no existing files give newlyWritten 2 and
            // reused 1, because the second A is a duplicate.
            foreach (ArtifactOccurrence plan in occurrences)
            {
                bool reusedForThisRequest = plan.IntraBatchDuplicate ||
                    plan.Artifact.Reused;
                if (reusedForThisRequest)
                {
                    reused++;
                }
                else
                {
                    newlyWritten++;
                    // Marking the artifact after its first count means any later occurrence of it
                    // also counts as reused.
                    plan.Artifact.Reused = true;
                }

                returned.Add(new DiskRecoveryMaterializedArtifact
                {
                    OccurrenceKey = plan.Candidate.OccurrenceKey,
                    ArtifactSha256 = plan.Candidate.ArtifactSha256,
                    ArtifactPath = plan.Artifact.ArtifactPath,
                    WasReused = reusedForThisRequest
                });
            }

            return new DiskRecoveryMaterializationResult
            {
                NewlyWrittenCount = newlyWritten,
                ReusedCount = reused,
                Artifacts = returned
            };
        }
        finally
        {
            // This runs on success as well as failure, and it tries to delete every path still
            // listed, but only while cleanup is enabled and the binding is still intact.
            if (cleanupStaged &&
                IsSourceBindingIntact(stagingLease,
                    source.Identity.AbsolutePath,
                    nameof(outputDirectory),
                    DiskRecoveryMaterializationIssueCode.ArtifactValidationFailed))
                foreach (string path in stagedPaths)
                    TryDeleteStagedArtifact(path);
        }
    }

    /// <summary>
    /// Reprobes the image at the partition offset in the report and returns the only volume found,
    /// after confirming that its identity matches the report.
    /// </summary>
    private static async ValueTask<NtfsVolumeDescriptor>
        ReopenNtfsVolumeAsync(IRandomAccessImageSource source,
            DiskImageRecoveryReport report,
            CancellationToken cancellationToken)
    {
        // The second option is 64L * 1024 * 1024, which is 67,108,864 bytes.
        DiskLayoutProbeResult probe =
            await DiskLayoutProbe.ProbeAsync(
                    source,
                    new DiskLayoutProbeOptions(report.PartitionOffset,
                        64L * 1024 * 1024),
                    cancellationToken)
               .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        source.VerifyUnchanged();
        // The probe must succeed, find exactly one volume, and give an identity that matches the
        // report exactly; otherwise the provenance is rejected.
        if (probe.Status != DiskLayoutProbeStatus.Success ||
            probe.Volumes.Count != 1 ||
            !string.Equals(
                NtfsDeletedMediaScanner.BuildVolumeIdentity(probe.Volumes[0]),
                report.VolumeIdentity,
                StringComparison.Ordinal))
            throw new
                DiskRecoveryMaterializationException(DiskRecoveryMaterializationIssueCode
                        .InvalidProvenance,
                    "The disk image no longer exposes the NTFS volume recorded " +
                    "in the recovery provenance.");

        return probe.Volumes[0];
    }
}

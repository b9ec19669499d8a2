/*
 * The core piece of DiskRecoveryArtifactWriter: the per-path update gates behind OutputSession, the
 * staging-directory lease, the records that tie candidates to staged and published files, the MFT
 * provenance context, and the checks that bind a report, its candidates and an output folder to
 * the source image before anything is written.
 */
using System.Security.Cryptography;
using Carving;
using WeChatDecrypt.Recovery.Core.DiskImages;
using WeChatDecrypt.Recovery.Core.DiskImages.Ntfs;
using WeChatDecrypt.Recovery.Core.Models;

namespace WeChatDecrypt.Recovery.Core.Recovery;

public static partial class DiskRecoveryArtifactWriter
{
    /// <summary>The NTFS attribute type of a file's DATA attribute.</summary>
    private const uint DataAttributeType = 0x80;

    // Guards updateLocks; each normalized output path maps to one gate while it has holders.
    private static readonly object updateLocksGate = new();
    private static readonly Dictionary<string, PathGate> updateLocks = new(StringComparer.Ordinal);

    private static ValueTask<OutputSession> CreateOutputSessionAsync(string path, CancellationToken cancellation) =>
        WithUpdateLockAsync(path, cancellation);

    /// <summary>
    /// Undoes one holder count; the gate leaves the dictionary with its last holder. The semaphore
    /// is released only when it was acquired.
    /// </summary>
    private static void ReleaseUpdateLock(string normalizedPath, PathGate gate, bool acquired)
    {
        if (acquired)
            gate.GetSemaphore().Release();
        lock (updateLocksGate)
        {
            var holders = gate.GetHolders() - 1;
            gate.SetHolders(holders);
            if (holders == 0 && updateLocks.TryGetValue(normalizedPath, out var current) && ReferenceEquals(current, gate))
                updateLocks.Remove(normalizedPath);
        }
    }

    private sealed class PathGate
    {
        private readonly SemaphoreSlim semaphore = new(1, 1);
        private int holders;

        internal int GetHolders() => holders;

        internal void SetHolders(int value) => holders = value;

        internal SemaphoreSlim GetSemaphore() => semaphore;
    }

    /// <summary>Holds the update gate of one output path until it is disposed.</summary>
    private sealed class OutputSession : IDisposable
    {
        private readonly string path;
        private readonly PathGate gate;
        private bool released;

        internal OutputSession(string path, PathGate gate)
        {
            this.path = path;
            this.gate = gate;
        }

        public void Dispose()
        {
            if (released) return;
            released = true;
            ReleaseUpdateLock(path, gate, true);
        }
    }

    /// <summary>
    /// The output folder that staged and recovered files are placed in, resolved once when the
    /// lease is taken; a released lease no longer binds.
    /// </summary>
    private sealed class StagingDirectoryLease : IDisposable
    {
        internal StagingDirectoryLease(string rootPath) => RootPath = rootPath;

        internal string RootPath { get; }

        internal bool IsReleased { get; private set; }

        public void Dispose() => IsReleased = true;
    }

    /// <summary>One distinct artifact: its first candidate, its staged copy and its final path.</summary>
    private sealed class ArtifactFileRecord
    {
        internal ArtifactFileRecord(DiskRecoveryCandidate candidate, string stagedPath, string artifactPath)
        {
            Candidate = candidate;
            StagedPath = stagedPath;
            ArtifactPath = artifactPath;
        }

        internal DiskRecoveryCandidate Candidate { get; }

        internal string StagedPath { get; }

        internal string ArtifactPath { get; }

        internal bool Reused { get; set; }
    }

    private sealed record ArtifactOccurrence(
        DiskRecoveryCandidate Candidate,
        ArtifactFileRecord Artifact,
        bool IntraBatchDuplicate);

    /// <summary>The reopened NTFS volume and the extent of its $MFT, for re-reading file records.</summary>
    private sealed class MftRecoveryContext
    {
        private readonly NtfsVolumeDescriptor volume;

        internal MftRecoveryContext(
            NtfsVolumeDescriptor volume, IReadOnlyList<NtfsDataRun> mftRuns, long mftFileSize, long mftValidDataLength)
        {
            this.volume = volume;
            MftRuns = mftRuns;
            MftFileSize = mftFileSize;
            MftValidDataLength = mftValidDataLength;
        }

        internal IReadOnlyList<NtfsDataRun> MftRuns { get; }

        internal long MftFileSize { get; }

        internal long MftValidDataLength { get; }

        internal NtfsVolumeDescriptor GetVolume() => volume;
    }

    private static bool IsMftCandidate(DiskRecoveryCandidate candidate) =>
        candidate.Method == DiskRecoveryMethod.NtfsDeletedFile && candidate.MftRecordNumber is not null;

    private static bool RequiresMftRecoveryContext(DiskRecoveryCandidate candidate) => IsMftCandidate(candidate);

    /// <summary>A deleted file whose data stays in its own clusters rather than in the record.</summary>
    private static bool IsStatic(DiskRecoveryCandidate candidate) =>
        IsMftCandidate(candidate) && candidate.Allocation == DiskAllocationEvidence.DeletedRunAllClustersFree;

    /// <summary>Sniffing by content is allowed only for names that the scanner allowed it for.</summary>
    private static bool RequiresStrictMatch(DiskRecoveryCandidate candidate) =>
        NtfsDeletedMediaScanner.CanSniffContainer(candidate.OriginalFileName);

    private static ValueTask<byte[]> GetArtifactBytesAsync(
        IRandomAccessImageSource source, DiskRecoveryCandidate candidate, MftRecoveryContext provenance,
        bool wantsResident, CancellationToken cancellation) =>
        ReadExactNtfsValueAsync(provenance, candidate, source, wantsResident, cancellation);

    private static ValueTask HydrateResidentArtifactsAsync(
        IReadOnlyList<DiskRecoveryCandidate> candidates, NtfsMetadataSnapshot metadata, CancellationToken cancellation) =>
        VerifyNtfsMetadataAddressContractAsync(candidates, metadata, cancellation);

    private static ValueTask ExtractArtifactAsync(
        IRandomAccessImageSource source, DiskRecoveryCandidate candidate, MftRecoveryContext? context,
        string stagedPath, Action<int> onChunkWritten, CancellationToken cancellation) =>
        WriteRawArtifactAsync(candidate, context!, source, stagedPath, onChunkWritten, cancellation);

    private static ValueTask ValidateStagedArtifactAsync(
        string path, DiskRecoveryCandidate candidate, CancellationToken cancellation) =>
        MaterializeAndVerifyAsync(candidate, path, cancellation);

    /// <summary>
    /// The report must come from this image, and each of its candidates from the report's volume
    /// with an occurrence key that its own fields still give.
    /// </summary>
    private static IReadOnlyDictionary<string, DiskRecoveryCandidate> ValidatedProvenanceRowsByKey(
        IRandomAccessImageSource source, DiskImageRecoveryReport report)
    {
        if (!string.Equals(report.SourceImageSha256, source.Identity.Sha256, StringComparison.Ordinal))
            throw CreateIssue(DiskRecoveryMaterializationIssueCode.InvalidProvenance,
                "The recovery report was not produced from this disk image.");
        var rows = new Dictionary<string, DiskRecoveryCandidate>(StringComparer.Ordinal);
        foreach (var candidate in report.Candidates)
        {
            if (!string.Equals(candidate.SourceImageSha256, report.SourceImageSha256, StringComparison.Ordinal) ||
                candidate.PartitionOffset != report.PartitionOffset ||
                !string.Equals(candidate.VolumeIdentity, report.VolumeIdentity, StringComparison.Ordinal) ||
                !string.Equals(candidate.OccurrenceKey,
                    CandidateFingerprint.ComputeFingerprint(candidate with { OccurrenceKey = string.Empty }),
                    StringComparison.Ordinal) ||
                !rows.TryAdd(candidate.OccurrenceKey, candidate))
            {
                throw CreateIssue(DiskRecoveryMaterializationIssueCode.InvalidProvenance,
                    $"The recovery report holds an inconsistent candidate: {candidate.OccurrenceKey}.");
            }
        }
        return rows;
    }

    private static DiskRecoveryCandidate[] ValidatedCandidateSnapshots(
        IReadOnlyCollection<string> occurrenceKeys, IReadOnlyDictionary<string, DiskRecoveryCandidate> rows)
    {
        var candidates = new List<DiskRecoveryCandidate>(occurrenceKeys.Count);
        foreach (var key in occurrenceKeys)
        {
            if (key is null || !rows.TryGetValue(key, out var candidate))
                throw CreateIssue(DiskRecoveryMaterializationIssueCode.InvalidProvenance,
                    $"The occurrence {key} is not in the recovery report.");
            candidates.Add(candidate);
        }
        return candidates.ToArray();
    }

    private static void ValidateProvenanceSurvived(IReadOnlyList<DiskRecoveryCandidate> candidates, NtfsVolumeDescriptor volume)
    {
        var identity = NtfsDeletedMediaScanner.BuildVolumeIdentity(volume);
        foreach (var candidate in candidates)
        {
            if (candidate.PartitionOffset != volume.PartitionOffset ||
                !string.Equals(candidate.VolumeIdentity, identity, StringComparison.Ordinal))
                throw CreateIssue(DiskRecoveryMaterializationIssueCode.InvalidProvenance,
                    $"The candidate {candidate.OccurrenceKey} no longer belongs to the reopened volume.");
        }
    }

    /// <summary>The candidate's record must lie inside the valid part of the reopened $MFT.</summary>
    private static void ValidateMftContext(DiskRecoveryCandidate candidate, MftRecoveryContext context)
    {
        var volume = context.GetVolume();
        if (candidate.PartitionOffset != volume.PartitionOffset ||
            candidate.MftLogicalOffset is not { } logicalOffset ||
            logicalOffset < 0 ||
            logicalOffset > context.MftValidDataLength - volume.Boot.FileRecordSize ||
            candidate.MftRecordSourceSegments.Count == 0)
        {
            throw CreateIssue(DiskRecoveryMaterializationIssueCode.InvalidProvenance,
                $"The MFT provenance of {candidate.OccurrenceKey} is outside the volume's MFT.");
        }
    }

    /// <summary>
    /// The live attribute must still hold exactly the one run that the candidate copies, with the
    /// same data size.
    /// </summary>
    private static void ValidateNonResidentValue(
        DiskRecoveryCandidate candidate, NtfsVolumeDescriptor volume, NtfsAttributeMetadata attribute)
    {
        if (attribute.DataSize != candidate.CandidateLength ||
            attribute.Runs.Count != 1 ||
            candidate.Runs.Count != 1 ||
            attribute.Runs[0].Lcn is not { } lcn ||
            candidate.Runs[0].StartLcn != lcn ||
            candidate.Runs[0].ClusterCount != attribute.Runs[0].ClusterCount ||
            candidate.Runs[0].SourceOffset != checked(volume.PartitionOffset + lcn * volume.Boot.BytesPerCluster))
        {
            throw CreateIssue(DiskRecoveryMaterializationIssueCode.CandidateChanged,
                $"The data runs of {candidate.OccurrenceKey} have changed.");
        }
    }

    private static void ValidatePath(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _ = Path.GetFullPath(path);
    }

    private static void ValidateArtifactPath(string path) => ValidatePath(path);

    private static string NormalizedRootPath(string path, string paramName)
    {
        try
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw new ArgumentException(exception.Message, paramName, exception);
        }
    }

    private static bool IsSameOrChild(string path, string parent)
    {
        var comparison = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        return string.Equals(path, parent, comparison) ||
            path.StartsWith(Path.TrimEndingDirectorySeparator(parent) + Path.DirectorySeparatorChar, comparison);
    }

    /// <summary>The output folder may not be the image itself or lie inside it.</summary>
    private static void ValidateSourceBinding(string outputPath, string sourcePath, string paramName)
    {
        var source = Path.TrimEndingDirectorySeparator(Path.GetFullPath(sourcePath));
        if (IsSameOrChild(outputPath, source))
            throw new ArgumentException("The output directory must lie outside the source image.", paramName);
    }

    /// <summary>
    /// The lease must still be held, its folder must still exist as a folder and not lead through a
    /// link, and it must stay outside the source image.
    /// </summary>
    private static void ValidateSourceBinding(
        StagingDirectoryLease lease, string sourcePath, string paramName, DiskRecoveryMaterializationIssueCode issueCode)
    {
        var directory = new DirectoryInfo(lease.RootPath);
        if (lease.IsReleased || !directory.Exists || directory.LinkTarget is not null)
            throw CreateIssue(issueCode, $"The output directory ({paramName}) changed while recovering.");
        try
        {
            ValidateSourceBinding(lease.RootPath, sourcePath, paramName);
        }
        catch (ArgumentException exception)
        {
            throw CreateIssue(issueCode, exception.Message, exception);
        }
    }

    private static bool IsSourceBindingIntact(
        StagingDirectoryLease lease, string sourcePath, string paramName, DiskRecoveryMaterializationIssueCode issueCode)
    {
        try
        {
            ValidateSourceBinding(lease, sourcePath, paramName, issueCode);
            return true;
        }
        catch (DiskRecoveryMaterializationException)
        {
            return false;
        }
    }

    private static void CreateRootDirectoryOrThrow(string path, DiskRecoveryMaterializationIssueCode issueCode)
    {
        try
        {
            Directory.CreateDirectory(path);
        }
        catch (Exception exception) when (IsOutputIoException(exception))
        {
            throw CreateIssue(issueCode, "The output directory could not be created.", exception);
        }
    }

    private static StagingDirectoryLease AcquireStagingDirectoryLease(
        string path, DiskRecoveryMaterializationIssueCode issueCode, string paramName)
    {
        var directory = new DirectoryInfo(path);
        if (!directory.Exists || directory.LinkTarget is not null)
            throw CreateIssue(issueCode, $"The output directory ({paramName}) is not a plain directory.");
        return new StagingDirectoryLease(Path.TrimEndingDirectorySeparator(directory.FullName));
    }

    /// <summary>
    /// One file per distinct artifact, named by its hash so that a later export of the same bytes
    /// finds it again; the extension comes from the deleted file's name.
    /// </summary>
    private static string RecoveredArtifactPath(string outputPath, DiskRecoveryCandidate candidate)
    {
        var extension = Path.GetExtension(Path.GetFileName(candidate.OriginalFileName ?? string.Empty));
        if (extension.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            extension = string.Empty;
        return Path.Combine(outputPath, candidate.ArtifactSha256 + extension);
    }

    private static async ValueTask<bool> ExistingArtifactMatchesAsync(
        string path, DiskRecoveryCandidate candidate, CancellationToken cancellation)
    {
        if (!File.Exists(path))
            return false;
        try
        {
            await ValidateFinalDatabaseUnchangedAsync(path, candidate, cancellation).ConfigureAwait(false);
            return true;
        }
        catch (DiskRecoveryMaterializationException exception) when (
            exception.IssueCode == DiskRecoveryMaterializationIssueCode.InvalidProvenance)
        {
            return false;
        }
    }

    /// <summary>
    /// The file must have the candidate's length and SHA-256; a mismatch is InvalidProvenance and a
    /// file that can't be read is InputSource.
    /// </summary>
    private static async ValueTask ValidateFinalDatabaseUnchangedAsync(
        string path, DiskRecoveryCandidate candidate, CancellationToken cancellation)
    {
        string hash;
        try
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous);
            if (stream.Length != candidate.CandidateLength)
                throw CreateIssue(DiskRecoveryMaterializationIssueCode.InvalidProvenance,
                    $"The existing file differs from {candidate.OccurrenceKey}.");
            hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellation).ConfigureAwait(false));
        }
        catch (Exception exception) when (IsOutputIoException(exception) && exception is not DiskRecoveryMaterializationException)
        {
            throw CreateIssue(DiskRecoveryMaterializationIssueCode.InputSource, exception.Message, exception);
        }
        if (!string.Equals(hash, candidate.ArtifactSha256, StringComparison.OrdinalIgnoreCase))
            throw CreateIssue(DiskRecoveryMaterializationIssueCode.InvalidProvenance,
                $"The existing file differs from {candidate.OccurrenceKey}.");
    }

    private static void DeleteStagedArtifact(string path, DiskRecoveryMaterializationIssueCode issueCode)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (IsOutputIoException(exception))
        {
            throw CreateIssue(issueCode, "A staged artifact could not be deleted.", exception);
        }
    }

    private static void TryDeleteStagedArtifact(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (IsOutputIoException(exception))
        {
        }
    }

    /// <summary>Moves each staged copy to its final name; an existing file is never overwritten.</summary>
    private static void PublishStagedArtifacts(
        IReadOnlyList<ArtifactFileRecord> artifacts, DiskRecoveryMaterializationIssueCode issueCode)
    {
        foreach (var artifact in artifacts)
        {
            try
            {
                File.Move(artifact.StagedPath, artifact.ArtifactPath, overwrite: false);
            }
            catch (Exception exception) when (IsOutputIoException(exception))
            {
                throw CreateIssue(issueCode, "A recovered artifact could not be published.", exception);
            }
        }
    }

    private static ValueTask ExecuteOutputAsync(
        FileStream stream, DiskRecoveryMaterializationIssueCode issueCode, Func<ValueTask> body) =>
        CleanupCopyAsync(body, stream, issueCode);

    private static async ValueTask WriteAsync(
        Stream output, ReadOnlyMemory<byte> data, DiskRecoveryMaterializationIssueCode issueCode,
        CancellationToken cancellation)
    {
        try
        {
            await output.WriteAsync(data, cancellation).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsCopyRuntimeException(exception))
        {
            throw ToCopyException(issueCode, "Writing the output file failed.", exception);
        }
    }

    private static bool IsOutputIoException(Exception exception) =>
        exception is IOException or UnauthorizedAccessException;

    /// <summary>
    /// Output failures are wrapped; the writer's own issues and a changed source pass unchanged.
    /// </summary>
    private static bool IsCopyRuntimeException(Exception exception) =>
        exception is (IOException or UnauthorizedAccessException or NotSupportedException or ObjectDisposedException)
            and not DiskRecoveryMaterializationException and not ImageSourceChangedException;

    private static DiskRecoveryMaterializationException ToCopyException(
        DiskRecoveryMaterializationIssueCode issueCode, string message, Exception innerException) =>
        new(issueCode, message, innerException);

    private static DiskRecoveryMaterializationException CreateIssue(
        DiskRecoveryMaterializationIssueCode issueCode, string message, Exception? innerException = null) =>
        innerException is null ? new(issueCode, message) : new(issueCode, message, innerException);
}

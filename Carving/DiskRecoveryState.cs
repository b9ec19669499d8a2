/*
 * Tracks one deleted-media scan across two channels, MFT records and carving, plus scanner-level
 * budget stops, and fingerprints candidates. Accepted candidates are appended, and their source
 * spans go into a list of covered byte ranges. The first range query sorts and merges that list;
 * after that, new ranges are inserted in sorted order so lookups can binary-search. A budget check
 * that fails sets an exhausted flag and ScanStopped and adds a rejection, so the caller must test
 * ScanStopped or the Try results to halt. BuildReport turns the counters, flags and rejections
 * into a report, and CandidateFingerprint hashes a candidate's identifying fields into a hex
 * digest.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using WeChatDecrypt.Recovery.Core.DiskImages;
using WeChatDecrypt.Recovery.Core.DiskImages.Ntfs;
using WeChatDecrypt.Recovery.Core.Models;
using WeChatDecrypt.Recovery.Core.Recovery;

namespace Carving;

/// <summary>
/// Mutable bookkeeping for one NTFS deleted-media scan: counters, budgets,
/// recorded rejections and the set of source byte ranges already claimed by candidates.
/// </summary>
internal sealed class DiskRecoveryState
{
    /// <summary>
    /// Accepted candidates from both channels, in acceptance order; its count is what
    /// MaximumCandidates is checked against.
    /// </summary>
    private readonly List<DiskRecoveryCandidate> candidates = new();
    private readonly List<DiskRecoveryRejection> rejections = new();
    /// <summary>
    /// Per-reason totals of every rejection, including those beyond the recorded-rejection cap.
    /// </summary>
    private readonly Dictionary<DiskRecoveryRejectionReason, long> rejectedByReason = new();
    /// <summary>
    /// Half-open [Start, End) source spans claimed by candidates; unsorted until the first query,
    /// then kept sorted and non-overlapping.
    /// </summary>
    private readonly List<ByteRange> ranges = new();
    /// <summary>
    /// False while ranges is append-only; once MergeRanges has run it stays true and
    /// AddCoveredRange switches to sorted insertion.
    /// </summary>
    private bool rangesMerged;

    internal DiskRecoveryState(
        IRandomAccessImageSource imageSource,
        NtfsVolumeDescriptor volume,
        DiskImageRecoveryOptions options)
    {
        ImageSource = imageSource;
        Volume = volume;
        Options = options;
        VolumeIdentity = NtfsDeletedMediaScanner.BuildVolumeIdentity(volume);
    }

    internal IRandomAccessImageSource ImageSource { get; }

    internal NtfsVolumeDescriptor Volume { get; }

    internal DiskImageRecoveryOptions Options { get; }

    internal string VolumeIdentity { get; }

    internal IReadOnlyList<ByteRange> Ranges => ranges;

    /// <summary>
    /// Set by any of the three budget stops; nothing here clears it.
    /// </summary>
    internal bool ScanStopped { get; private set; }

    internal long MftAttemptCount { get; private set; }

    internal long MftAcceptedCount { get; private set; }

    internal long MftRejectedCount { get; private set; }

    internal long MftSkippedCount { get; set; }

    internal long CarveInspectionAttemptCount { get; private set; }

    internal long CarveAcceptedCount { get; private set; }

    internal long CarveRejectedCount { get; private set; }

    internal long ScannerRejectedCount { get; private set; }

    internal long ScannedBytes { get; set; }

    internal bool CandidateBudgetExhausted { get; private set; }

    internal bool InspectionAttemptBudgetExhausted { get; private set; }

    internal bool ByteBudgetExhausted { get; private set; }

    /// <summary>
    /// Counts the MFT record as both attempted and rejected.
    /// </summary>
    internal void RecordMftRejection(
        DiskRecoveryRejectionReason reason,
        NtfsMftRecordEnvelope record,
        string? detail = null)
    {
        MftAttemptCount++;
        MftRejectedCount++;
        // The record's first source segment locates the rejection; a record with no segments is
        // reported without an offset.
        long? sourceOffset = record.SourceSegments.Count != 0
            ? record.SourceSegments[0].SourceOffset
            : null;
        AddRejection(new DiskRecoveryRejection(
            DiskRecoveryRejectionChannel.Mft,
            reason,
            sourceOffset,
            record.RecordNumber,
            detail));
    }

    internal bool TryAddMftCandidate(DiskRecoveryCandidate candidate, NtfsMftRecordEnvelope record)
    {
        // The budget is checked before the add, so with MaximumCandidates 100 the 101st candidate
        // is refused; that refusal itself counts as an MFT attempt and rejection through
        // RecordMftRejection.
        if (candidates.Count >= Options.MaximumCandidates)
        {
            CandidateBudgetExhausted = true;
            ScanStopped = true;
            RecordMftRejection(DiskRecoveryRejectionReason.CandidateBudgetExceeded, record);
            return false;
        }

        MftAttemptCount++;
        MftAcceptedCount++;
        candidates.Add(candidate);
        // A candidate without a source offset claims no bytes and adds no covered range.
        if (candidate.SourceByteOffset.HasValue)
        {
            AddCoveredRange(candidate.SourceByteOffset.Value, candidate.CandidateLength);
        }

        return true;
    }

    /// <summary>
    /// With MaximumInspectionAttempts 3, calls one to three succeed and every later call fails,
    /// each failure recording a new scanner rejection rather than just the first.
    /// </summary>
    internal bool TryConsumeInspectionAttempt(long sourceOffset)
    {
        if (CarveInspectionAttemptCount >= Options.MaximumInspectionAttempts)
        {
            InspectionAttemptBudgetExhausted = true;
            ScanStopped = true;
            RecordScannerRejection(DiskRecoveryRejectionReason.InspectionAttemptBudgetExceeded, sourceOffset);
            return false;
        }

        CarveInspectionAttemptCount++;
        return true;
    }

    internal bool TryAddCarvedCandidate(DiskRecoveryCandidate candidate)
    {
        if (candidates.Count >= Options.MaximumCandidates)
        {
            CandidateBudgetExhausted = true;
            ScanStopped = true;
            RecordCarveRejection(
                DiskRecoveryRejectionReason.CandidateBudgetExceeded,
                candidate.SourceByteOffset,
                null);
            return false;
        }

        CarveAcceptedCount++;
        candidates.Add(candidate);
        // The offset is dereferenced without a check, so a carved candidate must carry a source
        // offset; a null one throws.
        AddCoveredRange(candidate.SourceByteOffset!.Value, candidate.CandidateLength);
        return true;
    }

    internal void RecordCarveRejection(
        DiskRecoveryRejectionReason reason,
        long? sourceOffset,
        string? detail = null)
    {
        CarveRejectedCount++;
        AddRejection(new DiskRecoveryRejection(
            DiskRecoveryRejectionChannel.Carve,
            reason,
            sourceOffset,
            null,
            detail));
    }

    /// <summary>
    /// Repeated calls after the first are ignored, so the byte budget yields at most one scanner
    /// rejection.
    /// </summary>
    internal void MarkByteBudgetExceeded(long sourceOffset)
    {
        if (ByteBudgetExhausted)
        {
            return;
        }

        ByteBudgetExhausted = true;
        ScanStopped = true;
        RecordScannerRejection(DiskRecoveryRejectionReason.ByteBudgetExceeded, sourceOffset);
    }

    /// <summary>Returns whether any claimed range overlaps the given byte span.</summary>
    internal bool CoversRange(long start, long length)
    {
        // Ranges are half-open, so a span that only touches a range does not overlap it: with
        // [10,20) and [30,40), CoversRange(20, 5) finds [30,40), and 30 < 25 is false. checked
        // makes an overflowing end throw OverflowException instead of wrapping.
        var end = checked(start + length);
        // Because merged ranges are sorted and disjoint, the first range ending after start is the
        // only one that can overlap the span.
        var index = FindFirstRangeEndingAfter(start);
        if (index < ranges.Count)
        {
            return ranges[index].Start < end;
        }

        return false;
    }

    /// <summary>Sorts the claimed ranges and joins overlapping or touching ones.</summary>
    internal void MergeRanges()
    {
        if (rangesMerged)
        {
            return;
        }

        // Sorting by Start lets one pass merge: each range either extends the last written range
        // or opens a new one.
        ranges.Sort((left, right) => left.Start.CompareTo(right.Start));
        var writeIndex = 0;
        for (var readIndex = 0; readIndex < ranges.Count; readIndex++)
        {
            var current = ranges[readIndex];
            // Ranges join when the previous End is not below the next Start, so touching spans
            // merge too: [0,10), [10,15), [20,25) become [0,15), [20,25).
            if (writeIndex == 0 || ranges[writeIndex - 1].End < current.Start)
            {
                ranges[writeIndex++] = current;
            }
            else
            {
                var previous = ranges[writeIndex - 1];
                // Max is needed because a range can lie wholly inside the previous one, such as
                // [0,50) followed by [5,10).
                ranges[writeIndex - 1] = new ByteRange(previous.Start, Math.Max(previous.End, current.End));
            }
        }

        // The merged ranges were compacted into the front of the list in place; the leftover tail
        // is dropped.
        if (writeIndex < ranges.Count)
        {
            ranges.RemoveRange(writeIndex, ranges.Count - writeIndex);
        }

        rangesMerged = true;
    }

    /// <summary>Moves an offset that lies inside a claimed range to that range's end.</summary>
    internal long SkipCoveredBytes(long offset)
    {
        // With [100,200), offset 150 returns 200, while 50 and 200 come back unchanged because no
        // range contains them.
        var index = FindFirstRangeEndingAfter(offset);
        if (index < ranges.Count)
        {
            var range = ranges[index];
            if (range.Start <= offset)
            {
                return range.End;
            }
        }

        return offset;
    }

    /// <summary>Limits a span end to the start of the next claimed range.</summary>
    internal long ClampToNextCoveredStart(long offset, long limit)
    {
        // With [100,200), offset 40 and limit 500 give 100; with no later range the limit itself
        // comes back. If offset lies inside a range, that range's start is returned, which is not
        // after offset.
        var index = FindFirstRangeEndingAfter(offset);
        if (index < ranges.Count)
        {
            return Math.Min(ranges[index].Start, limit);
        }

        return limit;
    }

    private int FindFirstRangeEndingAfter(long offset)
    {
        // Every query merges first, which is what sorts the ranges added before the first query;
        // later calls return at once.
        MergeRanges();
        var low = 0;
        var high = ranges.Count;
        while (low < high)
        {
            var middle = low + ((high - low) >> 1);
            // Lower-bound search for the first range whose End exceeds offset; returns
            // ranges.Count when none does.
            if (ranges[middle].End <= offset)
            {
                low = middle + 1;
            }
            else
            {
                high = middle;
            }
        }

        return low;
    }

    internal DiskImageRecoveryReport BuildReport()
    {
        // When several budgets ran out, the candidate budget wins, then the inspection budget,
        // then the byte budget; any of them makes the report partial.
        var issueCode = CandidateBudgetExhausted
            ? DiskImageRecoveryIssueCode.CandidateBudgetExceeded
            : InspectionAttemptBudgetExhausted
                ? DiskImageRecoveryIssueCode.InspectionAttemptBudgetExceeded
                : ByteBudgetExhausted
                    ? DiskImageRecoveryIssueCode.ByteBudgetExceeded
                    : DiskImageRecoveryIssueCode.None;
        // Sorted by enum value so the per-reason map comes out in the same order on every run.
        var orderedRejections = rejectedByReason
            .OrderBy(pair => pair.Key)
            .ToDictionary(pair => pair.Key, pair => pair.Value);

        return new DiskImageRecoveryReport
        {
            Status = issueCode == DiskImageRecoveryIssueCode.None
                ? DiskImageRecoveryStatus.Completed
                : DiskImageRecoveryStatus.PartialLimitReached,
            IssueCode = issueCode,
            IsComplete = issueCode == DiskImageRecoveryIssueCode.None,
            SourceImageSha256 = ImageSource.Identity.Sha256,
            PartitionOffset = Volume.PartitionOffset,
            VolumeIdentity = VolumeIdentity,
            Candidates = candidates.AsReadOnly(),
            Rejections = rejections.AsReadOnly(),
            RejectedByReason = orderedRejections,
            MftAttemptCount = MftAttemptCount,
            MftAcceptedCount = MftAcceptedCount,
            MftRejectedCount = MftRejectedCount,
            MftSkippedCount = MftSkippedCount,
            CarveInspectionAttemptCount = CarveInspectionAttemptCount,
            CarveAcceptedCount = CarveAcceptedCount,
            CarveRejectedCount = CarveRejectedCount,
            ScannerRejectedCount = ScannerRejectedCount,
            CandidateBudgetExhausted = CandidateBudgetExhausted,
            InspectionAttemptBudgetExhausted = InspectionAttemptBudgetExhausted,
            ByteBudgetExhausted = ByteBudgetExhausted,
            ScannedBytes = ScannedBytes,
        };
    }

    private void RecordScannerRejection(DiskRecoveryRejectionReason reason, long sourceOffset)
    {
        ScannerRejectedCount++;
        AddRejection(new DiskRecoveryRejection(
            DiskRecoveryRejectionChannel.Scanner,
            reason,
            sourceOffset,
            null,
            null));
    }

    private void AddRejection(DiskRecoveryRejection rejection)
    {
        // The per-reason count always grows, but the detailed list stops at
        // MaximumRecordedRejections, so the totals may exceed the listed entries.
        rejectedByReason[rejection.Reason] = rejectedByReason.GetValueOrDefault(rejection.Reason) + 1;
        if (rejections.Count < Options.MaximumRecordedRejections)
        {
            rejections.Add(rejection);
        }
    }

    private void AddCoveredRange(long start, long length)
    {
        // Empty or negative lengths claim nothing.
        if (length <= 0)
        {
            return;
        }

        var end = checked(start + length);
        // Before the first query, appending is enough, since MergeRanges will sort and join
        // everything at once.
        if (!rangesMerged)
        {
            ranges.Add(new ByteRange(start, end));
            return;
        }

        // Lower-bound search for the first range starting at or after start.
        var low = 0;
        var high = ranges.Count;
        while (low < high)
        {
            var middle = low + ((high - low) >> 1);
            if (ranges[middle].Start < start)
            {
                low = middle + 1;
            }
            else
            {
                high = middle;
            }
        }

        var index = low;
        var mergedStart = start;
        var mergedEnd = end;
        // Absorbs the preceding range if it reaches start, then every following range that starts
        // at or before the growing end. Example: [0,10), [20,30), [40,50) plus start 8, length 15
        // (end 23) removes [0,10) and [20,30), inserts [0,30) and leaves [40,50).
        if (index > 0 && ranges[index - 1].End >= mergedStart)
        {
            index--;
            mergedStart = ranges[index].Start;
            mergedEnd = Math.Max(mergedEnd, ranges[index].End);
            ranges.RemoveAt(index);
        }

        while (index < ranges.Count && ranges[index].Start <= mergedEnd)
        {
            mergedEnd = Math.Max(mergedEnd, ranges[index].End);
            ranges.RemoveAt(index);
        }

        // Inserting at index keeps the list sorted and disjoint, which the binary searches depend
        // on.
        ranges.Insert(index, new ByteRange(mergedStart, mergedEnd));
    }
}

/// <summary>
/// End is exclusive; CoversRange, MergeRanges and AddCoveredRange all treat it that way.
/// </summary>
internal readonly record struct ByteRange(long Start, long End);

/// <summary>
/// Stable SHA-256 fingerprint over the identifying fields of a recovery candidate.
/// </summary>
internal static class CandidateFingerprint
{
    /// <summary>
    /// These bytes come from a resource string and are hashed first, so these digests differ from
    /// other SHA-256 values over the same field encoding.
    /// </summary>
    private static readonly byte[] Domain = Encoding.ASCII.GetBytes(Resources.Messages.QP());

    internal static string ComputeFingerprint(DiskRecoveryCandidate candidate)
    {
        // Fields are appended in a fixed order; changing the order, adding a field or changing an
        // encoding changes every fingerprint.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(Domain);
        Append(hash, candidate.SourceImageSha256);
        Append(hash, candidate.PartitionOffset);
        // The method enum is hashed as its int value, so renumbering its members changes
        // fingerprints.
        Append(hash, (int)candidate.Method);
        Append(hash, candidate.SourceByteOffset);
        Append(hash, candidate.CandidateLength);
        Append(hash, candidate.MftRecordNumber);
        Append(hash, candidate.MftSequenceNumber);
        Append(hash, candidate.MftLogicalOffset);
        Append(hash, candidate.AttributeInstance);
        Append(hash, candidate.ResidentValueOffsetInRecord);
        Append(hash, candidate.Runs);
        Append(hash, candidate.MftRecordSourceSegments);
        Append(hash, candidate.OriginalLength);
        Append(hash, candidate.ArtifactSha256);
        var digest = hash.GetHashAndReset();
        try
        {
            // Lowercase hex of the 32-byte digest, 64 characters.
            return Convert.ToHexString(digest).ToLowerInvariant();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(digest);
        }
    }

    private static void Append(IncrementalHash hash, IReadOnlyList<PhysicalRun> runs)
    {
        // A count prefix keeps lists of different lengths from producing the same byte stream.
        Append(hash, runs.Count);
        foreach (var run in runs)
        {
            Append(hash, run.SourceOffset);
            Append(hash, run.Length);
            Append(hash, run.StartLcn);
            Append(hash, run.ClusterCount);
        }
    }

    private static void Append(IncrementalHash hash, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        try
        {
            // Strings are prefixed with their UTF-8 byte length, so "ab" then "c" hashes
            // differently from "a" then "bc".
            Append(hash, bytes.Length);
            hash.AppendData(bytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    private static void Append(IncrementalHash hash, long? value)
    {
        // A presence byte tells null from any value: null adds only a 0 byte, while a value adds 1
        // followed by its eight bytes.
        hash.AppendData(new byte[] { (byte)(value.HasValue ? 1 : 0) });
        if (value.HasValue)
        {
            Append(hash, value.Value);
        }
    }

    private static void Append(IncrementalHash hash, int? value)
    {
        // Same presence-byte scheme as the long? overload, followed by a four-byte value.
        hash.AppendData(new byte[] { (byte)(value.HasValue ? 1 : 0) });
        if (value.HasValue)
        {
            Append(hash, value.Value);
        }
    }

    private static void Append(IncrementalHash hash, long value)
    {
        Span<byte> buffer = stackalloc byte[8];
        // Little-endian is written explicitly, so the fingerprint does not depend on the machine's
        // byte order.
        BinaryPrimitives.WriteInt64LittleEndian(buffer, value);
        hash.AppendData(buffer);
        // The stack buffer is cleared after hashing, as are the other temporary buffers here.
        CryptographicOperations.ZeroMemory(buffer);
    }

    private static void Append(IncrementalHash hash, int value)
    {
        Span<byte> buffer = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(buffer, value);
        hash.AppendData(buffer);
        CryptographicOperations.ZeroMemory(buffer);
    }
}

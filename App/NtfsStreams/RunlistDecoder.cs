/*
 * Decodes a mapping-pairs run list into NtfsDataRun entries covering startVcn through highestVcn,
 * or fails with an issue code and an offset relative to the run list. Each header byte gives the
 * widths of a length field and a signed LCN delta. The deltas accumulate into an absolute LCN, and
 * a zero delta width marks a sparse run. After the zero terminator, the runs must end exactly at
 * highestVcn + 1, and no two allocated ranges may share clusters.
 */
using WeChatDecrypt.Recovery.Core.DiskImages.Ntfs;

namespace App.NtfsStreams;

/// <summary>Stateless NTFS runlist decoder with VCN and cluster budget checks.</summary>
internal static class RunlistDecoder
{
    private const int MaximumRunCount = 65_536;

    internal static NtfsDataRunParseResult DecodeRunlist(ReadOnlySpan<byte> mappingPairs, long startVcn,
        long highestVcn, long totalClusters, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Lowest 0 with highest -1 is an empty list, which must be only the terminator.
        bool hasZeroRange = startVcn == 0 && highestVcn == -1;
        if (startVcn < 0 || (!hasZeroRange && highestVcn < startVcn)) return NtfsDataRunParseResult.Failure(NtfsMetadataIssueCode.VcnDiscontinuity, 0);
        var runs = new List<NtfsDataRun>(Math.Min(mappingPairs.Length, 256));
        var explicitRanges = new List<(long Start, long End, int Offset)>();
        long currentVcn = startVcn; long lcn = 0; int offset = 0; bool terminated = false;
        while (offset < mappingPairs.Length)
        {
            if ((runs.Count & 255) == 0) cancellationToken.ThrowIfCancellationRequested();
            int runStart = offset;
            byte header = mappingPairs[offset++]; if (header == 0) { terminated = true; break; }
            // For example, header 0x21 means 1 length byte and 2 delta bytes.
            int lengthWidth = header & 0x0f, offsetWidth = header >> 4;
            if (lengthWidth < 1 || lengthWidth > 8 || offsetWidth > 8) return NtfsDataRunParseResult.Failure(NtfsMetadataIssueCode.RunlistMalformed, runStart);
            // Both fields must fit before the end of the span.
            if (lengthWidth + offsetWidth > mappingPairs.Length - offset) return NtfsDataRunParseResult.Failure(NtfsMetadataIssueCode.RunlistMalformed, runStart);
            ulong rawLength = ReadUnsigned(mappingPairs.Slice(offset, lengthWidth)); if (rawLength == 0) return NtfsDataRunParseResult.Failure(NtfsMetadataIssueCode.RunlistMalformed, offset);
            if (rawLength > long.MaxValue) return NtfsDataRunParseResult.Failure(NtfsMetadataIssueCode.ArithmeticOverflow, offset);
            long length = (long)rawLength;
            offset += lengthWidth;
            long? logicalOffset = null; bool isSparse = offsetWidth == 0;
            if (!isSparse)
            {
                long delta = ReadSigned(mappingPairs.Slice(offset, offsetWidth));
                try { lcn = checked(lcn + delta); }
                catch (OverflowException) { return NtfsDataRunParseResult.Failure(NtfsMetadataIssueCode.ArithmeticOverflow, offset); }
                // The run must lie wholly inside the volume: lcn plus length is at most
                // totalClusters.
                if (lcn < 0 || lcn >= totalClusters || length > totalClusters - lcn) return NtfsDataRunParseResult.Failure(NtfsMetadataIssueCode.RunOutsideVolume, offset);
                // The header offset is kept so that an overlap is reported at the later run.
                logicalOffset = lcn; explicitRanges.Add((lcn, checked(lcn + length), runStart));
            }
            offset += offsetWidth;
            long runVcn = currentVcn;
            try { currentVcn = checked(currentVcn + length); }
            catch (OverflowException) { return NtfsDataRunParseResult.Failure(NtfsMetadataIssueCode.ArithmeticOverflow, runStart); }
            runs.Add(new NtfsDataRun(runVcn, length, logicalOffset, isSparse));
            if (runs.Count > MaximumRunCount) return NtfsDataRunParseResult.Failure(NtfsMetadataIssueCode.ParseBudgetExceeded, runStart);
        }
        if (!terminated) return NtfsDataRunParseResult.Failure(NtfsMetadataIssueCode.RunlistMalformed, mappingPairs.Length);
        long expectedEnd; try { expectedEnd = checked(highestVcn + 1); }
        catch (OverflowException) { return NtfsDataRunParseResult.Failure(NtfsMetadataIssueCode.ArithmeticOverflow, 0); }
        // For example, startVcn 0 with runs of 3 and 5 ends at 8, so highestVcn must be 7.
        if (currentVcn != expectedEnd) return NtfsDataRunParseResult.Failure(NtfsMetadataIssueCode.VcnDiscontinuity, offset);
        // After sorting by start, any range that starts before the previous range's end shares
        // clusters with it.
        explicitRanges.Sort((left, right) =>
        {
            int byStart = left.Start.CompareTo(right.Start);
            return byStart != 0 ? byStart : left.End.CompareTo(right.End);
        });
        for (int i = 1; i < explicitRanges.Count; i++)
        {
            if ((i & 255) == 0) cancellationToken.ThrowIfCancellationRequested();
            if (explicitRanges[i].Start < explicitRanges[i - 1].End) return NtfsDataRunParseResult.Failure(NtfsMetadataIssueCode.RunlistMalformed, explicitRanges[i].Offset);
        }
        cancellationToken.ThrowIfCancellationRequested();
        return NtfsDataRunParseResult.Success(runs.ToArray());
    }
    /// <summary>
    /// Little-endian, so [0x34,0x12] gives 0x1234.
    /// </summary>
    private static ulong ReadUnsigned(ReadOnlySpan<byte> bytes)
    { ulong value = 0; for (int i = 0; i < bytes.Length; i++) value |= (ulong)bytes[i] << (i * 8); return value; }
    private static long ReadSigned(ReadOnlySpan<byte> bytes)
    { ulong unsigned = ReadUnsigned(bytes); if (bytes.Length < 8 && (bytes[^1] & 0x80) != 0) unsigned |= ulong.MaxValue << (bytes.Length * 8); return (long)unsigned; }
}

/*
 * Scans caller-chosen byte ranges of an image at aligned offsets for recognizable file headers and
 * returns one hit per distinct file. The ranges are clipped and aligned first. Each range is then
 * read in 4 MiB windows into one pooled buffer. Offsets inside a window go to
 * FileSignatureDetector as a cheap test, and matches go on to UniversalFileInspector for an exact
 * length. Accepted files are hashed with SHA-256 so a byte-identical copy elsewhere is skipped,
 * and both new and duplicate files make the scan jump past their bodies. Scanning ends at MaxHits,
 * at cancellation, or when all ranges are done.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Carving;
using WeChatDecrypt.Recovery.Core.DiskImages;

namespace WeChatDecrypt.Recovery.Core.Recovery.Universal;

public static class UniversalContiguousCarver
{
    /// <summary>
    /// A window claims 4 MiB of candidate offsets but reads up to 16 more bytes, so a header that
    /// starts near the window's end is still tested against its following bytes.
    /// </summary>
    private const int HeaderReadBytes = 4 * 1024 * 1024;
    private const int HeaderOverlapBytes = 16;
    private const int HashBufferBytes = 1024 * 1024;

    /// <summary>
    /// Returns hits in scan order. Options are validated before any read, and the result may hold
    /// fewer than MaxHits entries.
    /// </summary>
    public static async Task<IReadOnlyList<UniversalCarvedHit>> CarveRangesAsync(
        IRandomAccessImageSource source,
        IReadOnlyList<(long Start, long Length)> ranges,
        UniversalCarveOptions? options = null,
        IProgress<UniversalCarveProgress>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(ranges);
        options ??= new UniversalCarveOptions();
        int alignment = options.AlignmentBytes;
        // The alignment may not exceed the window size, so every window holds at least one
        // candidate offset.
        if (alignment is < 1 or > HeaderReadBytes)
            throw new ArgumentOutOfRangeException(nameof(options), "AlignmentBytes must be between 1 byte and 4 MiB.");
        if (options.MaxFileBytes < 512)
            throw new ArgumentOutOfRangeException(nameof(options), "MaxFileBytes must be at least 512 bytes.");
        if (options.MaxHits <= 0)
            throw new ArgumentOutOfRangeException(nameof(options), "MaxHits must be positive.");

        long totalBytes = 0;
        List<(long Start, long End)> scanRanges = new(ranges.Count);
        // Each range is clipped to [0, source.Length) and its start is rounded up to the
        // alignment, and empty results are dropped. For example, start 1000 with length 5000 and
        // alignment 512 becomes (1024, 6000) and adds 4976 to totalBytes.
        foreach ((long requestedStart, long requestedLength) in ranges)
        {
            ct.ThrowIfCancellationRequested();
            long start = Math.Max(requestedStart, 0);
            long end = Math.Min(requestedStart + requestedLength, source.Length);
            if (end <= start) continue;
            start = AlignUp(start, alignment);
            if (start >= end) continue;
            scanRanges.Add((start, end));
            totalBytes += end - start;
        }

        List<UniversalCarvedHit> hits = [];
        // Keys are lowercase hex digests, one per accepted or duplicate file across all ranges.
        HashSet<string> fileHashes = new(StringComparer.OrdinalIgnoreCase);
        long processedBytes = 0;
        long lastReportedProcessed = 0;
        // A single buffer serves every window of every range and is returned cleared in the
        // finally block.
        byte[] headerBuffer = ArrayPool<byte>.Shared.Rent(HeaderReadBytes + HeaderOverlapBytes);
        try
        {
            foreach ((long rangeStart, long rangeEnd) in scanRanges)
            {
                long cursor = rangeStart;
                // nextCursor holds the aligned offset just past the last file found, which may lie
                // beyond the current window.
                long nextCursor = rangeStart;

                while (cursor < rangeEnd)
                {
                    ct.ThrowIfCancellationRequested();
                    if (hits.Count >= options.MaxHits)
                        return hits;
                    // A file ran past the previous window, so scanning resumes after its body
                    // instead of rereading it.
                    if (nextCursor > cursor)
                    {
                        cursor = AlignUp(nextCursor, alignment);
                        continue;
                    }

                    // needed is the number of offsets this window owns, and readLen adds the
                    // overlap only when the range has bytes left. With 10 MiB remaining, needed is
                    // 4 MiB and readLen is 4 MiB + 16. With 1000 bytes remaining, both are 1000.
                    long needed = Math.Min(HeaderReadBytes, rangeEnd - cursor);
                    int readLen = (int)Math.Min(needed + HeaderOverlapBytes, rangeEnd - cursor);
                    await NtfsDeletedMediaScanner.ReadExactlyAsync(source, cursor, headerBuffer.AsMemory(0, readLen), ct).ConfigureAwait(false);
                    ct.ThrowIfCancellationRequested();
                    // This runs after each window read and before any of its bytes are examined.
                    source.VerifyUnchanged();

                    long aligned = cursor;
                    while (aligned < cursor + needed)
                    {
                        ct.ThrowIfCancellationRequested();
                        int rel = (int)(aligned - cursor);
                        // available also counts overlap bytes, so the detector can see past the
                        // window's owned offsets.
                        int available = readLen - rel;
                        if (available < 4
                            || !FileSignatureDetector.MatchesSignature(headerBuffer.AsSpan(rel, available)))
                        {
                            aligned += alignment;
                            continue;
                        }

                        // The inspector may examine at most the rest of the range or MaxFileBytes,
                        // whichever is smaller.
                        long potentialLength = Math.Min(rangeEnd - aligned, options.MaxFileBytes);
                        if (potentialLength <= 0) break;

                        UniversalFileInspectionResult inspection = await UniversalFileInspector
                            .InspectStreamAsync(source, aligned, potentialLength, ct: ct)
                            .ConfigureAwait(false);
                        // A candidate is rejected when inspection fails, gives no length, gives a
                        // length under 4, or gives a length beyond the cap, and the scan then
                        // moves one alignment step.
                        if (!inspection.Success || inspection.ExactLength is not { } exactLength
                            || exactLength < 4
                            || exactLength > potentialLength)
                        {
                            aligned += alignment;
                            continue;
                        }

                        // The whole file is read a second time here to produce its digest.
                        string fileHash = await HashExactRangeAsync(source, aligned, exactLength, ct).ConfigureAwait(false);
                        if (!fileHashes.Add(fileHash))
                        {
                            // The same self contained byte stream exists at another aligned
                            // offset. Do not scan through its body and create false fragments,
                            // but still keep exactly one physical recovered file.
                            aligned = AlignUp(aligned + exactLength, alignment);
                            nextCursor = aligned;
                            continue;
                        }

                        hits.Add(new UniversalCarvedHit(
                            aligned,
                            exactLength,
                            inspection.Format,
                            inspection.Category,
                            inspection.Extension,
                            fileHash));
                        // Returning here skips the final progress report below.
                        if (hits.Count >= options.MaxHits)
                            return hits;

                        // A recognized aligned media header covers the rest of the file.
                        // Do not scan inside its compressed/entropy-coded body.
                        aligned = AlignUp(aligned + exactLength, alignment);
                        nextCursor = aligned;
                        inspection = null!;
                    }

                    // Only the window's own size is counted, so bytes jumped over after a file are
                    // not added and processedBytes can end below totalBytes.
                    processedBytes += needed;
                    cursor = AlignUp(Math.Max(cursor + needed, nextCursor), alignment);

                    // Progress is reported at most about once per 4 MiB processed, plus once at
                    // the end of each range.
                    if (progress is not null
                        && (processedBytes - lastReportedProcessed >= 4 * 1024 * 1024 || cursor >= rangeEnd))
                    {
                        lastReportedProcessed = processedBytes;
                        progress.Report(new UniversalCarveProgress(processedBytes, totalBytes, hits.Count));
                    }
                }
            }

            progress?.Report(new UniversalCarveProgress(processedBytes, totalBytes, hits.Count));
            return hits;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(headerBuffer, clearArray: true);
        }
    }

    /// <summary>
    /// Rounds up to the next multiple of alignment, so 1000 with alignment 512 gives remainder 488
    /// and returns 1024. Values near long.MaxValue throw OverflowException through checked.
    /// </summary>
    private static long AlignUp(long value, int alignment)
    {
        long remainder = value % alignment;
        return remainder == 0 ? value : checked(value + (alignment - remainder));
    }

    /// <summary>
    /// Computes SHA-256 over exactly [start, start + length) in 1 MiB chunks and returns 64
    /// lowercase hex characters. A zero length hashes no data.
    /// </summary>
    private static async ValueTask<string> HashExactRangeAsync(
        IRandomAccessImageSource source,
        long start,
        long length,
        CancellationToken ct)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = ArrayPool<byte>.Shared.Rent(HashBufferBytes);
        try
        {
            long offset = 0;
            while (offset < length)
            {
                ct.ThrowIfCancellationRequested();
                int count = (int)Math.Min(HashBufferBytes, length - offset);
                await NtfsDeletedMediaScanner.ReadExactlyAsync(source, start + offset, buffer.AsMemory(0, count), ct).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                hash.AppendData(buffer, 0, count);
                offset += count;
            }

            return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer, clearArray: true);
        }
    }
}

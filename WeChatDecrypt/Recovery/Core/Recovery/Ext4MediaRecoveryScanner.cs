/*
 * Scans an Ext4 volume inside a disk image for media files without writing to it, and returns each
 * find as a candidate with a SHA-256 hash. ScanAsync checks the options and probes the volume,
 * then ScanVolumeAsync runs a breadth-first directory walk and, if enabled, a carving pass over
 * unallocated blocks. The two passes share three collections: the candidate list, a list of block
 * ranges, and a set of seen hashes. The walk must run first, because it fills the block ranges
 * with the physical blocks of opened media files so carving can skip them, and it records the
 * hashes that carving then uses to drop remnants of known files. Each pass reports whether it
 * covered everything, and the result carries the combined completeness flag.
 */
using System.Security.Cryptography;
using System.Text;
using App.NtfsStreams;
using Carving;
using WeChatDecrypt.Recovery.Core.DiskImages;
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;
using WeChatDecrypt.Recovery.Core.Media;

namespace WeChatDecrypt.Recovery.Core.Recovery;

/// <summary>
/// 只读扫描 Ext4 卷中的媒体文件：先遍历目录树，再可选地在未分配块中查找 JPEG/PNG 残留。
/// </summary>
public static class Ext4MediaRecoveryScanner
{
    /// <summary>单个残留候选交给容器检查器的最大字节数（32 MiB）。</summary>
    private const int MaximumCarvedMediaBytes = 32 * 1024 * 1024;
    /// <summary>未分配区读取缓冲区大小（1 MiB）。</summary>
    private const int CarveBufferSize = 1 * 1024 * 1024;
    /// <summary>组描述符标志：块位图未初始化。</summary>
    private const ushort BlockBitmapUninitializedFlag = 2;
    /// <summary>
    /// The full 8-byte PNG file signature; both the header check for directory files and the
    /// block-prefix test for carving compare all eight bytes.
    /// </summary>
    private static readonly byte[] PngSignature = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];
    /// <summary>
    /// Extension filter for directory entries, matched case-insensitively against Path.GetExtension
    /// of the entry name; regular files outside this set are counted but never opened.
    /// </summary>
    private static readonly HashSet<string> MediaExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        Resources.Messages.ev(),
        Resources.Messages.kR(), Resources.Messages.kZ(), Resources.Messages.kr(), Resources.Messages.@or(),
        Resources.Messages.oT(), Resources.Messages.PS(), Resources.Messages.Ps(), Resources.Messages.oS(),
        Resources.Messages.kS(), Resources.Messages.ks()
    };

    /// <summary>
    /// Rejects a negative partition offset or non-positive limits with ArgumentOutOfRangeException,
    /// probes the volume at that offset, and passes the probe on to ScanVolumeAsync.
    /// </summary>
    public static async Task<Ext4MediaScanResult> ScanAsync(
        IRandomAccessImageSource source,
        Ext4MediaScanOptions? options = null,
        CancellationToken ct = default)
    {
        // A null options argument means partition offset zero, the record's default limits, and
        // carving enabled.
        options ??= new Ext4MediaScanOptions(0);
        ArgumentOutOfRangeException.ThrowIfNegative(options.PartitionOffset);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.MaxDirectories);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.MaxFiles);
        var probe = await Ext4VolumeProbe.ProbeAsync(
            source,
            new Ext4ProbeOptions(options.PartitionOffset),
            ct).ConfigureAwait(false);
        return await ScanVolumeAsync(source, probe, options, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Works from an existing probe; a probe that did not complete, or whose volume is not ready
    /// for traversal, yields an empty, incomplete result without any further reads.
    /// </summary>
    internal static async Task<Ext4MediaScanResult> ScanVolumeAsync(
        IRandomAccessImageSource source,
        Ext4ProbeResult probe,
        Ext4MediaScanOptions options,
        CancellationToken ct)
    {
        var candidates = new List<CandidateRecord>();
        if (probe.Status != Ext4ProbeStatus.Completed || probe.Volume is not { IsTraversalReady: true } volume)
            return new Ext4MediaScanResult(probe, candidates, false);

        var ranges = new List<BlockRange>();
        var seenHashes = new HashSet<string>(StringComparer.Ordinal);
        bool complete = await WalkDirectoriesAsync(source, options, volume, candidates, ranges, seenHashes, ct)
            .ConfigureAwait(false);
        // Carving still runs when the walk was incomplete or stopped at the file limit; &= keeps
        // the result incomplete if either pass was.
        if (options.ScanUnallocatedCarving)
        {
            complete &= await CarveUnallocatedAsync(source, options, volume, candidates, ranges, seenHashes, ct)
                .ConfigureAwait(false);
        }

        // Called once, after both passes, before the result is built.
        source.VerifyUnchanged();
        return new Ext4MediaScanResult(probe, candidates, complete);
    }

    /// <summary>
    /// 从根目录广度优先遍历；记录已打开媒体文件占用的物理块，供随后的未分配区扫描跳过。
    /// </summary>
    private static async Task<bool> WalkDirectoriesAsync(
        IRandomAccessImageSource source,
        Ext4MediaScanOptions options,
        Ext4VolumeDescriptor volume,
        List<CandidateRecord> candidates,
        List<BlockRange> ranges,
        HashSet<string> seenHashes,
        CancellationToken ct)
    {
        // Shared read options; the same extent options are reused below for inode lookups and
        // payload reads.
        var extentOptions = new Ext4ExtentTreeReadOptions(
            new Ext4ProbeOptions(options.PartitionOffset),
            4096,
            64L * 1024 * 1024,
            256 * 1024);
        var directoryOptions = new Ext4DirectoryReadOptions(
            extentOptions,
            4096,
            64L * 1024 * 1024,
            256 * 1024,
            256 * 1024,
            32L * 1024 * 1024);
        // Queue of directories still to list, each paired with the path built so far; the walk
        // starts at inode 2, the Ext4 root directory.
        var pending = new Queue<(uint Inode, string Path)>();
        // Seeding visited with the root stops entries that point back at it from being queued
        // again. visited.Count also serves as the directory count checked against MaxDirectories,
        // so the root counts toward that limit.
        var visited = new HashSet<uint> { 2u };
        pending.Enqueue((2u, Resources.Messages.ev()));
        // Twelve bytes are enough for the ftyp check in DetectMediaExtension, which needs the box
        // type at bytes 4–7 and the brand at bytes 8–11.
        var header = new byte[12];
        // One 64 KiB buffer is reused to hash every matched file.
        var buffer = new byte[64 * 1024];
        int fileCount = 0;
        bool complete = true;

        while (pending.TryDequeue(out var directory))
        {
            var listing = await Ext4DirectoryReader.ReadAsync(source, directory.Inode, directoryOptions, ct)
                .ConfigureAwait(false);
            // An unreadable directory is skipped and marks the scan incomplete; its whole subtree
            // is never reached.
            if (listing.Status != Ext4MetadataReadStatus.Completed)
            {
                complete = false;
                continue;
            }

            foreach (var entry in listing.Entries)
            {
                Ext4FileContentView? content = null;
                ct.ThrowIfCancellationRequested();
                // Invalid UTF-8 in on-disk names becomes replacement characters, so the path
                // serves only as a label; the record keeps the inode number.
                string name = Encoding.UTF8.GetString(entry.NameBytes.ToArray());
                string path = directory.Path + Resources.Messages.EN() + name;
                var fileType = entry.FileType;
                // When the entry carries no type, the inode itself is read; anything other than a
                // directory or a regular file stays Unknown and is skipped below.
                if (fileType == Ext4DirectoryEntryFileType.Unknown)
                {
                    var inodeResult = await Ext4InodeReader.ReadAsync(source, entry.InodeNumber, extentOptions.ProbeOptions, ct)
                        .ConfigureAwait(false);
                    if (inodeResult.Status != Ext4MetadataReadStatus.Completed)
                    {
                        complete = false;
                        continue;
                    }

                    fileType = inodeResult.Inode?.FileType switch
                    {
                        Ext4FileType.Directory => Ext4DirectoryEntryFileType.Directory,
                        Ext4FileType.RegularFile => Ext4DirectoryEntryFileType.RegularFile,
                        _ => Ext4DirectoryEntryFileType.Unknown,
                    };
                }

                if (fileType == Ext4DirectoryEntryFileType.Directory)
                {
                    // Directories already queued are ignored, which also stops loops through
                    // repeated inode numbers.
                    if (visited.Contains(entry.InodeNumber))
                        continue;
                    // Once the cap is reached, further subdirectories are dropped and the scan is
                    // marked incomplete, but the files in the current directory are still
                    // processed.
                    if (visited.Count >= options.MaxDirectories)
                    {
                        complete = false;
                        continue;
                    }

                    visited.Add(entry.InodeNumber);
                    pending.Enqueue((entry.InodeNumber, path));
                    continue;
                }

                if (fileType != Ext4DirectoryEntryFileType.RegularFile)
                    continue;
                // The count covers every regular file, media or not. Going over MaxFiles abandons
                // the walk at once and leaves the rest of the queue unprocessed.
                if (++fileCount > options.MaxFiles)
                    return false;

                string extension = Path.GetExtension(name);
                if (!MediaExtensions.Contains(extension))
                    continue;

                var payload = await Ext4FilePayloadReader.OpenAsync(source, entry.InodeNumber, extentOptions, ct)
                    .ConfigureAwait(false);
                content = payload.Content;
                // A null content view means the payload could not be opened, so the file is
                // skipped and the scan marked incomplete.
                if (content is null)
                {
                    complete = false;
                    continue;
                }

                // Blocks are recorded before the signature check, so a file with a media extension
                // keeps its blocks out of carving even if its header is rejected below.
                foreach (var segment in content.ExtentTreeReadResult.ExtentMap.Segments)
                {
                    if (segment.PhysicalBlock is { } physicalBlock)
                    {
                        ulong blockSize = (ulong)volume.BlockSize;
                        // The segment length is in bytes and is rounded up to whole blocks as a
                        // half-open range. For example, block 500 with a length of 10000 and
                        // 4096-byte blocks gives 9999 / 4096 + 1 = 3 blocks, that is [500, 503).
                        ranges.Add(new BlockRange(physicalBlock, physicalBlock + (segment.Length - 1UL) / blockSize + 1UL));
                    }
                }

                // Small files may return fewer than 12 bytes, and only the bytes actually read are
                // passed on.
                int headerLength = await content.ReadAtAsync(0UL, header, ct).ConfigureAwait(false);
                string? mediaExtension = DetectMediaExtension(header.AsSpan(0, headerLength), extension);
                if (mediaExtension is null)
                    continue;

                // checked turns a length beyond long.MaxValue into an OverflowException instead of
                // a negative size.
                long length = checked((long)content.Length);
                // With no output stream, CopyAndHashAsync only hashes and always returns a string,
                // hence the null-forgiving operator.
                string sha256 = (await CopyAndHashAsync(
                        (offset, memory, token) => content.ReadAtAsync((ulong)offset, memory, token),
                        length,
                        buffer,
                        null,
                        ct)
                    .ConfigureAwait(false))!;
                // Directory hits are kept even when their hash was already seen; the set only
                // suppresses later carved duplicates.
                seenHashes.Add(sha256);
                // The id is a fixed prefix followed by the current size of the shared candidate
                // list.
                var item = new DiskPhotoCandidateItem(
                    $"{Resources.Messages.bEO()}{candidates.Count}",
                    path,
                    mediaExtension,
                    length,
                    sha256,
                    DiskPhotoSourceKind.Ext4Directory,
                    false);
                candidates.Add(new CandidateRecord(item, entry.InodeNumber, null));
            }
        }

        return complete;
    }

    /// <summary>
    /// 按文件头与容器结构确定输出扩展名；头部与检测结果不符时返回 null。
    /// </summary>
    private static string? DetectMediaExtension(ReadOnlySpan<byte> header, string extension)
    {
        // The inspector's detected kind is checked first. Two kinds are accepted only when the
        // header also carries the exact PNG signature, or a GIF87a or GIF89a marker, respectively;
        // otherwise the file is rejected with null.
        string? detected = MediaContainerInspector.DetectExtension(header);
        if (detected == Resources.Messages.kR())
            return Resources.Messages.oo();
        if (detected == Resources.Messages.kr())
            return header.StartsWith(PngSignature) ? Resources.Messages.oP() : null;
        if (detected == Resources.Messages.@or())
            return header.StartsWith("GIF87a"u8) || header.StartsWith("GIF89a"u8) ? Resources.Messages.op() : null;
        if (detected == Resources.Messages.oT())
            return Resources.Messages.on();
        if (detected == Resources.Messages.oS())
            return Resources.Messages.oQ();

        // Anything not mapped above falls through to an ISO base media check. It needs a 'ftyp'
        // box type at bytes 4–7, and therefore at least 12 header bytes; without it the file is
        // rejected.
        if (header.Length < 12 || !header.Slice(4, 4).SequenceEqual("ftyp"u8))
            return null;

        // The four-byte major brand decides the output extension, and several brands share one
        // result.
        string brand = Encoding.ASCII.GetString(header.Slice(8, 4));
        if (brand == Resources.Messages.PN() || brand == Resources.Messages.Pn() ||
            brand == Resources.Messages.Mc() || brand == Resources.Messages.PO() ||
            brand == Resources.Messages.Po() || brand == Resources.Messages.PP() ||
            brand == Resources.Messages.Pp() || brand == Resources.Messages.PQ())
            return Resources.Messages.PN();
        if (brand == Resources.Messages.Pq() || brand == Resources.Messages.PR())
            return Resources.Messages.Pr();
        if (brand == Resources.Messages.lP())
            return Resources.Messages.ct();

        // A valid ftyp header with an unlisted brand is still accepted; the output extension
        // depends on whether the file's own extension equals ks().
        return extension.Equals(Resources.Messages.ks(), StringComparison.OrdinalIgnoreCase)
            ? Resources.Messages.ct()
            : Resources.Messages.cs();
    }

    /// <summary>
    /// 依据块位图与已知元数据/文件占用区间找出连续未分配块，在块边界上查找 JPEG/PNG 残留。
    /// 位图缺失或校验失败的组被跳过并使结果标记为不完整。
    /// </summary>
    private static async Task<bool> CarveUnallocatedAsync(
        IRandomAccessImageSource source,
        Ext4MediaScanOptions options,
        Ext4VolumeDescriptor volume,
        List<CandidateRecord> candidates,
        List<BlockRange> ranges,
        HashSet<string> seenHashes,
        CancellationToken ct)
    {
        var probeOptions = new Ext4ProbeOptions(options.PartitionOffset);
        var descriptors = new List<Ext4GroupDescriptor>();
        // Reserves the blocks up to and including the one that holds the superblock at byte 1024.
        // With 1024-byte blocks this is [0, 2); with 4096-byte blocks, 1024 / 4096 = 0, so it is
        // [0, 1).
        ranges.Add(new BlockRange(0, (ulong)(1024 / volume.BlockSize) + 1UL));
        bool complete = true;
        uint group = 0;
        // Every group descriptor is read first. A missing descriptor marks the scan incomplete,
        // and that group is never carved, because only collected descriptors are walked later.
        while (group < volume.GroupCount)
        {
            var descriptor = (await Ext4GroupDescriptorReader.ReadAsync(source, group, probeOptions, ct)
                .ConfigureAwait(false)).Descriptor;
            if (descriptor is null)
            {
                complete = false;
            }
            else
            {
                descriptors.Add(descriptor);
                // Each group's descriptor block, both bitmaps and its inode table are marked as
                // used, whatever the block bitmap says.
                ranges.Add(new BlockRange(descriptor.DescriptorBlock, descriptor.DescriptorBlock + 1));
                ranges.Add(new BlockRange(descriptor.BlockBitmapBlock, descriptor.BlockBitmapBlock + 1));
                ranges.Add(new BlockRange(descriptor.InodeBitmapBlock, descriptor.InodeBitmapBlock + 1));
                ranges.Add(new BlockRange(
                    descriptor.InodeTableFirstBlock,
                    descriptor.InodeTableFirstBlock + descriptor.InodeTableBlockCount));
            }

            group++;
        }

        // Merging sorts the ranges by start, which lets the loop below advance one index forward
        // instead of searching.
        var allocatedRanges = MergeAllocatedRanges(ranges);
        int allocatedRangeIndex = 0;
        // State of the current run of free blocks: its first block (null while no run is open) and
        // the block just after its last one.
        ulong? carvedRunFirstBlock = null;
        ulong carvedRunNextBlock = 0;
        // One bitmap byte per eight blocks, rounded up; for 32768 blocks per group that is 4096
        // bytes, and the array is reused for every group.
        var blockBitmap = new byte[checked((int)((volume.BlocksPerGroup + 7UL) / 8UL))];
        var buffer = new byte[CarveBufferSize];

        foreach (var descriptor in descriptors)
        {
            ct.ThrowIfCancellationRequested();
            // Groups whose block bitmap is flagged uninitialized are skipped and mark the scan
            // incomplete.
            if ((descriptor.Flags & BlockBitmapUninitializedFlag) != 0)
            {
                complete = false;
                continue;
            }

            await ReadExactAsync(source, ToByteOffset(descriptor.BlockBitmapBlock), blockBitmap, ct)
                .ConfigureAwait(false);
            // On a checksum mismatch the group is skipped and the scan marked incomplete.
            if (!VerifyGroupDescriptorChecksum(volume, descriptor, blockBitmap))
            {
                complete = false;
                continue;
            }

            ulong blockInGroup = 0;
            while (blockInGroup < descriptor.GroupBlockCount)
            {
                ulong block = descriptor.GroupFirstBlock + blockInGroup;
                // allocatedRangeIndex is shared across groups and only moves forward; descriptors
                // were collected in increasing group order.
                while (allocatedRangeIndex < allocatedRanges.Count && allocatedRanges[allocatedRangeIndex].End <= block)
                    allocatedRangeIndex++;
                // A block counts as used if its bitmap bit is set or it falls inside the current
                // known range. For example, blockInGroup 10 tests byte 1, bit 2.
                bool allocated = (blockBitmap[blockInGroup / 8] & 1 << (int)(blockInGroup % 8)) != 0 ||
                    (allocatedRangeIndex < allocatedRanges.Count &&
                    allocatedRanges[allocatedRangeIndex].Start <= block);
                // An open run is closed and carved when it reaches a used block or a gap, such as
                // the jump over a skipped group, so each carved run is contiguous.
                if (carvedRunFirstBlock is { } firstBlock && (allocated || block != carvedRunNextBlock))
                {
                    if (!await CarveRangeAsync(firstBlock, carvedRunNextBlock).ConfigureAwait(false))
                        return false;

                    carvedRunFirstBlock = null;
                }

                if (!allocated)
                {
                    // ??= keeps the first block of an open run, while each further free block only
                    // extends its end.
                    carvedRunFirstBlock ??= block;
                    carvedRunNextBlock = block + 1;
                }

                blockInGroup++;
            }
        }

        // A run still open after the last group is carved here; a false return (candidate limit
        // reached) ends the pass as incomplete.
        if (carvedRunFirstBlock is { } finalFirstBlock &&
            !await CarveRangeAsync(finalFirstBlock, carvedRunNextBlock).ConfigureAwait(false))
        {
            return false;
        }

        return complete;

        // Converts a volume block number to an absolute image offset, and overflow throws. For
        // example, partition offset 1,048,576, block 10 and 4096-byte blocks give 1,089,536.
        long ToByteOffset(ulong block) => checked(volume.PartitionOffset + (long)block * volume.BlockSize);

        // Reads the run in buffer-sized chunks and tests only block-aligned offsets, so a remnant
        // is found only if it starts on a block boundary; returns false when the candidate limit
        // is hit.
        async Task<bool> CarveRangeAsync(ulong startBlock, ulong endBlock)
        {
            long runEnd = ToByteOffset(endBlock);
            long skipUntil = 0;
            long position = ToByteOffset(startBlock);
            while (position < runEnd)
            {
                int length = (int)Math.Min(buffer.Length, runEnd - position);
                await ReadExactAsync(source, position, buffer.AsMemory(0, length), ct).ConfigureAwait(false);

                for (int relative = 0; relative < length; relative += volume.BlockSize)
                {
                    long absoluteOffset = position + relative;
                    // skipUntil suppresses hits inside media already found in this run; it
                    // restarts at zero for every run.
                    if (absoluteOffset < skipUntil || !HasMediaPrefix(buffer.AsSpan(relative, 8)))
                        continue;

                    // Inspection is bounded by the rest of the run and by 32 MiB, so a remnant
                    // never extends into a used block.
                    var inspection = await MediaContainerInspector.InspectAsync(
                        source,
                        absoluteOffset,
                        Math.Min(runEnd - absoluteOffset, MaximumCarvedMediaBytes),
                        ct).ConfigureAwait(false);
                    if (inspection.Status is not MediaInspectionStatus.Completed || inspection.ExactLength is not { } mediaLength)
                        continue;

                    // skipUntil advances before the hash check, so the interior of a duplicate is
                    // not rescanned either.
                    skipUntil = absoluteOffset + mediaLength;
                    string sha256 = await NtfsDeletedMediaScanner.ComputeSha256Async(source, absoluteOffset, mediaLength, ct)
                        .ConfigureAwait(false);
                    // A remnant whose hash matches a directory file or an earlier remnant is
                    // dropped.
                    if (!seenHashes.Add(sha256))
                        continue;

                    // The cap counts all candidates, directory ones included; reaching it stops
                    // carving and marks the scan incomplete.
                    if (candidates.Count >= options.MaxFiles)
                        return false;
                    // Any format other than JPEG gets the PNG extension.
                    string extension = inspection.Format == MediaContainerFormat.Jpeg ? ".jpg" : ".png";
                    var carvedItem = new DiskPhotoCandidateItem(
                        $"[Ext4 媒体残留] {absoluteOffset:X16}",
                        $"{Resources.Messages.OK()}{absoluteOffset:X}{Resources.Messages.al()}{extension}",
                        extension,
                        mediaLength,
                        sha256,
                        DiskPhotoSourceKind.Ext4Carved,
                        IsDeleted: true);
                    // Carved records keep the byte offset in place of an inode number.
                    candidates.Add(new CandidateRecord(carvedItem, null, absoluteOffset));
                }

                position += length;
            }

            return true;
        }
    }

    /// <summary>
    /// 判断块首是否为 JPEG（FF D8 FF）或完整 PNG 签名。
    /// </summary>
    private static bool HasMediaPrefix(ReadOnlySpan<byte> block)
    {
        // JPEG start-of-image marker followed by a marker byte. SequenceEqual requires the span to
        // be exactly eight bytes, which the caller always passes.
        if (block[0] == 0xFF && block[1] == 0xD8 && block[2] == 0xFF) return true;
        return block.SequenceEqual(PngSignature);
    }

    /// <summary>
    /// 启用元数据校验时，用组描述符中存储的校验值核对块位图。
    /// </summary>
    private static bool VerifyGroupDescriptorChecksum(Ext4VolumeDescriptor volume, Ext4GroupDescriptor descriptor, byte[] raw)
    {
        // Without the metadata-checksum feature, every bitmap is accepted.
        if (!volume.HasMetadataChecksum) return true;
        // Descriptors of 64 bytes or more hold the full 32-bit checksum; smaller ones store only
        // the low 16 bits, so the computed CRC32C is masked to match.
        uint checksumMask = volume.DescriptorSize >= 64 ? uint.MaxValue : ushort.MaxValue;
        return (Crc32C.Update(volume.MetadataChecksumSeed, raw) & checksumMask) == descriptor.StoredBlockBitmapChecksum;
    }

    /// <summary>
    /// Sorts the caller's list in place, then joins ranges that overlap or touch. For example,
    /// [0,2), [2,5) and [7,9) become [0,5) and [7,9).
    /// </summary>
    private static List<BlockRange> MergeAllocatedRanges(List<BlockRange> ranges)
    {
        ranges.Sort(static (left, right) => left.Start.CompareTo(right.Start));
        var merged = new List<BlockRange>();
        foreach (var range in ranges)
        {
            if (merged.Count == 0 || range.Start > merged[^1].End)
            {
                merged.Add(range);
                continue;
            }

            merged[^1] = new BlockRange(
                merged[^1].Start,
                Math.Max(merged[^1].End, range.End));
        }

        return merged;
    }

    /// <summary>
    /// Half-open block range: Start is included, End is not.
    /// </summary>
    private readonly record struct BlockRange(
        ulong Start,
        ulong End);

    /// <summary>
    /// Fills the whole buffer, looping over short reads; a zero or oversized read throws
    /// IOException.
    /// </summary>
    private static async ValueTask ReadExactAsync(
        IRandomAccessImageSource source,
        long offset,
        Memory<byte> buffer,
        CancellationToken ct)
    {
        while (!buffer.IsEmpty)
        {
            int read = await source.ReadAtAsync(offset, buffer, ct).ConfigureAwait(false);
            if (read <= 0 || read > buffer.Length)
                throw new IOException("Ext4 磁盘池元数据读取意外提前结束。");

            offset += read;
            buffer = buffer[read..];
        }
    }

    /// <summary>
    /// Reads length bytes through readAt in buffer-sized chunks. With an output stream it copies
    /// the data and returns null; without one it hashes and returns the SHA-256 as lowercase hex.
    /// </summary>
    internal static async Task<string?> CopyAndHashAsync(
        Func<long, Memory<byte>, CancellationToken, ValueTask<int>> readAt,
        long length,
        byte[] buffer,
        Stream? output,
        CancellationToken ct)
    {
        using var digest = output is null ? IncrementalHash.CreateHash(HashAlgorithmName.SHA256) : null;
        for (long doneBytes = 0; doneBytes < length;)
        {
            ct.ThrowIfCancellationRequested();
            int chunkLength = (int)Math.Min(buffer.Length, length - doneBytes);
            int read = await readAt(doneBytes, buffer.AsMemory(0, chunkLength), ct).ConfigureAwait(false);
            // A read of zero bytes, or of more than requested, throws IOException, so a truncated
            // source never yields a hash of partial data.
            if (read <= 0 || read > chunkLength) throw new IOException("Ext4 连续铺张读取处理不一致。");
            digest?.AppendData(buffer, 0, read);
            if (output is not null) await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            doneBytes += read;
        }

        return digest is null ? null : Convert.ToHexString(digest.GetHashAndReset()).ToLowerInvariant();
    }
}

/// <summary>
/// PartitionOffset is the byte offset of the Ext4 partition inside the image; the limits have
/// defaults, and carving is on unless turned off.
/// </summary>
public sealed record Ext4MediaScanOptions(
    long PartitionOffset,
    int MaxDirectories = 4096,
    int MaxFiles = 65_536,
    bool ScanUnallocatedCarving = true);

/// <summary>
/// One ext4 candidate: a file found through its inode, or media carved from free blocks at an
/// absolute image offset.
/// </summary>
public sealed record CandidateRecord(DiskPhotoCandidateItem Item, uint? InodeNumber, long? Offset);

/// <summary>The probe of the ext4 volume, the candidates found on it and whether the scan ran to the end.</summary>
public sealed record Ext4MediaScanResult(Ext4ProbeResult Probe, IReadOnlyList<CandidateRecord> Candidates, bool IsComplete)
{
    public IReadOnlyList<DiskPhotoCandidateItem> Items => Candidates.Select(candidate => candidate.Item).ToList();
}

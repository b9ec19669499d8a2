/*
 * Scans a disk image, raw volume or partition for recoverable media and then serves previews and
 * exports from the resulting session. ScanAsync opens the source, probes its partitions and sends
 * the first detected partition to an NTFS, ext4 or FAT/exFAT scanner. It keeps that scanner's
 * report, the source identity and any extra NTFS carve locations in a DiskPhotoScanSession.
 * ReadCandidatePreviewBytesAsync and ExportSelectedAsync later reopen the same path and refuse to
 * continue unless the length and SHA-256 identity still match the session. Every export writes
 * temporary files first and hashes each one against the candidate's recorded size and hash. Only
 * after all of them pass and the source is checked as unchanged are they renamed to their final
 * names.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Carving;
using WeChatDecrypt.Recovery.Core.Models;
using WeChatDecrypt.Recovery.Core.DiskImages;
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;
using WeChatDecrypt.Recovery.Core.DiskImages.Fat;
using WeChatDecrypt.Recovery.Core.DiskImages.Ntfs;
using WeChatDecrypt.Recovery.Core.Recovery.Universal;
using Messages = Resources.Messages;

namespace WeChatDecrypt.Recovery.Core.Recovery;

/// <summary>
/// 原始磁盘镜像照片恢复编排器。
/// </summary>
public static class DiskPhotoRecoveryOrchestrator
{
    /// <summary>
    /// Upper bound, 256 MiB (268,435,456 bytes), on one carved file; the same cap goes to both the
    /// NTFS free-space carver and the FAT/exFAT scan options.
    /// </summary>
    private const long MaxCarveFileBytes = 268435456L;

    #region 公开方法

    /// <summary>
    /// 将用户输入的十进制或十六进制分区偏移解析为 Int64。
    /// </summary>
    /// <param name="value">文本框中的分区偏移。</param>
    /// <param name="offset">接收解析结果的偏移。</param>
    /// <returns>输入为空或解析成功时返回 true；输入无效时返回 false。</returns>
    public static bool TryParsePartitionOffset(string? value, out long offset)
    {
        // Null stays null after the trim, and whitespace-only input becomes empty, so both take
        // the empty branch below.
        value = value?.Trim();
        offset = 0;
        // Empty input means no preferred partition: offset stays 0, and ScanAsync treats 0 as "let
        // the probe choose".
        if (string.IsNullOrEmpty(value))
            return true;
        // Text without the Messages.OK() prefix is parsed as decimal with NumberStyles.None, which
        // rejects signs, spaces and separators, so a negative decimal value can never come out of
        // this branch.
        if (!value.StartsWith(Messages.OK(), StringComparison.OrdinalIgnoreCase))
            return long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out offset);

        // The first two characters are skipped and the rest is parsed as hex. Hex parsing into a
        // long is two's complement, so sixteen F digits give -1; the extra non-negative test
        // rejects such wraparound values.
        return long.TryParse(value.AsSpan(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out offset)
            && offset >= 0;
    }

    /// <summary>
    /// 扫描磁盘镜像或分区，并返回可用于预览和导出的会话。
    /// </summary>
    /// <param name="imagePath">原始镜像或分区镜像路径。</param>
    /// <param name="partitionOffset">优先寻找的分区在源设备中的偏移。</param>
    /// <param name="progress">扫描阶段进度，仅在文件系统变化时报告。</param>
    /// <param name="ct">取消令牌。</param>
    /// <returns>扫描会话。</returns>
    public static Task<DiskPhotoScanSession> ScanAsync(
        string imagePath,
        long partitionOffset = 0,
        IProgress<DiskPhotoFileSystemKind>? progress = null,
        CancellationToken ct = default)
    {
        // The simple overload wraps its kind-only progress in FileSystemChangeProgress, so callers
        // hear only when the reported file system changes, not every byte count.
        return ScanAsync(
            imagePath,
            partitionOffset,
            progress is null ? null : new FileSystemChangeProgress(progress),
            ct);
    }

    /// <summary>
    /// 扫描磁盘镜像或分区，并返回可用于预览和导出的详细会话。
    /// </summary>
    /// <param name="sourcePath">原始镜像、物理驱动器或分区镜像路径。</param>
    /// <param name="partitionOffset">优先寻找的分区在源设备中的偏移。</param>
    /// <param name="detailedProgress">包含文件系统、卷字节和找到数量的扫描进度。</param>
    /// <param name="ct">取消令牌。</param>
    /// <returns>扫描会话；没有可识别的分区时返回不含候选的会话。</returns>
    public static async Task<DiskPhotoScanSession> ScanAsync(
        string sourcePath,
        long partitionOffset,
        IProgress<DiskScanProgress>? detailedProgress,
        CancellationToken ct = default)
    {
        // Validation and the cancellation check run before anything is opened, so bad arguments
        // never touch the device.
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath, Messages.BQ());
        ArgumentOutOfRangeException.ThrowIfNegative(partitionOffset, Messages.bds());

        ct.ThrowIfCancellationRequested();
        // This flag is stored in the session; export and preview later use it to decide whether to
        // resolve links on the path or use the device path as given.
        var isPhysicalDrive = PhysicalDriveCatalog.IsRawVolumePath(sourcePath);
        // The source is disposed when the scan returns; the session keeps only source.Identity,
        // which is why preview and export must reopen the path and compare identities.
        await using var source = await OpenSourceAsync(sourcePath, ct).ConfigureAwait(false);
        // A non-positive offset is passed as null, so an offset of 0 never forces the probe to
        // look only at the start of the device.
        var partitions = await UniversalPartitionProbe.ProbeAsync(
            source,
            partitionOffset <= 0 ? null : partitionOffset,
            ct).ConfigureAwait(false);
        // No recognised partition still produces a session, with kind Unknown, no items,
        // IsComplete false and the empty partition list, rather than an exception.
        if (partitions.Count == 0)
        {
            return new DiskPhotoScanSession(
                DiskPhotoFileSystemKind.Unknown,
                source.Identity,
                Array.Empty<DiskPhotoCandidateItem>(),
                false,
                null,
                null,
                null,
                isPhysicalDrive,
                partitionOffset,
                partitions,
                null);
        }

        // Only the first probed partition is scanned; the full list is carried in the session as
        // the candidate partitions.
        var partition = partitions[0];
        // Each branch fills a different report slot of the session: NTFS the fifth argument, ext4
        // the sixth, FAT/exFAT the seventh. ExportSelectedAsync and the preview reader choose
        // their path from which of these is non-null.
        return partition.FileSystem switch
        {
            DetectedFileSystem.Ntfs => await ScanNtfsAsync(source, partition, partitions, isPhysicalDrive, detailedProgress, ct).ConfigureAwait(false),
            DetectedFileSystem.Ext4 => await ScanExt4Async(source, partition, partitions, isPhysicalDrive, detailedProgress, ct).ConfigureAwait(false),
            DetectedFileSystem.Fat32 or DetectedFileSystem.ExFat =>
                await ScanFatAsync(source, partition, partitions, isPhysicalDrive, detailedProgress, ct).ConfigureAwait(false),
            _ => new DiskPhotoScanSession(
                DiskPhotoFileSystemKind.Unknown,
                source.Identity,
                Array.Empty<DiskPhotoCandidateItem>(),
                false,
                null,
                null,
                null,
                isPhysicalDrive,
                partition.PartitionOffset,
                partitions,
                null),
        };
    }

    /// <summary>
    /// 扫描 NTFS 结构化候选，并追加空闲区连续 carve 候选。
    /// </summary>
    private static async Task<DiskPhotoScanSession> ScanNtfsAsync(
        IRandomAccessImageSource source,
        DetectedPartition partition,
        IReadOnlyList<DetectedPartition> candidatePartitions,
        bool isPhysicalDrive,
        IProgress<DiskScanProgress>? progress,
        CancellationToken ct)
    {
        // An initial zero-byte report announces the file system before the structured scan, which
        // itself reports nothing through this progress object.
        progress?.Report(new DiskScanProgress(
            DiskPhotoFileSystemKind.Ntfs, Messages.bdT(), 0, source.Length, 0));

        var report = await NtfsDeletedMediaScanner.ScanAsync(source, new DiskImageRecoveryOptions
        {
            PartitionOffset = partition.PartitionOffset,
        }, ct).ConfigureAwait(false);
        // Structured candidates come first in the list; the carve step below appends after them
        // and uses items.Count to number its IDs and to offset its found counts.
        var items = new List<DiskPhotoCandidateItem>(report.Candidates.Count);
        // When the scanner gives no original file name, a display name is built from the source
        // byte offset, formatted with Messages.ho(), and the format. Candidates found from deleted
        // records map to NtfsDeletedRecord, and every other method maps to
        // NtfsResidentOrFragmentSignature.
        items.AddRange(report.Candidates.Select(candidate => new DiskPhotoCandidateItem(
            candidate.OccurrenceKey,
            candidate.OriginalFileName ?? Messages.OK() + candidate.SourceByteOffset?.ToString(Messages.ho()) + Messages.al() + candidate.Format,
            candidate.Format,
            candidate.CandidateLength,
            candidate.ArtifactSha256,
            candidate.Method == DiskRecoveryMethod.NtfsDeletedFile
                ? DiskPhotoSourceKind.NtfsDeletedRecord
                : DiskPhotoSourceKind.NtfsResidentOrFragmentSignature,
            true)));

        // Carved hits are not in the NTFS report, so their offsets and lengths are kept here;
        // export and preview read them directly instead of going through
        // DiskRecoveryArtifactWriter.
        var carvedLocations = new List<CarvedLocation>();
        await AppendNtfsCarvedCandidatesAsync(source, partition, report.Candidates, items, carvedLocations, progress, ct).ConfigureAwait(false);

        return new DiskPhotoScanSession(
            DiskPhotoFileSystemKind.Ntfs,
            source.Identity,
            Array.AsReadOnly(items.ToArray()),
            report.IsComplete,
            report,
            null,
            null,
            isPhysicalDrive,
            partition.PartitionOffset,
            candidatePartitions,
            carvedLocations.AsReadOnly());
    }

    /// <summary>
    /// 追加确定字节边界的连续 NTFS carve；与结构化候选同哈希的命中只保留一份。
    /// </summary>
    private static async Task AppendNtfsCarvedCandidatesAsync(
        IRandomAccessImageSource source,
        DetectedPartition partition,
        IReadOnlyList<DiskRecoveryCandidate> structuredCandidates,
        List<DiskPhotoCandidateItem> items,
        List<CarvedLocation> carvedLocations,
        IProgress<DiskScanProgress>? progress,
        CancellationToken ct)
    {
        // The carve needs the volume's boot data and free-cluster map, so the layout is probed
        // again at the chosen partition offset with a 64 MiB (67,108,864-byte) option.
        var layout = await DiskLayoutProbe.ProbeAsync(
            source,
            new DiskLayoutProbeOptions(partition.PartitionOffset, 67108864L),
            ct).ConfigureAwait(false);
        // Carving is skipped without error unless the probe succeeds with exactly one volume; the
        // session then holds only the structured candidates.
        if (layout.Status != DiskLayoutProbeStatus.Success || layout.Volumes.Count != 1)
            return;

        var volume = layout.Volumes[0];
        var metadataResult = await NtfsMetadataReader.ReadAsync(
            source,
            volume,
            new NtfsMetadataReadOptions(4096, 8),
            ct).ConfigureAwait(false);
        if (metadataResult.Status != NtfsMetadataReadStatus.Success || metadataResult.Metadata is null)
            return;

        // A non-positive cluster size would turn every extent into an offset of zero or less, so
        // carving stops here instead.
        long bytesPerCluster = volume.Boot.BytesPerCluster;
        if (bytesPerCluster <= 0)
            return;
        // Structured and carved candidates together are capped at 10,000. With 9,800 structured
        // candidates the carver may return at most 200 hits; with 10,000 or more it is not run.
        var remaining = 10000 - structuredCandidates.Count;
        if (remaining <= 0)
            return;
        var ranges = new List<(long Offset, long Length)>();
        long freeBytes = 0;
        await foreach (var extent in metadataResult.Metadata.AllocationMap.EnumerateFreeExtentsAsync(ct).ConfigureAwait(false))
        {
            ct.ThrowIfCancellationRequested();
            long offset;
            long length;
            long available;
            try
            {
                // Cluster numbers are relative to the volume, so they are converted to absolute
                // source offsets. With the partition at 1,048,576, LCN 100 and 4,096-byte
                // clusters, the offset is 1,048,576 + 409,600 = 1,458,176.
                offset = checked(volume.PartitionOffset + (extent.StartLcn * bytesPerCluster));
                length = checked(extent.ClusterCount * bytesPerCluster);
                available = source.Length - offset;
            }
            catch (OverflowException)
            {
                // An extent whose offset or length overflows a long is dropped instead of failing
                // the whole scan.
                continue;
            }

            if (offset < 0 || available <= 0)
                continue;
            // Extents running past the end of the source are cut to the bytes that exist;
            // fragments under 512 bytes are then dropped because they are below the carve
            // alignment.
            length = Math.Min(length, available);
            if (length < 512)
                continue;
            ranges.Add((offset, length));
            // freeBytes adds up only the ranges actually handed to the carver, and it becomes both
            // scanned and total in the final progress report.
            freeBytes += length;
        }

        if (ranges.Count == 0)
            return;

        // During the carve, items still holds only the structured candidates, so the reported
        // found count is structured count plus carver hits so far.
        var carveProgress = progress is null
            ? null
            : new ActionProgress<UniversalCarveProgress>(value => progress.Report(new DiskScanProgress(
                DiskPhotoFileSystemKind.Ntfs,
                Messages.bdl(),
                value.ScannedBytes,
                value.TotalBytes,
                items.Count + value.FoundCount)));
        var universal = await UniversalContiguousCarver.CarveRangesAsync(
            source,
            ranges,
            new UniversalCarveOptions
            {
                AlignmentBytes = 512,
                MaxFileBytes = MaxCarveFileBytes,
                MaxHits = remaining,
            },
            carveProgress,
            ct).ConfigureAwait(false);

        // The set is case-insensitive so hex hashes match whatever their letter case; empty hashes
        // are not added, so they never suppress a carve hit.
        var existingHashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in structuredCandidates)
        {
            if (!string.IsNullOrEmpty(candidate.ArtifactSha256))
                existingHashes.Add(candidate.ArtifactSha256);
        }

        foreach (var hit in universal)
        {
            // HashSet.Add returns false for a hash already present, which drops hits that
            // duplicate a structured candidate and also repeated hits within the carve itself.
            if (!existingHashes.Add(hit.Sha256))
                continue;
            // Leading dots are stripped so the format matches the structured candidates; an empty
            // result falls back to Messages.xn().
            var extension = hit.Extension.TrimStart('.');
            if (extension.Length == 0)
                extension = Messages.xn();

            // The ID joins the source offset with the current list length. The length grows with
            // every added hit, so two hits at the same offset still get distinct IDs.
            var id = Messages.bdM() + hit.SourceOffset.ToString(Messages.bdm()) + Messages.x() + items.Count;
            var item = new DiskPhotoCandidateItem(
                id,
                Messages.OK() + hit.SourceOffset.ToString(Messages.ho()) + Messages.al() + extension,
                extension,
                hit.Length,
                hit.Sha256,
                DiskPhotoSourceKind.NtfsUniversalCarved,
                true);
            items.Add(item);
            carvedLocations.Add(new CarvedLocation(item, hit.SourceOffset, hit.Length));
        }

        // The closing report sets scanned equal to total so the UI shows the free-space pass as
        // finished, with the final candidate count.
        progress?.Report(new DiskScanProgress(
            DiskPhotoFileSystemKind.Ntfs,
            Messages.bdl(),
            freeBytes,
            freeBytes,
            items.Count));
    }

    /// <summary>
    /// Probes the ext4 volume at the partition offset and, when one is found, passes the probe to
    /// Ext4MediaRecoveryScanner and stores its report and items in the session unchanged.
    /// </summary>
    private static async Task<DiskPhotoScanSession> ScanExt4Async(
        IRandomAccessImageSource source,
        DetectedPartition partition,
        IReadOnlyList<DetectedPartition> candidatePartitions,
        bool isPhysicalDrive,
        IProgress<DiskScanProgress>? progress,
        CancellationToken ct)
    {
        progress?.Report(new DiskScanProgress(
            DiskPhotoFileSystemKind.Ext4, Messages.eQ(), 0, source.Length, 0));
        var probe = await Ext4VolumeProbe.ProbeAsync(
            source,
            new Ext4ProbeOptions(partition.PartitionOffset, null),
            ct).ConfigureAwait(false);
        // Without a readable ext4 volume the session keeps kind Ext4 but holds no items and no
        // report, so export and preview for it return empty or null.
        if (probe.Volume is null)
        {
            return new DiskPhotoScanSession(
                DiskPhotoFileSystemKind.Ext4,
                source.Identity,
                Array.Empty<DiskPhotoCandidateItem>(),
                false,
                null,
                null,
                null,
                isPhysicalDrive,
                partition.PartitionOffset,
                candidatePartitions,
                null);
        }

        var report = await Ext4MediaRecoveryScanner.ScanVolumeAsync(
            source,
            probe,
            new Ext4MediaScanOptions(partition.PartitionOffset, 4096, 65536, true),
            ct).ConfigureAwait(false);
        return new DiskPhotoScanSession(
            DiskPhotoFileSystemKind.Ext4,
            source.Identity,
            report.Items,
            report.IsComplete,
            null,
            report,
            null,
            isPhysicalDrive,
            partition.PartitionOffset,
            candidatePartitions,
            null);
    }

    /// <summary>
    /// Runs the exFAT or FAT32 deleted-media scanner with shared options, maps its result to
    /// candidate items and stores the FAT report in the session for later preview and export.
    /// </summary>
    private static async Task<DiskPhotoScanSession> ScanFatAsync(
        IRandomAccessImageSource source,
        DetectedPartition partition,
        IReadOnlyList<DetectedPartition> candidatePartitions,
        bool isPhysicalDrive,
        IProgress<DiskScanProgress>? progress,
        CancellationToken ct)
    {
        var isExFat = partition.FileSystem == DetectedFileSystem.ExFat;
        var kind = isExFat ? DiskPhotoFileSystemKind.ExFat : DiskPhotoFileSystemKind.Fat32;
        progress?.Report(new DiskScanProgress(kind, Messages.eQ(), 0, source.Length, 0));

        // The scanner's carve progress goes straight through with its own found count; unlike the
        // NTFS path, no structured count is added to it.
        var universalProgress = progress is null
            ? null
            : new ActionProgress<UniversalCarveProgress>(value => progress.Report(new DiskScanProgress(kind, Messages.bdl(), value.ScannedBytes, value.TotalBytes, value.FoundCount)));
        // One options object serves both FAT32 and exFAT; IncludeAllFileTypes widens the scan
        // beyond media formats, and MaxCarveFileBytes caps carved file size.
        var scanOptions = new FatMediaScanOptions(
            partition.PartitionOffset,
            4096,
            200000,
            65536,
            MaxCarveFileBytes,
            33554432L,
            long.MaxValue,
            10000,
            true)
        {
            IncludeAllFileTypes = true,
            Progress = universalProgress,
        };
        var report = isExFat
            ? await ExFatDeletedMediaScanner.ScanAsync(source, scanOptions, ct).ConfigureAwait(false)
            : await Fat32DeletedMediaScanner.ScanAsync(source, scanOptions, ct).ConfigureAwait(false);
        // A final report with scanned equal to total marks the scan as done, since the scanner's
        // own progress may stop short of the source length.
        progress?.Report(new DiskScanProgress(kind, Messages.eH(), source.Length, source.Length, report.Items.Count));
        return new DiskPhotoScanSession(
            kind,
            source.Identity,
            ToCandidateItems(report),
            report.IsComplete,
            null,
            null,
            report,
            isPhysicalDrive,
            partition.PartitionOffset,
            candidatePartitions,
            null);
    }

    /// <summary>
    /// 将 FAT 共享扫描结果转换为候选。
    /// </summary>
    private static IReadOnlyList<DiskPhotoCandidateItem> ToCandidateItems(
        FatMediaScanResult result)
    {
        // The items are copied into a read-only array; each keeps the scanner's ID, which is the
        // key ExportFatAsync and preview later match against location.Item.Id.
        return Array.AsReadOnly(result.Items.Select(item => new DiskPhotoCandidateItem(
            item.Id,
            item.DisplayPath,
            item.Format,
            item.SizeBytes,
            item.Sha256,
            GetSourceKind(result.Kind, item.SourceKind),
            item.IsDeleted)).ToArray());
    }

    /// <summary>
    /// Maps volume type and source together: DeletedFile becomes the matching Deleted kind, and any
    /// other FAT source kind becomes the Carved kind of that volume.
    /// </summary>
    private static DiskPhotoSourceKind GetSourceKind(
        FatVolumeKind kind,
        FatMediaSourceKind sourceKind)
    {
        var isDeleted = sourceKind == FatMediaSourceKind.DeletedFile;
        return kind == FatVolumeKind.Fat32
            ? isDeleted ? DiskPhotoSourceKind.Fat32Deleted : DiskPhotoSourceKind.Fat32Carved
            : isDeleted ? DiskPhotoSourceKind.ExFatDeleted : DiskPhotoSourceKind.ExFatCarved;
    }

    /// <summary>
    /// Scan, preview and export all open through this method, so a raw volume path always gets
    /// RawVolumeImageSource and anything else FileImageSource.
    /// </summary>
    private static async ValueTask<IRandomAccessImageSource> OpenSourceAsync(string sourcePath, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return PhysicalDriveCatalog.IsRawVolumePath(sourcePath)
            ? RawVolumeImageSource.Open(sourcePath)
            : await FileImageSource.OpenAsync(sourcePath, null, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// 将扫描会话中用户已确认的候选导出到指定目录。
    /// </summary>
    /// <param name="imagePath">生成会话的原始镜像或分区镜像路径。</param>
    /// <param name="session">已经完成当前扫描的会话。</param>
    /// <param name="selectedIds">用户选中的稳定候选 ID。</param>
    /// <param name="outputDirectory">输出目录，必须位于源镜像之外。</param>
    /// <param name="progress">导出进度百分比。</param>
    /// <param name="ct">取消令牌。</param>
    /// <returns>实际写入的文件路径集合。</returns>
    public static async Task<IReadOnlyList<string>> ExportSelectedAsync(
        string imagePath,
        DiskPhotoScanSession session,
        IReadOnlyCollection<string> selectedIds,
        string outputDirectory,
        IProgress<int>? progress = null,
        CancellationToken ct = default)
    {
        // All argument checks and the same-volume rule run before anything is opened or created,
        // so a rejected call leaves the output directory untouched.
        ArgumentException.ThrowIfNullOrWhiteSpace(imagePath, Messages.bdo());
        ArgumentNullException.ThrowIfNull(session, Messages.fs());
        ArgumentNullException.ThrowIfNull(selectedIds, Messages.bdP());
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory, Messages.aN());

        ct.ThrowIfCancellationRequested();
        if (PhysicalDriveCatalog.IsOutputOnSameVolume(imagePath, outputDirectory))
            throw new ArgumentException(Messages.bdp(), Messages.aN());

        var sourcePath = imagePath;
        // Links in the output path are resolved before the containment test, so an output folder
        // reached through a link still counts as the place it really points to.
        var outputFull = ResolveFinalPath(outputDirectory);
        // Raw volume paths are device paths, not files, so link resolution and the
        // folder-containment test only apply to image files.
        if (!session.IsRawVolume)
        {
            sourcePath = ResolveFinalPath(imagePath);
            // Containment is tested on both the link-resolved and the plain full paths, so writing
            // inside the image's own path is refused through either form.
            if (IsSameOrChildPath(outputFull, sourcePath) || IsSameOrChildPath(Path.GetFullPath(outputDirectory), Path.GetFullPath(imagePath)))
                throw new ArgumentException(Messages.bdQ(), Messages.aN());
        }

        // Duplicate IDs in the input collapse in the set, so the count comparison below fails only
        // when some ID is not in the session.
        var ids = new HashSet<string>(selectedIds, StringComparer.Ordinal);
        var selectedItems = session.Items.Where(item => ids.Contains(item.Id)).ToArray();
        if (selectedItems.Length != ids.Count)
            throw new ArgumentException(Messages.bdq(), Messages.bdP());
        // An empty selection returns before the source is opened, so nothing is checked or
        // created.
        if (selectedItems.Length == 0)
            return Array.Empty<string>();

        await using var source = await OpenSourceAsync(sourcePath, ct).ConfigureAwait(false);
        // Reopening must give the same length and SHA-256 as when the session was built; a changed
        // source throws ImageSourceChangedException instead of exporting wrong bytes.
        if (source.Identity.Length != session.SourceIdentity.Length || source.Identity.Sha256 != session.SourceIdentity.Sha256)
            throw new ImageSourceChangedException(Messages.bdR());

        if (session.RecoveryReport is { } reportSession)
        {
            // IDs in this map were made by the free-space carve; every other selected ID is
            // exported through the NTFS report.
            var carvedById = new Dictionary<string, CarvedLocation>(StringComparer.Ordinal);
            foreach (var location in session.CarvedLocations)
                carvedById[location.Candidate.Id] = location;

            var recordPaths = new List<string>();
            var structuredIds = new HashSet<string>(
                ids.Where(id => !carvedById.ContainsKey(id)),
                StringComparer.Ordinal);
            if (structuredIds.Count > 0)
            {
                // The percentage denominator is the size of all selected items, carved ones
                // included, while this progress only counts bytes written by the artifact writer.
                var recordProgress = progress is null ? null : new PercentProgress(progress, selectedItems.Sum(item => (decimal)item.SizeBytes));
                var exports = await DiskRecoveryArtifactWriter.MaterializeAsync(
                    source,
                    reportSession,
                    structuredIds,
                    outputFull,
                    recordProgress,
                    ct).ConfigureAwait(false);
                // Distinct removes repeated paths in case the writer lists one file more than
                // once.
                recordPaths.AddRange(exports.Artifacts.Select(artifact => artifact.ArtifactPath).Distinct());
            }

            var carvedExports = selectedItems.Where(item => carvedById.ContainsKey(item.Id))
                .Select(item => carvedById[item.Id])
                .ToArray();
            if (carvedExports.Length > 0)
            {
                // Carved items are exported after the structured ones into the same directory; the
                // two phases share no name set, so ExportCarvedAsync relies on File.Exists to
                // avoid names already written.
                recordPaths.AddRange(await ExportCarvedAsync(source, carvedExports, outputFull, progress, ct).ConfigureAwait(false));
            }

            progress?.Report(100);
            return recordPaths.AsReadOnly();
        }

        // The branches are tried in order: NTFS report, then FAT, then ext4; a session with none
        // of them, such as an Unknown scan, exports nothing.
        if (session.FatScan is { } fat)
            return await ExportFatAsync(source, fat, ids, outputFull, progress, ct).ConfigureAwait(false);

        if (session.Ext4Scan is { } ext4)
            return await ExportExt4Async(source, ext4, ids, outputFull, progress, ct).ConfigureAwait(false);

        return Array.Empty<string>();
    }

    /// <summary>
    /// 为预览读取已选择扫描项的原样字节。
    /// </summary>
    /// <param name="sourcePath">会话对应的原始镜像或分区镜像路径。</param>
    /// <param name="session">当前扫描会话。</param>
    /// <param name="itemId">要读取的扫描项稳定 ID。</param>
    /// <param name="maxBytes">允许读取的最大原样字节数。</param>
    /// <param name="ct">取消令牌。</param>
    /// <returns>候选原始载荷；找不到候选、长度无效或超过大小上限时返回 null。</returns>
    public static async Task<byte[]?> ReadCandidatePreviewBytesAsync(
        string sourcePath,
        DiskPhotoScanSession session,
        string itemId,
        int maxBytes = 8 * 1024 * 1024,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath, Messages.BQ());
        ArgumentNullException.ThrowIfNull(session, Messages.fs());
        ArgumentException.ThrowIfNullOrWhiteSpace(itemId, Messages.bdr());
        // maxBytes must be positive; items of size zero or larger than this limit return null
        // below, before the source is opened.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxBytes, Messages.aRS());
        ct.ThrowIfCancellationRequested();

        var item = session.Items.FirstOrDefault(i => i.Id == itemId);
        if (item is null || item.SizeBytes <= 0 || item.SizeBytes > maxBytes)
            return null;

        // Image files are link-resolved just as in export; raw volume paths are used exactly as
        // stored.
        var access = session.IsRawVolume ? sourcePath : ResolveFinalPath(sourcePath);
        await using var source = await OpenSourceAsync(access, ct).ConfigureAwait(false);
        // The same identity check as export, so a preview never shows bytes from a source changed
        // since the scan.
        if (source.Identity.Length != session.SourceIdentity.Length || source.Identity.Sha256 != session.SourceIdentity.Sha256)
            throw new ImageSourceChangedException(Messages.bdR());

        if (session.FatScan is { } fat)
        {
            // A FAT item is read from its recorded segments in order into one buffer the size of
            // the item.
            var location = fat.GetLocations().FirstOrDefault(l => l.Item.Id == itemId);
            if (location is null)
                return null;

            var bytes = new byte[checked((int)item.SizeBytes)];
            var filled = 0;
            foreach (var segment in location.Segments)
            {
                var segmentLength = checked((int)segment.Length);
                await FatVolumeProbe.ReadFullyAsync(
                    source,
                    segment.SourceOffset,
                    bytes.AsMemory(filled, segmentLength),
                    ct).ConfigureAwait(false);
                filled += segmentLength;
            }

            // The buffer is returned only when the segments fill it exactly; a shorter segment
            // total yields null rather than a partly zero buffer.
            return filled == bytes.Length ? bytes : null;
        }

        if (session.RecoveryReport is { } report)
        {
            // Carved NTFS hits are read straight from the recorded offset and length, which equal
            // the item's size because both come from the same carve hit.
            if (session.CarvedLocations.Any(l => l.Candidate.Id == itemId))
            {
                var target = session.CarvedLocations.First(l => l.Candidate.Id == itemId);
                var bytes = new byte[checked((int)target.Length)];
                await FatVolumeProbe.ReadFullyAsync(source, target.Offset, bytes, ct).ConfigureAwait(false);
                return bytes;
            }

            // Structured NTFS candidates have no direct byte range here, so they are written out
            // through the artifact writer into a temporary directory and read back.
            return await ReadMaterializedPreviewAsync(source, report, item, maxBytes, ct).ConfigureAwait(false);
        }

        if (session.Ext4Scan is { } ext4)
        {
            // The record whose Item.Id equals the item ID is looked up; no match returns null.
            var record = ext4.Candidates.FirstOrDefault(r => r.Item.Id == itemId);
            if (record is null)
                return null;

            var readOptions = new Ext4ExtentTreeReadOptions(
                new Ext4ProbeOptions(ext4.Probe.Volume.PartitionOffset, null),
                4096,
                67108864L,
                262144);
            var bytes = new byte[checked((int)item.SizeBytes)];
            // When InodeNumber holds a value, the bytes come through Ext4FilePayloadReader; the opened
            // content must be exactly the item's size or the preview is null.
            if (record.InodeNumber is { } inode)
            {
                var content = (await Ext4FilePayloadReader.OpenAsync(
                    source,
                    inode,
                    readOptions,
                    ct).ConfigureAwait(false)).Content;
                if (content is null || (long)content.Length != item.SizeBytes)
                    return null;

                await content.ReadAtAsync(0UL, bytes, ct).ConfigureAwait(false);
                return bytes;
            }

            // Otherwise item.SizeBytes contiguous bytes are read from the source starting at the
            // value of Offset.
            await FatVolumeProbe.ReadFullyAsync(source, record.Offset!.Value, bytes, ct).ConfigureAwait(false);
            return bytes;
        }

        return null;
    }

    /// <summary>
    /// 通过 NTFS artifact 写入器把候选导出到临时目录后读取原样字节。
    /// </summary>
    private static async Task<byte[]?> ReadMaterializedPreviewAsync(
        IRandomAccessImageSource source,
        DiskImageRecoveryReport report,
        DiskPhotoCandidateItem item,
        int maxBytes,
        CancellationToken ct)
    {
        // A new GUID-named folder under the system temp path keeps concurrent previews from
        // sharing files.
        var tempRoot = Path.Combine(
            Path.GetTempPath(),
            Messages.bdS() + Guid.NewGuid().ToString(Messages.ao()));
        try
        {
            Directory.CreateDirectory(tempRoot);
            var result = await DiskRecoveryArtifactWriter.MaterializeAsync(
                source,
                report,
                new[] { item.Id },
                tempRoot,
                null,
                ct).ConfigureAwait(false);
            // The first artifact path that exists on disk is used; an export that produced nothing
            // returns null.
            var path = result.Artifacts.Select(artifact => artifact.ArtifactPath)
                .FirstOrDefault(File.Exists);
            if (path is null)
                return null;
            var file = new FileInfo(path);
            // The size limit is applied again to the written file, since its length comes from the
            // writer and not from the item's recorded size.
            if (file.Length <= 0 || file.Length > maxBytes)
                return null;
            return await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
        }
        finally
        {
            // The temp folder is removed on success, on a null result and on an exception alike.
            DeleteDirectoryQuietly(tempRoot);
        }
    }

    /// <summary>
    /// Deletes a folder tree and ignores IO and access errors, so failed cleanup never hides the
    /// preview result or the exception already in flight.
    /// </summary>
    private static void DeleteDirectoryQuietly(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
                Directory.Delete(directory, recursive: true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Copies each selected FAT item from its recorded segments into a temporary file and verifies
    /// it. Only when all have passed are they renamed to final names; any failure removes
    /// everything this call produced.
    /// </summary>
    private static async Task<IReadOnlyList<string>> ExportFatAsync(
        IRandomAccessImageSource source,
        FatMediaScanResult report,
        HashSet<string> selectedIds,
        string outputDirectory,
        IProgress<int>? progress,
        CancellationToken ct)
    {
        // Creating the directory first lets BuildOutputPath's File.Exists checks and the temporary
        // FileStreams work on a path that exists.
        Directory.CreateDirectory(outputDirectory);
        var files = report.GetLocations()
            .Where(location => selectedIds.Contains(location.Item.Id))
            .ToArray();
        // Case-insensitive, matching Windows file names, so names differing only in case are not
        // both reserved.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var temporaryFiles = new List<(string TemporaryPath, string FinalPath)>();
        var outputFiles = new List<string>();
        byte[] buffer = new byte[65536];

        try
        {
            foreach (var location in files)
            {
                ct.ThrowIfCancellationRequested();
                var item = location.Item;
                var outputPath = BuildOutputPath(
                    outputDirectory,
                    item.DisplayPath,
                    item.Format,
                    item.Sha256,
                    used);
                // The temporary file sits in the output directory itself, so the final File.Move
                // is a rename on the same volume.
                var temporaryPath = Path.Combine(
                    outputDirectory,
                    Messages.bdN() + Guid.NewGuid().ToString(Messages.ao()) + Messages.CG());
                // CreateNew throws if the GUID name somehow exists. The stream is disposed at the
                // end of each iteration, so every file is closed before the rename loop runs.
                await using var output = new FileStream(
                    temporaryPath,
                    FileMode.CreateNew,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    buffer.Length,
                    FileOptions.Asynchronous);
                // The pair is recorded before any bytes are copied, so the finally block deletes
                // this temporary file even if the copy fails.
                temporaryFiles.Add((temporaryPath, outputPath));

                long copied = 0;
                foreach (var segment in location.Segments)
                {
                    var offset = segment.SourceOffset;
                    var remainingSegment = segment.Length;
                    while (remainingSegment > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        // Each segment is copied in buffer-sized pieces; a 150,000-byte segment
                        // takes three reads of 65,536, 65,536 and 18,928 bytes.
                        var request = (int)Math.Min(buffer.Length, remainingSegment);
                        await FatVolumeProbe.ReadFullyAsync(
                            source,
                            offset,
                            buffer.AsMemory(0, request),
                            ct).ConfigureAwait(false);

                        await output.WriteAsync(buffer.AsMemory(0, request), ct).ConfigureAwait(false);
                        copied += request;
                        offset += request;
                        remainingSegment -= request;
                    }
                }
                await output.FlushAsync(ct).ConfigureAwait(false);
                // The file is rewound and hashed from disk, so the check covers what was actually
                // written, not the bytes in memory.
                output.Position = 0;
                var exportedHash = Convert.ToHexString(await SHA256.HashDataAsync(output, ct).ConfigureAwait(false));
                // Copied bytes, file length and hash must all match the scan's record; any
                // mismatch aborts the whole export, not only this file.
                if (copied != item.SizeBytes || output.Length != item.SizeBytes || !exportedHash.Equals(item.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new IOException(Messages.bdO());

                // Per-file progress is scaled to 99 so 100 is sent only after the renames; after 3
                // of 4 files it reports 3 × 99 / 4 = 74.
                progress?.Report((int)(temporaryFiles.Count * 99L / files.Length));
            }

            ct.ThrowIfCancellationRequested();
            // The source is checked once more after all copies, so a change during copying
            // prevents any final file from appearing.
            source.VerifyUnchanged();
            foreach (var file in temporaryFiles)
            {
                // File.Move does not overwrite, so a name taken by another process since it was
                // reserved throws, and the catch block rolls back.
                File.Move(file.TemporaryPath, file.FinalPath);
                outputFiles.Add(file.FinalPath);
            }
        }
        catch
        {
            // Only files already renamed in this call are deleted; files that existed beforehand
            // are never touched.
            foreach (var outputPath in outputFiles)
                File.Delete(outputPath);
            throw;
        }
        finally
        {
            // Runs on success too; temporary paths already moved no longer exist, and File.Delete
            // on a missing file does not throw.
            foreach (var file in temporaryFiles)
                File.Delete(file.TemporaryPath);
        }

        progress?.Report(100);
        return outputFiles.AsReadOnly();
    }

    /// <summary>
    /// Same two-phase export as the FAT path, but each file's bytes come through a read delegate
    /// chosen per record, over either Ext4FilePayloadReader content or a plain source offset.
    /// </summary>
    private static async Task<IReadOnlyList<string>> ExportExt4Async(
        IRandomAccessImageSource source,
        Ext4MediaScanResult report,
        HashSet<string> selectedIds,
        string outputDirectory,
        IProgress<int>? progress,
        CancellationToken ct)
    {
        Directory.CreateDirectory(outputDirectory);
        // Records are matched by Item.Id; selected IDs with no record are skipped without error.
        var files = report.Candidates.Where(record => selectedIds.Contains(record.Item.Id)).ToArray();
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var temporaryFiles = new List<(string TemporaryPath, string FinalPath)>();
        var outputFiles = new List<string>();
        byte[] buffer = new byte[65536];
        var readOptions = new Ext4ExtentTreeReadOptions(
            new Ext4ProbeOptions(report.Probe.Volume.PartitionOffset, null),
            4096,
            67108864L,
            262144);

        try
        {
            foreach (var file in files)
            {
                ct.ThrowIfCancellationRequested();
                var item = file.Item;
                var outputPath = BuildOutputPath(
                    outputDirectory,
                    item.DisplayPath,
                    item.Format,
                    item.Sha256,
                    used);
                var temporaryPath = Path.Combine(
                    outputDirectory,
                    Messages.bdN() + Guid.NewGuid().ToString(Messages.ao()) + Messages.CG());
                await using var output = new FileStream(
                    temporaryPath,
                    FileMode.CreateNew,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    buffer.Length,
                    FileOptions.Asynchronous);
                temporaryFiles.Add((temporaryPath, outputPath));

                Func<long, Memory<byte>, CancellationToken, ValueTask<int>> read;
                // When InodeNumber holds a value, the content opened from it must have exactly the
                // recorded size, otherwise the export fails before any bytes are written.
                if (file.InodeNumber is { } inode)
                {
                    var openResult = await Ext4FilePayloadReader.OpenAsync(
                        source,
                        inode,
                        readOptions,
                        ct).ConfigureAwait(false);
                    var content = openResult.Content;
                    if (content is null || (long)content.Length != item.SizeBytes)
                        throw new IOException(Messages.bdn());

                    // The delegate takes an offset relative to the file's start, so both branches
                    // present reads from byte 0 of the file.
                    read = (offset, destination, token) => content.ReadAtAsync((ulong)offset, destination, token);
                }
                else
                {
                    var baseOffset = file.Offset!.Value;
                    // Without InodeNumber, reads are taken from the source at Offset plus the
                    // relative offset, as one contiguous run.
                    read = (offset, destination, token) => source.ReadAtAsync(baseOffset + offset, destination, token);
                }

                // Ext4MediaRecoveryScanner.CopyAndHashAsync writes item.SizeBytes bytes through
                // the shared buffer; the written file is then rehashed here and checked on its
                // own.
                await Ext4MediaRecoveryScanner.CopyAndHashAsync(
                    read,
                    item.SizeBytes,
                    buffer,
                    output,
                    ct).ConfigureAwait(false);
                await output.FlushAsync(ct).ConfigureAwait(false);
                output.Position = 0;
                var exportedHash = Convert.ToHexString(
                    await SHA256.HashDataAsync(output, ct).ConfigureAwait(false));
                // With no copy counter on this path, the file length and hash alone must match the
                // scan's record.
                if (output.Length != item.SizeBytes
                    || !exportedHash.Equals(item.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException(Messages.bdO());
                }

                progress?.Report((int)(temporaryFiles.Count * 99L / files.Length));
            }

            ct.ThrowIfCancellationRequested();
            source.VerifyUnchanged();
            foreach (var file in temporaryFiles)
            {
                File.Move(file.TemporaryPath, file.FinalPath);
                outputFiles.Add(file.FinalPath);
            }
        }
        catch
        {
            foreach (var outputPath in outputFiles)
                File.Delete(outputPath);
            throw;
        }
        finally
        {
            foreach (var file in temporaryFiles)
                File.Delete(file.TemporaryPath);
        }

        progress?.Report(100);
        return outputFiles.AsReadOnly();
    }

    /// <summary>
    /// 按记录的偏移和长度读取连续 carve 候选，并将原样文件写入输出目录的唯一文件名。
    /// </summary>
    private static async Task<IReadOnlyList<string>> ExportCarvedAsync(
        IRandomAccessImageSource source,
        IReadOnlyList<CarvedLocation> exports,
        string outputDirectory,
        IProgress<int>? progress,
        CancellationToken ct)
    {
        Directory.CreateDirectory(outputDirectory);
        // This name set is new for each call, so names used by the structured NTFS export earlier
        // are avoided only through File.Exists.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var temporaryFiles = new List<(string TemporaryPath, string FinalPath)>();
        var outputFiles = new List<string>();
        byte[] buffer = new byte[65536];
        try
        {
            foreach (var export in exports)
            {
                ct.ThrowIfCancellationRequested();
                var item = export.Candidate;
                var outputPath = BuildOutputPath(outputDirectory, item.DisplayPath, item.Format, item.Sha256, used);
                var temporaryPath = Path.Combine(
                    outputDirectory,
                    Messages.bdN() + Guid.NewGuid().ToString(Messages.ao()) + Messages.CG());
                await using var output = new FileStream(
                    temporaryPath,
                    FileMode.CreateNew,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    buffer.Length,
                    FileOptions.Asynchronous);
                temporaryFiles.Add((temporaryPath, outputPath));

                var sourceOffset = export.Offset;
                var remaining = export.Length;
                long copied = 0;
                while (remaining > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    var toRead = (int)Math.Min(buffer.Length, remaining);
                    await FatVolumeProbe.ReadFullyAsync(source, sourceOffset, buffer.AsMemory(0, toRead), ct).ConfigureAwait(false);
                    await output.WriteAsync(buffer.AsMemory(0, toRead), ct).ConfigureAwait(false);
                    copied += toRead;
                    sourceOffset += toRead;
                    remaining -= toRead;
                }

                await output.FlushAsync(ct).ConfigureAwait(false);
                output.Position = 0;
                var exportedHash = Convert.ToHexString(await SHA256.HashDataAsync(output, ct).ConfigureAwait(false));
                if (copied != item.SizeBytes || output.Length != item.SizeBytes || !exportedHash.Equals(item.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new IOException(Messages.bdO());

                // Progress restarts from the carved files alone; after the structured phase, the
                // bar can drop back before climbing again.
                progress?.Report((int)(temporaryFiles.Count * 99L / exports.Count));
            }

            ct.ThrowIfCancellationRequested();
            source.VerifyUnchanged();
            foreach (var file in temporaryFiles)
            {
                File.Move(file.TemporaryPath, file.FinalPath);
                outputFiles.Add(file.FinalPath);
            }
        }
        catch
        {
            foreach (var outputPath in outputFiles)
                File.Delete(outputPath);
            throw;
        }
        finally
        {
            foreach (var file in temporaryFiles)
                File.Delete(file.TemporaryPath);
        }

        progress?.Report(100);
        return outputFiles.AsReadOnly();
    }

    /// <summary>
    /// Builds a unique output file name: the last part of the display path, without its extension
    /// and sanitized, plus an extension from the format. If that name is taken, the first 8 hash
    /// characters are added, then an increasing copy number.
    /// </summary>
    private static string BuildOutputPath(
        string outputDirectory,
        string? displayPath,
        string? format,
        string sha256,
        HashSet<string> used)
    {
        var fileName = displayPath ?? string.Empty;
        // Both separator kinds are searched, because display paths may come from either FAT/exFAT
        // or ext4 style names.
        var separatorIndex = fileName.LastIndexOfAny(new[] { '/', '\\' });
        if (separatorIndex >= 0)
            fileName = fileName[(separatorIndex + 1)..];
        fileName = fileName.Trim();

        // A blank format falls back to Messages.kT(); otherwise leading dots are trimmed and the
        // separator from Messages.al() is added.
        var extension = string.IsNullOrWhiteSpace(format)
            ? Messages.kT()
            : Messages.al() + format.Trim().TrimStart('.');
        // If the display name already ends with the same extension, ignoring case, it is removed
        // so the extension is not added twice.
        if (fileName.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            fileName = fileName[..^extension.Length];
        var baseName = SanitizeFileName(fileName);
        // A name left empty after sanitizing, such as one made only of dots, gets the
        // Messages.Ok() base name.
        if (baseName.Length == 0)
            baseName = Messages.Ok();

        var candidateName = baseName + extension;
        if (TryReserveFileName(outputDirectory, candidateName, used))
            return Path.Combine(outputDirectory, candidateName);

        // The short hash is lowercased; a hash "ABCDEF12…" gives "abcdef12". A hash shorter than 8
        // characters uses 8 characters of a new GUID instead.
        var shortHash = sha256.Length >= 8 ? sha256[..8].ToLowerInvariant() : Guid.NewGuid().ToString(Messages.ao())[..8];
        candidateName = baseName + Messages.x() + shortHash + extension;
        // The counter starts at 1 and rises until a name is free both in this call's set and on
        // disk.
        for (var copy = 1; !TryReserveFileName(outputDirectory, candidateName, used); copy++)
            candidateName = baseName + Messages.x() + shortHash + Messages.x() + copy + extension;
        return Path.Combine(outputDirectory, candidateName);
    }

    private static bool TryReserveFileName(string outputDirectory, string fileName, HashSet<string> used)
    {
        // Add runs first, so a name found on disk is still marked used and is never tried again in
        // this call.
        return used.Add(fileName) && !File.Exists(Path.Combine(outputDirectory, fileName));
    }

    /// <summary>
    /// 将显示名转换为 Windows 安全的文件名，保留字母数字和常见分隔符，其余字符替换为下划线。
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var sanitized = new StringBuilder(value.Length);
        foreach (var character in value)
        {
            // char.IsLetterOrDigit also accepts non-ASCII letters, so Chinese names survive;
            // "my:photo?" becomes "my_photo_".
            sanitized.Append(character is ' ' or '-' or '.' or '_' || char.IsLetterOrDigit(character) ? character : '_');
        }

        var trimmed = sanitized.ToString().Trim(' ', '.');
        // After trimming spaces and dots at both ends, names over 120 characters are cut and
        // trailing spaces and dots are trimmed again, since the cut can expose them.
        return trimmed.Length > 120 ? trimmed[..120].TrimEnd(' ', '.') : trimmed;
    }

    /// <summary>
    /// 使用目录分隔符边界判断 child；前缀相似但实际是兄弟目录时仍返回 false。
    /// </summary>
    private static bool IsSameOrChildPath(string parentDirectory, string childDirectory)
    {
        // GetRelativePath gives a rooted result for paths on another drive, which counts as
        // outside.
        var relative = Path.GetRelativePath(parentDirectory, childDirectory);
        // A relative path equal to Messages.aM(), or starting with it plus a separator, counts as
        // leading outside the parent; comparing whole segments keeps a sibling whose name only
        // shares a prefix from matching.
        return !Path.IsPathRooted(relative)
            && relative != Messages.aM()
            && !relative.StartsWith(Messages.aM() + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }

    private static string ResolveFinalPath(string outputPath)
    {
        // Walks the full path from its root one segment at a time, replacing any link with its
        // final target before adding the next segment; C:\data\link\out with link pointing to
        // D:\store gives D:\store\out.
        var fullPath = Path.GetFullPath(outputPath);
        var root = Path.GetPathRoot(fullPath);
        var remainder = fullPath[root!.Length..];
        foreach (var segment in remainder.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                     StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(root, segment);
            // A segment that is not an existing directory is treated as a file, so the last part
            // of an image path is resolved too.
            FileSystemInfo info = Directory.Exists(candidate) ? new DirectoryInfo(candidate) : new FileInfo(candidate);
            try
            {
                // Non-link segments return null and keep their own path.
                root = info.ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? candidate;
            }
            catch (FileNotFoundException)
            {
                // Segments that do not exist yet, such as an output folder still to be created,
                // are kept as written, so later segments build on the plain path.
                root = candidate;
            }
            catch (DirectoryNotFoundException)
            {
                root = candidate;
            }
        }
        return root;
    }
    #endregion

    #region 进度适配器
    /// <summary>
    /// 将已处理字节数换算为 0 到 99 的导出百分比。
    /// </summary>
    private sealed class PercentProgress : IProgress<long>
    {
        /// <summary>
        /// The caller's 0-100 progress target.
        /// </summary>
        private readonly IProgress<int> target;
        /// <summary>
        /// Sum of the sizes of all selected items; it is the denominator of every percentage.
        /// </summary>
        private readonly decimal totalBytes;

        public PercentProgress(IProgress<int> target, decimal totalBytes)
        {
            this.target = target;
            this.totalBytes = totalBytes;
        }

        /// <summary>
        /// The byte count is scaled to 99 and capped there, with the fraction truncated; 50 of 200
        /// bytes gives 24 (24.75 truncated), so 100 is left for the caller to report.
        /// </summary>
        public void Report(long value) => target.Report((int)Math.Min(99m, value * 99m / totalBytes));
    }

    /// <summary>
    /// 将进度转发给委托。
    /// </summary>
    private sealed class ActionProgress<T> : IProgress<T>
    {
        /// <summary>
        /// Invoked on the reporting thread itself, because Report calls it directly.
        /// </summary>
        private readonly Action<T> handler;

        public ActionProgress(Action<T> handler)
        {
            this.handler = handler;
        }

        public void Report(T value)
        {
            handler(value);
        }
    }

    /// <summary>
    /// 仅在扫描的文件系统变化时转发进度。
    /// </summary>
    private sealed class FileSystemChangeProgress : IProgress<DiskScanProgress>
    {
        private readonly IProgress<DiskPhotoFileSystemKind> target;
        /// <summary>
        /// Starts at the enum's default value, so reports with that value are not forwarded until a
        /// different kind has been seen.
        /// </summary>
        private DiskPhotoFileSystemKind lastFileSystem;

        public FileSystemChangeProgress(IProgress<DiskPhotoFileSystemKind> target)
        {
            this.target = target;
        }

        public void Report(DiskScanProgress value)
        {
            // Repeated reports of the same kind are dropped, so the wrapped progress hears each
            // file system only once per change.
            if (value.FileSystem == lastFileSystem)
                return;
            lastFileSystem = value.FileSystem;
            target.Report(value.FileSystem);
        }
    }
    #endregion
}

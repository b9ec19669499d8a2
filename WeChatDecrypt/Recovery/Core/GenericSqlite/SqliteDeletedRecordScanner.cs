/*
 * Opens a database file read-only, checks the header magic and page size, then walks the schema
 * tree from page 1 to find each user table's root page and the leaf pages under it. For each table
 * it first reads every live cell to learn a column count and a header template. It then rescans
 * the same leaf pages for deleted records in freeblocks and unallocated space. Last, it scans the
 * freelist leaf pages with no table shape. All carvers share one candidate list, one set of
 * uniqueness keys and the duplicate and rejected counters, and a page budget and a record budget
 * can stop the walk early.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using WeChatDecrypt.Recovery.Core.Recovery;

namespace WeChatDecrypt.Recovery.Core.GenericSqlite;

/// <summary>
/// 通用（non-WeChat）SQLite 已删除记录恢复扫描器。
///
/// 复用已有的 <see cref="SqlitePageReader"/>、<see cref="SqliteFreeblockScan"/>、
/// <see cref="SqliteUnallocatedRegion"/> 与 <see cref="SqliteRecordParseResult"/>，
/// 将 freeblock、未分配空间与 freelist 页中的"被删除记录"重新解析为通用
/// <see cref="SqliteDeletedRecordCandidate"/>。
///
/// 设计与边界：
/// 1. 扫描是只读的，不修改被分析的源数据库。
/// 2. 每个候选记录需通过记录头自洽性检查（与
///    <see cref="FreeblockHeaderReconstructor"/> 的设计原则一致），宁可漏检
///    也不要伪造候选记录。
/// 3. 当同一张表的存活记录列数一致时，仅输出列数完全匹配的候选记录；
///    否则按 <see cref="SqliteDeletedRecordOptions.MinColumns"/> /
///    <see cref="SqliteDeletedRecordOptions.MaxColumns"/> 范围过滤。
/// 4. 输出仅包含候选记录。调用方需自行校验其是否可作为恢复材料投入正式
///    恢复流程。
/// </summary>
public static class SqliteDeletedRecordScanner
{
    /// <summary>
    /// The file header fills the first 100 bytes of page 1, so a shorter file is rejected before
    /// any page is parsed.
    /// </summary>
    private const int SqliteHeaderSize = 100;
    /// <summary>
    /// The page size is stored as a 2-byte big-endian value at this offset of the file header.
    /// </summary>
    private const int PageSizeHeaderOffset = 16;
    private const int MinPageSize = 512;
    private const int MaxPageSize = 65536;
    /// <summary>
    /// Used both as the cap on trunk pages followed along the freelist chain and as the cap on
    /// stack pops in a B-tree walk, so a looping or corrupted chain or tree cannot run forever.
    /// </summary>
    private const int MaxFreelistPages = 200000;
    /// <summary>
    /// Upper bound, in characters, on the joined preview text; longer text is cut and the
    /// truncation suffix appended.
    /// </summary>
    private const int MaxValuePreviewLength = 240;

    /// <summary>
    /// The 16-byte magic includes its terminating NUL, so the comparison covers all 16 header
    /// bytes.
    /// </summary>
    private static readonly byte[] SqliteHeaderMagic = Encoding.ASCII.GetBytes("SQLite format 3\0");
    /// <summary>
    /// Offset 32 holds the first freelist trunk page number and offset 36 the total freelist page
    /// count, both 4-byte big-endian.
    /// </summary>
    private const int FreelistTrunkPageNumberOffset = 32;
    private const int FreelistPageCountOffset = 36;

    /// <summary>
    /// 扫描给定数据库文件中可能已删除的记录。
    /// </summary>
    public static SqliteDeletedRecordReport Scan(string databasePath, SqliteDeletedRecordOptions? options = null)
    {
        // A null options argument falls back to default options, so every budget and filter below
        // always has a value.
        var opts = options ?? new SqliteDeletedRecordOptions();
        var fullPath = Path.GetFullPath(databasePath);
        if (!File.Exists(fullPath))
        {
            return Failure(fullPath, GenericSqliteRecoveryText.FormatSourceFileNotFound());
        }

        byte[] header = new byte[SqliteHeaderSize];
        long fileSize;
        try
        {
            var fi = new FileInfo(fullPath);
            fileSize = fi.Length;
            if (fileSize < SqliteHeaderSize)
            {
                return Failure(fullPath, GenericSqliteRecoveryText.SourceTooSmall());
            }
            // FileShare.ReadWrite lets the header be read while another process keeps the database
            // open for writing; this stream is disposed before the scan opens its own.
            using var stream0 = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // A single Read call that returns fewer than 100 bytes is reported as a read failure
            // and is not retried.
            if (stream0.Read(header, 0, header.Length) < SqliteHeaderSize)
            {
                return Failure(fullPath, GenericSqliteRecoveryText.SourceReadFailed());
            }
        }
        catch (IOException ex)
        {
            // Only the exception's type name is appended to the reason; its message is not
            // included.
            return Failure(fullPath, GenericSqliteRecoveryText.SourceUnavailab() + ex.GetType().Name);
        }
        catch (UnauthorizedAccessException)
        {
            return Failure(fullPath, GenericSqliteRecoveryText.SourceAccessDenied());
        }

        if (!header.AsSpan(0, SqliteHeaderMagic.Length).SequenceEqual(SqliteHeaderMagic))
        {
            return Failure(fullPath, GenericSqliteRecoveryText.NotSqliteDatabase());
        }

        // The stored value is 16 bits, so 65536 cannot be written directly and is encoded as 1,
        // which is mapped back here.
        int pageSize = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(PageSizeHeaderOffset, 2));
        if (pageSize == 1)
        {
            pageSize = MaxPageSize;
        }

        // A power of two has exactly one bit set, so p & (p - 1) is zero: 4096 & 4095 = 0 passes,
        // while 3000 fails this test and 256 fails the lower bound.
        if (pageSize < MinPageSize || pageSize > MaxPageSize || (pageSize & (pageSize - 1)) != 0)
        {
            return Failure(fullPath, GenericSqliteRecoveryText.FormatPageSizeInvalid(pageSize));
        }

        // Integer division drops a partial trailing page: a 10000-byte file with 4096-byte pages
        // gives 2 pages.
        int totalPages = (int)(fileSize / pageSize);
        if (totalPages <= 0)
        {
            return Failure(fullPath, GenericSqliteRecoveryText.SourceEmpty());
        }

        var candidates = new List<SqliteDeletedRecordCandidate>();
        // Maps page numbers to table names; schema leaf pages are entered while the schema is
        // read, and table leaf pages as they are scanned.
        var pageMap = new Dictionary<int, string>();
        // Holds the uniqueness keys built by AddCandidate, which combine table, source, page,
        // offset and hash, not the bare record hash.
        var seenHashes = new HashSet<string>(StringComparer.Ordinal);
        var freelistPages = new HashSet<int>();
        int pagesScanned = 0;
        int pagesRejected = 0;
        int duplicatesSkipped = 0;
        bool truncated = false;
        int tableCount = 0;

        try
        {
            using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // The returned count is the number of user tables found in the schema, whether or not
            // any of their pages is later scanned.
            var leafTables = ScanForLeafTablePages(stream, pageSize, pageMap);
            tableCount = leafTables.Count;

            // 一次性收集 freelist 中的所有页号，待各表的叶子页扫描完成后再逐页扫描。
            CollectFreelistPageNumbers(stream, pageSize, header, freelistPages);

            // 对每张表，先汇总其所有存活 leaf cell 的列数与列值，得到记录形状，
            // 再用该形状去重建首字节被覆盖的 freeblock 记录。
            var tableTemplates = new Dictionary<string, (int? minColumns, FreeblockRecordTemplate? template)>(StringComparer.Ordinal);
            foreach (var (tableName, rootPage) in leafTables)
            {
                // The first pass reads every leaf page of the table to infer its shape before any
                // carving, so the second pass walks the tree and reads each page again.
                var tableLeafPages = CollectLeafTablePages(stream, pageSize, rootPage).ToList();
                var shape = InferLeafRecordShape(stream, pageSize, tableLeafPages);
                // A table with no parsable live row stores no entry and is later carved with only
                // the option range filter.
                if (shape.minColumns.HasValue || shape.template != null)
                {
                    tableTemplates[tableName] = shape;
                }
            }

            foreach (var (tableName, rootPage) in leafTables)
            {
                // When no shape was stored, shape stays at its default of (null, null), which
                // means range filtering and no header reconstruction for this table.
                tableTemplates.TryGetValue(tableName, out var shape);
                var tableLeafPages = CollectLeafTablePages(stream, pageSize, rootPage);
                foreach (var pageNumber in tableLeafPages)
                {
                    // The budget is checked before each read; only pages that read successfully
                    // count, and freelist pages below draw on the same budget.
                    if (ReachedPageBudget(opts, pagesScanned))
                    {
                        truncated = true;
                        break;
                    }

                    var page = ReadPage(stream, pageSize, pageNumber);
                    if (page == null)
                    {
                        continue;
                    }

                    pagesScanned++;
                    pageMap[pageNumber] = tableName;
                    ScanLeafPage(page, pageNumber, tableName, fullPath, opts,
                        shape.minColumns, shape.template, candidates, seenHashes, ref duplicatesSkipped, ref pagesRejected);

                    // The record budget is checked once per page, and a page can add several
                    // candidates: with MaxRecords 10, a count of 8 and a page adding 4, the list
                    // holds 12 and is trimmed at the end.
                    if (opts.MaxRecords > 0 && candidates.Count >= opts.MaxRecords)
                    {
                        truncated = true;
                        break;
                    }
                }

                if (truncated)
                {
                    break;
                }
            }

            // Once the record or page budget is hit, freelist pages are not scanned at all.
            if (!truncated)
            {
                // Freelist pages are visited in ascending page order, so the candidate order and
                // the budget cut do not depend on set enumeration order.
                foreach (var pageNumber in freelistPages.OrderBy(n => n))
                {
                    if (ReachedPageBudget(opts, pagesScanned))
                    {
                        truncated = true;
                        break;
                    }

                    var page2 = ReadPage(stream, pageSize, pageNumber);
                    if (page2 == null)
                    {
                        continue;
                    }

                    pagesScanned++;
                    // Freelist pages belong to no live table, so there is no column count or
                    // template; candidates use the option range and the placeholder table name.
                    ScanLeafPage(page2, pageNumber, GenericSqliteRecoveryText.FreelistPagePlaceholder(), fullPath, opts,
                        minColumns: null, template: null, candidates, seenHashes, ref duplicatesSkipped, ref pagesRejected);

                    if (opts.MaxRecords > 0 && candidates.Count >= opts.MaxRecords)
                    {
                        truncated = true;
                        break;
                    }
                }
            }
        }
        catch (IOException ex)
        {
            // An I/O failure mid-scan discards every candidate found so far and returns only a
            // failure report.
            return Failure(fullPath, GenericSqliteRecoveryText.ScanTerminatedPrefix() + ex.GetType().Name);
        }

        // Drops the overshoot past MaxRecords left by the per-page check, keeping the earliest
        // candidates in scan order; a page budget cut with no record limit keeps them all.
        if (truncated && opts.MaxRecords > 0 && candidates.Count > opts.MaxRecords)
        {
            candidates.RemoveRange(opts.MaxRecords, candidates.Count - opts.MaxRecords);
        }

        return new SqliteDeletedRecordReport
        {
            SourcePath = fullPath,
            PageSize = pageSize,
            TotalPages = totalPages,
            TableCount = tableCount,
            PagesScanned = pagesScanned,
            PagesRejected = pagesRejected,
            Candidates = candidates,
            DuplicateCount = duplicatesSkipped,
            TruncatedByBudget = truncated,
            FailureReason = null
        };
    }

    /// <summary>
    /// A MaxPages of zero or less means no page limit.
    /// </summary>
    private static bool ReachedPageBudget(SqliteDeletedRecordOptions opts, int pagesScanned)
    {
        return opts.MaxPages > 0 && pagesScanned >= opts.MaxPages;
    }

    // --------------------------------------------------------------------
    // 叶子页扫描
    // --------------------------------------------------------------------

    /// <summary>
    /// 对单个叶子页，依次扫描 freeblock 链与未分配空间中的被删除记录，
    /// 返回新增的候选记录数。非叶子表页计入被拒页数。
    ///
    /// 仅依赖页内残留字节，不读取页外的任何信息。
    /// 任何候选记录通过记录头检查后，仍可能是误判，仅作为候选报出，
    /// 是否可作为实际恢复的依据由调用方再行判断。
    /// </summary>
    private static int ScanLeafPage(
            byte[] page,
            int pageNumber,
            string tableName,
            string sourcePath,
            SqliteDeletedRecordOptions opts,
            int? minColumns,
            FreeblockRecordTemplate? template,
            List<SqliteDeletedRecordCandidate> candidates,
            HashSet<string> seenHashes,
            ref int duplicatesSkipped,
            ref int pagesRejected)
    {
        // Pages that do not parse as table leaves, such as reused freelist pages, are counted as
        // rejected and yield nothing.
        var header = SqlitePageReader.ParsePageHeader(page, pageNumber);
        if (!header.IsValid || header.PageType != SqlitePageType.LeafTable)
        {
            pagesRejected++;
            return 0;
        }

        int added = 0;
        // Collects every byte range in use by a live cell or a freeblock, so the unallocated-space
        // scan does not report live data or bytes already carved as freeblocks.
        var allCellRanges = new List<(int Start, int End)>();

        // 收集 cell 边界（用于排除 cell 已占用的字节）
        foreach (var cell in SqlitePageReader.ReadCells(page, header))
        {
            if (cell.IsValid)
            {
                allCellRanges.Add(GetCellByteRange(page, cell));
            }
        }

        var freeblockScan = SqlitePageReader.ReadFreeblockChain(page, header);

        // freeblock 所占范围同样排除在未分配空间扫描之外。
        foreach (var block in freeblockScan.Blocks)
        {
            // Freeblock ranges are excluded even when IncludeFreeblocks is off, so their bytes are
            // then never carved by either path.
            allCellRanges.Add((block.Offset, block.Offset + block.Size));
        }

        if (opts.IncludeFreeblocks)
        {
            foreach (var block in freeblockScan.Blocks)
            {
                // The first 4 bytes of a freeblock hold the next-block pointer and the block size,
                // so the payload starts after them: a block at offset 3000 of size 40 yields 36
                // bytes starting at 3004.
                int blockPayloadStart = block.Offset + 4;
                int blockPayloadLen = block.Size - 4;
                if (blockPayloadLen <= 0)
                {
                    continue;
                }

                // 先尝试把块内第一个字节作为记录头的标准解析——大部分
                // 被覆盖得较轻（仅删除 cell 而未重写其 payload）的 freeblock
                // 仍会保留一个完整、可解析的记录前缀。
                bool partialFirstByteAccepted = false;
                {
                    // The length is clamped to the page end in case a corrupted size claims more
                    // bytes than the page holds.
                    int scanLen = Math.Min(blockPayloadLen, page.Length - blockPayloadStart);
                    var parsed = SqlitePageReader.ParseRecord(page.AsSpan(blockPayloadStart, scanLen));
                    // A direct parse that passes the column and content checks suppresses the
                    // template reconstruction for this block.
                    if (TryBuildCandidate(parsed, opts, minColumns, out var direct))
                    {
                        partialFirstByteAccepted = true;
                        // Direct hits are placed at the payload start and carry no rowid, since no
                        // cell header is decoded on this path.
                        if (AddCandidate(direct, sourcePath, tableName, MessageCarveSource.Freeblock, pageNumber, blockPayloadStart, null, candidates, seenHashes, ref duplicatesSkipped))
                        {
                            added++;
                        }
                    }
                }

                // 被删除记录的记录头开头通常已被 freeblock 元数据覆盖，常规解析往往失败。
                // 此时以同一张表的记录形状作为模板重建记录头，再对重建后的记录重新解析。
                if (!partialFirstByteAccepted && template != null)
                {
                    // Reconstruction is tried only when the direct parse failed and the table has
                    // a template; results cut short by overflow are discarded.
                    var reconstruction = FreeblockHeaderReconstructor.Reconstruct(page, block, header.UsableSize, template, null);
                    if (reconstruction != null && !reconstruction.OverflowTruncated)
                    {
                        var parsedReconstructed = SqlitePageReader.ParseRecord(reconstruction.Payload);
                        // The rebuilt record must consume exactly its whole payload; a parse that
                        // stops early or reads past the end is rejected, which keeps weak matches
                        // out.
                        if (parsedReconstructed.IsValid && parsedReconstructed.BytesConsumed == reconstruction.Payload.Length
                            && TryBuildCandidate(parsedReconstructed, opts, minColumns, out var reconstructedCandidate))
                        {
                            if (AddCandidate(reconstructedCandidate, sourcePath, tableName, MessageCarveSource.Freeblock,
                                pageNumber, reconstruction.RecordStartOffsetInPage, null, candidates, seenHashes, ref duplicatesSkipped))
                            {
                                added++;
                            }
                        }
                    }
                }
            }
        }

        if (opts.IncludeUnallocated)
        {
            // 尾部间隙（cell pointer 数组之后、cell 内容区之前）
            var gap = SqlitePageReader.GetUnallocatedGap(page, header, page.Length - header.UsableSize);
            // The gap between the cell pointer array and the content area holds no cells, so it is
            // scanned with an empty exclusion list.
            if (gap.IsValid)
            {
                added += ScanUnallocatedRegion(page, gap.Start, gap.Start + gap.Length, header.UsableSize,
                    Array.Empty<(int, int)>(),
                    tableName, sourcePath, pageNumber, opts, minColumns, candidates, seenHashes, ref duplicatesSkipped);
            }

            // 未分配区域，单次扫描，排除 cell / freeblock 范围
            var reg = SqlitePageReader.GetUnallocatedRegion(page, header, page.Length - header.UsableSize);
            if (reg.IsValid)
            {
                // Both unallocated scans report as Unallocated; if they reach the same bytes, the
                // identical uniqueness key makes the second hit a counted duplicate.
                added += ScanUnallocatedRegion(page, reg.Start, reg.Start + reg.Length, header.UsableSize,
                    allCellRanges,
                    tableName, sourcePath, pageNumber, opts, minColumns, candidates, seenHashes, ref duplicatesSkipped);
            }
        }

        return added;
    }

    /// <summary>
    /// 在 [rangeStart, rangeEnd) 范围内逐偏移尝试解析记录：
    /// 仅在起点处的两个 varint（payload 长度与 rowid）解码成功、记录不越界
    /// 且不与排除范围重叠时，才尝试解析记录。
    /// </summary>
    private static int ScanUnallocatedRegion(
            byte[] page,
            int rangeStart,
            int rangeEnd,
            int usableSize,
            IReadOnlyList<(int Start, int End)> excluded,
            string tableName,
            string sourcePath,
            int pageNumber,
            SqliteDeletedRecordOptions opts,
            int? minColumns,
            List<SqliteDeletedRecordCandidate> candidates,
            HashSet<string> seenHashes,
            ref int duplicatesSkipped)
    {
        int added = 0;
        // The scan end is clamped to the usable size, so reserved bytes at the page end are never
        // carved.
        int end = Math.Min(rangeEnd, usableSize);
        int start = Math.Max(rangeStart, 0);
        // Empty ranges are dropped and the rest sorted by start, so one forward-only index can
        // track the next exclusion as start grows.
        var sortedExcluded = excluded
            .Where(r => r.End > r.Start)
            .OrderBy(r => r.Start)
            .ToArray();

        int infoIdx = 0;
        while (start < end)
        {
            // Skips exclusions that end at or before the current offset; since start only grows,
            // these can never matter again.
            while (infoIdx < sortedExcluded.Length && sortedExcluded[infoIdx].End <= start)
            {
                infoIdx++;
            }
            // If the current offset lies inside an exclusion, the scan jumps to that range's end
            // and tries no start inside it.
            if (infoIdx < sortedExcluded.Length && sortedExcluded[infoIdx].Start <= start)
            {
                start = Math.Max(start + 1, sortedExcluded[infoIdx].End);
                continue;
            }

            // A candidate cell starts with a payload-length varint followed by a rowid varint; any
            // decode failure moves on by one byte.
            if (!TryReadVarInt(page, start, end, out long totalSizeValue, out int afterSizeOffset))
            {
                start++;
                continue;
            }
            // Zero, negative or too-long lengths are rejected: with end 200, a length of 150 read
            // at offset 100 (next offset 101) would reach 251 and is skipped.
            if (totalSizeValue <= 0 || afterSizeOffset + totalSizeValue > end)
            {
                start++;
                continue;
            }
            if (!TryReadVarInt(page, afterSizeOffset, end, out long rowId, out int offsetOfRecord))
            {
                start++;
                continue;
            }
            // The bound is checked again from after the rowid, since the rowid varint can push the
            // payload end past the range.
            int endOfRecord = offsetOfRecord + (int)totalSizeValue;
            if (endOfRecord > end)
            {
                start++;
                continue;
            }

            // A record that would run into the next excluded range is dropped, and the scan jumps
            // past that range.
            if (infoIdx < sortedExcluded.Length && sortedExcluded[infoIdx].Start < endOfRecord)
            {
                start = Math.Max(start + 1, sortedExcluded[infoIdx].End);
                continue;
            }

            // For bytes 05 2A at offset 100, the payload length is 5 and the rowid 42, so the
            // record parsed here spans offsets 102 to 106.
            var parsed = SqlitePageReader.ParseRecord(page.AsSpan(offsetOfRecord, (int)totalSizeValue));
            if (TryBuildCandidate(parsed, opts, minColumns, out var candidate))
            {
                // The reported offset is where the length varint starts, and the decoded rowid is
                // kept with the candidate.
                if (AddCandidate(candidate, sourcePath, tableName, MessageCarveSource.Unallocated, pageNumber, start, rowId,
                    candidates, seenHashes, ref duplicatesSkipped))
                {
                    added++;
                }

                // After an accepted record the scan resumes at its end, so no start inside it is
                // tried again; a rejected parse advances by one byte.
                start = endOfRecord;
                continue;
            }

            start++;
        }

        return added;
    }

    /// <summary>
    /// Returns the bytes a live cell spans, from its offset through the end of its payload after
    /// the length and rowid varints, clamped to the page.
    /// </summary>
    private static (int Start, int End) GetCellByteRange(byte[] page, SqliteCell cell)
    {
        int end = page.Length;
        if (!TryReadVarInt(page, cell.Offset, end, out _, out int afterSize) ||
            !TryReadVarInt(page, afterSize, end, out _, out int offsetOfRecord))
        {
            // If the cell's varints cannot be decoded, a fixed allowance past the cell offset plus
            // the payload length is used instead.
            return (cell.Offset, Math.Min(end, cell.Offset + 18 + (int)cell.PayloadLength));
        }
        int endOfRecord = offsetOfRecord + (int)cell.PayloadLength;
        // The end is kept at or after the cell offset, so the range is never reversed.
        return (cell.Offset, Math.Min(end, Math.Max(endOfRecord, cell.Offset)));
    }

    /// <summary>
    /// Turns a parsed record into a candidate only if its column count fits and at least one value
    /// carries content.
    /// </summary>
    private static bool TryBuildCandidate(
            SqliteRecordParseResult parsed,
            SqliteDeletedRecordOptions opts,
            int? minColumns,
            out SqliteDeletedRecordCandidate candidate)
    {
        // The out value is left null on every false return, so callers must read it only after
        // success.
        candidate = null!;
        if (!parsed.IsValid || parsed.Values == null)
        {
            return false;
        }

        // A known table column count demands an exact match; otherwise the option's inclusive
        // range applies, e.g. 3 columns pass a range of 2 to 8.
        if (minColumns.HasValue)
        {
            if (parsed.Values.Length != minColumns.Value)
            {
                return false;
            }
        }
        else if (parsed.Values.Length < opts.MinColumns || parsed.Values.Length > opts.MaxColumns)
        {
            return false;
        }

        var columns = new List<SqliteDeletedColumnValue>(parsed.Values.Length);
        bool nonNilSeen = false;
        foreach (var value in parsed.Values)
        {
            var sch = SummarizeValue(value);
            // One value of an unsupported type rejects the whole record.
            if (sch.Kind == GenericSqliteRecoveryText.KindInvalid())
            {
                return false;
            }
            columns.Add(sch);
            if (IsMeaningfulColumnValue(sch))
            {
                nonNilSeen = true;
            }
        }

        // Records made only of nulls, zeros, empty or whitespace text and short blobs are dropped,
        // because such bytes also fit random or zeroed space.
        if (!nonNilSeen)
        {
            return false;
        }

        // The hash covers the canonical value bytes, so equal values give equal hashes whatever
        // header bytes surrounded them.
        var recordBytes = ReconstructRecordBytes(parsed);
        var sha = SHA256.HashData(recordBytes);
        // Path, table and source are placeholders here; AddCandidate sets the real placement
        // values on the stored object.
        candidate = new SqliteDeletedRecordCandidate
        {
            SourcePath = string.Empty,
            TableName = string.Empty,
            Source = MessageCarveSource.Unallocated,
            ColumnCount = columns.Count,
            Values = columns,
            RecordSha256 = Convert.ToHexString(sha).ToLowerInvariant(),
            RecordByteLength = recordBytes.Length,
            Preview = BuildReadablePreview(columns)
        };
        return true;
    }

    private static bool AddCandidate(
            SqliteDeletedRecordCandidate source,
            string sourcePath,
            string tableName,
            MessageCarveSource carveSource,
            int pageNumber,
            int offsetInPage,
            long? rowId,
            List<SqliteDeletedRecordCandidate> candidates,
            HashSet<string> seenHashes,
            ref int duplicatesSkipped)
    {
        // The key includes placement, so the same record at two offsets is kept twice, while a
        // repeat at e.g. "t|Freeblock|5|3004|<hash>" is only counted.
        string uniqueness = string.Join('|', tableName, carveSource.ToString(), pageNumber, offsetInPage, source.RecordSha256);
        if (!seenHashes.Add(uniqueness))
        {
            duplicatesSkipped++;
            return false;
        }

        // The placement fields are set on a copy, and only that copy enters the list.
        var clone = source with
        {
            SourcePath = sourcePath,
            TableName = tableName,
            Source = carveSource,
            PageNumber = pageNumber,
            OffsetInPage = offsetInPage,
            RowId = rowId,
        };
        candidates.Add(clone);
        return true;
    }

    /// <summary>
    /// 判断列值是否携带有意义的内容：非零整数或实数、长度至少 2 字节的 BLOB，
    /// 或非空白文本。
    /// </summary>
    private static bool IsMeaningfulColumnValue(SqliteDeletedColumnValue value)
    {
        var kind = value.Kind;
        if (kind == GenericSqliteRecoveryText.KindInteger())
        {
            // A zero integer or null integer value alone does not count as content.
            return value.Integer.HasValue && value.Integer.Value != 0;
        }
        if (kind == GenericSqliteRecoveryText.KindReal())
        {
            return value.Real.HasValue && value.Real.Value != 0.0;
        }
        if (kind == GenericSqliteRecoveryText.KindBlob())
        {
            // Blobs shorter than 2 bytes are treated as noise.
            return value.ByteLength >= 2;
        }
        if (kind == GenericSqliteRecoveryText.KindText())
        {
            return !string.IsNullOrWhiteSpace(value.Text);
        }
        // Null and any other kind never count as content.
        return false;
    }

    /// <summary>
    /// 汇总一张表所有存活叶子记录的列数与列值：列数一致时给出该列数，
    /// 并由全部列值生成 freeblock 记录头重建模板。
    /// </summary>
    private static (int? minColumns, FreeblockRecordTemplate? template) InferLeafRecordShape(
            FileStream stream,
            int pageSize,
            IReadOnlyList<int> leafPages)
    {
        // The column count stays set only while every parsed live record has the same number of
        // columns.
        int? columnCount = null;
        bool inconsistent = false;
        var records = new List<object?[]>();
        foreach (var pageNumber in leafPages)
        {
            var page = ReadPage(stream, pageSize, pageNumber);
            if (page == null)
            {
                continue;
            }

            var header = SqlitePageReader.ParsePageHeader(page, pageNumber);
            if (!header.IsValid || header.PageType != SqlitePageType.LeafTable)
            {
                continue;
            }

            foreach (var cell in SqlitePageReader.ReadCells(page, header))
            {
                if (!cell.IsValid)
                {
                    continue;
                }

                var parsed = SqlitePageReader.ParseRecord(cell.Payload);
                if (!parsed.IsValid || parsed.Values == null || parsed.Values.Length == 0)
                {
                    continue;
                }

                // Records are still collected after the counts disagree, so the template is built
                // from every live row.
                records.Add(parsed.Values);
                if (inconsistent)
                {
                    continue;
                }

                if (!columnCount.HasValue)
                {
                    columnCount = parsed.Values.Length;
                }
                else if (columnCount.Value != parsed.Values.Length)
                {
                    // A mismatch clears the count for good, so the table falls back to the option
                    // range filter.
                    columnCount = null;
                    inconsistent = true;
                }
            }
        }

        var template = FreeblockRecordTemplate.FromRecordValues(records);
        // The count is returned only when positive; the template is built even when the count is
        // dropped.
        return (columnCount is > 0 ? columnCount : null, template);
    }

    // --------------------------------------------------------------------
    // 页面与 freeblock 链辅助
    // --------------------------------------------------------------------

    /// <summary>
    /// 从 sqlite_master 收集所有用户表的表名与根页号，
    /// 并在 pageMap 中记录各 sqlite_master 叶子页对应的表名。
    /// </summary>
    private static List<(string TableName, int RootPage)> ScanForLeafTablePages(
            FileStream stream,
            int pageSize,
            Dictionary<int, string> pageMap)
    {
        var tables = new List<(string, int)>();

        // 从 page 1 读取 sqlite_master
        foreach (var masterPageNum in CollectLeafTablePages(stream, pageSize, 1))
        {
            var page = ReadPage(stream, pageSize, masterPageNum);
            if (page == null)
            {
                continue;
            }

            var header = SqlitePageReader.ParsePageHeader(page, masterPageNum);
            if (!header.IsValid || header.PageType != SqlitePageType.LeafTable)
            {
                continue;
            }

            foreach (var cell in SqlitePageReader.ReadCells(page, header))
            {
                if (!cell.IsValid)
                {
                    continue;
                }

                var parsed = SqlitePageReader.ParseRecord(cell.Payload);
                // At least four values are needed because the root page is read from the fourth
                // column.
                if (!parsed.IsValid || parsed.Values == null || parsed.Values.Length < 4)
                {
                    continue;
                }

                // In the schema table the first column is the object type, the second its name and
                // the fourth its root page.
                var masterType = AsText(parsed, 0);
                var tableName = AsText(parsed, 1);
                // Only table entries with a name outside the internal prefix are kept; the prefix
                // check ignores case.
                if (!string.Equals(masterType, GenericSqliteRecoveryText.MasterTypeTable(), StringComparison.Ordinal)
                    || string.IsNullOrEmpty(tableName)
                    || tableName.StartsWith(GenericSqliteRecoveryText.SqliteInternalTablePrefix(), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A missing or non-integer root page reads as 0 and is skipped, as are entries
                // such as views with root page 0.
                int rootPageInt = (int)AsInteger(parsed, 3);
                if (rootPageInt <= 0)
                {
                    continue;
                }

                pageMap[masterPageNum] = tableName;
                tables.Add((tableName, rootPageInt));
            }
        }

        return tables;
    }

    /// <summary>收集从单棵表 B-tree 根可达的所有叶子页。</summary>
    private static IEnumerable<int> CollectLeafTablePages(FileStream stream, int pageSize, int rootPage)
    {
        var leafPages = new List<int>();
        var visited = new HashSet<int>();
        var stack = new Stack<int>();
        stack.Push(rootPage);
        int depth = 0;
        // The counter caps the number of stack pops, not the tree depth.
        while (stack.Count > 0 && depth++ < MaxFreelistPages)
        {
            int page = stack.Pop();
            // The visited set stops cycles in a corrupted tree from revisiting pages; page numbers
            // below 1 are invalid.
            if (page < 1 || !visited.Add(page))
            {
                continue;
            }

            var raw = ReadPage(stream, pageSize, page);
            if (raw == null)
            {
                continue;
            }

            var header = SqlitePageReader.ParsePageHeader(raw, page);
            if (!header.IsValid)
            {
                continue;
            }

            if (header.PageType == SqlitePageType.LeafTable)
            {
                leafPages.Add(page);
                continue;
            }
            // Interior table pages push the child page of each cell and the right-most pointer;
            // index and other page types are ignored.
            if (header.PageType == SqlitePageType.InteriorTable)
            {
                foreach (var cell in SqlitePageReader.ReadCells(raw, header))
                {
                    if (cell.IsValid && cell.ChildPage > 0)
                    {
                        stack.Push((int)cell.ChildPage);
                    }
                }

                if (header.RightMostPointer > 0)
                {
                    stack.Push((int)header.RightMostPointer);
                }
            }
        }
        // The leaf list is sorted so pages are scanned in ascending page order whatever the tree
        // shape.
        leafPages.Sort();
        return leafPages;
    }

    /// <summary>
    /// 从 file header offset 32（首个 freelist trunk 页）开始沿 trunk 链
    /// 枚举所有 freelist leaf 页编号（offset 36 即 freelist 总页数）。
    ///
    /// 为避免循环或损坏的 freelist 链，使用访问计数与硬上限。
    /// </summary>
    private static void CollectFreelistPageNumbers(
        FileStream stream,
        int pageSize,
        byte[] fileHeader,
        HashSet<int> fileFreelistPages)
    {
        int trunk = (int)BinaryPrimitives.ReadUInt32BigEndian(fileHeader.AsSpan(FreelistTrunkPageNumberOffset, 4));
        int totalPages = (int)BinaryPrimitives.ReadUInt32BigEndian(fileHeader.AsSpan(FreelistPageCountOffset, 4));
        int visitedTrunks = 0;
        // The walk stops at a zero trunk, after the trunk cap, or once the set exceeds the
        // header's freelist count plus a slack of 1024.
        while (trunk > 0 && visitedTrunks++ < MaxFreelistPages && fileFreelistPages.Count < totalPages + 1024)
        {
            var bytes = ReadPage(stream, pageSize, trunk);
            if (bytes == null || bytes.Length < 8)
            {
                break;
            }

            // A trunk page begins with the next trunk page number and then the count of leaf page
            // numbers listed after it.
            int next = (int)BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(0, 4));
            int count = (int)BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(4, 4));

            // With 4096-byte pages a trunk holds at most (4096 - 8) / 4 = 1022 leaf numbers; a
            // larger count ends the walk.
            int maxCount = (pageSize - 8) / 4;
            if (count < 0 || count > maxCount)
            {
                break;
            }

            for (int i = 0; i < count; i++)
            {
                // The trunk pages themselves are not added; only the leaf page numbers listed in
                // them are.
                int offset = 8 + i * 4;
                if (offset + 4 > pageSize)
                {
                    break;
                }
                int leafPage = (int)BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(offset, 4));
                if (leafPage > 0)
                {
                    fileFreelistPages.Add(leafPage);
                }
            }

            trunk = next;
        }
    }

    /// <summary>
    /// Returns a whole page by 1-based number, or null when the number is below 1, the page would
    /// pass the end of the file or a read comes up short.
    /// </summary>
    private static byte[]? ReadPage(FileStream stream, int pageSize, int pageNumber)
    {
        if (pageNumber < 1)
        {
            return null;
        }

        // Page 3 of 4096-byte pages starts at byte (3 - 1) * 4096 = 8192; page 1 includes the
        // 100-byte file header.
        long offset = (long)(pageNumber - 1) * pageSize;
        if (offset + pageSize > stream.Length)
        {
            return null;
        }

        var bytes = new byte[pageSize];
        stream.Seek(offset, SeekOrigin.Begin);
        int totalRead = 0;
        // Read may return fewer bytes than asked, so it loops until the page is full.
        while (totalRead < pageSize)
        {
            int n = stream.Read(bytes, totalRead, pageSize - totalRead);
            if (n <= 0)
            {
                return null;
            }
            totalRead += n;
        }
        return bytes;
    }

    /// <summary>
    /// 解码 SQLite varint（最多 9 字节），读取不得越过 limit。
    /// </summary>
    private static bool TryReadVarInt(byte[] buffer, int offset, int limit, out long value, out int nextOffset)
    {
        value = 0;
        nextOffset = offset;
        if (offset >= limit)
        {
            return false;
        }

        ulong result = 0;
        for (int i = 0; i < 9; i++)
        {
            int position = offset + i;
            if (position >= limit)
            {
                return false;
            }

            byte current = buffer[position];
            // The ninth byte adds all 8 of its bits, giving 8 * 7 + 8 = 64 bits in total.
            if (i == 8)
            {
                result = (result << 8) | current;
                value = (long)result;
                nextOffset = position + 1;
                return true;
            }

            // Each earlier byte adds its low 7 bits, and a clear high bit ends the number: bytes
            // 81 00 give (1 << 7) | 0 = 128.
            result = (result << 7) | (uint)(current & 0x7F);
            if ((current & 0x80) == 0)
            {
                value = (long)result;
                nextOffset = position + 1;
                return true;
            }
        }

        return false;
    }

    // --------------------------------------------------------------------
    // 记录重建与摘要辅助
    // --------------------------------------------------------------------

    /// <summary>
    /// 把每列值编码为字节并顺序拼接，以确定性的方式重建记录字节流。
    /// 该方法仅用于生成用于 SHA-256 的规范字节序列。
    /// </summary>
    private static byte[] ReconstructRecordBytes(SqliteRecordParseResult result)
    {
        // Builds the canonical bytes hashed for each candidate; they are not the record's on-disk
        // bytes.
        var bytes = new List<byte>();
        foreach (var value in result.Values ?? Array.Empty<object?>())
        {
            if (value is null)
            {
                // A null value writes one 0x00 byte.
                bytes.Add(0x00);
                continue;
            }

            switch (value)
            {
                case long l:
                    // Integers are written big-endian in their minimum width: 300 needs 2 bytes
                    // and becomes 01 2C.
                    int byteCount = PayloadByteCountOf(l);
                    for (int i = byteCount - 1; i >= 0; i--)
                    {
                        bytes.Add((byte)(l >> (i * 8)));
                    }
                    break;
                case double d:
                    // BitConverter uses the machine's byte order, so the real's bytes follow that
                    // order.
                    bytes.AddRange(BitConverter.GetBytes(d));
                    break;
                case byte[] b:
                    bytes.AddRange(b);
                    break;
                case string text:
                    bytes.AddRange(Encoding.UTF8.GetBytes(text));
                    break;
            }
        }
        return bytes.ToArray();
    }

    /// <summary>
    /// Returns null when the index is out of range or the value is not text.
    /// </summary>
    private static string? AsText(SqliteRecordParseResult result, int index)
    {
        if (result.Values == null || index >= result.Values.Length)
        {
            return null;
        }

        return result.Values[index] as string;
    }

    /// <summary>
    /// Returns 0 when the index is out of range or the value is not an integer.
    /// </summary>
    private static long AsInteger(SqliteRecordParseResult result, int index)
    {
        if (result.Values != null && index < result.Values.Length && result.Values[index] is long value)
        {
            return value;
        }

        return 0;
    }

    /// <summary>
    /// Every count is zero and the candidate list empty, so only FailureReason tells the report
    /// apart from an empty scan.
    /// </summary>
    private static SqliteDeletedRecordReport Failure(string path, string reason)
    {
        return new SqliteDeletedRecordReport
        {
            SourcePath = path,
            PageSize = 0,
            TotalPages = 0,
            TableCount = 0,
            PagesScanned = 0,
            PagesRejected = 0,
            Candidates = Array.Empty<SqliteDeletedRecordCandidate>(),
            DuplicateCount = 0,
            TruncatedByBudget = false,
            FailureReason = reason
        };
    }

    private static SqliteDeletedColumnValue SummarizeValue(object? value)
    {
        switch (value)
        {
            case null:
                return new SqliteDeletedColumnValue { SerialType = 0, Kind = GenericSqliteRecoveryText.KindNull(), ByteLength = 0 };
            // Integers 0 and 1 take serial types 8 and 9, which carry no payload, so their byte
            // length is 0.
            case long signed:
                return new SqliteDeletedColumnValue
                {
                    SerialType = SerialTypeByteCount(signed),
                    Kind = GenericSqliteRecoveryText.KindInteger(),
                    Integer = signed,
                    ByteLength = signed is 0 or 1 ? 0 : PayloadByteCountOf(signed)
                };
            case double d:
                return new SqliteDeletedColumnValue
                {
                    SerialType = 7,
                    Kind = GenericSqliteRecoveryText.KindReal(),
                    Real = d,
                    ByteLength = 8
                };
            // A blob's serial type is 12 + 2n: a 5-byte blob gives 22; its text is set only if the
            // bytes decode as strict UTF-8.
            case byte[] bytes:
                return new SqliteDeletedColumnValue
                {
                    SerialType = 12 + 2L * bytes.Length,
                    Kind = GenericSqliteRecoveryText.KindBlob(),
                    ByteLength = bytes.Length,
                    Text = TryReadUtf8(bytes)
                };
            case string text:
                // Text uses 13 + 2n with n the UTF-8 byte count: "hi" gives 17.
                int byteLen = System.Text.Encoding.UTF8.GetByteCount(text);
                return new SqliteDeletedColumnValue
                {
                    SerialType = 13 + 2L * byteLen,
                    Kind = GenericSqliteRecoveryText.KindText(),
                    Text = text,
                    ByteLength = byteLen
                };
            default:
                // Any other value type yields the invalid kind, which makes TryBuildCandidate
                // reject the record.
                return new SqliteDeletedColumnValue { SerialType = -1, Kind = GenericSqliteRecoveryText.KindInvalid(), ByteLength = 0 };
        }
    }

    /// <summary>整数的 SQLite serial type；serial types 8、9 表示常量 0/1，不占用 payload 字节。</summary>
    private static long SerialTypeByteCount(long value)
    {
        // Widths 1 to 4 map to serial types 1 to 4, 6 to 5 and 8 to 6: 70000 needs 3 bytes and
        // gets serial type 3.
        int bytes = PayloadByteCountOf(value);
        return value switch
        {
            0L => 8,
            1L => 9,
            _ => bytes switch
            {
                6 => 5,
                8 => 6,
                _ => bytes
            }
        };
    }

    /// <summary>
    /// 返回编码为 SQLite 定长整数所需的最小 payload 字节数（1/2/3/4/6/8）。
    /// </summary>
    private static int PayloadByteCountOf(long value)
    {
        // Widths are tried from smallest up: 200 falls outside the 1-byte range of -128 to 127 but
        // fits 2 bytes, so it returns 2.
        int[] allowed = { 1, 2, 3, 4, 6, 8 };
        foreach (var b in allowed)
        {
            long min = -(1L << (b * 8 - 1));
            long max = (1L << (b * 8 - 1)) - 1;
            if (value >= min && value <= max)
            {
                return b;
            }
        }

        return 8;
    }

    private static string? TryReadUtf8(byte[] bytes)
    {
        // An empty blob decodes to an empty string, never to null.
        if (bytes.Length == 0)
        {
            return string.Empty;
        }

        try
        {
            // The throwing decoder makes any invalid UTF-8 sequence return null instead of
            // substituting replacement characters.
            return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    private static string? BuildReadablePreview(List<SqliteDeletedColumnValue> columns)
    {
        // The preview joins text columns only; other column kinds never appear in it.
        var parts = new List<string>();
        int charCount = 0;
        foreach (var column in columns)
        {
            if (column.Kind != GenericSqliteRecoveryText.KindText() || string.IsNullOrEmpty(column.Text))
            {
                continue;
            }

            // Text is kept only if each character is whitespace or not a control character, so a
            // tab passes but a NUL rejects the column.
            if (column.Text.All(c => char.IsWhiteSpace(c) || !char.IsControl(c)))
            {
                parts.Add(column.Text);
                charCount += column.Text.Length;
                // The limit is checked after a whole column is added, so the last text can push
                // the total past the limit before the cut below.
                if (charCount >= MaxValuePreviewLength)
                {
                    break;
                }
            }
        }

        if (parts.Count == 0)
        {
            return null;
        }

        // The joined text is cut to 240 characters and given the suffix: two 150-character texts
        // join to more than 240 and are cut.
        var joined = string.Join(GenericSqliteRecoveryText.PreviewCellSeparator(), parts);
        return joined.Length > MaxValuePreviewLength
            ? joined[..MaxValuePreviewLength] + GenericSqliteRecoveryText.PreviewTruncationSuffix()
            : joined;
    }
}

/*
 * Reads one raw SQLite b-tree page and the records in it without ever writing to the input bytes.
 * ParsePageHeader checks the page and yields the header that every other page method needs first;
 * a header that is not valid makes them stop at once. ReadCell and ReadCells follow the cell
 * pointer array to the live rows. ReadFreeblockChain, GetUnallocatedRegion and GetUnallocatedGap
 * locate the free space where deleted rows may remain. TryAssembleOverflowPayload adds the bytes
 * from the overflow chain to a cell's local payload, and ParseRecord then splits the full payload
 * into column values.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;
using Messages = Resources.Messages;

namespace WeChatDecrypt.Recovery.Core.Recovery;

/// <summary>
/// 对单个 SQLite b-tree 页面做只读解析：页头、cell 数组、freeblock 链、未分配区。
///
/// 关键不变量：文件里残留的旧行不在 cell 数组中，只在 freeblock 链与未分配字节里；「已删除行」等于
/// 「当前库里没有指向它的指针」。本类只读字节、从不改写输入页。
///
/// 仅覆盖 b-tree 页（leaf/interior × index/table）。cell 头里的 payload 长度字段包含溢出字节，
/// 大行的完整内容需通过 <see cref="TryAssembleOverflowPayload"/> 沿 overflow 链拼接。
/// </summary>
public static class SqlitePageReader
{
    /// <summary>SQLite 允许的最小页大小。</summary>
    private const int XPageSizeMin = 512;

    /// <summary>SQLite 允许的最大页大小（页大小字段 65536 表示这个值）。</summary>
    private const int XPageSizeMax = 65536;

    /// <summary>
    /// 合法溢出链的预计分配上限：64 MiB。超过即判定元数据为恶意数据，
    /// 避免伪造的巨大声明长度把进程带进 OutOfMemory。
    /// </summary>
    public const long MaxOverflowPayloadBytes = 1 << 26;

    /// <summary>
    /// 解析页头。<paramref name="page"/> 必须是整页（长度 512–65536），<paramref name="reservedBytes"/>
    /// 为数据库头给出的尾部保留区（页内容区域到它为止）。不合法时返回 <c>IsValid == false</c>。
    /// </summary>
    /// <param name="page">整页字节。</param>
    /// <param name="pageNumber">1-based 页号；页 1 含 100 字节数据库头。</param>
    /// <param name="reservedBytes">
    /// 从数据库头读取的尾部保留区大小；内部据此计算页内容区域的边界。必须在 [0, page.Length) 区间内。
    /// </param>
    /// <returns>页头读取结果。</returns>
    public static SqlitePageHeader ParsePageHeader(
        ReadOnlySpan<byte> page,
        int pageNumber,
        int reservedBytes = 0)
    {
        // Page numbers are 1-based, so zero or a negative number is rejected before any byte is
        // read.
        if (pageNumber < 1)
            return SqlitePageHeader.Rejected(Messages.qn());

        if (page.Length < XPageSizeMin || page.Length > XPageSizeMax)
            return SqlitePageHeader.Rejected(Messages.qO() + page.Length + Messages.qo() + XPageSizeMin + Messages.aM() + XPageSizeMax + Messages.hg());

        // The reserved area must leave at least one content byte, so it must be less than the page
        // length.
        if (reservedBytes < 0 || reservedBytes >= page.Length)
            return SqlitePageHeader.Rejected(Messages.qP() + reservedBytes);

        int content = page.Length - reservedBytes;
        // On page 1 the b-tree header starts after the 100-byte database header; on every other
        // page it starts at byte 0.
        int header = pageNumber == 1 ? 100 : 0;
        // Eight bytes is the smallest (leaf) page header, so a shorter content area cannot hold
        // any b-tree header.
        if (content < header + 8)
            return SqlitePageHeader.Rejected(Messages.qp());

        // These are the four b-tree type bytes of the SQLite format: 0x02 interior index, 0x05
        // interior table, 0x0A leaf index and 0x0D leaf table. Any other byte, such as one on an
        // overflow or freelist page, is rejected.
        byte type = page[header];
        if (type is not 0x02 and not 0x05 and not 0x0A and not 0x0D)
            return SqlitePageHeader.Rejected(Messages.qQ() + type.ToString(Messages.pd()));

        SqlitePageType kind = (SqlitePageType)type;
        bool isInterior = kind is SqlitePageType.InteriorIndex or SqlitePageType.InteriorTable;
        // Interior headers hold an extra 4-byte right-child page number, so they are 12 bytes long
        // instead of 8.
        int size = isInterior ? 12 : 8;

        // The header fields sit at fixed offsets 1, 3, 5 and 7 from the header start and are
        // stored big-endian.
        int firstFreeblock = BinaryPrimitives.ReadUInt16BigEndian(page.Slice(header + 1, 2));
        int cellCount = BinaryPrimitives.ReadUInt16BigEndian(page.Slice(header + 3, 2));
        int contentStart = BinaryPrimitives.ReadUInt16BigEndian(page.Slice(header + 5, 2));
        if (contentStart == 0)
            contentStart = 65536; // 按 SQLite 格式规范：stored value 0 表示 65536
        int fragmentedBytes = page[header + 7];
        uint rightChild = isInterior
            ? BinaryPrimitives.ReadUInt32BigEndian(page.Slice(header + 8, 4))
            : 0;

        // A stored 0, which means 65536, passes this check only on a 65536-byte page with no
        // reserved bytes, because content can never be larger than that.
        if (contentStart < header + size || contentStart > content)
            return SqlitePageHeader.Rejected(Messages.qq() + contentStart + Messages.qR() + content + Messages.hg());

        // Example: page 2, leaf, 10 cells gives a pointer array that ends at 0 + 8 + 20 = 28, so
        // the cell content area must start at offset 28 or later.
        if (header + size + 2 * cellCount > contentStart)
            return SqlitePageHeader.Rejected(Messages.qr() + cellCount + Messages.qS());

        return SqlitePageHeader.Success(
            kind,
            pageNumber,
            header,
            size,
            firstFreeblock,
            cellCount,
            contentStart,
            fragmentedBytes,
            rightChild,
            content);
    }

    /// <summary>
    /// 解析 cell 指针数组里的第 <paramref name="index"/> 个 cell。超出范围或 varint 不合法时
    /// <c>IsValid == false</c>。
    ///
    /// overflow 标记规则：table-leaf 且 payload 长度 > <c>X = usable - 35</c> 时判定；
    /// leaf-index / interior-index 且 payload 长度 > <c>X = ((usable − 12) × 64/255) − 23</c> 时判定。
    /// table-interior 不含 payload，永远标记无 overflow。
    /// </summary>
    public static SqliteCell ReadCell(
        ReadOnlySpan<byte> page,
        in SqlitePageHeader header,
        int index,
        int reservedBytes)
    {
        if (!header.IsValid)
            return SqliteCell.Rejected(-1, Messages.pc() + header.RejectReason);

        // The index must address one of the CellCount two-byte slots in the pointer array.
        if (index < 0 || index >= header.CellCount)
            return SqliteCell.Rejected(-1, Messages.qs() + index + Messages.qT() + header.CellCount + Messages.qt());

        int usable = page.Length - reservedBytes;
        int cellPointer = BinaryPrimitives.ReadUInt16BigEndian(
            page.Slice(header.CellPointerArrayOffset + 2 * index, 2));

        // 指针数组之后的字节（当前未分配区）不能作为 cell 起点。
        int pointerArrayEnd = header.CellPointerArrayOffset + 2 * header.CellCount;
        // A pointer below the end of the array would land inside the header or the pointer array,
        // and one at or past usable would land in the reserved tail.
        if (cellPointer < pointerArrayEnd || cellPointer >= usable)
            return SqliteCell.Rejected(cellPointer, Messages.qU() + cellPointer + Messages.qR() + usable + Messages.hg());

        // ParsePageHeader admits only four page types, so the default arm can only be an interior
        // index page, which has a left-child pointer.
        return header.PageType switch
        {
            SqlitePageType.InteriorTable => ReadInteriorTableCell(page, cellPointer, usable),
            SqlitePageType.LeafTable => ReadLeafTableCell(page, cellPointer, usable),
            SqlitePageType.LeafIndex => ReadIndexCell(page, cellPointer, usable, hasLeftChild: false),
            _ => ReadIndexCell(page, cellPointer, usable, hasLeftChild: true),
        };
    }

    /// <summary>按指针数组顺序读取页内 cell 数组中的全部 cell。</summary>
    public static SqliteCell[] ReadCells(
        ReadOnlySpan<byte> page,
        in SqlitePageHeader header,
        int reservedBytes = 0)
    {
        if (!header.IsValid)
            return Array.Empty<SqliteCell>();

        // Every slot keeps its result even when that cell is invalid, so cells[i] always matches
        // pointer i.
        var cells = new SqliteCell[header.CellCount];
        for (int i = 0; i < cells.Length; i++)
            cells[i] = ReadCell(page, in header, i, reservedBytes);
        return cells;
    }

    /// <summary>
    /// 遍历 freeblock 链。每条 freeblock：2B 指向下一块的页内偏移、2B 本块总长度（含头）。
    /// 检查：偏移不落在指针数组之内、块头完整落在页内容区域内，长度 ≥ 4、不超出页内容区域；
    /// 任一不满足、或偏移再次出现（环），停止遍历并给出原因。
    /// </summary>
    public static SqliteFreeblockScan ReadFreeblockChain(
        ReadOnlySpan<byte> page,
        in SqlitePageHeader header,
        int reservedBytes = 0)
    {
        if (!header.IsValid)
            return SqliteFreeblockScan.Rejected(Messages.pc() + header.RejectReason, Array.Empty<SqliteFreeblock>());

        int usable = page.Length - reservedBytes;
        int pointerArrayEnd = header.CellPointerArrayOffset + 2 * header.CellCount;
        var found = new List<SqliteFreeblock>();
        var visited = new HashSet<int>();
        // An offset of 0 ends the chain, and 0 is also the value in the header when the page has
        // no freeblocks.
        int offset = header.FirstFreeblock;

        while (offset != 0)
        {
            // An offset seen before means the chain loops; the blocks collected up to that point
            // are still returned with the reason.
            if (!visited.Add(offset))
                return SqliteFreeblockScan.Rejected(Messages.qu() + offset + Messages.hg(), found.ToArray());

            // The 4-byte block header (next offset and size) must lie after the pointer array and
            // fully inside the content area.
            if (offset < pointerArrayEnd || offset + 4 > usable)
                return SqliteFreeblockScan.Rejected(Messages.qV() + offset, found.ToArray());

            int next = BinaryPrimitives.ReadUInt16BigEndian(page.Slice(offset, 2));
            int size = BinaryPrimitives.ReadUInt16BigEndian(page.Slice(offset + 2, 2));
            // A size below 4 could not even hold the block header, and a size that runs past
            // usable would reach into the reserved tail.
            if (size < 4 || offset + size > usable)
                return SqliteFreeblockScan.Rejected(Messages.qv() + size + Messages.qW() + offset + Messages.hg(), found.ToArray());

            found.Add(new SqliteFreeblock(offset, size, next));
            offset = next;
        }

        return SqliteFreeblockScan.Success(found.ToArray());
    }

    /// <summary>
    /// 从 cell content 起点到页内容区域末尾（保留区之前）的区间；
    /// 已删除行留下的 freeblock 与碎片字节都位于此区间内。
    /// </summary>
    public static SqliteUnallocatedRegion GetUnallocatedRegion(
        ReadOnlySpan<byte> page,
        in SqlitePageHeader header,
        int reservedBytes)
    {
        if (!header.IsValid)
            return SqliteUnallocatedRegion.Rejected(Messages.pc() + header.RejectReason);

        // This holds the length of the region, not a page size: usable bytes minus the offset
        // where the content area starts.
        int usable = page.Length - reservedBytes - header.CellContentStart;
        // ParsePageHeader already kept CellContentStart within its own content limit, so this is
        // negative only when a larger reservedBytes is passed here than was used for the header.
        if (usable < 0)
            return SqliteUnallocatedRegion.Rejected(Messages.qw());

        return SqliteUnallocatedRegion.Success(header.CellContentStart, usable);
    }

    /// <summary>
    /// 页内 cell 指针数组与 cell content 之间的空隙（指针数组末尾到 cell content 起点）。
    /// 与 <see cref="GetUnallocatedRegion"/> 的区别在于它属于
    /// 「cell 指针数组与 cell content area 之间」而非「cell content area 与页尾（保留区）之间」。
    /// </summary>
    public static SqliteUnallocatedRegion GetUnallocatedGap(
        ReadOnlySpan<byte> page,
        in SqlitePageHeader header,
        int reservedBytes)
    {
        if (!header.IsValid)
            return SqliteUnallocatedRegion.Rejected(Messages.pc() + header.RejectReason);

        int gapStart = header.CellPointerArrayOffset + 2 * header.CellCount;
        // The gap is empty when the pointer array ends exactly where the content area starts.
        int gapLength = header.CellContentStart - gapStart;
        if (gapLength < 0)
            return SqliteUnallocatedRegion.Rejected(Messages.qX());

        return SqliteUnallocatedRegion.Success(gapStart, gapLength);
    }

    /// <summary>
    /// SQLite <c>btreeParseCell</c> 中 table-leaf 的 local payload 大小算式，用于判定是否溢出到 overflow page。
    /// 不超过 X 时直接本地存放；超过 X 时按 M + (P - M) % (usable - 4) 折算；若折算结果超过 X 则退回 M。
    /// 本方法只做算式，不会分配 payload 缓冲也不读取 overflow 链。
    /// </summary>
    public static int ComputeTableLeafLocalPayloadSize(long payloadLength, int usableSize)
    {
        // A usable size below 12 would make the (usable − 12) term negative.
        if (payloadLength < 0 || usableSize < 12)
            return -1;

        long x = usableSize - 35; // X = usable − 35
        if (payloadLength <= x)
            return (int)payloadLength;

        // M is the minimum local payload. For usable 4096 it is 4084 × 32 / 255 − 23 = 512 − 23 =
        // 489, using integer division.
        long m = (usableSize - 12) * 32L / 255L - 23L;
        if (m < 0)
            return -1;

        // Example with usable 4096 and a 10000-byte payload: 489 + (9511 % 4092) = 489 + 1327 =
        // 1816 bytes stay local. That is at most X = 4061, and the other 8184 bytes fill exactly
        // two overflow pages.
        long k = m + (payloadLength - m) % (usableSize - 4);
        if (k > x)
            k = m;

        // A result that is negative or larger than the payload cannot be a valid local size, so it
        // is reported as −1.
        if (k < 0 || k > payloadLength)
            return -1;

        return (int)k;
    }

    /// <summary>
    /// 把溢出链中的后续字节拼到 cell 的本地 payload 之后，得到完整 payload。
    ///
    /// 若 cell 没有 overflow，直接返回本地 payload（同一引用，不复制）。
    /// 若 <paramref name="pageSource"/> 在某一页号下返回 null（缺页），返回失败。
    /// </summary>
    /// <param name="cell">已读 cell。<c>HasOverflow</c> 表示需要继续读 overflow 链。</param>
    /// <param name="usableSize">每页 overflow 可用字节数 = 页大小 − reservedBytes。每页前 4 字节是下一页页号，
    /// 剩余 <c>usableSize − 4</c> 字节才是 payload 片段。</param>
    /// <param name="pageSource">按 1-based 页号取整页字节。</param>
    /// <param name="payload">成功时为完整 payload；失败时为 null。</param>
    /// <param name="detail">失败时的原因；成功时为空。</param>
    public static bool TryAssembleOverflowPayload(
        in SqliteCell cell,
        int usableSize,
        Func<long, byte[]?> pageSource,
        out byte[]? payload,
        out string? detail)
    {
        payload = null;
        detail = null;

        if (!cell.IsValid)
        {
            detail = Messages.qx() + cell.RejectReason;
            return false;
        }

        if (!cell.HasOverflow)
        {
            payload = cell.Payload;
            return true;
        }

        // Each overflow page gives usableSize − 4 payload bytes, so 8 or more guarantees at least
        // 4 bytes per page and lets the loop make progress.
        if (usableSize < 8)
        {
            detail = Messages.qY() + usableSize + Messages.qy();
            return false;
        }

        // The declared length is checked before the buffer below is sized from it.
        if (cell.PayloadLength > MaxOverflowPayloadBytes)
        {
            detail = Messages.qZ() + cell.PayloadLength + Messages.qz() + Messages.jE() + MaxOverflowPayloadBytes + Messages.hg();
            return false;
        }

        int payloadPerPage = usableSize - 4; // 每个 overflow 页前 4 字节是下一页页号
        // The local bytes already stored in the cell count toward the total; only the rest has to
        // come from overflow pages.
        int remaining = (int)(cell.PayloadLength - cell.Payload.Length);
        var buf = new byte[cell.PayloadLength];
        cell.Payload.CopyTo(buf, 0);
        int used = cell.Payload.Length;
        long next = cell.OverflowPage;
        var visited = new HashSet<long>(); // 防止 overflow 页号成环

        while (remaining > 0)
        {
            // Page number 0 ends the chain, so reaching it while bytes are still missing means the
            // chain is shorter than the declared length.
            if (next == 0)
            {
                detail = Messages.RA() + remaining + Messages.Ra();
                return false;
            }

            // A page number seen before would loop forever, so assembly stops instead.
            if (!visited.Add(next))
            {
                detail = Messages.RB() + next + Messages.hg();
                return false;
            }

            byte[]? data = pageSource(next);
            if (data is null)
            {
                detail = Messages.Rb() + next + Messages.RC() + remaining + Messages.Ra();
                return false;
            }

            // Requiring the full usable size keeps the copy below, from byte 4 up to 4 + take ≤
            // usableSize, inside the page.
            if (data.Length < usableSize)
            {
                detail = Messages.Rb() + next + Messages.Rc() + data.Length + Messages.RD() + usableSize;
                return false;
            }

            // Example: 8184 bytes remaining with 4092 per page takes 4092 from each of two pages;
            // the last page may supply fewer bytes than its capacity.
            int take = Math.Min(remaining, payloadPerPage);
            System.Buffer.BlockCopy(data, 4, buf, used, take);
            used += take;
            remaining -= take;

            // The first 4 bytes give the next page. The loop stops once remaining reaches 0, so
            // this pointer on the last page is never followed.
            next = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(0, 4));
        }

        payload = buf;
        return true;
    }

    /// <summary>
    /// 把 payload 按 SQLite record header 拆成值数组。
    ///
    /// 不解析 affinity：长度类 type N&gt;=12 时，N 为偶数映射为 <c>byte[]</c>（BLOB），N 为奇数映射为
    /// <c>string</c>（TEXT）。该层只提供原始值切片；查询时需按字段类型解释。
    /// </summary>
    public static SqliteRecordParseResult ParseRecord(ReadOnlySpan<byte> payload)
    {
        if (payload.IsEmpty)
            return SqliteRecordParseResult.Rejected(Messages.pq());

        // 头部大小本身也是一个 varint，承载头部整体长度。
        if (!ReadVarint(payload, 0, out long headerSize, out int headerVarintSize))
            return SqliteRecordParseResult.Rejected(Messages.pR());
        // The header size covers its own varint, so it cannot be smaller than that varint's byte
        // count.
        if (headerSize < headerVarintSize)
            return SqliteRecordParseResult.Rejected(Messages.Rd() + headerSize + Messages.RE());
        if (headerSize > payload.Length)
            return SqliteRecordParseResult.Rejected(Messages.pr() + headerSize + Messages.pi() + Messages.Re() + payload.Length + Messages.hg());

        var types = new List<long>();
        int pos = headerVarintSize;
        while (pos < headerSize)
        {
            // Each serial-type varint must end inside the header; otherwise it would be reading
            // into the value bytes.
            if (!ReadVarint(payload, pos, out long type, out int t) || pos + t > headerSize)
                return SqliteRecordParseResult.Rejected(Messages.ps() + pos + Messages.hg());
            // 10 / 11 为 SQLite 保留的 serial type，不会出现在普通表 record 里
            if (type == 10 || type == 11)
                return SqliteRecordParseResult.Rejected(Messages.pT() + type);
            types.Add(type);
            pos += t;
        }

        var values = new object?[types.Count];
        // Values start right after the header, in the same order as their serial types.
        int dataPos = (int)headerSize;
        for (int i = 0; i < types.Count; i++)
        {
            long t = types[i];
            long length = GetSerialTypeLength(t);
            // Example: payload 03 01 0F 2A 41 has header size 3 and types 1 and 15. It yields 42
            // and the 1-byte text "A", which stops dataPos at 5.
            if (length < 0 || dataPos + length > payload.Length)
                return SqliteRecordParseResult.Rejected(Messages.RF() + i + Messages.Rf() + t + Messages.jr() + Messages.RG() + length + Messages.Rg() + (payload.Length - dataPos) + Messages.hg());
            values[i] = ReadValue(payload, dataPos, (int)length, t);
            dataPos += (int)length;
        }

        // dataPos marks the end of the last value; any bytes after it are not inspected.
        return SqliteRecordParseResult.Success(values, dataPos);
    }

    /// <summary>
    /// varint 解码：前 8 字节每字节 7 位数据 + 1 位延续位（高位在前）；若需第 9 字节，则其 8 位全部为数据。
    /// </summary>
    internal static bool ReadVarint(ReadOnlySpan<byte> data, int offset, out long value, out int length)
    {
        value = 0;
        length = 0;

        if (offset < 0 || offset >= data.Length)
            return false;

        long v = 0;
        // Example: bytes 0x81 0x00 give (1 << 7) | 0 = 128 with a length of 2.
        for (int k = 0; k < 8; k++)
        {
            if (offset + k >= data.Length)
                return false;

            byte b = data[offset + k];
            v = (v << 7) | (uint)(b & 0x7F);
            length++;
            if ((b & 0x80) == 0)
            {
                value = v;
                return true;
            }
        }

        // 第 9 字节 8 位全量（高位在前）
        if (offset + 8 >= data.Length)
            return false;

        // Eight bytes of 7 bits plus one full byte of 8 bits give the 64 bits of a complete value.
        v = (v << 8) | data[offset + 8];
        length++;
        value = v;
        return true;
    }

    /// <summary>
    /// Interior table cells hold a left-child page number and a rowid only; they never hold
    /// payload.
    /// </summary>
    private static SqliteCell ReadInteriorTableCell(ReadOnlySpan<byte> page, int offset, int usable)
    {
        // 4B leftChild + varint rowid
        if (offset + 4 > usable)
            return SqliteCell.Rejected(offset, Messages.Rh());

        uint leftChild = BinaryPrimitives.ReadUInt32BigEndian(page.Slice(offset, 4));
        // The rowid varint must end inside the usable area as well as inside the span.
        if (!ReadVarint(page, offset + 4, out long rowId, out int rowIdSize) || offset + 4 + rowIdSize > usable)
            return SqliteCell.Rejected(offset, Messages.RI());

        return SqliteCell.Success(offset, rowId, 0, Array.Empty<byte>(), false, 0, leftChild);
    }

    private static SqliteCell ReadLeafTableCell(ReadOnlySpan<byte> page, int offset, int usable)
    {
        // varint payloadLength + varint rowId + payload
        if (!ReadVarint(page, offset, out long payloadLength, out int payloadLengthSize)
            || !ReadVarint(page, offset + payloadLengthSize, out long rowId, out int rowIdSize))
            return SqliteCell.Rejected(offset, Messages.RH());

        // The local payload starts right after the two varints, counted from the start of the
        // cell.
        int payloadStart = payloadLengthSize + rowIdSize;
        int maxLocalPayload = usable - 35;                // X = usable − 35
        int minLocalPayload = (usable - 12) * 32 / 255 - 23; // M = (usable − 12) × 32 / 255 − 23

        return ReadCellPayload(page, offset, payloadLength, payloadStart, rowId, maxLocalPayload, minLocalPayload, usable);
    }

    private static SqliteCell ReadIndexCell(
        ReadOnlySpan<byte> page,
        int offset,
        int usable,
        bool hasLeftChild)
    {
        int leftChildSize = 0;
        uint leftChild = 0;
        if (hasLeftChild)
        {
            if (offset + 4 > usable)
                return SqliteCell.Rejected(offset, Messages.Ri());
            leftChild = BinaryPrimitives.ReadUInt32BigEndian(page.Slice(offset, 4));
            leftChildSize = 4;
        }

        if (!ReadVarint(page, offset + leftChildSize, out long payloadLength, out int payloadLengthSize))
            return SqliteCell.Rejected(offset, Messages.RJ());

        // For usable 4096, index cells have X = 4084 × 64 / 255 − 23 = 1025 − 23 = 1002 and M =
        // 489. Index cells therefore spill at a lower length than table leaves.
        int maxLocalPayload = (usable - 12) * 64 / 255 - 23; // X = (usable − 12) × 64 / 255 − 23
        int minLocalPayload = (usable - 12) * 32 / 255 - 23; // M
        // Index cells have no rowid, so −1 is passed in its place.
        SqliteCell parsed = ReadCellPayload(
            page,
            offset,
            payloadLength,
            leftChildSize + payloadLengthSize,
            -1,
            maxLocalPayload,
            minLocalPayload,
            usable);

        // ReadCellPayload always passes 0 for the left child, so a valid result is rebuilt with
        // the same fields plus the left child read above.
        return !parsed.IsValid
            ? parsed
            : SqliteCell.Success(parsed.Offset, parsed.RowId, parsed.PayloadLength, parsed.Payload, parsed.HasOverflow, parsed.OverflowPage, leftChild);
    }

    /// <summary>
    /// 布局：cell 头 → local payload → optional 4B overflow 页号。
    /// <paramref name="localDataOffset"/> 为 local payload 相对 cell 起点的偏移。
    /// </summary>
    private static SqliteCell ReadCellPayload(
        ReadOnlySpan<byte> data,
        int offset,
        long payloadLength,
        int localDataOffset,
        long rowId,
        int maxLocalPayload,
        int minLocalPayload,
        int usable)
    {
        // A varint with its top bit set decodes to a negative long, which cannot be a length.
        if (payloadLength < 0)
            return SqliteCell.Rejected(offset, Messages.Rj());

        long localSize;
        bool hasOverflow;

        if (payloadLength <= maxLocalPayload)
        {
            localSize = payloadLength;
            hasOverflow = false;
        }
        else
        {
            // This uses the same rule as ComputeTableLeafLocalPayloadSize, with X and M supplied
            // by the caller for the cell type.
            localSize = minLocalPayload +
                            (payloadLength - minLocalPayload) % (usable - 4);
            if (localSize > maxLocalPayload)
                localSize = minLocalPayload;
            hasOverflow = true;
        }

        // The sum is computed in long so a huge declared length cannot overflow before it is
        // compared with usable.
        long endOfCell = (long)offset + localDataOffset + localSize + (hasOverflow ? 4 : 0);
        if (endOfCell > usable)
            return SqliteCell.Rejected(offset, Messages.RK() + endOfCell + Messages.Rk() + usable + Messages.hg());

        // The local bytes are copied, so the cell does not keep a reference into the page span.
        byte[] copy = data.Slice(offset + localDataOffset, (int)localSize).ToArray();
        uint overflow = hasOverflow
            ? BinaryPrimitives.ReadUInt32BigEndian(data.Slice(offset + localDataOffset + (int)localSize, 4))
            : 0;

        return SqliteCell.Success(offset, rowId, payloadLength, copy, hasOverflow, overflow, 0);
    }

    /// <summary>
    /// Serial types 0, 8 and 9 store no bytes, and 5 is a 6-byte integer. For 12 and above the
    /// length is (N − 12) / 2, so 25 gives 6 bytes. Types 10, 11 and negative values yield −1.
    /// </summary>
    private static long GetSerialTypeLength(long serialType)
    {
        return serialType switch
        {
            0 or 8 or 9 => 0,
            1 => 1,
            2 => 2,
            3 => 3,
            4 => 4,
            5 => 6,
            6 or 7 => 8,
            >= 12 => (serialType - 12L) / 2,
            _ => -1,
        };
    }

    private static object? ReadValue(ReadOnlySpan<byte> data, int offset, int length, long serialType)
    {
        switch (serialType)
        {
            // Serial types 1–6 are big-endian two's-complement integers of 1, 2, 3, 4, 6 and 8
            // bytes.
            case >= 1 and <= 6:
                return ReadSignedBigEndian(data, offset, length);
            case 7:
                // Type 7 is a big-endian IEEE 754 double.
                return BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64BigEndian(data.Slice(offset, 8)));
            case 8:
                // Types 8 and 9 store the constants 0 and 1 in the type itself, with no value
                // bytes.
                return 0L;
            case 9:
                return 1L;
            case 0:
                return null;
            // Only serial types 12 and above get here, because 10 and 11 are rejected in
            // ParseRecord.
            default:
                // 偶数为 BLOB，奇数为 UTF-8 TEXT。
                if ((serialType & 1) == 0)
                    return data.Slice(offset, length).ToArray();
                return Encoding.UTF8.GetString(data.Slice(offset, length));
        }
    }

    /// <summary>
    /// Shifting left and then arithmetically right sign-extends the top byte read. Example: length
    /// 2, bytes FF FE gives 0xFFFE and a shift of 48, which results in −2. A length of 8 gives a
    /// shift of 0.
    /// </summary>
    private static long ReadSignedBigEndian(ReadOnlySpan<byte> data, int offset, int length)
    {
        long v = 0;
        for (int i = 0; i < length; i++)
            v = (v << 8) | data[offset + i];

        int shift = 64 - length * 8;
        return (v << shift) >> shift;
    }
}

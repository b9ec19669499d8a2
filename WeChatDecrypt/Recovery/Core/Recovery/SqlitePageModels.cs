/*
 * The values SqlitePageReader returns: a b-tree page header, one cell, a parsed record, the
 * freeblock chain, a freeblock and an unallocated byte range. Each is either valid or carries the
 * reason it was rejected; Rejected(reason) builds the rejected form, Success the valid one.
 */
using System;
using System.Collections.Generic;

namespace WeChatDecrypt.Recovery.Core.Recovery;

public readonly struct SqlitePageHeader
{
    private SqlitePageHeader(string? rejectReason, SqlitePageType pageType, int pageNumber, int headerOffset, int headerSize,
        int firstFreeblock, int cellCount, int cellContentStart, int fragmentedBytes, uint rightMostPointer, int usableSize)
    {
        RejectReason = rejectReason;
        PageType = pageType;
        PageNumber = pageNumber;
        HeaderOffset = headerOffset;
        HeaderSize = headerSize;
        FirstFreeblock = firstFreeblock;
        CellCount = cellCount;
        CellContentStart = cellContentStart;
        FragmentedBytes = fragmentedBytes;
        RightMostPointer = rightMostPointer;
        UsableSize = usableSize;
    }

    public bool IsValid => RejectReason is null;
    public string? RejectReason { get; }
    public SqlitePageType PageType { get; }
    public int PageNumber { get; }
    public int HeaderOffset { get; }
    public int HeaderSize { get; }
    public int FirstFreeblock { get; }
    public int CellCount { get; }
    public int CellContentStart { get; }
    public int FragmentedBytes { get; }
    public uint RightMostPointer { get; }

    /// <summary>Page length minus the reserved bytes: the end of the page content area.</summary>
    public int UsableSize { get; }

    /// <summary>The cell pointer array starts right after the b-tree header.</summary>
    public int CellPointerArrayOffset => HeaderOffset + HeaderSize;

    internal static SqlitePageHeader Rejected(string reason) => new(reason, default, 0, 0, 0, 0, 0, 0, 0, 0, 0);

    internal static SqlitePageHeader Success(SqlitePageType pageType, int pageNumber, int headerOffset, int headerSize, int firstFreeblock,
        int cellCount, int cellContentStart, int fragmentedBytes, uint rightMostPointer, int usableSize) =>
        new(null, pageType, pageNumber, headerOffset, headerSize, firstFreeblock, cellCount, cellContentStart, fragmentedBytes, rightMostPointer, usableSize);
}

public readonly struct SqliteCell
{
    private SqliteCell(string? rejectReason, int offset, long rowId, long payloadLength, byte[] payload, bool hasOverflow, uint overflowPage, uint childPage)
    {
        RejectReason = rejectReason;
        Offset = offset;
        RowId = rowId;
        PayloadLength = payloadLength;
        Payload = payload;
        HasOverflow = hasOverflow;
        OverflowPage = overflowPage;
        ChildPage = childPage;
    }

    public bool IsValid => RejectReason is null;
    public string? RejectReason { get; }
    public int Offset { get; }
    public long RowId { get; }

    /// <summary>The declared payload length, overflow included.</summary>
    public long PayloadLength { get; }

    /// <summary>The payload bytes stored on this page.</summary>
    public byte[] Payload { get; }
    public bool HasOverflow { get; }
    public uint OverflowPage { get; }

    /// <summary>The left child page of an interior cell; 0 on leaf pages.</summary>
    public uint ChildPage { get; }

    internal static SqliteCell Rejected(int offset, string reason) => new(reason, offset, 0, 0, Array.Empty<byte>(), false, 0, 0);

    internal static SqliteCell Success(int offset, long rowId, long payloadLength, byte[] payload, bool hasOverflow, uint overflowPage, uint childPage) =>
        new(null, offset, rowId, payloadLength, payload, hasOverflow, overflowPage, childPage);
}

public readonly struct SqliteRecordParseResult
{
    private SqliteRecordParseResult(string? rejectReason, object?[] values, int bytesConsumed)
    {
        RejectReason = rejectReason;
        Values = values;
        BytesConsumed = bytesConsumed;
    }

    public bool IsValid => RejectReason is null;
    public string? RejectReason { get; }

    /// <summary>Column values in record order: null, long, double, byte[] or string.</summary>
    public object?[] Values { get; }

    /// <summary>Header and value bytes read; bytes after the last value are not counted.</summary>
    public int BytesConsumed { get; }

    internal static SqliteRecordParseResult Rejected(string reason) => new(reason, Array.Empty<object?>(), 0);

    internal static SqliteRecordParseResult Success(object?[] values, int bytesConsumed) => new(null, values, bytesConsumed);
}

/// <summary>A freeblock: its offset in the page, its total size with the 4-byte header, and the next offset.</summary>
public readonly record struct SqliteFreeblock(int Offset, int Size, int Next);

public readonly struct SqliteFreeblockScan
{
    private SqliteFreeblockScan(string? stopReason, SqliteFreeblock[] blocks)
    {
        StopReason = stopReason;
        Blocks = blocks;
    }

    /// <summary>True when the chain ended at offset 0; the blocks read before a stop are kept either way.</summary>
    public bool IsValid => StopReason is null;
    public string? StopReason { get; }
    public SqliteFreeblock[] Blocks { get; }

    internal static SqliteFreeblockScan Rejected(string reason, SqliteFreeblock[] blocks) => new(reason, blocks);

    internal static SqliteFreeblockScan Success(SqliteFreeblock[] blocks) => new(null, blocks);
}

/// <summary>A byte range of a page that holds no live cell.</summary>
public readonly struct SqliteUnallocatedRegion
{
    private SqliteUnallocatedRegion(string? rejectReason, int start, int length)
    {
        RejectReason = rejectReason;
        Start = start;
        Length = length;
    }

    public bool IsValid => RejectReason is null;
    public string? RejectReason { get; }
    public int Start { get; }
    public int Length { get; }

    internal static SqliteUnallocatedRegion Rejected(string reason) => new(reason, 0, 0);

    internal static SqliteUnallocatedRegion Success(int start, int length) => new(null, start, length);
}

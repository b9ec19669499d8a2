/*
 * Walks a table b-tree depth-first from a root page and yields candidate rows rebuilt from the
 * freeblocks of every leaf page it reaches. EnumerateFreeblockRecords reads one page at a time
 * into a shared buffer, queues child pages from interior pages, and passes each leaf freeblock to
 * TryParseFreeblockRecord twice. TryParseFreeblockRecord rebuilds a record header around the
 * surviving bytes and keeps only a parse that fits the block exactly.
 */
using WeChatDecrypt.Recovery.Core.Recovery;

namespace App.NtfsStreams;

internal static class FreeblockRecords
{
    internal static IEnumerable<object?[]> EnumerateFreeblockRecords(
        string databasePath,
        uint rootPage,
        int columnCount,
        int pageSize,
        CancellationToken cancellationToken)
    {
        using var stream = new FileStream(
            databasePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite);

        var pageBuffer = new byte[pageSize];
        // Each page is read at most once, so a page reached twice, or a pointer cycle, cannot loop
        // forever.
        var visitedPages = new HashSet<uint>();
        var pending = new Stack<uint>();
        pending.Push(rootPage);

        while (pending.TryPop(out var pageNumber))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Page numbers start at 1, so 0 and any page past the end of the file are dropped.
            if (pageNumber == 0 ||
                pageNumber > stream.Length / pageSize ||
                !visitedPages.Add(pageNumber))
            {
                continue;
            }

            stream.Position = (pageNumber - 1L) * pageSize;
            stream.ReadExactly(pageBuffer);
            var header = SqlitePageReader.ParsePageHeader(pageBuffer, (int)pageNumber);
            if (!header.IsValid)
            {
                continue;
            }

            if (header.PageType == SqlitePageType.InteriorTable)
            {
                // Both the right-most pointer and every valid cell child are queued, so the whole
                // subtree is searched.
                pending.Push(header.RightMostPointer);
                var cells = SqlitePageReader.ReadCells(pageBuffer, header);
                for (var index = 0; index < cells.Length; index++)
                {
                    var cell = cells[index];
                    if (cell.IsValid)
                    {
                        pending.Push(cell.ChildPage);
                    }
                }

                continue;
            }

            if (header.PageType == SqlitePageType.LeafTable)
            {
                var freeblocks = SqlitePageReader.ReadFreeblockChain(pageBuffer, header);
                for (var index = 0; index < freeblocks.Blocks.Length; index++)
                {
                    var values = TryParseFreeblockRecord(
                        pageBuffer,
                        freeblocks.Blocks[index],
                        columnCount,
                        includeRowId: false);
                    if (values is not null)
                    {
                        yield return values;
                    }

                    // The same block is tried again with the other prefix layout, so one block can
                    // yield two rows.
                    values = TryParseFreeblockRecord(
                        pageBuffer,
                        freeblocks.Blocks[index],
                        columnCount,
                        includeRowId: true);
                    if (values is not null)
                    {
                        yield return values;
                    }
                }
            }
        }
    }

    private static object?[]? TryParseFreeblockRecord(
        byte[] pageBuffer,
        SqliteFreeblock freeblock,
        int columnCount,
        bool includeRowId)
    {
        var prefixLength = includeRowId ? 2 : 1;
        var blockEnd = freeblock.Offset + freeblock.Size;
        // The first 4 bytes of a freeblock hold the chain link and size, so record bytes are taken
        // from offset + 4.
        var recordStart = freeblock.Offset + 4;
        var cursor = recordStart;
        // Without a row id, the first surviving byte must be zero or the block is rejected.
        if (cursor >= blockEnd || (!includeRowId && pageBuffer[cursor] != 0))
        {
            return null;
        }

        var firstVarint = includeRowId ? 1 : 0;
        for (var index = firstVarint; index < columnCount; index++)
        {
            // The span ends at blockEnd, so a varint cannot be read past the block.
            if (!SqlitePageReader.ReadVarint(
                    pageBuffer.AsSpan(0, blockEnd),
                    cursor,
                    out _,
                    out var width))
            {
                return null;
            }

            cursor += width;
        }

        // This is the rebuilt header length: serial-type bytes plus the prefix. For example,
        // Offset 100 and Size 20 give recordStart 104 and blockEnd 120. With 3 one-byte varints,
        // cursor is 107 and headerStart is 3 + 1 = 4. bodyEnd is 16 + 1 = 17.
        var headerStart = cursor - recordStart + prefixLength;
        var bodyEnd = blockEnd - recordStart + prefixLength;
        // The header length must fit in the single prefix byte written below, which holds values
        // under 128.
        if (headerStart >= 128 || cursor >= blockEnd || bodyEnd > pageBuffer.Length - 35)
        {
            return null;
        }

        var candidateBytes = new byte[bodyEnd];
        // With the row id layout, byte 1 is left zero.
        candidateBytes[0] = (byte)headerStart;
        pageBuffer.AsSpan(recordStart, blockEnd - recordStart)
            .CopyTo(candidateBytes.AsSpan(prefixLength));

        var parsed = SqlitePageReader.ParseRecord(candidateBytes);
        // The parse must use every byte and give exactly columnCount values, which filters out
        // chance matches.
        if (!parsed.IsValid ||
            parsed.BytesConsumed != candidateBytes.Length ||
            parsed.Values.Length != columnCount)
        {
            return null;
        }

        return parsed.Values;
    }
}

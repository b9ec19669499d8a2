/*
 * Holds one rebuilt deleted record: its position and in-page size measured from the record header,
 * the payload, overflow and truncation flags, and a confidence level.
 */
using WeChatDecrypt.Recovery.Core.Models;

namespace WeChatDecrypt.Recovery.Core.Recovery;

public sealed class FreeblockReconstruction
{
    public int RecordStartOffsetInPage { get; init; }

    public int CellHeaderBytes { get; init; }
    public int CellBytesInPage { get; init; }

    public int ColumnCount { get; init; }
    public int LostLeadingSerialTypes { get; init; }

    public long PayloadLength { get; init; }
    public required byte[] Payload { get; init; }
    public bool HasOverflow { get; init; }
    public bool OverflowTruncated { get; init; }
    public ConfidenceLevel Confidence { get; init; }
}

using System.Collections.Generic;

namespace WeChatDecrypt.Recovery.Core.Recovery;

/// <summary>One cell decoded from an index leaf page.</summary>
public sealed record IndexLeafCellRecord(
    int OffsetInPage,
    MessageCarveSource Source,
    IReadOnlyList<object> Values,
    bool IsOverflowTruncated);

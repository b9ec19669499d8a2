/*
 * Reports the result of an import: the per-talker message tables plus the contact and session row
 * counts.
 */
using System.Collections.Generic;
using System.Linq;

namespace WeChatDecrypt.Recovery.Core.Services;

public sealed class WeChat3xImportSummary
{
    public WeChat3xImportSummary(
        IReadOnlyList<WeChat3xTalkerTable> talkerTables,
        int contactRows,
        int sessionRows)
    {
        TalkerTables = talkerTables;
        ContactRows = contactRows;
        SessionRows = sessionRows;
    }

    public IReadOnlyList<WeChat3xTalkerTable> TalkerTables { get; }
    public int ContactRows { get; }
    public int SessionRows { get; }
    /// <summary>
    /// Recomputed on each access by summing every table's row count.
    /// </summary>
    public int TotalMessageRows => TalkerTables.Sum(static x => x.RowCount);
}

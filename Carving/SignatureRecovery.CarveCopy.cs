/*
 * The carving half of RecordLoader: on a private copy of the database it loads the live rows,
 * seeds the merger with them, lets the caller adjust the merger, then adds the rows recovered
 * from deleted space (scanner candidates and freeblocks) that are new by rowid and key. A scan
 * that fails is noted in failures and adds nothing.
 */
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Recovery.Core.GenericSqlite;

namespace Carving
{
    internal sealed partial class RecordLoader<T0, T1>
    {
        private RecordMerger<T0, T1> CarveCopy(string copyPath, List<T0> items, List<string> failures, bool skipDuplicates, CancellationToken cancellationToken, Action<RecordMerger<T0, T1>>? beforeCarving)
        {
            using SqliteConnection connection = RecoveryUtilities.OpenConnection(copyPath, SqliteOpenMode.ReadOnly);
            List<KeyedRow<T0>> current = LoadRows(connection, TableName, cancellationToken) ?? [];
            RecordMerger<T0, T1> merger = new(items, current, ToKey);
            beforeCarving?.Invoke(merger);
            SqliteDeletedRecordReport report = SqliteDeletedRecordScanner.Scan(copyPath);
            if (!report.Succeeded)
            {
                failures.Add(TableName + ": " + report.FailureReason);
                return merger;
            }

            TableReader definition = new(connection, TableName);
            merger.Carve(definition.EnumerateDeletedRecords(copyPath, report, cancellationToken).Select(MapCarvedRow).OfType<KeyedRow<T0>>(), skipDuplicates);
            return merger;
        }
    }
}

/*
 * Creates read-only, unpooled SQLite connections and returns them unopened for the caller to open
 * and dispose. When the current async flow has a timing tracker set, each connection is hooked so
 * that every change to the open state is counted on that tracker.
 */
using WeChatDecrypt.Recovery.Core.Models;

namespace Records
{
    internal static class SqliteConnectionFactory
    {
        /// <summary>
        /// AsyncLocal gives each async flow its own tracker, so a value set in one flow is not seen
        /// by unrelated concurrent flows.
        /// </summary>
        private static readonly System.Threading.AsyncLocal<ImportPhaseTimingTracker?> timingTracker = new();

        internal static ImportPhaseTimingTracker? GetTimingTracker() => timingTracker.Value;

        internal static void SetTimingTracker(ImportPhaseTimingTracker? tracker)
        {
            timingTracker.Value = tracker;
        }

        internal static Microsoft.Data.Sqlite.SqliteConnection OpenConnection(
            string dataSource,
            Microsoft.Data.Sqlite.SqliteCacheMode cacheMode = Microsoft.Data.Sqlite.SqliteCacheMode.Default)
        {
            var connection = new Microsoft.Data.Sqlite.SqliteConnection(
                new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
                {
                    DataSource = dataSource,
                    Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,
                    Pooling = false,
                    Cache = cacheMode,
                }.ToString());
            // The tracker is read once, when the connection is created, so later changes do not
            // affect it; each Open call, including a reopen, records again.
            var tracker = GetTimingTracker();
            if (tracker != null)
            {
                connection.StateChange += (_, args) =>
                {
                    if (args.CurrentState == System.Data.ConnectionState.Open)
                        tracker.RecordZeroCopyOpen();
                };
            }
            return connection;
        }
    }
}

/*
 * Reads iOS bookmark and calendar event rows from the offline SQLite store into in-memory record
 * lists. Each method opens its own connection through OpenConnectionAsync, runs a query text held
 * in WeChatDataSchema, and maps each row to a record by column position. The two methods share no
 * state and can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services.Interfaces;

namespace WeChatDecrypt.Desktop.Services;

public partial class OfflineDataStore : IAssociatedMessageDataStore, IOfflineDataStore, IAvatarDataStore, IHardlinkMediaDataStore, ISearchCanonicalDataStore, IExtendedContentDataStore, IChatroomMemberDataStore
{
    public async Task<IReadOnlyList<IosBookmarkRecord>> GetIosBookmarkRecordsAsync(CancellationToken ct = default)
    {
        var results = new List<IosBookmarkRecord>();
        // The connection, command and reader are disposed when the method returns, so the returned
        // list holds no open database resources.
        await using var connection = await OpenConnectionAsync(ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = WeChatDataSchema.IosBookmarkRecordsQuery;
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // Cancellation is checked on each row read; a query that yields no rows returns an empty
        // list.
        while (await reader.ReadAsync(ct))
        {
            // Columns are read by ordinal, so the query's column order must match this mapping;
            // Hidden is true for any nonzero value, for example 2.
            results.Add(new IosBookmarkRecord
            {
                BookmarkId = reader.GetInt64(0),
                Title = reader.GetString(1),
                Url = reader.GetString(2),
                Hidden = reader.GetInt64(3) != 0,
                SourceDatabasePath = reader.GetString(4)
            });
        }
        return results;
    }

    public async Task<IReadOnlyList<IosCalendarEventRecord>> GetIosCalendarEventRecordsAsync(CancellationToken ct = default)
    {
        var results = new List<IosCalendarEventRecord>();
        await using var connection = await OpenConnectionAsync(ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = WeChatDataSchema.IosCalendarEventRecordsQuery;
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // StartTime and EndTime are copied as raw integers without any date conversion.
            results.Add(new IosCalendarEventRecord
            {
                RowId = reader.GetInt64(0),
                Summary = reader.GetString(1),
                Description = reader.GetString(2),
                StartTime = reader.GetInt64(3),
                EndTime = reader.GetInt64(4),
                AllDay = reader.GetInt64(5) != 0L,
                CalendarTitle = reader.GetString(6),
                LocationTitle = reader.GetString(7),
                LocationAddress = reader.GetString(8),
                SourceDatabasePath = reader.GetString(9)
            });
        }
        return results;
    }
}

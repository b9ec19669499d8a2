/*
 * Scans one prepared chat shard for deleted messages through the generic deleted-record scanner
 * and turns each candidate into a message candidate of its table: the talker is the table name,
 * the content the record's longest text, the create time its first plausible Unix-seconds
 * integer, and the record hash its content hash. Live cells are counted from the table rows when
 * asked.
 */
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Recovery.Core.GenericSqlite;

namespace WeChatDecrypt.Recovery.Core.HarmonyWechat;

public static class HarmonyWechatShardScanner
{
    private const long MinUnixSeconds = 946684800;
    private const long MaxUnixSeconds = 4102444800;

    public static HarmonyShardScanReport Scan(string shardPath, HarmonyShardScanOptions options)
    {
        var report = SqliteDeletedRecordScanner.Scan(shardPath, new SqliteDeletedRecordOptions { MaxPages = options.MaxPages, MaxRecords = 0 });
        var candidates = report.Candidates.Select(candidate => new HarmonyDeletedMessageCandidate
        {
            ShardPath = shardPath,
            Talker = candidate.TableName,
            Source = candidate.Source,
            PageNumber = candidate.PageNumber,
            OffsetInPage = candidate.OffsetInPage,
            CreateTime = candidate.Values.Select(value => value.Integer).FirstOrDefault(value => value is >= MinUnixSeconds and <= MaxUnixSeconds),
            Content = candidate.Values.Select(value => value.Text).Where(text => !string.IsNullOrEmpty(text)).MaxBy(text => text!.Length),
            ContentSha256 = candidate.RecordSha256,
            LocalId = candidate.RowId,
        }).ToArray();
        var rejected = new Dictionary<string, int>(StringComparer.Ordinal);
        if (report.PagesRejected > 0) rejected["page"] = report.PagesRejected;
        return new HarmonyShardScanReport
        {
            ShardPath = shardPath,
            PageSize = report.PageSize,
            TotalPages = report.TotalPages,
            SessionTableCount = report.TableCount,
            PagesScanned = report.PagesScanned,
            PagesRejected = report.PagesRejected,
            Candidates = candidates,
            LiveCellCount = options.IncludeLiveCells && report.Succeeded ? CountLiveRows(shardPath) : 0,
            DuplicateCount = report.DuplicateCount,
            RejectedByReason = rejected,
            FailureReason = report.FailureReason,
        };
    }

    private static int CountLiveRows(string shardPath)
    {
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = shardPath, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        connection.Open();
        var tables = new List<string>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite\\_%' ESCAPE '\\'";
            using var reader = command.ExecuteReader();
            while (reader.Read()) tables.Add(reader.GetString(0));
        }

        long total = 0;
        foreach (var table in tables)
        {
            using var count = connection.CreateCommand();
            count.CommandText = $"SELECT COUNT(*) FROM \"{table.Replace("\"", "\"\"")}\"";
            total += (long)count.ExecuteScalar()!;
        }

        return (int)Math.Min(total, int.MaxValue);
    }
}

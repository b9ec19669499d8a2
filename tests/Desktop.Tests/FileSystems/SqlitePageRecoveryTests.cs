using Microsoft.Data.Sqlite;
using WeChatDecrypt.Recovery.Core.Recovery;
using Xunit;

namespace Desktop.Tests.FileSystems;

/// <summary>
/// A SQLite file with one deleted row: the page reader finds the freeblock the row left, and the
/// freeblock reconstruction brings the row back from the live rows' template.
/// </summary>
public sealed class SqlitePageRecoveryTests : IDisposable
{
    private readonly string path = Path.Combine(Path.GetTempPath(), "p1-" + Guid.NewGuid().ToString("N") + ".db");

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { File.Delete(path); File.Delete(path + "-journal"); } catch (IOException) { }
    }

    [Fact]
    public void DeletedRowComesBackFromItsFreeblock()
    {
        using (var connection = new SqliteConnection($"Data Source={path};Pooling=False"))
        {
            connection.Open();
            Execute(connection, "PRAGMA page_size=4096; PRAGMA secure_delete=OFF; PRAGMA journal_mode=DELETE;");
            Execute(connection, "CREATE TABLE message(id INTEGER PRIMARY KEY, talker TEXT, content TEXT, created INTEGER)");
            for (int index = 1; index <= 6; index++)
            {
                using SqliteCommand insert = connection.CreateCommand();
                insert.CommandText = "INSERT INTO message(talker, content, created) VALUES ($talker, $content, $created)";
                insert.Parameters.AddWithValue("$talker", "wxid_" + index);
                insert.Parameters.AddWithValue("$content", "message number " + index + " with some text");
                insert.Parameters.AddWithValue("$created", 1700000000 + index);
                insert.ExecuteNonQuery();
            }

            Execute(connection, "DELETE FROM message WHERE id = 3");
        }

        byte[] page = File.ReadAllBytes(path).AsSpan(4096, 4096).ToArray();
        SqlitePageHeader header = SqlitePageReader.ParsePageHeader(page, 2, 0);
        Assert.True(header.IsValid, header.RejectReason);
        Assert.Equal(SqlitePageType.LeafTable, header.PageType);
        Assert.Equal(5, header.CellCount);

        SqliteFreeblockScan chain = SqlitePageReader.ReadFreeblockChain(page, header);
        Assert.True(chain.IsValid, chain.StopReason);
        SqliteFreeblock block = Assert.Single(chain.Blocks);

        FreeblockRecordTemplate template = FreeblockRecordTemplate.FromLiveCells(SqlitePageReader.ReadCells(page, header));
        FreeblockReconstruction? rebuilt = FreeblockHeaderReconstructor.Reconstruct(page, block, header.UsableSize, template, null);
        Assert.NotNull(rebuilt);
        SqliteRecordParseResult record = SqlitePageReader.ParseRecord(rebuilt.Payload);
        Assert.True(record.IsValid, record.RejectReason);
        Assert.Contains("message number 3 with some text", record.Values);
        Assert.Contains(1700000003L, record.Values);
    }

    [Fact]
    public void PersistJournalKeepsThePageBeforeTheDelete()
    {
        using (var connection = new SqliteConnection($"Data Source={path};Pooling=False"))
        {
            connection.Open();
            Execute(connection, "PRAGMA page_size=4096; PRAGMA journal_mode=PERSIST;");
            Execute(connection, "CREATE TABLE message(id INTEGER PRIMARY KEY, content TEXT)");
            Execute(connection, "INSERT INTO message(content) VALUES ('kept row'), ('row that gets deleted')");
            Execute(connection, "DELETE FROM message WHERE content = 'row that gets deleted'");
        }

        RollbackJournalScanReport report = SqliteRollbackJournalScanner.ScanPlaintext(path + "-journal");
        Assert.True(report.HeaderZeroed);
        RollbackJournalPageRecord page = Assert.Single(report.RecoveredRecords, record => record.PageNumber == 2);
        SqlitePageHeader header = SqlitePageReader.ParsePageHeader(page.PlaintextPage, 2);
        SqliteCell[] cells = SqlitePageReader.ReadCells(page.PlaintextPage, header);
        Assert.Contains(cells, cell => SqlitePageReader.ParseRecord(cell.Payload).Values.Contains("row that gets deleted"));
    }

    [Fact]
    public void PageHeaderRejectsReservedAreaCoveringThePage()
    {
        byte[] page = new byte[4096];
        page[0] = 0x0D;
        Assert.False(SqlitePageReader.ParsePageHeader(page, 2, 4096).IsValid);
        Assert.False(SqlitePageReader.ParsePageHeader(page, 0, 0).IsValid);
    }

    private static void Execute(SqliteConnection connection, string sql)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}

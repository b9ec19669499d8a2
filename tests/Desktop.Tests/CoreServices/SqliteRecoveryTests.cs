using Microsoft.Data.Sqlite;
using WeChatDecrypt.Recovery.Core.GenericSqlite;
using WeChatDecrypt.Recovery.Core.Services;
using Xunit;

namespace Desktop.Tests.CoreServices;

/// <summary>
/// The shared path of the chat-app backup recoveries: a backup database is prepared (copied when it is
/// plaintext, held back when it needs a key, opened by the sqlcipher tool with the right key only)
/// and scanned for deleted records.
/// </summary>
public sealed class SqliteRecoveryTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "p3-" + Guid.NewGuid().ToString("N"));

    public SqliteRecoveryTests() => Directory.CreateDirectory(root);

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    [Fact]
    public async Task DeletedMessageIsRecoveredFromPreparedCopy()
    {
        string source = Path.Combine(root, "chat.db");
        using (var connection = new SqliteConnection($"Data Source={source};Pooling=False"))
        {
            connection.Open();
            Execute(connection, "PRAGMA secure_delete=OFF; PRAGMA journal_mode=DELETE; CREATE TABLE message(id INTEGER PRIMARY KEY, talker TEXT, content TEXT, created INTEGER)");
            for (int index = 1; index <= 8; index++)
            {
                Execute(connection, $"INSERT INTO message(talker, content, created) VALUES ('friend{index}', 'message number {index} with some text', {1700000000 + index})");
            }
            Execute(connection, "DELETE FROM message WHERE id = 4");
        }

        SqliteShardPreparation prepared = await SqliteShardPreparer.PrepareAsync(source, Path.Combine(root, "prepared"), Path.Combine(root, "reports"), 1, null, CancellationToken.None);
        Assert.True(prepared.HasPlaintext);
        Assert.Equal(SqliteShardCryptoState.Plaintext, prepared.State);
        Assert.NotEqual(source, prepared.PreparedPath);

        SqliteDeletedRecordReport report = SqliteDeletedRecordScanner.Scan(prepared.PreparedPath!);

        Assert.True(report.Succeeded, report.FailureReason);
        Assert.Contains(report.Candidates, candidate => candidate.TableName == "message" && candidate.Values.Any(value => value.Text == "message number 4 with some text"));
    }

    [Fact]
    public void PageBudgetCutIsReportedAndKeepsTheRecordsFound()
    {
        string source = Path.Combine(root, "budget.db");
        using (var connection = new SqliteConnection($"Data Source={source};Pooling=False"))
        {
            connection.Open();
            Execute(connection, "PRAGMA secure_delete=OFF; PRAGMA journal_mode=DELETE; CREATE TABLE message(id INTEGER PRIMARY KEY, talker TEXT, content TEXT, created INTEGER); CREATE TABLE later(id INTEGER PRIMARY KEY, note TEXT)");
            for (int index = 1; index <= 8; index++)
            {
                Execute(connection, $"INSERT INTO message(talker, content, created) VALUES ('friend{index}', 'message number {index} with some text', {1700000000 + index})");
            }
            Execute(connection, "INSERT INTO later(note) VALUES ('kept'); DELETE FROM message WHERE id = 4");
        }

        SqliteDeletedRecordReport report = SqliteDeletedRecordScanner.Scan(source, new SqliteDeletedRecordOptions { MaxPages = 1, MaxRecords = 0 });

        Assert.True(report.TruncatedByBudget);
        Assert.Equal(1, report.PagesScanned);
        Assert.Contains(report.Candidates, candidate => candidate.Values.Any(value => value.Text == "message number 4 with some text"));
    }

    [Fact]
    public async Task NonSqliteFilesAreHeldBackOrRejected()
    {
        string opaque = Path.Combine(root, "opaque.db");
        File.WriteAllBytes(opaque, Enumerable.Range(0, 4096).Select(value => (byte)(value * 7)).ToArray());

        SqliteShardPreparation prepared = await SqliteShardPreparer.PrepareAsync(opaque, Path.Combine(root, "prepared"), Path.Combine(root, "reports"), 2, null, CancellationToken.None);
        Assert.Equal(SqliteShardCryptoState.NeedsKey, prepared.State);
        Assert.False(prepared.HasPlaintext);
        Assert.False(SqliteShardPreparer.IsPlaintextSqlite(opaque));

        Assert.False(SqliteDeletedRecordScanner.Scan(opaque).Succeeded);
        Assert.False(SqliteDeletedRecordScanner.Scan(Path.Combine(root, "missing.db")).Succeeded);
    }

    [Fact]
    public async Task EncryptedDatabaseOpensWithItsKeyOnlyThroughTheSqlcipherTool()
    {
        if (!File.Exists("/usr/bin/sqlcipher"))
        {
            return;
        }

        string source = Path.Combine(root, "secret.db");
        using (var connection = new SqliteConnection($"Data Source={source};Pooling=False"))
        {
            connection.Open();
            Execute(connection, "PRAGMA cipher='sqlcipher'; PRAGMA legacy=3; PRAGMA key='right'; CREATE TABLE message(content TEXT); INSERT INTO message VALUES ('hello')");
        }

        SqliteShardPreparation wrong = await SqliteShardPreparer.PrepareAsync(source, Path.Combine(root, "prepared"), Path.Combine(root, "reports"), 1, "wrong", CancellationToken.None);
        SqliteShardPreparation right = await SqliteShardPreparer.PrepareAsync(source, Path.Combine(root, "prepared"), Path.Combine(root, "reports"), 2, "right", CancellationToken.None);

        Assert.Equal((SqliteShardCryptoState.NeedsKey, false), (wrong.State, wrong.HasPlaintext));
        Assert.Equal(SqliteShardCryptoState.Decrypted, right.State);
        using var plain = new SqliteConnection($"Data Source={right.PreparedPath};Mode=ReadOnly;Pooling=False");
        plain.Open();
        using var command = plain.CreateCommand();
        command.CommandText = "SELECT content FROM message";
        Assert.Equal("hello", command.ExecuteScalar());
    }

    private static void Execute(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}

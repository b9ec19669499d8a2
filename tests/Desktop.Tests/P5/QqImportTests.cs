using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Services;
using Xunit;

namespace Desktop.Tests.P5;

/// <summary>
/// Jobs 127 and 128: a decrypted QQ NT message database read by the import's dry run (the real run
/// writes into the offline store, whose connection string is hidden text). The given message query
/// names its columns as bare numbers, so it reads constants: the uid map is read, and a message row
/// stops at its constant body.
/// </summary>
public sealed class QqImportTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("p5-qq-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(root, recursive: true);
    }

    [Fact]
    public async Task DryRun_ReadsUidMap_AndMessageRowsStopAtTheQuerysConstants()
    {
        var database = Path.Combine(root, "nt_msg.db");
        using (var connection = new SqliteConnection($"Data Source={database};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            const string columns = "\"40001\" INTEGER, \"40003\" INTEGER, \"40010\" INTEGER, \"40021\" TEXT, \"40050\" TEXT";
            command.CommandText =
                "CREATE TABLE [40020] (uid TEXT, qq INTEGER); INSERT INTO [40020] VALUES ('u_onPeer', 20002);" +
                $"CREATE TABLE NTMsgU64 ({columns}, \"40800\" INTEGER, \"40020\" BLOB, \"40030\" INTEGER, \"40033\" INTEGER);" +
                $"CREATE TABLE Structured41280 ({columns}, \"40800\" INTEGER, \"40090\" INTEGER, \"40030\" INTEGER, \"40033\" BLOB);";
            command.ExecuteNonQuery();
        }

        var report = await new QqImportService().ImportDecryptedDatabaseAsync(database, null!, "10001", dryRun: true);

        Assert.Equal("20002", report.UidToQq["u_onPeer"]);
        Assert.Equal((0L, 0, 0L), (report.RowsRead, report.Sessions, report.Imported));

        using (var connection = new SqliteConnection($"Data Source={database};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "INSERT INTO NTMsgU64 VALUES (11, 0, 0, 'u_onPeer', '', 1700000000, x'00', 0, 0);";
            command.ExecuteNonQuery();
        }
        await Assert.ThrowsAsync<InvalidCastException>(() => new QqImportService().ImportDecryptedDatabaseAsync(database, null!, "10001", dryRun: true));
    }
}

using System.Reflection;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services;
using WeChatDecrypt.Desktop.Services.Interfaces;
using WeChatDecrypt.Recovery.Core.Qq;
using Xunit;

namespace Desktop.Tests.Services;

/// <summary>
/// The QQ account registry (one entry a number), and a decrypted QQ NT message database read by the import's dry run (the real run
/// writes into the offline store, whose connection string is hidden text): the uid map and the
/// message rows are read from their numbered columns. Media are linked from nt_data by MD5. A text
/// export's chat file is saved under the user id its name ends with.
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
    public async Task DryRun_ReadsUidMap_AndMessageRows()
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
        report = await new QqImportService().ImportDecryptedDatabaseAsync(database, null!, "10001", dryRun: true);
        Assert.Equal((1L, 1, 1700000000L), (report.RowsRead, report.Sessions, report.MinCreateTime));
    }

    [Fact]
    public void Register_SameNumberTwice_IsListedOnceWithTheLaterFolder()
    {
        var registry = Path.Combine(root, "qq_accounts.json");
        QqAccountRegistry.Register(registry, "10001", Path.Combine(root, "old", "nt_db"));
        var registered = QqAccountRegistry.Register(registry, "10001", Path.Combine(root, "new", "nt_db"));

        var listed = Assert.Single(QqAccountRegistry.LoadAccounts(registry));

        Assert.Equal((registered.DataIsolationKey, Path.Combine(root, "new", "nt_db"), true), (listed.DataIsolationKey, listed.DbDirectory, listed.IsQqAccount));
    }

    [Fact]
    public void LinkMessages_FindsMediaInNtDataByMd5_AndCountsTheMisses()
    {
        var md5 = new string('a', 32);
        var photo = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "nt_data", "Ori")).FullName, md5 + ".jpg");
        File.WriteAllBytes(photo, [0xFF, 0xD8]);
        var linked = new MessageInfo();

        var result = new QqMediaIndex().LinkMessages(
            [(linked, new QqMediaInfo(md5, null, 0, null)), (new MessageInfo(), new QqMediaInfo(new string('b', 32), null, 0, null))],
            Path.Combine(root, "nt_data"));

        Assert.Equal((1, 1, photo), (result.ImagesLinked, result.NotFound, linked.FilePath));
    }

    [Fact]
    public async Task ImportAll_SavesAChatFileUnderItsWholeUserId()
    {
        File.WriteAllText(Path.Combine(root, "Alice_wxid_abc123.txt"), "[2025-06-12 20:40:44] Alice: hello");
        var store = DispatchProxy.Create<IOfflineDataStore, SavedChats>();

        Assert.True((await new ImportService(store).ImportAllAsync(root)).Success);
        Assert.Equal(["wxid_abc123"], ((SavedChats)(object)store).Usernames);
    }

    /// <summary>Takes the offline store's place and notes whose messages are saved.</summary>
    public class SavedChats : DispatchProxy
    {
        public List<string> Usernames { get; } = [];

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            Usernames.Add((string)args![0]!);
            return Task.CompletedTask;
        }
    }
}

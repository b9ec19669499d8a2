using Microsoft.Data.Sqlite;
using WeChatDecrypt.Recovery.Core.IosBackup;
using Xunit;

namespace Desktop.Tests.Acquisition;

public sealed class IosTdbRecoveryTests
{
    [Fact]
    public void Scan_ReadsTheHashedChatTableAndCarvesItsDeletedRow()
    {
        using var folder = new TestFolder();
        var table = "Chat_" + new string('a', 32);
        var path = folder.PathOf(IosTdbRecoveryService.TdbFileName);
        using (var connection = new SqliteConnection($"Data Source={path};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = $"PRAGMA secure_delete=OFF; PRAGMA journal_mode=DELETE; CREATE TABLE {table}(localId INTEGER PRIMARY KEY, CreateTime INTEGER, Content TEXT, Type INTEGER);"
                + string.Concat(Enumerable.Range(1, 8).Select(index => $"INSERT INTO {table}(CreateTime, Content, Type) VALUES ({1700000000 + index}, 'chat message number {index} with text', 1);"))
                + $"DELETE FROM {table} WHERE localId = 4;";
            command.ExecuteNonQuery();
        }

        var report = IosTdbRecoveryService.Scan(path);

        Assert.Equal(table, Assert.Single(report.ChatTables));
        Assert.Equal(7, report.LiveCount);
        Assert.Contains(report.Messages, message => message.Content == "chat message number 4 with text");
    }
}

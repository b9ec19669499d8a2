using Microsoft.Data.Sqlite;
using WeChatDecrypt.Recovery.Core.Douyin;
using WeChatDecrypt.Recovery.Core.GenericSqlite;
using WeChatDecrypt.Recovery.Core.HarmonyWechat;
using WeChatDecrypt.Recovery.Core.Qq;
using WeChatDecrypt.Recovery.Core.Services;
using Xunit;

namespace Desktop.Tests.CoreServices;

/// <summary>
/// The Douyin, HarmonyOS chat-app and QQ-family backups: each service
/// finds its database by the names its detector looks for, and recovers the row deleted from it.
/// </summary>
public sealed class ChatBackupRecoveryTests : IDisposable
{
    private const string Deleted = "deleted message four with some text";
    private readonly string root = Directory.CreateTempSubdirectory("p3-chat-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    /// <summary>Writes a database whose table held eight messages, the fourth of them deleted.</summary>
    private string WriteDatabase(string relativePath, string table)
    {
        string path = Path.Combine(root, "backup", relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = $"PRAGMA secure_delete=OFF; PRAGMA journal_mode=DELETE; CREATE TABLE {table}(id INTEGER PRIMARY KEY, talker TEXT, content TEXT, created INTEGER);"
            + string.Concat(Enumerable.Range(1, 8).Select(index => $"INSERT INTO {table}(talker, content, created) VALUES ('friend{index}', '{(index == 4 ? Deleted : $"live message number {index}")}', {1700000000 + index});"))
            + $"DELETE FROM {table} WHERE id = 4;";
        command.ExecuteNonQuery();
        return path;
    }

    [Fact]
    public async Task Douyin_RecoversTheDeletedMessageFromTheAccountDatabase()
    {
        WriteDatabase("12345_im_message_0.db", "msg");

        var report = await DouyinBackupRecoveryService.RecoverAsync(new DouyinBackupRecoveryRequest { BackupRoot = Path.Combine(root, "backup"), WorkRoot = Path.Combine(root, "work") });

        Assert.True(report.Layout.IsDouyinBackup);
        Assert.Equal(SqliteShardCryptoState.Plaintext, Assert.Single(report.Databases).State);
        Assert.Contains(report.Candidates, candidate => candidate.Values.Any(value => value.Text == Deleted));
    }

    [Fact]
    public async Task HarmonyWechat_RecoversTheDeletedMessageWithItsTalkerAndTime()
    {
        WriteDatabase("com.tencent.mm/db_storage_0.db", "Chat_friend");
        File.WriteAllText(Path.Combine(root, "backup", "manage.json"), "{}");

        var report = await HarmonyWechatBackupRecoveryService.RecoverAsync(new HarmonyBackupRecoveryRequest { BackupRoot = Path.Combine(root, "backup"), WorkRoot = Path.Combine(root, "work") });

        Assert.True(report.Layout.IsHarmonyBackup);
        var candidate = Assert.Single(report.Candidates, candidate => candidate.Content == Deleted);
        Assert.Equal("Chat_friend", candidate.Talker);
        Assert.Equal(1700000004L, candidate.CreateTime);
    }

    [Fact]
    public void MobileQq_ReadsLiveRowsCarvesTheDeletedOneAndSetsAsideANonSqliteFile()
    {
        string database = WriteDatabase("com.tencent.mobileqq/123456.db", "ChatMsgTable");
        File.WriteAllBytes(Path.Combine(root, "backup", "com.tencent.mobileqq", "654321.db"), Enumerable.Range(0, 4096).Select(value => (byte)(value * 7)).ToArray());

        var report = MobileQqBackupRecoveryService.Recover(Path.Combine(root, "backup"));

        Assert.Equal(7, report.LiveMessages.Count);
        Assert.Contains(report.CarvedRecords, record => record.SourceDatabasePath == database && record.Values.Any(value => value.Text == Deleted));
        Assert.Contains(report.Databases, status => status.Status == DatabaseReadStatus.EncryptedOrOpaque);
        Assert.True(report.AllSourcesUnchanged);
    }

    [Fact]
    public void MobileQq_CountsACarvedCopyOfALiveRowWithABlobAsADuplicate()
    {
        string path = Path.Combine(root, "backup", "com.tencent.mobileqq", "123456.db");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (var connection = new SqliteConnection($"Data Source={path};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA secure_delete=OFF; PRAGMA journal_mode=DELETE; CREATE TABLE ChatMsgTable(talker TEXT, content TEXT, extra BLOB);"
                + $"INSERT INTO ChatMsgTable VALUES ('friend1', '{Deleted}', x'0102030405060708'); INSERT INTO ChatMsgTable VALUES ('friend1', '{Deleted}', x'0102030405060708');"
                + "DELETE FROM ChatMsgTable WHERE rowid = 2;";
            command.ExecuteNonQuery();
        }

        var report = MobileQqBackupRecoveryService.Recover(Path.Combine(root, "backup"));

        Assert.Single(report.LiveMessages);
        Assert.Equal(1, report.DuplicateLiveCount);
        Assert.DoesNotContain(report.CarvedRecords, record => record.Values.Any(value => value.Text == Deleted));
    }
}

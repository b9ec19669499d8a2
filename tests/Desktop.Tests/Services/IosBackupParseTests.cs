using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Services;
using Xunit;

namespace Desktop.Tests.Services;

/// <summary>The iOS WeChat account import: contacts come from DB/WCDB_Contact.sqlite's Friend table.</summary>
public sealed class IosBackupParseTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("p5-iosparse-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(root, recursive: true);
    }

    [Fact]
    public async Task ContactTypeIsReadFromItsOwnColumnBesideATextNickname()
    {
        var database = Directory.CreateDirectory(Path.Combine(root, "DB")).FullName;
        using (var connection = new SqliteConnection($"Data Source={Path.Combine(database, "WCDB_Contact.sqlite")};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
                CREATE TABLE Friend (username TEXT, dbContactNickName TEXT, dbContactRemark TEXT, dbContactType INTEGER, dbContactChatRoom TEXT);
                INSERT INTO Friend VALUES ('wxid_alice', 'Alice', 'Ali', 3, '');
                """;
            command.ExecuteNonQuery();
        }

        var result = await IosBackupParser.ParseAsync(root);

        var contact = Assert.Single(result.Contacts);
        Assert.Equal(("wxid_alice", 3L, "Ali"), (contact.Username, contact.Type, contact.Alias));
    }
}

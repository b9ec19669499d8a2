using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services;
using Xunit;

namespace Desktop.Tests.Services;

/// <summary>The Android Moments database (SnsMicroMsg.db) that SnsImporter hands to WeChatAndroidSnsParser.</summary>
public sealed class AndroidSnsTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("p5-sns-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(root, recursive: true);
    }

    [Fact]
    public async Task LikesKeepTheirUnreadColumn()
    {
        var path = Path.Combine(root, "SnsMicroMsg.db");
        using (var connection = new SqliteConnection($"Data Source={path};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // curActionBuf: field 1 = the liker's username, field 5 = type 1 (like).
            command.CommandText = """
                CREATE TABLE SnsComment(id INTEGER, topic INTEGER, isUnread INTEGER, createTime INTEGER, type INTEGER,
                    action INTEGER, from64CommentId INTEGER, commentflag INTEGER, fromUserName TEXT, clientId TEXT,
                    curActionBuf BLOB, refActionBuf BLOB);
                INSERT INTO SnsComment VALUES(1, 77, 1, 1700000000, 1, 0, 0, 0, 'wxid_a', 'c1', x'0A06777869645F612801', x'');
                INSERT INTO SnsComment VALUES(2, 78, 0, 1700000000, 1, 0, 0, 0, 'wxid_a', 'c2', x'0A06777869645F612801', x'');
                """;
            command.ExecuteNonQuery();
        }

        var result = await WeChatAndroidSnsParser.ParseAsync(path, new SnsParseContext { AccountIsolationKey = "acct" });

        Assert.Equal([(77L, true), (78L, false)], result.Interactions.Select(like => (like.FeedId, like.IsUnread)));
    }
}

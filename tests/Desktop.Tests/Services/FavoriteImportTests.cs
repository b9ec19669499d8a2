using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services;
using Xunit;

namespace Desktop.Tests.Services;

/// <summary>Favourites: a decrypted favorite.db read into records, with a malformed row rejected.</summary>
public sealed class FavoriteImportTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("p5-fav-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(root, recursive: true);
    }

    [Fact]
    public async Task Parse_ReadsFavoriteColumnsAndXml_AndRejectsMalformedRows()
    {
        var database = Path.Combine(root, "favorite.db");
        using (var connection = new SqliteConnection($"Data Source={database};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText =
                "CREATE TABLE FavItemTab (local_id INTEGER, server_id INTEGER, type INTEGER, update_time INTEGER, local_update_status_val INTEGER, " +
                "update_seq INTEGER, localversion INTEGER, content_xml TEXT, source_id TEXT, sync_status INTEGER, upload_status INTEGER, " +
                "item_upload_error_code INTEGER, transfer_res_status INTEGER, transfer_res_err_code INTEGER, from_user TEXT, from_user_id INTEGER, " +
                "real_chat_name TEXT, real_chat_name_id INTEGER, read_status_content TEXT);" +
                "CREATE TABLE FavTagTab (local_id INTEGER, server_id INTEGER, tag_name TEXT, tag_seq INTEGER);" +
                "CREATE TABLE FavTagIndexTab (tag_local_id INTEGER, tag_server_id INTEGER, fav_local_id INTEGER, fav_server_id INTEGER, operation_tag INTEGER);" +
                "INSERT INTO FavItemTab VALUES (1, 501, 1, 1700000000, 0, 42, 3, $xml, 's1', 0, 0, 0, 0, 0, 'wxid_a', 0, '', 0, '');" +
                "INSERT INTO FavItemTab VALUES (2, 502, 1, 1700000001, 0, 43, 3, '<broken', 's2', 0, 0, 0, 0, 0, 'wxid_a', 0, '', 0, '');";
            command.Parameters.AddWithValue("$xml",
                "<favitem type=\"1\"><desc>note text</desc><source sourcetype=\"1\"><fromusr>wxid_a</fromusr><createtime>1699999999</createtime></source></favitem>");
            command.ExecuteNonQuery();
        }

        var result = await FavoriteParser.ParseAsync(database, Directory.CreateDirectory(Path.Combine(root, "account")).FullName);

        Assert.Null(result.ErrorReason);
        Assert.Equal((2, 1), (result.RawFavoriteRows, result.RejectedFavoriteRows));
        var favorite = Assert.Single(result.Favorites);
        Assert.Equal((501L, 1700000000L, 42L), (favorite.ServerId, favorite.UpdateTime, favorite.UpdateSequence));
        Assert.Equal(("note text", "wxid_a", 1699999999L), (favorite.Description, favorite.Source.FromUser, favorite.Source.CreateTime));
    }

    [Fact]
    public async Task SearchIndex_StampsARowThatFailsValidationAsRejected()
    {
        var database = Path.Combine(root, "favorite_fts.db");
        using (var connection = new SqliteConnection($"Data Source={database};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText =
                "CREATE TABLE fav_fts_v1_content (id INTEGER, c0 INTEGER, c1 INTEGER, c2 INTEGER, c3 TEXT);" +
                "INSERT INTO fav_fts_v1_content VALUES (1, 1, 1, 1700000000, 'note text');" +
                "INSERT INTO fav_fts_v1_content VALUES (2, NULL, 1, 1700000000, 'no favourite id');";
            command.ExecuteNonQuery();
        }

        var result = await FavoriteSearchParser.ParseAsync(database, [new FavoriteRecord { LocalId = 1, Type = 1, UpdateTime = 1700000000 }]);

        Assert.Equal((1, 1), (result.ResolvedRows, result.RejectedRows));
        Assert.Equal([FavoriteSearchRowStatuses.Resolved, FavoriteSearchRowStatuses.Rejected], result.Rows.Select(row => row.Status));
    }

    [Fact]
    public void ResourceFiles_AreCountedUnderTheirDeclaredClassification()
    {
        var result = new FavoriteImportResult();
        result.AddResourceFile(new FavoriteResourceFileRecord { Classification = FavoriteResourceClassifications.SizeCandidate });
        result.AddResourceFile(new FavoriteResourceFileRecord { Classification = FavoriteResourceClassifications.MidDerived });

        Assert.Equal((2, 1, 1), (result.ParsedResourceFiles, result.SizeCandidateFiles, result.DerivedMidFiles));
    }
}

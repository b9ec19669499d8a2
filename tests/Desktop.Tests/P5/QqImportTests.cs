using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Services;
using WeChatDecrypt.Recovery.Core.Qq;
using Xunit;

namespace Desktop.Tests.P5;

/// <summary>
/// Jobs 127 and 128: a decrypted QQ NT message database read by the import's dry run (the real run
/// writes into the offline store, whose connection string is hidden text), with image media linked
/// from nt_data by MD5.
/// </summary>
public sealed class QqImportTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("p5-qq-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(root, recursive: true);
    }

    private static byte[] Field(int field, byte[] value)
    {
        var output = new List<byte>();
        QqProtobuf.WriteTag(output, field, 2);
        QqProtobuf.WriteVarint(output, (ulong)value.Length);
        return [.. output, .. value];
    }

    private static byte[] Segment(int type, int field, byte[] value)
    {
        var inner = new List<byte>();
        QqProtobuf.WriteTag(inner, 45002, 0);
        QqProtobuf.WriteVarint(inner, (ulong)type);
        return Field(40800, [.. inner, .. Field(field, value)]);
    }

    [Fact]
    public async Task DryRun_ReadsBothTables_MapsUids_AndLinksImages()
    {
        var md5 = Enumerable.Range(1, 16).Select(value => (byte)value).ToArray();
        var database = Path.Combine(root, "nt_msg.db");
        using (var connection = new SqliteConnection($"Data Source={database};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            const string columns = "\"40001\" INTEGER, \"40003\" INTEGER, \"40010\" INTEGER, \"40021\" TEXT, \"40050\" TEXT";
            command.CommandText =
                "CREATE TABLE [40020] (uid TEXT, qq INTEGER); INSERT INTO [40020] VALUES ('u_onPeer', 20002);" +
                $"CREATE TABLE NTMsgU64 ({columns}, \"40800\" INTEGER, \"40020\" BLOB, \"40030\" INTEGER, \"40033\" INTEGER);" +
                $"CREATE TABLE Structured41280 ({columns}, \"40800\" INTEGER, \"40090\" INTEGER, \"40030\" INTEGER, \"40033\" BLOB);" +
                "INSERT INTO NTMsgU64 VALUES (11, 0, 0, 'u_onPeer', '', 1700000000, $text, 0, 0);" +
                "INSERT INTO NTMsgU64 VALUES (12, 0, 1, '', 'u_onPeer', 1700000100, $image, 0, 0);" +
                "INSERT INTO Structured41280 VALUES (13, 0, 0, 'u_onOther', '', 30003, 40004, 1700000200, $text);";
            command.Parameters.AddWithValue("$text", Segment(1, 45101, "hello"u8.ToArray()));
            command.Parameters.AddWithValue("$image", Segment(2, 45406, md5));
            command.ExecuteNonQuery();
        }
        var ntData = Directory.CreateDirectory(Path.Combine(root, "nt_data", "Ori")).Parent!.FullName;
        var photo = Path.Combine(ntData, "Ori", Convert.ToHexString(md5).ToLowerInvariant() + ".jpg");
        File.WriteAllBytes(photo, [0xFF, 0xD8]);

        var report = await new QqImportService().ImportDecryptedDatabaseAsync(database, null!, "10001", dryRun: true, ntDataDir: ntData);

        Assert.Equal((3L, 1L, 1L, 2L, 1L), (report.RowsRead, report.UidMapped, report.MediaLinked, report.TextMessages, report.SenderOwn));
        // Both directions of the mapped peer fall into one chat; the group is the other.
        Assert.Equal(2, report.Sessions);
        Assert.Equal((1700000000L, 1700000200L), (report.MinCreateTime, report.MaxCreateTime));
        Assert.Equal(0L, report.Imported);
    }
}

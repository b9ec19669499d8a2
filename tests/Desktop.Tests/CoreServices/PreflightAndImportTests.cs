using System.IO.Compression;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Recovery.Core.Diagnostics;
using WeChatDecrypt.Recovery.Core.Services;
using Xunit;

namespace Desktop.Tests.CoreServices;

/// <summary>
/// The technician preflight report and its sanitized zip, and the 3.x PC
/// account transform.
/// </summary>
public sealed class PreflightAndImportTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "p3-" + Guid.NewGuid().ToString("N"));

    public PreflightAndImportTests() => Directory.CreateDirectory(root);

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    private sealed class FixedProbe(TechnicianPreflightFacts facts) : ITechnicianPreflightProbe
    {
        public TechnicianPreflightFacts Collect() => facts;
    }

    [Fact]
    public void PreflightRatesFeasibilityAndExportsWithoutAccountNames()
    {
        var facts = new TechnicianPreflightFacts(
            new DataDirectoryFacts(1, 5L << 30, "C:\\Users\\alice\\Documents\\xwechat_files\\wxid_abcdefgh123", false, 0, 0, 0),
            [new DiskVolumeFact("c:\\", 5L << 30, true), new DiskVolumeFact("D:", 200L << 30, false)],
            new PhoneEnvironmentFacts(),
            new SystemEnvironmentFacts { OsVersion = "Windows 11", WeChatProcessRunning = true });
        var report = new TechnicianPreflightEngine(new FixedProbe(facts)).Run(new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero));

        Assert.Equal(FeasibilityLevel.High, report.Feasibility.Level);
        Assert.True(report.DiskSpace.IsSystemDriveTight);
        Assert.Equal("D:", report.DiskSpace.RecommendedDrive);
        Assert.StartsWith("WCD-260102-030405-", report.Diagnostic.DiagnosticCode);

        string zip = Path.Combine(root, "out", "preflight.zip");
        TechnicianPreflightEngine.ExportSanitizedZip(report, zip);
        using var archive = ZipFile.OpenRead(zip);
        Assert.Equal(["summary.txt", "technician-preflight.json"], archive.Entries.Select(entry => entry.FullName).Order());
        string json = new StreamReader(archive.GetEntry("technician-preflight.json")!.Open()).ReadToEnd();
        Assert.DoesNotContain("wxid_abcdefgh123", json);
        Assert.DoesNotContain("alice", json);
        Assert.Throws<ArgumentException>(() => TechnicianPreflightEngine.ExportSanitizedZip(report, " "));
    }

    [Fact]
    public void ThreeXShardsBecomeOneTablePerTalkerWithGroupSenders()
    {
        string shard = Path.Combine(root, "MSG0.db");
        using (var connection = new SqliteConnection($"Data Source={shard};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
CREATE TABLE MSG(localId INTEGER, msgSvrId INTEGER, type INTEGER, createTime INTEGER, talker TEXT, strContent TEXT, strBizData BLOB, mediaStrBytes BLOB, compContent BLOB);
INSERT INTO MSG VALUES (1, 11, 1, 1700000001, 'friend_a', 'hello', NULL, NULL, NULL);
INSERT INTO MSG VALUES (2, 12, 1, 1700000002, '123@chatroom', 'wxid_sender:
group hello', NULL, NULL, NULL);
INSERT INTO MSG VALUES (3, 13, 1, 1700000003, '123@chatroom', 'again', NULL, NULL, NULL);
""";
            command.ExecuteNonQuery();
        }

        var summary = WeChat3xImportTransformer.Transform([shard], null, Path.Combine(root, "out.db"));

        Assert.Equal(2, summary.TalkerTables.Count);
        Assert.Equal(3, summary.TotalMessageRows);
        Assert.Equal(2, summary.TalkerTables.Single(table => table.Talker == "123@chatroom").RowCount);
        Assert.Throws<ArgumentException>(() => WeChat3xImportTransformer.Transform([shard], null, " "));
    }

    [Fact]
    public void ThreeXMessageWithoutTextKeepsItsServerId()
    {
        string shard = Path.Combine(root, "MSG1.db");
        using (var connection = new SqliteConnection($"Data Source={shard};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
CREATE TABLE MSG(localId INTEGER, msgSvrId INTEGER, type INTEGER, createTime INTEGER, talker TEXT, strContent TEXT, strBizData BLOB, mediaStrBytes BLOB, compContent BLOB);
INSERT INTO MSG VALUES (1, 21, 3, 1700000001, 'friend_b', NULL, NULL, NULL, NULL);
""";
            command.ExecuteNonQuery();
        }

        string output = Path.Combine(root, "out1.db");
        var table = Assert.Single(WeChat3xImportTransformer.Transform([shard], null, output).TalkerTables);

        using var result = new SqliteConnection($"Data Source={output};Mode=ReadOnly;Pooling=False");
        result.Open();
        using var query = result.CreateCommand();
        query.CommandText = $"SELECT MsgSvrID, DisplayContent IS NULL, (SELECT userName FROM Name2Id WHERE rowid = TalkerId) FROM \"{table.TableName}\"";
        using var reader = query.ExecuteReader();
        Assert.True(reader.Read());
        Assert.Equal((21L, 1L, "friend_b"), (reader.GetInt64(0), reader.GetInt64(1), reader.IsDBNull(2) ? null : reader.GetString(2)));
    }
}

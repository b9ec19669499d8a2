using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Services;
using Xunit;

namespace Desktop.Tests.Services;

/// <summary>The iPhone photo domain: Photos.sqlite of an unencrypted backup read through its manifest.</summary>
public sealed class IosPhotoLibraryTests : IDisposable
{
    private readonly string backup = Directory.CreateTempSubdirectory("p5-iosphotos-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(backup, recursive: true);
    }

    private static void Run(string path, string sql, params (string Name, object Value)[] parameters)
    {
        using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        command.ExecuteNonQuery();
    }

    private void AddBackupFile(string fileId, string relativePath, byte[]? content, string domain = "CameraRollDomain")
    {
        Run(Path.Combine(backup, "Manifest.db"), "INSERT INTO Files VALUES (@id, @domain, @path, 1)",
            ("@id", fileId), ("@domain", domain), ("@path", relativePath));
        if (content is null)
            return;
        Directory.CreateDirectory(Path.Combine(backup, fileId[..2]));
        File.WriteAllBytes(Path.Combine(backup, fileId[..2], fileId), content);
    }

    [Fact]
    public async Task Parse_ReadsAssets_LinksPresentFiles_AndCountsDeletedAndOrphans()
    {
        Run(Path.Combine(backup, "Manifest.db"), "CREATE TABLE Files (fileID TEXT, domain TEXT, relativePath TEXT, flags INTEGER)");
        var library = Path.Combine(backup, "library.sqlite");
        Run(library, "CREATE TABLE ZASSET (Z_PK INTEGER PRIMARY KEY, ZDIRECTORY TEXT, ZFILENAME TEXT, ZKIND INTEGER, ZDATECREATED REAL, ZTRASHEDSTATE INTEGER, ZWIDTH INTEGER, ZHEIGHT INTEGER);" +
            "INSERT INTO ZASSET VALUES (1, 'DCIM/100APPLE', 'IMG_0001.JPG', 0, 700000000, 0, 4, 3);" +
            "INSERT INTO ZASSET VALUES (2, 'DCIM/100APPLE', 'IMG_0002.MOV', 1, 700000100, 1, 4, 3);" +
            "INSERT INTO ZASSET VALUES (3, 'DCIM/100APPLE', NULL, 0, 0, 0, 0, 0);");
        var libraryId = new string('1', 40);
        AddBackupFile(libraryId, "Media/PhotoData/Photos.sqlite", File.ReadAllBytes(library));
        AddBackupFile("ab" + new string('2', 38), "Media/DCIM/100APPLE/IMG_0001.JPG", new byte[] { 0xFF, 0xD8, 0xFF });
        AddBackupFile("cd" + new string('3', 38), "Media/DCIM/100APPLE/IMG_0002.MOV", null);
        AddBackupFile("ef" + new string('4', 38), "Media/DCIM/100APPLE/IMG_0009.JPG", new byte[] { 1 });

        var result = await IosPhotoLibraryParser.ParseAsync(backup);

        Assert.True(result.ParseSucceeded, result.ErrorReason);
        Assert.Equal(3, result.RawAssetRows);
        Assert.Equal(2, result.Records.Count);
        Assert.Equal(1, result.RejectedAssetRows);
        Assert.Equal(1, result.PresentAssetFileCount);
        Assert.Equal(1, result.MissingAssetFileCount);
        Assert.Equal(1, result.DeletedAssetCount);
        Assert.Equal(1, result.DcimOrphanFileCount);
        Assert.True(result.IsBalanced);
        Assert.Equal(700000000 + 978307200L, result.Records[0].DateCreatedTime);
        Assert.False(string.IsNullOrEmpty(result.Records[0].Sha256));
    }

    [Fact]
    public async Task Parse_AddsPhotoDataResiduals_WhoseTokenNoDcimRecordCarries()
    {
        Run(Path.Combine(backup, "Manifest.db"), "CREATE TABLE Files (fileID TEXT, domain TEXT, relativePath TEXT, flags INTEGER)");
        var library = Path.Combine(backup, "library.sqlite");
        Run(library, "CREATE TABLE ZASSET (Z_PK INTEGER PRIMARY KEY, ZDIRECTORY TEXT, ZFILENAME TEXT);" +
            "INSERT INTO ZASSET VALUES (1, 'DCIM/100APPLE', 'IMG_0001.JPG');");
        AddBackupFile(new string('1', 40), "Media/PhotoData/Photos.sqlite", File.ReadAllBytes(library));
        var jpeg = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0 };
        AddBackupFile("ab" + new string('2', 38), "Documents/Photo Data/MacOS/Media/IMG_0001.jpg", jpeg, "AppDomain-com.tencent.xin");
        AddBackupFile("cd" + new string('3', 38), "Documents/Photo Data/MacOS/Media/IMG_0005.jpg", jpeg, "AppDomain-com.tencent.xin");

        var result = await IosPhotoLibraryParser.ParseAsync(backup);

        var residual = Assert.Single(result.Records, record => record.IsPhotoDataResidual);
        Assert.Equal(1, result.PhotoDataResidualCount);
        Assert.Equal(("IMG_0005.jpg", "MediaHistory", 5L), (residual.FileName, residual.ResidualKind, residual.FileSize));
        Assert.False(string.IsNullOrEmpty(residual.Sha256));
    }

    [Fact]
    public async Task Parse_WithoutManifest_ReportsIt()
    {
        var result = await IosPhotoLibraryParser.ParseAsync(backup);

        Assert.Equal(IosPhotoLibraryParser.ManifestMissing, result.ErrorReason);
    }
}

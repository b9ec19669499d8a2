using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services;
using Xunit;

namespace Desktop.Tests.Services;

public sealed class IosPhotoExportTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("p5-photos-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    [Fact]
    public async Task Export_CopiesPresentBackupFiles_AndCountsMissingOnes()
    {
        var backupRoot = Path.Combine(folder, "backup");
        const string fileId = "ab34567890abcdef1234567890abcdef12345678";
        Directory.CreateDirectory(Path.Combine(backupRoot, "ab"));
        await File.WriteAllBytesAsync(Path.Combine(backupRoot, "ab", fileId), new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3 });
        var records = new[]
        {
            new IosPhotoRecord { FileId = fileId, FileName = "IMG_0001.JPG", RelativePath = "Media/DCIM/100APPLE/IMG_0001.JPG", IsFilePresent = true },
            new IosPhotoRecord { FileId = "cd34567890abcdef1234567890abcdef12345678", FileName = "IMG_0002.JPG", RelativePath = "Media/DCIM/100APPLE/IMG_0002.JPG", IsFilePresent = true },
        };
        var target = Path.Combine(folder, "out");

        var result = await IosPhotoExportService.ExportAsync(backupRoot, records, target);

        Assert.True(result.ExportSucceeded);
        Assert.Equal(1, result.CopiedCount);
        Assert.Equal(1, result.SkippedMissingCount);
        Assert.Equal(7, result.TotalBytesCopied);
        Assert.True(result.IsBalanced);
        Assert.True(File.Exists(result.ManifestPath));
    }

    [Fact]
    public async Task Export_TwoPhotosWithOneNameAndLength_CopiesBoth()
    {
        var backupRoot = Path.Combine(folder, "backup");
        var records = new List<IosPhotoRecord>();
        foreach (var (fileId, bytes) in new[] { ("ab34567890abcdef1234567890abcdef12345678", new byte[] { 1, 2, 3 }), ("cd34567890abcdef1234567890abcdef12345678", new byte[] { 4, 5, 6 }) })
        {
            await File.WriteAllBytesAsync(Path.Combine(Directory.CreateDirectory(Path.Combine(backupRoot, fileId[..2])).FullName, fileId), bytes);
            records.Add(new IosPhotoRecord { FileId = fileId, FileName = "IMG_0001.JPG", RelativePath = "Media/DCIM/IMG_0001.JPG", IsFilePresent = true });
        }

        var result = await IosPhotoExportService.ExportAsync(backupRoot, records, Path.Combine(folder, "out"));

        Assert.Equal((2L, 0L), (result.CopiedCount, result.SkippedExistingCount));
        Assert.Equal([4, 5, 6], await File.ReadAllBytesAsync(Path.Combine(folder, "out", "IMG_0001.cd345678.JPG")));
    }

    [Fact]
    public async Task Export_WithMissingBackupRoot_ReportsTheReason()
    {
        var result = await IosPhotoExportService.ExportAsync(Path.Combine(folder, "absent"), Array.Empty<IosPhotoRecord>(), Path.Combine(folder, "out"));

        Assert.False(result.ExportSucceeded);
        Assert.Equal(IosPhotoExportService.BackupRootUnavailable, result.ErrorReason);
    }
}

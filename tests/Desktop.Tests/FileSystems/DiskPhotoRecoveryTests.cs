using System.Diagnostics;
using WeChatDecrypt.Recovery.Core.DiskImages;
using WeChatDecrypt.Recovery.Core.Recovery;
using Xunit;

namespace Desktop.Tests.FileSystems;

/// <summary>
/// Disk photo recovery through DiskPhotoRecoveryOrchestrator: an ext4 image made by mke2fs, its JPEG
/// deleted by debugfs, is scanned and previewed. Export of an image file stops at the
/// hidden string Messages.aM() in the output-path containment check, so it has no test here.
/// </summary>
public sealed class DiskPhotoRecoveryTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "p1b-" + Guid.NewGuid().ToString("N"));
    private readonly byte[] photo = Fat32RecoveryTests.MinimalJpeg();

    public DiskPhotoRecoveryTests() => Directory.CreateDirectory(root);

    public void Dispose()
    {
        try { Directory.Delete(root, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public async Task ScanFindsDeletedJpeg()
    {
        (_, DiskPhotoScanSession session, DiskPhotoCandidateItem item) = await ScanDeletedPhotoAsync();
        Assert.Equal(DiskPhotoFileSystemKind.Ext4, session.FileSystem);
        Assert.Equal(photo.Length, item.SizeBytes);
    }

    [Fact]
    public async Task PreviewReadsCandidateBytes()
    {
        (string image, DiskPhotoScanSession session, DiskPhotoCandidateItem item) = await ScanDeletedPhotoAsync();
        Assert.Equal(photo, await DiskPhotoRecoveryOrchestrator.ReadCandidatePreviewBytesAsync(image, session, item.Id));

        // A source changed since the scan is refused rather than previewed.
        File.AppendAllText(image, "x");
        await Assert.ThrowsAsync<ImageSourceChangedException>(
            () => DiskPhotoRecoveryOrchestrator.ReadCandidatePreviewBytesAsync(image, session, item.Id));
    }

    private async Task<(string Image, DiskPhotoScanSession Session, DiskPhotoCandidateItem Item)> ScanDeletedPhotoAsync()
    {
        string content = Path.Combine(root, "content");
        Directory.CreateDirectory(content);
        File.WriteAllBytes(Path.Combine(content, "photo.jpg"), photo);
        string image = Path.Combine(root, "ext4.img");
        Run("mke2fs", $"-q -F -t ext4 -b 4096 -d \"{content}\" \"{image}\" 8M");
        Run("debugfs", $"-w -R \"rm /photo.jpg\" \"{image}\"");

        DiskPhotoScanSession session = await DiskPhotoRecoveryOrchestrator.ScanAsync(image);
        DiskPhotoCandidateItem item = Assert.Single(session.Items, found => found.SizeBytes == photo.Length);
        return (image, session, item);
    }

    private static void Run(string tool, string arguments)
    {
        string path = File.Exists("/usr/sbin/" + tool) ? "/usr/sbin/" + tool : tool;
        using Process process = Process.Start(new ProcessStartInfo(path, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        process.StandardOutput.ReadToEnd();
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }
}

using System.Diagnostics;
using System.Text.RegularExpressions;
using WeChatDecrypt.Recovery.Core.DiskImages;
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;
using WeChatDecrypt.Recovery.Core.Recovery;
using Xunit;

namespace Desktop.Tests.FileSystems;

/// <summary>
/// Disk images made at test time: an ext4 volume built by mke2fs from a folder, and an NTFS boot
/// sector written byte by byte. They are read through the program's own probes and readers.
/// </summary>
public sealed class DiskImageTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "p1-" + Guid.NewGuid().ToString("N"));

    public DiskImageTests() => Directory.CreateDirectory(root);

    public void Dispose()
    {
        try { Directory.Delete(root, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public async Task Ext4FileReadsBackByteForByte()
    {
        (string image, byte[] photo, uint inode) = MakeExt4Image();
        await using FileImageSource source = await FileImageSource.OpenAsync(image);

        Ext4ProbeResult probe = await Ext4VolumeProbe.ProbeAsync(source);
        Assert.Equal(Ext4ProbeStatus.Success, probe.Status);

        Ext4FilePayloadOpenResult opened = await Ext4FilePayloadReader.OpenAsync(source, inode);
        Assert.Equal(Ext4MetadataReadStatus.Success, opened.Status);
        Assert.Equal((ulong)photo.Length, opened.Content!.Length);
        byte[] read = new byte[photo.Length];
        Assert.Equal(photo.Length, await opened.Content.ReadAtAsync(0, read));
        Assert.Equal(photo, read);
    }

    [Fact]
    public async Task Ext4DeletedJpegIsCarvedFromFreeBlocks()
    {
        (string image, _, _) = MakeExt4Image(photo: Fat32RecoveryTests.MinimalJpeg());
        byte[] photo = Fat32RecoveryTests.MinimalJpeg();
        Run("debugfs", $"-w -R \"rm /photo.jpg\" \"{image}\"");
        await using FileImageSource source = await FileImageSource.OpenAsync(image);

        Ext4MediaScanResult result = await Ext4MediaRecoveryScanner.ScanAsync(source);
        Assert.True(result.IsComplete);
        CandidateRecord carved = Assert.Single(result.Candidates, candidate => candidate.Item.SourceKind == DiskPhotoSourceKind.Ext4Carved);
        Assert.Equal(photo.Length, carved.Item.SizeBytes);
        byte[] read = new byte[photo.Length];
        Assert.Equal(photo.Length, await source.ReadAtAsync(carved.Offset!.Value, read));
        Assert.Equal(photo, read);
    }

    [Fact]
    public async Task Ext4ProbeRefusesTruncatedImageAndWrongOffset()
    {
        (string image, _, _) = MakeExt4Image();
        string truncated = Path.Combine(root, "truncated.img");
        File.WriteAllBytes(truncated, File.ReadAllBytes(image)[..1500]);
        await using (FileImageSource source = await FileImageSource.OpenAsync(truncated))
        {
            Assert.NotEqual(Ext4ProbeStatus.Success, (await Ext4VolumeProbe.ProbeAsync(source)).Status);
        }

        await using FileImageSource whole = await FileImageSource.OpenAsync(image);
        Ext4ProbeResult shifted = await Ext4VolumeProbe.ProbeAsync(whole, new Ext4ProbeOptions(4096));
        Assert.Equal(Ext4ProbeStatus.NotFound, shifted.Status);
    }

    [Fact]
    public async Task Ext4CorruptExtentTreeIsRejected()
    {
        // Without inode checksums the damaged extent header itself is what rejects the file.
        (string image, _, uint inode) = MakeExt4Image("-O ^metadata_csum");
        long inodeOffset;
        await using (FileImageSource source = await FileImageSource.OpenAsync(image))
        {
            inodeOffset = (await Ext4InodeReader.ReadAsync(source, inode)).Inode!.SourceOffset;
        }

        // The extent header magic 0xF30A opens i_block at inode offset 0x28.
        using (FileStream stream = new(image, FileMode.Open, FileAccess.Write))
        {
            stream.Position = inodeOffset + 0x28;
            stream.Write(new byte[] { 0x00, 0x00 });
        }

        await using FileImageSource corrupted = await FileImageSource.OpenAsync(image);
        Ext4FilePayloadOpenResult opened = await Ext4FilePayloadReader.OpenAsync(corrupted, inode);
        Assert.Equal(Ext4MetadataReadStatus.Rejected, opened.Status);
        Assert.Null(opened.Content);
    }

    [Fact]
    public async Task NtfsLayoutProbeFindsVolumeAndRefusesBadOffsets()
    {
        string image = Path.Combine(root, "ntfs.img");
        byte[] bytes = new byte[1 << 20];
        WriteNtfsBootSector(bytes, totalSectors: 2047);
        File.WriteAllBytes(image, bytes);
        await using FileImageSource source = await FileImageSource.OpenAsync(image);

        DiskLayoutProbeResult found = await DiskLayoutProbe.ProbeAsync(source);
        Assert.Equal(DiskLayoutProbeStatus.Success, found.Status);
        NtfsVolumeDescriptor volume = Assert.Single(found.Volumes);
        Assert.Equal(0, volume.PartitionOffset);
        Assert.Equal(4096, volume.Boot.BytesPerCluster);

        DiskLayoutProbeResult wrongOffset = await DiskLayoutProbe.ProbeAsync(source, new DiskLayoutProbeOptions(512, 1 << 20));
        Assert.Equal(DiskLayoutProbeStatus.Rejected, wrongOffset.Status);
        Assert.Equal(DiskLayoutIssueCode.InvalidBootSignature, Assert.Single(wrongOffset.Issues).Code);

        string truncated = Path.Combine(root, "ntfs-truncated.img");
        File.WriteAllBytes(truncated, bytes[..300]);
        await using FileImageSource shortSource = await FileImageSource.OpenAsync(truncated);
        DiskLayoutProbeResult cut = await DiskLayoutProbe.ProbeAsync(shortSource);
        Assert.Equal(DiskLayoutIssueCode.TruncatedImage, Assert.Single(cut.Issues).Code);
    }

    private static void WriteNtfsBootSector(byte[] image, long totalSectors)
    {
        image[0] = 0xEB; image[1] = 0x52; image[2] = 0x90;
        "NTFS    "u8.CopyTo(image.AsSpan(3));
        BitConverter.TryWriteBytes(image.AsSpan(11), (ushort)512);
        image[13] = 8;
        BitConverter.TryWriteBytes(image.AsSpan(40), totalSectors);
        BitConverter.TryWriteBytes(image.AsSpan(48), 4L);
        BitConverter.TryWriteBytes(image.AsSpan(56), 8L);
        image[64] = 0xF6;
        image[68] = 1;
        image[510] = 0x55; image[511] = 0xAA;
    }

    /// <summary>An 8 MiB ext4 image holding one JPEG-like file; returns its inode number.</summary>
    private (string Image, byte[] Photo, uint Inode) MakeExt4Image(string features = "", byte[]? photo = null)
    {
        string content = Path.Combine(root, "content");
        Directory.CreateDirectory(content);
        if (photo is null)
        {
            photo = new byte[20000];
            new Random(7).NextBytes(photo);
        }

        File.WriteAllBytes(Path.Combine(content, "photo.jpg"), photo);
        string image = Path.Combine(root, "ext4.img");
        Run("mke2fs", $"-q -F -t ext4 {features} -b 4096 -d \"{content}\" \"{image}\" 8M");
        string stat = Run("debugfs", $"-R \"stat /photo.jpg\" \"{image}\"");
        uint inode = uint.Parse(Regex.Match(stat, @"Inode:\s*(\d+)").Groups[1].Value);
        return (image, photo, inode);
    }

    private static string Run(string tool, string arguments)
    {
        string path = File.Exists("/usr/sbin/" + tool) ? "/usr/sbin/" + tool : tool;
        using Process process = Process.Start(new ProcessStartInfo(path, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        string output = process.StandardOutput.ReadToEnd();
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }
}

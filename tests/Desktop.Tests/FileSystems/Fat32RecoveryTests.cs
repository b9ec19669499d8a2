using System.Buffers.Binary;
using System.Security.Cryptography;
using WeChatDecrypt.Recovery.Core.DiskImages;
using WeChatDecrypt.Recovery.Core.DiskImages.Fat;
using Xunit;

namespace Desktop.Tests.FileSystems;

/// <summary>
/// A FAT32 image written by the test, whose root directory holds one deleted JPEG: the scanner
/// finds it, and the bytes at the locations it reports are the photo, byte for byte.
/// </summary>
public sealed class Fat32RecoveryTests : IDisposable
{
    private const int SectorSize = 512;
    private const int ReservedSectors = 32;
    private const int FatSectors = 64;
    private const int TotalSectors = 8192;
    private const int FirstFileCluster = 10;
    private readonly string root = Path.Combine(Path.GetTempPath(), "p1-" + Guid.NewGuid().ToString("N"));

    public Fat32RecoveryTests() => Directory.CreateDirectory(root);

    public void Dispose()
    {
        try { Directory.Delete(root, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public async Task DeletedJpegIsFoundAndReadsBackByteForByte()
    {
        byte[] photo = MinimalJpeg();
        string image = Path.Combine(root, "fat32.img");
        File.WriteAllBytes(image, Fat32ImageWithDeletedFile(photo));
        await using FileImageSource source = await FileImageSource.OpenAsync(image);

        FatMediaScanResult result = await Fat32DeletedMediaScanner.ScanAsync(source);
        Assert.True(result.IsComplete);
        FatMediaLocation location = Assert.Single(result.GetLocations(), found => found.Item.IsDeleted);
        Assert.Equal(photo.Length, location.Item.SizeBytes);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(photo)), location.Item.Sha256, ignoreCase: true);

        using var exported = new MemoryStream();
        foreach (FatPhysicalSegment segment in location.Segments)
        {
            byte[] buffer = new byte[segment.Length];
            Assert.True(await FatVolumeProbe.ReadFullyAsync(source, segment.SourceOffset, buffer, CancellationToken.None));
            exported.Write(buffer);
        }
        Assert.Equal(photo, exported.ToArray());
    }

    [Fact]
    public async Task TruncatedImageGivesNoVolumeAndNoItems()
    {
        string image = Path.Combine(root, "cut.img");
        File.WriteAllBytes(image, Fat32ImageWithDeletedFile(MinimalJpeg())[..(64 * SectorSize)]);
        await using FileImageSource source = await FileImageSource.OpenAsync(image);

        FatVolumeProbeResult probe = await FatVolumeProbe.ProbeAsync(source);
        Assert.Null(probe.Volume);
        FatMediaScanResult result = await Fat32DeletedMediaScanner.ScanAsync(source);
        Assert.Empty(result.Items);
        Assert.False(result.IsComplete);
    }

    private static byte[] Fat32ImageWithDeletedFile(byte[] file)
    {
        byte[] image = new byte[TotalSectors * SectorSize];
        Span<byte> boot = image.AsSpan(0, SectorSize);
        boot[0] = 0xEB; boot[1] = 0x58; boot[2] = 0x90;
        "MSWIN4.1"u8.CopyTo(boot[3..]);
        BinaryPrimitives.WriteUInt16LittleEndian(boot[11..], SectorSize);
        boot[13] = 1;
        BinaryPrimitives.WriteUInt16LittleEndian(boot[14..], ReservedSectors);
        boot[16] = 1;
        boot[21] = 0xF8;
        BinaryPrimitives.WriteUInt32LittleEndian(boot[32..], TotalSectors);
        BinaryPrimitives.WriteUInt32LittleEndian(boot[36..], FatSectors);
        BinaryPrimitives.WriteUInt32LittleEndian(boot[44..], 2);
        "FAT32   "u8.CopyTo(boot[82..]);
        boot[510] = 0x55; boot[511] = 0xAA;

        // Clusters 0 and 1 are reserved and the root directory is one cluster long; the deleted
        // file's chain was cleared, as FAT does on delete.
        Span<byte> fat = image.AsSpan(ReservedSectors * SectorSize, FatSectors * SectorSize);
        BinaryPrimitives.WriteUInt32LittleEndian(fat, 0x0FFFFFF8);
        BinaryPrimitives.WriteUInt32LittleEndian(fat[4..], 0x0FFFFFFF);
        BinaryPrimitives.WriteUInt32LittleEndian(fat[8..], 0x0FFFFFFF);

        Span<byte> entry = image.AsSpan(ClusterOffset(2), 32);
        "?HOTO   JPG"u8.CopyTo(entry);
        entry[0] = 0xE5;
        entry[11] = 0x20;
        BinaryPrimitives.WriteUInt16LittleEndian(entry[20..], (ushort)(FirstFileCluster >> 16));
        BinaryPrimitives.WriteUInt16LittleEndian(entry[26..], (ushort)FirstFileCluster);
        BinaryPrimitives.WriteUInt32LittleEndian(entry[28..], (uint)file.Length);
        file.CopyTo(image.AsSpan(ClusterOffset(FirstFileCluster)));
        return image;
    }

    private static int ClusterOffset(int cluster) => (ReservedSectors + FatSectors + cluster - 2) * SectorSize;

    /// <summary>A 1x1 grey baseline JPEG with padding in a comment segment.</summary>
    internal static byte[] MinimalJpeg()
    {
        var jpeg = new List<byte> { 0xFF, 0xD8 };
        jpeg.AddRange(new byte[] { 0xFF, 0xDB, 0x00, 0x43, 0x00 });
        jpeg.AddRange(Enumerable.Repeat((byte)1, 64));
        jpeg.AddRange(new byte[] { 0xFF, 0xC0, 0x00, 0x0B, 0x08, 0x00, 0x01, 0x00, 0x01, 0x01, 0x01, 0x11, 0x00 });
        jpeg.AddRange(new byte[] { 0xFF, 0xC4, 0x00, 0x1F, 0x00, 0x00, 0x01, 0x05, 0x01, 0x01, 0x01, 0x01, 0x01, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
        jpeg.AddRange(Enumerable.Range(0, 12).Select(value => (byte)value));
        jpeg.AddRange(new byte[] { 0xFF, 0xC4, 0x00, 0x14, 0x10, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
        jpeg.AddRange(new byte[] { 0xFF, 0xFE, 0x07, 0xD2 });
        jpeg.AddRange(Enumerable.Repeat((byte)'x', 2000));
        jpeg.AddRange(new byte[] { 0xFF, 0xDA, 0x00, 0x08, 0x01, 0x01, 0x00, 0x00, 0x3F, 0x00, 0x1F, 0xFF, 0xD9 });
        return jpeg.ToArray();
    }
}

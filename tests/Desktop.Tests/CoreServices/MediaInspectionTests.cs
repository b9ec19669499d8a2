using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using WeChatDecrypt.Recovery.Core.Media;
using Xunit;

namespace Desktop.Tests.CoreServices;

/// <summary>
/// A container is sniffed and its structure walked to prove its length; unknown, cut and
/// trailing bytes are told apart; a wxgf hands on its HEVC key frame (decoding it through libde265
/// stops at hidden text: the library's export names).
/// </summary>
public sealed class MediaInspectionTests
{
    [Fact]
    public void PngIsProvenToItsExactLength()
    {
        byte[] png = BuildPng();
        byte[] withTrailer = [.. png, 1, 2, 3, 4];

        MediaInspectionResult result = MediaContainerInspector.Inspect(withTrailer);

        Assert.Equal(MediaInspectionStatus.Success, result.Status);
        Assert.Equal(MediaContainerFormat.Png, result.Format);
        Assert.Equal(png.Length, result.ExactLength);
        Assert.Equal(".png", MediaContainerInspector.DetectExtension(png));
    }

    [Fact]
    public void LosslessJpegIsProvenToItsExactLength()
    {
        // SOF3 (lossless) 1x1, one Huffman table, a scan with predictor 1 (Ss 1, Se 0), one data byte.
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xC3, 0, 11, 8, 0, 1, 0, 1, 1, 1, 0x11, 0,
            0xFF, 0xC4, 0, 20, 0, 1, .. new byte[15], 0,
            0xFF, 0xDA, 0, 8, 1, 1, 0, 1, 0, 0, 0, 0xFF, 0xD9];

        MediaInspectionResult result = MediaContainerInspector.Inspect(jpeg);

        Assert.Equal(MediaInspectionStatus.Success, result.Status);
        Assert.Equal(jpeg.Length, result.ExactLength);
    }

    [Fact]
    public void UnknownAndTruncatedDataAreNotAccepted()
    {
        MediaInspectionResult unknown = MediaContainerInspector.Inspect(Encoding.ASCII.GetBytes("not an image at all"));
        Assert.Equal(MediaInspectionStatus.NotFound, unknown.Status);
        Assert.Equal(MediaInspectionIssueCode.UnknownSignature, unknown.IssueCode);

        byte[] png = BuildPng();
        MediaInspectionResult cut = MediaContainerInspector.Inspect(png.AsSpan(0, png.Length - 10));
        Assert.NotEqual(MediaInspectionStatus.Success, cut.Status);
        Assert.Equal(MediaContainerFormat.Png, cut.Format);
    }

    [Fact]
    public void Cr3IsProvenThroughItsMovieAndMediaDataBoxes()
    {
        byte[] cr3 = [0, 0, 0, 20, .. "ftypcrx "u8, 0, 0, 0, 1, .. "crx "u8,
            0, 0, 0, 8, .. "moov"u8, 0, 0, 0, 12, .. "mdat"u8, 1, 2, 3, 4];

        MediaInspectionResult result = MediaContainerInspector.Inspect(cr3);

        Assert.Equal(MediaInspectionStatus.Success, result.Status);
        Assert.Equal(MediaContainerFormat.Cr3, result.Format);
        Assert.Equal(cr3.Length, result.ExactLength);
    }

    [Fact]
    public void XorKeysFindTheHiddenSignature()
    {
        byte[] png = BuildPng();
        byte[] masked = png.Take(12).Select(value => (byte)(value ^ 0x5A)).ToArray();

        var keys = MediaContainerInspector.FindXorKeys(masked);

        Assert.Contains(keys, entry => entry.StreamIndex == 0x5A && entry.Format == MediaContainerFormat.Png);
    }

    [Fact]
    public void WxgfHandsOnItsFirstHevcKeyFrameAndRefusesABlockWithoutParameterSets()
    {
        byte[] keyFrame = [0, 0, 0, 1, 0x40, 0x01, 0x0C, 0, 0, 0, 1, 0x42, 0x01, 0x01, 0, 0, 0, 1, 0x44, 0x01, 0xC1, 0, 0, 0, 1, 0x26, 0x01, 0xAF, 0x55];
        byte[] Wxgf(byte[] block) => [.. "wxgf"u8, 11, 0, 0, 0, 64, 0, 48, 0, 0, 0, (byte)block.Length, .. block];

        WxgfPreviewFrame? frame = WxgfFrameExtractor.TryExtractFirstFrame(Wxgf(keyFrame));

        Assert.NotNull(frame);
        Assert.Equal((64, 48), (frame.Width, frame.Height));
        Assert.Equal(keyFrame, frame.HevcAnnexB);
        Assert.Null(WxgfFrameExtractor.TryExtractFirstFrame(Wxgf(keyFrame[7..])));
    }

    private static byte[] BuildPng()
    {
        var output = new MemoryStream();
        output.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        byte[] header = new byte[13];
        BinaryPrimitives.WriteUInt32BigEndian(header, 2);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(4), 2);
        header[8] = 8;
        header[9] = 2;
        WriteChunk(output, "IHDR", header);
        var pixels = new MemoryStream();
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, leaveOpen: true))
        {
            zlib.Write(new byte[2 * (1 + 2 * 3)]);
        }
        WriteChunk(output, "IDAT", pixels.ToArray());
        WriteChunk(output, "IEND", []);
        return output.ToArray();
    }

    private static void WriteChunk(Stream output, string type, byte[] data)
    {
        byte[] length = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(length, (uint)data.Length);
        output.Write(length);
        byte[] typed = [.. Encoding.ASCII.GetBytes(type), .. data];
        output.Write(typed);
        uint crc = 0xFFFFFFFF;
        foreach (byte value in typed)
        {
            crc ^= value;
            for (int bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
        }
        byte[] crcBytes = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(crcBytes, ~crc);
        output.Write(crcBytes);
    }
}

using System.Runtime.InteropServices;
using WeChatDecrypt.Recovery.Core.Media;
using Xunit;

namespace Desktop.Tests.CoreServices;

/// <summary>
/// HEIC previews: a small red HEIC is encoded here with Debian's libheif, then decoded by
/// the program's own in-process decoder loaded from that same library, and handed back as BGRA.
/// </summary>
public sealed class HeicDecodeTests
{
    private const string Library = "/usr/lib/x86_64-linux-gnu/libheif.so.1.15.1";

    [StructLayout(LayoutKind.Sequential)]
    private struct HeifError { public int Code; public int Subcode; public IntPtr Message; }

    [DllImport(Library)] private static extern IntPtr heif_context_alloc();
    [DllImport(Library)] private static extern HeifError heif_context_get_encoder_for_format(IntPtr context, int format, out IntPtr encoder);
    [DllImport(Library)] private static extern HeifError heif_image_create(int width, int height, int colorspace, int chroma, out IntPtr image);
    [DllImport(Library)] private static extern HeifError heif_image_add_plane(IntPtr image, int channel, int width, int height, int bitDepth);
    [DllImport(Library)] private static extern IntPtr heif_image_get_plane(IntPtr image, int channel, out int stride);
    [DllImport(Library)] private static extern HeifError heif_context_encode_image(IntPtr context, IntPtr image, IntPtr encoder, IntPtr options, out IntPtr handle);
    [DllImport(Library)] private static extern HeifError heif_context_write_to_file(IntPtr context, string path);

    /// <summary>Encodes a 64×64 image of one RGB colour as HEVC-in-HEIF (format 1, RGB 1, interleaved RGB 10).</summary>
    private static byte[] EncodeHeic(byte red, byte green, byte blue)
    {
        var context = heif_context_alloc();
        Assert.Equal(0, heif_context_get_encoder_for_format(context, 1, out var encoder).Code);
        Assert.Equal(0, heif_image_create(64, 64, 1, 10, out var image).Code);
        Assert.Equal(0, heif_image_add_plane(image, 10, 64, 64, 8).Code);
        var plane = heif_image_get_plane(image, 10, out var stride);
        var row = Enumerable.Range(0, 64).SelectMany(_ => new[] { red, green, blue }).ToArray();
        for (var y = 0; y < 64; y++) Marshal.Copy(row, 0, plane + y * stride, row.Length);
        Assert.Equal(0, heif_context_encode_image(context, image, encoder, IntPtr.Zero, out _).Code);
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".heic");
        Assert.Equal(0, heif_context_write_to_file(context, path).Code);
        try { return File.ReadAllBytes(path); } finally { File.Delete(path); }
    }

    [Fact]
    public void HeicIsDecodedToBgraThroughTheSystemLibraryAndGarbageIsRefused()
    {
        if (!File.Exists(Library))
        {
            return;
        }

        var decoder = new LibHeifNativeDecoder(Library);

        var frame = decoder.TryDecode(EncodeHeic(230, 20, 20));

        Assert.True(decoder.IsAvailable);
        Assert.NotNull(frame);
        Assert.Equal((64, 64), (frame.Width, frame.Height));
        Assert.InRange(frame.Bgra32[2], 200, 255);
        Assert.InRange(frame.Bgra32[0], 0, 60);
        Assert.Equal(255, frame.Bgra32[3]);
        Assert.Null(decoder.TryDecode("not an image"u8));
    }
}

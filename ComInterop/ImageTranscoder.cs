using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace ComInterop;

/// <summary>
/// Image conversion through the Windows Imaging Component (WIC), which only Windows provides.
/// </summary>
internal static class ImageTranscoder
{
    internal static bool IsWicSupported() => OperatingSystem.IsWindows();

    /// <summary>
    /// A RIFF container whose form type is WEBP.
    /// </summary>
    internal static bool IsWebpSignature(ReadOnlySpan<byte> data) =>
        data.Length >= 12
        && data[0] == (byte)'R' && data[1] == (byte)'I' && data[2] == (byte)'F' && data[3] == (byte)'F'
        && data[8] == (byte)'W' && data[9] == (byte)'E' && data[10] == (byte)'B' && data[11] == (byte)'P';

    /// <summary>
    /// Decodes the first frame with WIC and encodes it as PNG; null when WIC is absent or cannot
    /// decode the image.
    /// </summary>
    internal static byte[]? ConvertToPng(byte[] data)
    {
        if (!IsWicSupported())
        {
            return null;
        }
        try
        {
            using var input = new MemoryStream(data, writable: false);
            BitmapDecoder decoder = BitmapDecoder.Create(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(decoder.Frames[0]));
            using var output = new MemoryStream();
            encoder.Save(output);
            return output.ToArray();
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or IOException or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }
}

/*
 * Takes a container's bytes to a BGRA frame of the size the container declares. It checks that a
 * decoder exists and is available, extracts the first frame's declared size and HEVC stream, and
 * decodes it. It then crops a result that is one pixel larger back to the declared size. Each
 * failure becomes null instead of an exception, except cancellation, out-of-memory and stack
 * exhaustion. The extracted stream and any rejected pixel buffer are zeroed.
 */
using System.Security.Cryptography;

namespace WeChatDecrypt.Recovery.Core.Media;

public static class WxgfInProcessPipeline
{
    public static DecodedRawFrame? TryDecodeFirstFrame(
        ReadOnlySpan<byte> source,
        IInProcessHevcDecoder? decoder,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (decoder is null)
        {
            return null;
        }

        try
        {
            // Reading IsAvailable can load the native library and may throw; such failures count
            // as unavailable.
            if (!decoder.IsAvailable)
            {
                return null;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException and not InsufficientExecutionStackException)
        {
            return null;
        }

        WxgfPreviewFrame? preview = WxgfFrameExtractor.TryExtractFirstFrame(source, cancellationToken);
        if (preview is null)
        {
            return null;
        }

        // The extracted stream is wiped in the finally block whether decoding returns a frame,
        // returns null or throws.
        byte[]? stream = preview.HevcAnnexB;
        try
        {
            DecodedRawFrame? frame = decoder.TryDecodeFirstFrame(stream, preview.Width, preview.Height, cancellationToken);
            return frame is null ? null : CropToSize(frame, preview.Width, preview.Height);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException and not InsufficientExecutionStackException)
        {
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(stream);
        }
    }

    /// <summary>
    /// Takes ownership of the frame's pixel buffer: it is returned as-is when the sizes already
    /// match, zeroed when rejected, and zeroed after copying when cropped.
    /// </summary>
    internal static DecodedRawFrame? CropToSize(DecodedRawFrame frame, int expectedWidth, int expectedHeight)
    {
        if (frame is null)
        {
            return null;
        }

        byte[]? pixels = frame.Bgra32;
        if (expectedWidth <= 0 ||
            expectedHeight <= 0 ||
            (long)expectedWidth * expectedHeight > 4L * 1024L * 1024L ||
            frame.Width < expectedWidth ||
            frame.Height < expectedHeight ||
            frame.Width > expectedWidth + 1 ||
            frame.Height > expectedHeight + 1 ||
            pixels is null)
        {
            if (pixels is not null)
            {
                CryptographicOperations.ZeroMemory(pixels);
            }

            return null;
        }

        // The buffer must hold Height rows of Width * 4 bytes; for example, a 101x76 frame needs
        // 30704 bytes.
        long frameStride = (long)frame.Width * 4;
        if (frameStride <= 0 ||
            pixels.Length < (frame.Height - 1) * frameStride + frameStride ||
            (long)frame.Width * frame.Height > 4L * 1024L * 1024L)
        {
            CryptographicOperations.ZeroMemory(pixels);
            return null;
        }

        if (frame.Width == expectedWidth && frame.Height == expectedHeight)
        {
            return frame;
        }

        int expectedStride = expectedWidth * 4;
        byte[] normalized = new byte[expectedStride * expectedHeight];
        // Each row copies only its first expectedStride bytes, dropping the extra column, and rows
        // past expectedHeight are never read; for 101x76 to 100x75 that is 75 rows, read at a
        // 404-byte stride and written at a 400-byte stride.
        for (int row = 0; row < expectedHeight; row++)
        {
            Buffer.BlockCopy(pixels, (int)(row * frameStride), normalized, row * expectedStride, expectedStride);
        }

        CryptographicOperations.ZeroMemory(pixels);
        return new DecodedRawFrame(expectedWidth, expectedHeight, normalized);
    }
}

/*
 * Turns a wxgf payload into a PNG preview. It tries an in-process HEVC decoder first and falls
 * back to an external decoder process when that yields nothing. The fallback extracts the first
 * frame's Annex B stream, pipes it to the resolved executable and reads PNG bytes from its stdout.
 * Both paths end in NormalizePng, which validates the PNG and re-encodes it at the frame's
 * declared size. Intermediate pixel and bitstream buffers are zeroed once they are no longer
 * needed.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WeChatDecrypt.Recovery.Core.Media;
using Records;

namespace Records;

internal static class WxgfPreviewConverter
{
    /// <summary>
    /// Cap on bytes accepted from the external decoder's stdout; ReadAllAsync throws IOException
    /// once buffered output would exceed it.
    /// </summary>
    private const int MaxDecoderOutputBytes = 16842752;

    /// <summary>
    /// Built on first use and then shared by every call that passes no decoder; Lazy's default
    /// thread-safe mode runs the factory at most once.
    /// </summary>
    private static readonly Lazy<IInProcessHevcDecoder> DefaultDecoder = new(CreateDefaultDecoder);

    internal static Task<byte[]?> ConvertWxgfToPng(byte[] data, string toolHint, CancellationToken cancellationToken = default)
    {
        return ConvertWxgfToPng(data, toolHint, DefaultDecoder.Value, cancellationToken);
    }

    /// <summary>
    /// Returns null on null data, an unresolved tool path, a missing frame or a handled decoder
    /// failure, while caller cancellation is rethrown. A null decoder skips straight to the
    /// external fallback.
    /// </summary>
    internal static async Task<byte[]?> ConvertWxgfToPng(byte[] data, string toolHint, IInProcessHevcDecoder? inProcessDecoder, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (data == null)
        {
            return null;
        }

        byte[]? array = TryDecodeInProcess(data, inProcessDecoder, cancellationToken);
        if (array != null)
        {
            return array;
        }

        string? text = PathResolver.ResolveRootPath(toolHint);
        if (text == null)
        {
            return null;
        }

        // Only the first frame is extracted; its Width and Height become the exact target size
        // that NormalizePng enforces.
        WxgfPreviewFrame wxgfPreviewFrame = WxgfFrameExtractor.TryExtractFirstFrame(data, cancellationToken);
        if (wxgfPreviewFrame == null)
        {
            return null;
        }

        byte[]? array2 = null;
        try
        {
            array2 = await RunExternalDecoderAsync(wxgfPreviewFrame.HevcAnnexB, text, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            cancellationToken.ThrowIfCancellationRequested();
            // NormalizePng returns a fresh array, so the raw stdout buffer can be zeroed in
            // finally without touching the result.
            return (array2 == null) ? null : NormalizePng(array2, wxgfPreviewFrame.Width, wxgfPreviewFrame.Height);
        }
        catch (OperationCanceledException)
        {
            // Rethrown ahead of the filtered catch so cancellation never turns into a null result.
            throw;
        }
        catch (Exception ex) when (ex is IOException || ex is Win32Exception || ex is ArgumentException || ex is InvalidOperationException || ex is NotSupportedException)
        {
            return null;
        }
        finally
        {
            // The extracted bitstream is wiped whether decoding succeeded, failed or was
            // cancelled.
            CryptographicOperations.ZeroMemory(wxgfPreviewFrame.HevcAnnexB);
            if (array2 != null)
            {
                CryptographicOperations.ZeroMemory(array2);
            }
        }
    }

    private static IInProcessHevcDecoder? CreateDefaultDecoder()
    {
        // Stays null when the data directory can't be found, and the decoder is then built without
        // it instead of the Lazy failing.
        string? text = null;
        try
        {
            text = DataPaths.GetDataDirectory();
        }
        catch (Exception ex) when (ex is InvalidOperationException || ex is IOException || ex is UnauthorizedAccessException)
        {
        }

        return new LibDe265HevcDecoder(null, AppContext.BaseDirectory, text);
    }

    private static byte[]? TryDecodeInProcess(byte[] source, IInProcessHevcDecoder? decoder, CancellationToken cancellationToken)
    {
        if (decoder == null)
        {
            return null;
        }

        DecodedRawFrame decodedRawFrame = WxgfInProcessPipeline.TryDecodeFirstFrame(source, decoder, cancellationToken);
        if (decodedRawFrame == null)
        {
            return null;
        }

        byte[] bgra32 = decodedRawFrame.Bgra32;
        try
        {
            // Stride is Width * 4 because Bgra32 uses four bytes per pixel, e.g. 2560 bytes per
            // row for a 640-wide frame.
            BitmapSource bitmapSource = BitmapSource.Create(decodedRawFrame.Width, decodedRawFrame.Height, 96.0, 96.0, PixelFormats.Bgra32, null, bgra32, decodedRawFrame.Width * 4);
            bitmapSource.Freeze();
            PngBitmapEncoder pngBitmapEncoder = new();
            pngBitmapEncoder.Frames.Add(BitmapFrame.Create(bitmapSource));
            using MemoryStream memoryStream = new();
            pngBitmapEncoder.Save(memoryStream);
            // The locally encoded PNG still goes through NormalizePng, so both paths return output
            // checked the same way.
            return NormalizePng(memoryStream.ToArray(), decodedRawFrame.Width, decodedRawFrame.Height);
        }
        catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is NotSupportedException || ex is IOException)
        {
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bgra32);
        }
    }

    /// <summary>
    /// Runs the external decoder with all three standard streams redirected and services them
    /// concurrently with the exit wait. Stdout is returned only on exit code 0 with non-empty
    /// output; the timeout gives null, while caller cancellation and unhandled stream errors
    /// propagate.
    /// </summary>
    private static async Task<byte[]?> RunExternalDecoderAsync(byte[] hevcAnnexB, string executablePath, CancellationToken cancellationToken)
    {
        ProcessStartInfo startInfo = new(executablePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // The arguments come from UiStrings accessors in this fixed order, and ArgumentList passes
        // each one separately without manual quoting.
        foreach (string argument in new[] { Localization.UiStrings.BQH(), Localization.UiStrings.BQh(), Localization.UiStrings.lO(), Localization.UiStrings.BQI(), Localization.UiStrings.BQi(), Localization.UiStrings.BQJ(), Localization.UiStrings.o(), Localization.UiStrings.BQj(), Localization.UiStrings.BQK(), Localization.UiStrings.BQk(), Localization.UiStrings.BQL(), Localization.UiStrings.BQl(), Localization.UiStrings.BQM(), Localization.UiStrings.BQm(), Localization.UiStrings.o(), Localization.UiStrings.BQN(), Localization.UiStrings.BQn(), Localization.UiStrings.BQO(), Localization.UiStrings.dE(), Localization.UiStrings.BQk(), Localization.UiStrings.BQo(), Localization.UiStrings.BQP() })
        {
            startInfo.ArgumentList.Add(argument);
        }

        using Process process = new()
        {
            StartInfo = startInfo
        };
        using CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Adds a 30 second limit on top of the caller's token; the pipe tasks and the exit wait
        // all observe it.
        linkedCts.CancelAfter(TimeSpan.FromSeconds(30.0));
        if (!process.Start())
        {
            return null;
        }

        // Writing, reading and draining start together. If stdin were written first, the child
        // could block on a full stdout or stderr pipe while this side blocked on the write.
        Task writeTask = WriteAndCloseAsync(process.StandardInput.BaseStream, hevcAnnexB, linkedCts.Token);
        Task<byte[]> readTask = ReadAllAsync(process.StandardOutput.BaseStream, linkedCts.Token);
        Task drainTask = DrainAsync(process.StandardError.BaseStream, linkedCts.Token);
        Task exitTask = process.WaitForExitAsync(linkedCts.Token);
        List<Task> pending = new() { writeTask, readTask, drainTask, exitTask };
        bool handedOff = false;
        try
        {
            try
            {
                while (pending.Count > 0)
                {
                    // Each pass awaits whichever task finishes next and rethrows its fault at
                    // once, so one failing stream ends the loop without waiting for the others.
                    Task completed = await Task.WhenAny(pending).WaitAsync(linkedCts.Token).ConfigureAwait(continueOnCapturedContext: false);
                    await completed.ConfigureAwait(continueOnCapturedContext: false);
                    pending.Remove(completed);
                }

                cancellationToken.ThrowIfCancellationRequested();
                // A clean exit with empty stdout counts as a failure, the same as a nonzero exit
                // code.
                if (process.ExitCode != 0 || readTask.Result.Length == 0)
                {
                    return null;
                }

                // Marks the buffer as owned by the caller so the finally block leaves it intact.
                handedOff = true;
                return readTask.Result;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Reached when the 30 second timeout fires but the caller's token is not
                // cancelled, so the timeout is reported as no result.
                return null;
            }
        }
        finally
        {
            linkedCts.Cancel();
            if (!process.HasExited)
            {
                try
                {
                    // Kills the whole process tree; InvalidOperationException is ignored because
                    // the process may exit between the HasExited check and this call.
                    process.Kill(entireProcessTree: true);
                }
                catch (InvalidOperationException)
                {
                }

                // Waits with no token so cleanup finishes even when the caller's token is already
                // cancelled.
                await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
            }

            try
            {
                // Observes every task so none is left with an unobserved exception; the errors
                // expected from a cancelled or killed pipeline are swallowed.
                await Task.WhenAll(writeTask, readTask, drainTask, exitTask).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception ex) when (ex is OperationCanceledException || ex is IOException || ex is InvalidOperationException)
            {
            }

            // Output that was read but not returned, e.g. after a nonzero exit code, is wiped
            // here.
            if (!handedOff && readTask.IsCompletedSuccessfully)
            {
                CryptographicOperations.ZeroMemory(readTask.Result);
            }
        }
    }

    private static async Task WriteAndCloseAsync(Stream stream, byte[] data, CancellationToken cancellationToken)
    {
        try
        {
            await stream.WriteAsync(data, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
        finally
        {
            // Disposing closes the child's stdin, which signals end of input; otherwise the
            // decoder could keep waiting for data until the timeout.
            await stream.DisposeAsync().ConfigureAwait(continueOnCapturedContext: false);
        }
    }

    private static async Task<byte[]> ReadAllAsync(Stream source, CancellationToken cancellationToken)
    {
        using MemoryStream memoryStream = new();
        byte[] array = new byte[32768];
        try
        {
            int num;
            while ((num = await source.ReadAsync(array, cancellationToken).ConfigureAwait(continueOnCapturedContext: false)) != 0)
            {
                // The check runs before the write, so the buffer never grows past the cap. For
                // example, with 16842000 bytes already buffered, a 1000-byte read throws.
                if (memoryStream.Length + num > MaxDecoderOutputBytes)
                {
                    throw new IOException(Localization.UiStrings.BQp());
                }

                memoryStream.Write(array, 0, num);
            }

            return memoryStream.ToArray();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(array);
            // GetBuffer exposes the whole internal array, including spare capacity. This finally
            // runs before the using disposes the stream, so every buffered byte is wiped while the
            // returned ToArray copy survives.
            CryptographicOperations.ZeroMemory(memoryStream.GetBuffer());
        }
    }

    /// <summary>
    /// Discards stderr so the child never stalls on a full error pipe.
    /// </summary>
    private static async Task DrainAsync(Stream source, CancellationToken cancellationToken)
    {
        byte[] array = new byte[4096];
        try
        {
            while (await source.ReadAsync(array, cancellationToken).ConfigureAwait(continueOnCapturedContext: false) != 0)
            {
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(array);
        }
    }

    /// <summary>
    /// Accepts a single-frame PNG that is at most one pixel larger than width by height, then
    /// re-encodes it as Bgra32 cropped to exactly that size. Any failed check returns null.
    /// </summary>
    private static byte[]? NormalizePng(byte[] png, int width, int height)
    {
        MediaInspectionResult mediaInspectionResult = MediaContainerInspector.Inspect(png);
        // ExactLength must equal the array length, so trailing bytes after the image are rejected,
        // as is any payload not classified as PngOrWebP.
        if (mediaInspectionResult.Status != MediaInspectionStatus.Success || mediaInspectionResult.Format != MediaContainerFormat.PngOrWebP || mediaInspectionResult.ExactLength != png.Length)
        {
            return null;
        }

        using MemoryStream stream = new(png, writable: false);
        BitmapDecoder decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count != 1)
        {
            return null;
        }

        BitmapFrame bitmapFrame = decoder.Frames[0];
        // One extra column and row are allowed, e.g. 101x100 for an expected 100x100. The
        // pixel-count cap multiplies in long so large dimensions can't overflow.
        if (bitmapFrame.PixelWidth < width || bitmapFrame.PixelWidth > width + 1 || bitmapFrame.PixelHeight < height || bitmapFrame.PixelHeight > height + 1 || bitmapFrame.PixelWidth * (long)bitmapFrame.PixelHeight > 4194304)
        {
            return null;
        }

        FormatConvertedBitmap formatConvertedBitmap = new(bitmapFrame, PixelFormats.Bgra32, null, 0.0);
        // Checked arithmetic makes an oversized stride or buffer throw OverflowException instead
        // of wrapping.
        int num = checked(bitmapFrame.PixelWidth * 4);
        byte[] array = new byte[checked(num * bitmapFrame.PixelHeight)];
        try
        {
            formatConvertedBitmap.CopyPixels(array, num, 0);
            // The requested size combined with the source stride crops the extra column and row.
            // For a 101x100 frame the stride is 404, and each of the first 100 rows contributes
            // only its first 400 bytes.
            BitmapSource bitmapSource = BitmapSource.Create(width, height, 96.0, 96.0, PixelFormats.Bgra32, null, array, num);
            bitmapSource.Freeze();
            PngBitmapEncoder pngBitmapEncoder = new();
            pngBitmapEncoder.Frames.Add(BitmapFrame.Create(bitmapSource));
            using MemoryStream memoryStream = new();
            pngBitmapEncoder.Save(memoryStream);
            return memoryStream.ToArray();
        }
        finally
        {
            // The converted pixel copy is cleared whether or not encoding succeeds.
            CryptographicOperations.ZeroMemory(array);
        }
    }
}

using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;

namespace
#nullable enable
AdbBackup;

internal static class AudioConverter
{
    public static bool IsValidWav(string path)
    {
        try
        {
            using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            using WaveFileReader waveFileReader = new WaveFileReader(stream);
            WaveFormat warpFormat = waveFileReader.WaveFormat;
            // 67108864 bytes is a 64 MiB cap on audio data. BlockAlign 2 and 16000 bytes/s follow
            // from 8000 Hz × 1 channel × 2 bytes. A file that is unreadable, locked or not a WAV
            // returns false instead of throwing.
            return warpFormat.Encoding == WaveFormatEncoding.Pcm && warpFormat.SampleRate == 8000 && warpFormat.Channels == 1 && warpFormat.BitsPerSample == 16 && warpFormat.BlockAlign == 2 && warpFormat.AverageBytesPerSecond == 16000 && waveFileReader.Length > 0 && waveFileReader.Length <= 67108864;
        }
        catch
        {
            return false;
        }
    }

    public static Task ConvertToWavAsync(string sourcePath, string targetPath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The token is not passed to Task.Run, so the task always starts. A cancel after this
        // point is seen only inside ConvertToWav and ends the task as an
        // OperationCanceledException.
        return Task.Run(delegate
        {
            AudioConverter.ConvertToWav(sourcePath, targetPath, cancellationToken);
        }, CancellationToken.None);
    }

    public static bool IsRetryableMediaError(Exception exception)
    {
        if (exception is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException or PlatformNotSupportedException)
        {
            return true;
        }
        if (exception is COMException ex)
        {
            return ex.HResult switch
            {
                -2147024770 or -2147024769 or -1072868846 or -1072875856 or -2147221164 => true,
                _ => false,
            };
        }
        return false;
    }

    private static void ConvertToWav(string sourcePath, string targetPath, CancellationToken cancellationToken)
    {
        byte[] buffer = new byte[81920];
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            using MediaFoundationReader waveStream = new MediaFoundationReader(sourcePath);
            WaveFormat waveFormat = waveStream.WaveFormat;
            // Nothing is resampled. The source must already decode to 8 kHz mono 16-bit PCM, or it
            // is rejected.
            if (waveFormat.Encoding != WaveFormatEncoding.Pcm || waveFormat.SampleRate != 8000 || waveFormat.Channels != 1 || waveFormat.BitsPerSample != 16)
            {
                throw new InvalidDataException(global::Localization.UiStrings.DQ());
            }
            using WaveFileWriter destination = new WaveFileWriter(targetPath, waveFormat);
            long num = 0L;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int num2 = waveStream.Read(buffer, 0, buffer.Length);
                if (num2 == 0)
                {
                    break;
                }
                long count = num + num2;
                num = count;
                // The running total is checked before writing, so the target never gets more than
                // 64 MiB, the same cap IsValidWav applies.
                if (count > 67108864)
                {
                    throw new InvalidDataException(global::Localization.UiStrings.Dq());
                }
                destination.Write(buffer, 0, num2);
            }
            cancellationToken.ThrowIfCancellationRequested();
            // Empty output is rejected, in line with IsValidWav requiring a length above zero.
            if (num == 0)
            {
                throw new InvalidDataException(global::Localization.UiStrings.DR());
            }
        }
        finally
        {
            // This runs on every exit, including cancel and errors, so no audio bytes stay in the
            // buffer.
            CryptographicOperations.ZeroMemory(buffer);
        }
    }
}

/*
 * Reads files under a size cap, copies byte ranges between streams, deletes temporary outputs
 * without failing on cleanup errors, and searches byte arrays for little-endian values. Reads loop
 * until the requested count is filled and check cancellation before each read. Searches return
 * absolute indices or -1, so callers can resume from any offset.
 */
using System.Buffers.Binary;
using System.Text;

namespace Carving;

internal static class FileHelper
{
    /// <summary>
    /// One GiB, which keeps a whole input within an int-indexed byte array.
    /// </summary>
    internal const long MaxFileSize = 1024L * 1024L * 1024L;

    internal static FileStream OpenRead(string path)
    {
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
    }

    /// <summary>
    /// Rejects an over-limit input by its reported length before allocating anything. If a larger
    /// limit is passed, the checked cast throws rather than wrapping.
    /// </summary>
    internal static byte[] ReadAllBytesLimited(string path, long maximumBytes, CancellationToken cancellationToken)
    {
        using var stream = OpenRead(path);
        var length = stream.Length;
        if (length < 0)
        {
            throw new InvalidDataException(Resources.Messages.InputFileIsNegativeSizedNotAReal);
        }

        if (length > maximumBytes)
        {
            throw new SizeLimitException(length, maximumBytes);
        }

        var bytes = new byte[checked((int)length)];
        ReadExactly(stream, bytes, cancellationToken);
        return bytes;
    }

    internal static void ReadExactly(Stream stream, Span<byte> bytes, CancellationToken cancellationToken)
    {
        var offset = 0;
        // Stream.Read may return fewer bytes than asked, so offset advances by each count, and a
        // zero read means the stream ended early.
        while (offset < bytes.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var read = stream.Read(bytes.Slice(offset));
            if (read <= 0)
            {
                throw new EndOfStreamException(Resources.Messages.OuputFileEndedBeforeRepairWasComPl);
            }

            offset += read;
        }
    }

    /// <summary>
    /// Seeks to an absolute offset and copies exactly length bytes; e.g. with a 65,536-byte buffer
    /// and length 100,000 it requests 65,536 and then 34,464.
    /// </summary>
    internal static void CopySegment(Stream stream, long offset, long length, Stream destination, byte[] buffer, CancellationToken cancellationToken)
    {
        stream.Seek(offset, SeekOrigin.Begin);
        var remaining = length;
        while (remaining > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var request = (int)Math.Min(buffer.Length, remaining);
            var read = stream.Read(buffer, 0, request);
            if (read <= 0)
            {
                throw new EndOfStreamException(Resources.Messages.OuputFileEndedBeforeRepairWasComPl);
            }

            destination.Write(buffer, 0, read);
            remaining -= read;
        }
    }

    internal static void DeleteIfExists(string? path)
    {
        // Null or empty means no path was set, so there is nothing to delete.
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
            // The original output remains in place; temp cleanup failure is not actionable.
        }
        catch (UnauthorizedAccessException)
        {
            // The original output remains in place; temp cleanup failure is not actionable.
        }
    }

    internal static ushort ReadUInt16(ReadOnlySpan<byte> bytes)
    {
        return BinaryPrimitives.ReadUInt16LittleEndian(bytes);
    }

    internal static uint ReadUInt32(ReadOnlySpan<byte> bytes)
    {
        return BinaryPrimitives.ReadUInt32LittleEndian(bytes);
    }

    internal static int IndexOfAscii(byte[] data, string text, int offset)
    {
        var needle = Encoding.ASCII.GetBytes(text);
        var index = data.AsSpan(offset).IndexOf(needle);
        return index < 0 ? -1 : offset + index;
    }

    internal static int IndexOf(byte[] data, ReadOnlySpan<byte> needle, int offset)
    {
        // An offset at or past the end yields -1 instead of an exception.
        if (offset < 0 || offset >= data.Length)
        {
            return -1;
        }

        var index = data.AsSpan(offset).IndexOf(needle);
        return index < 0 ? -1 : offset + index;
    }

    internal static int IndexOfUInt32(byte[] data, uint value, int offset)
    {
        // The value is written little-endian so it matches the bytes as stored; e.g. 0x11223344 is
        // searched as 44 33 22 11.
        Span<byte> needle = stackalloc byte[sizeof(uint)];
        BinaryPrimitives.WriteUInt32LittleEndian(needle, value);
        return IndexOf(data, needle, offset);
    }
}

/*
 * Classifies a stream by its leading marker and checks that the lengths in a frame header fit
 * within the container. DetectStreamKind maps the first marker to OkAlternate, the second to
 * Failed and anything else to Ok. TryValidateHeader builds on that result: it rejects Ok outright
 * and requires the longer header when the result is Failed.
 */
using System.Buffers.Binary;

namespace App.NtfsStreams;

internal static class StreamHeaderReader
{
    internal const int ExtendedHeaderLength = 31;

    private static readonly byte[] V1Magic = { 0x07, 0x08, (byte)'V', (byte)'1', 0x08, 0x07 };
    private static readonly byte[] V2Magic = { 0x07, 0x08, (byte)'V', (byte)'2', 0x08, 0x07 };

    internal static Ext4Outcome DetectStreamKind(ReadOnlySpan<byte> fileHeader)
    {
        if (fileHeader.StartsWith(V1Magic))
        {
            return Ext4Outcome.OkAlternate;
        }

        return fileHeader.StartsWith(V2Magic)
            ? Ext4Outcome.Failed
            : Ext4Outcome.Ok;
    }

    internal static bool TryValidateHeader(ReadOnlySpan<byte> frameHeader, long containerLength, out Ext4Outcome version)
    {
        version = DetectStreamKind(frameHeader);
        if (version == Ext4Outcome.Ok || containerLength <= 0)
        {
            return false;
        }

        if (frameHeader.Length < 15)
        {
            return false;
        }

        // The Failed kind needs the full extended header, and its byte 14 must be 1.
        if (version == Ext4Outcome.Failed && (frameHeader.Length < ExtendedHeaderLength || frameHeader[14] != 1))
        {
            return false;
        }

        // Both lengths are little-endian 32-bit integers that directly follow the six-byte marker.
        int frameLength = BinaryPrimitives.ReadInt32LittleEndian(frameHeader.Slice(6, 4));
        int dataLength = BinaryPrimitives.ReadInt32LittleEndian(frameHeader.Slice(10, 4));
        if (frameLength <= 0 || dataLength < 0)
        {
            return false;
        }

        // Rounds frameLength down to a multiple of 16 and then adds 16, so 100 and 96 both become
        // 112; with the 15-byte header, that is a 127-byte record.
        long alignedFrameLength = (frameLength & ~15L) + 16;
        long recordLength = checked(15 + alignedFrameLength);
        // The record must fit within both the whole container and the space left after dataLength
        // bytes are set aside.
        long availableDataLength = containerLength - dataLength;
        return recordLength <= containerLength &&
               availableDataLength >= recordLength;
    }
}

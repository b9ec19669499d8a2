/*
 * Gives a quick yes or no on whether a span begins like a known file header, checking only a few
 * leading bytes. It is a pre-filter and gives neither a length nor a format. The bytes at offsets
 * 4 through 7 are checked first, then a switch on the first byte picks one fixed byte pattern per
 * case.
 */
namespace Carving {
using System;

internal static class FileSignatureDetector
{
    internal static bool MatchesSignature(ReadOnlySpan<byte> data)
    {
        // Since at least 4 bytes are guaranteed past this point, cases that only index bytes 0 to
        // 3 need no length guard of their own.
        if (data.Length < 4) return false;
        // Any span with "ftyp" at offsets 4 to 7 is accepted, whatever its first four bytes are.
        if (data.Length >= 8 && data[4] == (byte)'f' && data[5] == (byte)'t' && data[6] == (byte)'y' && data[7] == (byte)'p')
            return true;
        return data[0] switch
        {
            0xFF => data.Length >= 3 && data[1] == 0xD8 && data[2] == 0xFF || (data[1] & 0xE0) == 0xE0,
            0x89 => data.Length >= 4 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G',
            0x00 => data[1] == 0 && data[2] == 1 && data[3] == 0,
            0xD0 => data.Length >= 8 && data[1] == 0xCF && data[2] == 0x11 && data[3] == 0xE0 && data[4] == 0xA1 && data[5] == 0xB1 && data[6] == 0x1A && data[7] == 0xE1,
            0x1F => data.Length >= 3 && data[1] == 0x8B && data[2] == 0x08,
            0xFD => data.Length >= 6 && data[1] == (byte)'7' && data[2] == (byte)'z' && data[3] == (byte)'X' && data[4] == (byte)'Z' && data[5] == 0x00,
            0x1A => data.Length >= 4 && data[1] == 0x45 && data[2] == 0xDF && data[3] == 0xA3,
            0x30 => data.Length >= 4 && data[1] == 0x26 && data[2] == 0xB2 && data[3] == 0x75,
            (byte)'G' => data[1] == (byte)'I' && data[2] == (byte)'F' && data[3] == (byte)'8',
            (byte)'B' => data[1] == (byte)'M' && data.Length >= 6 && IsAtLeast26(data[2], data[3], data[4], data[5]),
            (byte)'I' => data[1] == (byte)'I' && data[2] == 0x2A && data[3] == 0x00 || data[1] == (byte)'D' && data[2] == (byte)'3',
            (byte)'M' => data[1] == (byte)'M' && data[2] == 0x00 && data[3] == 0x2A,
            (byte)'R' when data.Length >= 7 && data[1] == (byte)'I' && data[2] == (byte)'F' && data[3] == (byte)'F' => data.Length >= 12 && (data.Slice(8, 4).SequenceEqual("AVI "u8) || data.Slice(8, 4).SequenceEqual("WAVE"u8) || data.Slice(8, 4).SequenceEqual("WEBP"u8)),
            (byte)'R' when data.Length >= 7 && data[1] == (byte)'a' && data[2] == (byte)'r' && data[3] == (byte)'!' && data[4] == 0x1A && data[5] == 0x07 => true,
            (byte)'%' => data.Length >= 5 && data[1] == (byte)'P' && data[2] == (byte)'D' && data[3] == (byte)'F' && data[4] == (byte)'-',
            (byte)'P' => data[1] == (byte)'K' && data[2] == 0x03 && data[3] == 0x04,
            (byte)'7' => data.Length >= 6 && data[1] == (byte)'z' && data[2] == 0xBC && data[3] == 0xAF && data[4] == (byte)'\'' && data[5] == 0x1C,
            (byte)'S' => data.Length >= 8 && data[1] == (byte)'Q' && data[2] == (byte)'L' && data[3] == (byte)'i' && data[4] == (byte)'t' && data[5] == (byte)'e',
            (byte)'f' => data[1] == (byte)'L' && data[2] == (byte)'a' && data[3] == (byte)'C',
            (byte)'O' => data[1] == (byte)'g' && data[2] == (byte)'g' && data[3] == (byte)'S',
            (byte)'F' => data[1] == (byte)'L' && data[2] == (byte)'V' && data[3] == 0x01,
            (byte)'#' => data.Length >= 5 && data[1] == (byte)'!' && data[2] == (byte)'A' && data[3] == (byte)'M' && data[4] == (byte)'R',
            (byte)'8' => data[1] == (byte)'B' && data[2] == (byte)'P' && data[3] == (byte)'S',
            (byte)'{' => data.Length >= 5 && data[1] == (byte)'\\' && data[2] == (byte)'r' && data[3] == (byte)'t' && data[4] == (byte)'f',
            _ => false,
        };

        // Reads the four bytes as a little-endian unsigned 32-bit value. Bytes 20 00 00 00 give 32
        // and pass, while 10 00 00 00 gives 16 and fail.
        static bool IsAtLeast26(byte b0, byte b1, byte b2, byte b3)
        {
            uint value = (uint)(b0 | (b1 << 8) | (b2 << 16) | (b3 << 24));
            return value >= 26;
        }
    }
}
}

/*
 * Pulls the first plausible message string out of an iOS Messages attributedBody blob, which comes
 * in one of two serializations. ExtractText checks the leading bytes to pick a reader. A binary
 * property list is handled by walking its offset table and returning the first string object that
 * is not an attribute or archiver name. A typed stream is scanned for a fixed three-byte marker
 * followed by a length-prefixed UTF-8 run. Both readers are stateless and share only the read-only
 * decoder and name set.
 */
using System.Collections.Generic;
using System.Text;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Best-effort extraction of displayable text from iOS sms.db attributedBody.
/// </summary>
public static class IosSmsAttributedBodyText
{
    private const string TypedStreamSignature = "streamtyped";

    /// <summary>
    /// Throws on malformed bytes, so TryReadUtf8 can reject marker hits that land on binary data
    /// instead of returning text with replacement characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Strings that are attribute keys or archiver class names rather than message content;
    /// ExtractKeyedArchiveText skips any object whose value is in this set, compared ordinally.
    /// </summary>
    private static readonly HashSet<string> AttributedStringMetadataNames = new(StringComparer.Ordinal)
    {
        "__kIMBaseWritingDirectionAttributeName",
        "__kIMChatIdentifierAttributeName",
        "__kIMMessagePartAttributeName",
        "__kIMInlineMediaHeightAttributeName",
        "__kIMInlineMediaWidthAttributeName",
        "__kIMFileTransferGUIDAttributeName",
        "__kIMDataDetectedAttributeName",
        "__kIMDataDetectorResultAttributeName",
        "__kIMLinkAttributeName",
        "__kIMMentionConfirmedMention",
        "__kIMMentionServiceIdentifierAttributeName",
        "__kIMMessageEffectNameAttributeName",
        "__kIMMessagePartAttributachceName",
        "__kIMOneTimeCodeAttributeName",
        "__kIMThreadDividerAttributeName",
        "NSColor",
        "NSFont",
        "NSParagraphStyle",
        "NSStrikethrough",
        "NSUnderline",
        "$null", "$version", "$archiver", "$top", "$objects", "$class", "$classname", "$classes",
    };

    /// <summary>
    /// Returns null for a null or empty blob, for a blob matching neither signature, and for any
    /// exception thrown while parsing, so callers only ever see a string or null.
    /// </summary>
    public static string? ExtractText(byte[]? blob)
    {
        if (blob is null || blob.Length == 0)
        {
            return null;
        }

        try
        {
            // The keyed-archive check runs first, and a blob that passes it is never tried as a
            // typed stream, even if that reader yields null.
            if (HasKeyedArchiveSignature(blob))
            {
                return ExtractKeyedArchiveText(blob);
            }

            if (HasTypedStreamSignature(blob))
            {
                return ExtractTypedStreamText(blob);
            }
        }
        catch (Exception)
        {
            return null;
        }

        return null;
    }

    private static bool HasKeyedArchiveSignature(byte[] blob)
    {
        // Requires the bplist00 header plus room for the 32-byte trailer, which
        // ExtractKeyedArchiveText reads from the end without further length checks.
        return blob.Length >= 40
            && blob[0] == 'b'
            && blob[1] == 'p'
            && blob[2] == 'l'
            && blob[3] == 'i'
            && blob[4] == 's'
            && blob[5] == 't'
            && blob[6] == '0'
            && blob[7] == '0';
    }

    private static bool HasTypedStreamSignature(byte[] blob)
    {
        if (blob.Length < 2 + TypedStreamSignature.Length)
        {
            return false;
        }

        for (int i = 0; i < TypedStreamSignature.Length; i++)
        {
            if (blob[2 + i] != (byte)TypedStreamSignature[i])
            {
                return false;
            }
        }

        return true;
    }

    private static string? ExtractTypedStreamText(byte[] blob)
    {
        // Each failed candidate resumes one byte past its marker, so overlapping markers are still
        // found.
        int searchFrom = 2 + TypedStreamSignature.Length;

        while (searchFrom + 4 < blob.Length)
        {
            int marker = IndexOfTypedStreamStringMarker(blob, searchFrom);
            if (marker < 0)
            {
                return null;
            }

            int pos = marker + 3;
            long byteLen;
            // A value up to 0x80 is the length itself, 0x81 prefixes a two-byte little-endian
            // length and 0x82 a four-byte one; for example 0x81 0x2C 0x01 gives 300 bytes.
            byte lengthTag = blob[pos];
            if (lengthTag < 0x81)
            {
                byteLen = lengthTag;
                pos++;
            }
            else if (lengthTag == 0x81 && pos + 3 <= blob.Length)
            {
                byteLen = blob[pos + 1] | blob[pos + 2] << 8;
                pos += 3;
            }
            else if (lengthTag == 0x82 && pos + 5 <= blob.Length)
            {
                byteLen = blob[pos + 1]
                    | (long)blob[pos + 2] << 8
                    | (long)blob[pos + 3] << 16
                    | (long)blob[pos + 4] << 24;
                pos += 5;
            }
            else
            {
                searchFrom = marker + 1;
                continue;
            }

            // A zero length or one running past the blob end is skipped, as is a decode that fails
            // or is empty, and the scan moves to the next marker.
            if (byteLen > 0 && byteLen <= blob.Length - pos)
            {
                string? text = TryReadUtf8(blob, pos, (int)byteLen);
                if (!string.IsNullOrEmpty(text))
                {
                    return text;
                }
            }

            searchFrom = marker + 1;
        }

        return null;
    }

    private static string? ExtractKeyedArchiveText(byte[] blob)
    {
        // The binary plist trailer is the last 32 bytes: byte 6 holds the offset-table entry
        // width, bytes 8 to 15 the object count and bytes 24 to 31 the table offset, all
        // big-endian.
        int trailerStart = blob.Length - 32;
        int offsetSize = blob[trailerStart + 6];
        long objectCount = ReadBigEndianInt(
            blob,
            trailerStart + 8,
            length: 8);
        long tableStart = ReadBigEndianInt(
            blob,
            trailerStart + 24,
            length: 8);
        // Rejects trailers that would place the offset table outside the span between the header
        // and the trailer, or that claim more than a million objects.
        if (offsetSize < 1
            || offsetSize > 8
            || objectCount <= 0
            || objectCount > 1_000_000
            || tableStart < 8
            || tableStart + objectCount * offsetSize > trailerStart)
        {
            return null;
        }

        // Objects are visited in offset-table order rather than by following the archive's
        // references, so the first string passing the name and prefix filters wins.
        for (long objectIndex = 0; objectIndex < objectCount; objectIndex++)
        {
            long objectOffset = ReadBigEndianInt(
                blob,
                tableStart + objectIndex * offsetSize,
                offsetSize);
            string? value = TryReadBPlistString(blob, objectOffset);
            if (!string.IsNullOrEmpty(value) &&
                !AttributedStringMetadataNames.Contains(value) &&
                !value.StartsWith("__k", StringComparison.Ordinal) &&
                !value.StartsWith("$_", StringComparison.Ordinal))
            {
                return value;
            }
        }

        return null;
    }

    private static string? TryReadBPlistString(byte[] blob, long offset)
    {
        if (offset < 8 || offset >= blob.Length)
        {
            return null;
        }

        // The high nibble is the object type and the low nibble the length; a low nibble of 0x0f
        // means the length follows as an integer object whose low nibble is log2 of its byte
        // width.
        byte marker = blob[offset];
        int type = marker >> 4;
        long count = marker & 0x0f;
        long pos = offset + 1;
        if (type is not (5 or 6)) // 5 = ASCII string, 6 = UTF-16 string.
        {
            return null;
        }

        if (count == 0x0f)
        {
            if (pos >= blob.Length || blob[pos] >> 4 != 1)
            {
                return null;
            }

            int intByteCount = 1 << (blob[pos] & 0x0f);
            if (intByteCount > 8 || pos + 1 + intByteCount > blob.Length)
            {
                return null;
            }

            count = ReadBigEndianInt(blob, pos + 1, intByteCount);
            pos += 1 + intByteCount;
        }

        // UTF-16 counts are in code units, so a count of 5 spans 10 bytes.
        long byteLength = type == 6 ? count * 2 : count;
        if (count < 0 || byteLength > blob.Length - pos)
        {
            return null;
        }

        if (byteLength > 16 * 1024 * 1024)
        {
            return null;
        }

        if (type == 5)
        {
            return Encoding.ASCII.GetString(blob, (int)pos, (int)byteLength);
        }

        // Plist UTF-16 text is big-endian, so each byte pair is swapped before decoding with the
        // little-endian Encoding.Unicode.
        var bytes = new byte[byteLength];
        for (long i = 0; i < byteLength; i += 2)
        {
            bytes[i] = blob[pos + i + 1];
            bytes[i + 1] = blob[pos + i];
        }

        return Encoding.Unicode.GetString(bytes);
    }

    private static int IndexOfTypedStreamStringMarker(
        byte[] blob,
        int start)
    {
        for (int i = start; i + 2 < blob.Length; i++)
        {
            if (blob[i] == 0x84 && blob[i + 1] == 0x01 && blob[i + 2] == 0x2B)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Reads the bytes most significant first; for example 0x01 0x2C gives 300.
    /// </summary>
    private static long ReadBigEndianInt(byte[] blob, long offset, int length)
    {
        long value = 0;
        for (int i = 0; i < length; i++)
        {
            value = (value << 8) | blob[offset + i];
        }

        return value;
    }

    private static string? TryReadUtf8(byte[] blob, int offset, int length)
    {
        try
        {
            string text = StrictUtf8.GetString(blob, offset, length);
            // Decoded text containing a NUL character is treated as binary data.
            return text.Contains('\0') ? null : text;
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
    }
}

/*
 * Decodes one 3.x PC message row: the talker table summary, and the body decoder that takes the
 * display text from StrContent, or from the LZ4 block in CompressContent when StrContent is empty,
 * and the group sender's wxid from BytesExtra (a protobuf list of typed strings, type 1 being the
 * sender), or else from a "wxid:\n" prefix of the text.
 */
using System.Text;
using K4os.Compression.LZ4;

namespace WeChatDecrypt.Recovery.Core.Services;

public sealed record WeChat3xTalkerTable(string Talker, string TableName, int RowCount);

public readonly record struct WeChat3xDecodedBody(string? Content, string? SenderWxid);

public static class WeChat3xMessageBodyDecoder
{
    private const int MaxDecompressedBytes = 16 * 1024 * 1024;

    public static WeChat3xDecodedBody Decode(string? content, byte[]? bytesExtra, byte[]? compressContent, bool isChatRoom)
    {
        string? text = string.IsNullOrEmpty(content) ? DecompressText(compressContent) : content;
        if (!isChatRoom)
        {
            return new WeChat3xDecodedBody(text, null);
        }

        string? sender = ReadSenderFromExtra(bytesExtra);
        if (sender is null && text is not null)
        {
            int split = text.IndexOf(":\n", StringComparison.Ordinal);
            if (split > 0 && text.IndexOf(' ', 0, split) < 0)
            {
                sender = text[..split];
                text = text[(split + 2)..];
            }
        }

        return new WeChat3xDecodedBody(text, sender);
    }

    private static string? DecompressText(byte[]? compressed)
    {
        if (compressed is null || compressed.Length == 0) return null;
        for (int size = Math.Max(256, compressed.Length * 4); size <= MaxDecompressedBytes; size *= 4)
        {
            var output = new byte[size];
            int decoded = LZ4Codec.Decode(compressed, 0, compressed.Length, output, 0, output.Length);
            if (decoded >= 0)
            {
                return Encoding.UTF8.GetString(output, 0, decoded).TrimEnd('\0');
            }
        }

        return null;
    }

    /// <summary>
    /// Field 3 of the outer message repeats entries of (1: type, 2: value); type 1 holds the
    /// sender. Anything malformed gives null.
    /// </summary>
    private static string? ReadSenderFromExtra(byte[]? extra)
    {
        if (extra is null) return null;
        int position = 0;
        while (position < extra.Length)
        {
            if (!TryReadVarint(extra, ref position, out ulong key)) return null;
            int field = (int)(key >> 3);
            int wire = (int)(key & 7);
            if (wire == 0)
            {
                if (!TryReadVarint(extra, ref position, out _)) return null;
                continue;
            }

            if (wire != 2 || !TryReadVarint(extra, ref position, out ulong length) || length > (ulong)(extra.Length - position)) return null;
            if (field == 3 && ReadTypedString(extra.AsSpan(position, (int)length)) is { } sender)
            {
                return sender;
            }

            position += (int)length;
        }

        return null;
    }

    private static string? ReadTypedString(ReadOnlySpan<byte> entry)
    {
        byte[] bytes = entry.ToArray();
        int position = 0;
        ulong type = 0;
        string? value = null;
        while (position < bytes.Length)
        {
            if (!TryReadVarint(bytes, ref position, out ulong key)) return null;
            if ((key & 7) == 0)
            {
                if (!TryReadVarint(bytes, ref position, out ulong number)) return null;
                if (key >> 3 == 1) type = number;
                continue;
            }

            if ((key & 7) != 2 || !TryReadVarint(bytes, ref position, out ulong length) || length > (ulong)(bytes.Length - position)) return null;
            if (key >> 3 == 2) value = Encoding.UTF8.GetString(bytes, position, (int)length);
            position += (int)length;
        }

        return type == 1 && !string.IsNullOrEmpty(value) ? value : null;
    }

    private static bool TryReadVarint(byte[] data, ref int position, out ulong value)
    {
        value = 0;
        for (int shift = 0; shift < 64 && position < data.Length; shift += 7)
        {
            byte current = data[position++];
            value |= (ulong)(current & 0x7F) << shift;
            if ((current & 0x80) == 0) return true;
        }

        return false;
    }
}

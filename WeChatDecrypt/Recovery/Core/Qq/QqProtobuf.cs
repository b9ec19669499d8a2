/*
 * Splits a protobuf-style byte buffer into a flat list of top-level fields, and writes varints and
 * tags for building such buffers. Parse and TryParseStrict both run TryParseCore. It walks the
 * buffer with a single offset, reading a tag varint and then the payload that the tag's wire type
 * selects. Nested messages are not descended into: a length-delimited field keeps its raw bytes,
 * which can be passed to Parse again.
 */
using System.Text;

namespace WeChatDecrypt.Recovery.Core.Qq;

public static class QqProtobuf
{
    public const int WireVarint = 0;
    public const int WireFixed64 = 1;
    public const int WireLengthDelimited = 2;
    public const int WireFixed32 = 5;

    /// <summary>
    /// Lenient mode stops at the first malformed tag or payload and returns the fields read before
    /// it, so a damaged tail is dropped rather than failing the whole record.
    /// </summary>
    public static List<Field> Parse(ReadOnlySpan<byte> data)
    {
        TryParseCore(data, strict: false, out var fields);
        return fields;
    }

    /// <summary>
    /// Any error empties the list, so strict callers never see a partial result.
    /// </summary>
    public static bool TryParseStrict(ReadOnlySpan<byte> data, out List<Field> fields)
    {
        if (TryParseCore(data, strict: true, out fields))
            return true;
        fields.Clear();
        return false;
    }

    private static bool TryParseCore(
        ReadOnlySpan<byte> d,
        bool strict,
        out List<Field> fields)
    {
        fields = new List<Field>();
        var o = 0;
        while (o < d.Length)
        {
            if (!ReadVarint(d, ref o, out var tag, strict))
                return false;
            // Only strict mode requires the field number to fit in 29 bits; otherwise the cast
            // below truncates it.
            if (strict && (tag >> 3) > 0x1fffffff)
                return false;
            var number = (int)(tag >> 3);
            var wire = (int)(tag & 7);
            // Field number zero, or a number the cast made negative, ends parsing.
            if (number <= 0)
                return false;
            switch (wire)
            {
                case WireVarint:
                    if (!ReadVarint(d, ref o, out var varint, strict))
                        return false;
                    fields.Add(new Field(number, wire, (long)varint, null));
                    break;
                case WireLengthDelimited:
                    // The length must fit an int and must not run past the remaining bytes; for
                    // example, a declared length of 10 with 6 bytes left fails.
                    if (!ReadVarint(d, ref o, out var length, strict) ||
                        length > int.MaxValue ||
                        (strict ? length > unchecked((ulong)(d.Length - o)) : (int)length > d.Length - o))
                        return false;
                    // The payload is copied out so each field outlives the input span.
                    var bytes = d.Slice(o, (int)length).ToArray();
                    fields.Add(new Field(number, wire, 0, bytes));
                    o += (int)length;
                    break;
                case WireFixed32:
                    if (strict ? d.Length - o < 4 : o + 4 > d.Length)
                        return false;
                    fields.Add(new Field(number, wire, 0, d.Slice(o, 4).ToArray()));
                    o += 4;
                    break;
                case WireFixed64:
                    if (strict ? d.Length - o < 8 : o + 8 > d.Length)
                        return false;
                    fields.Add(new Field(number, wire, 0, d.Slice(o, 8).ToArray()));
                    o += 8;
                    break;
                // Wire types 3, 4, 6 and 7 are not handled and end parsing.
                default:
                    return false;
            }
        }
        return true;
    }

    public static void WriteVarint(List<byte> output, ulong value)
    {
        var v = value;
        // Emits 7 bits per byte, low bits first, with the high bit marking that more bytes follow;
        // 300 becomes 0xAC 0x02.
        while (v >= 0x80)
        {
            output.Add((byte)((v & 0x7f) | 0x80));
            v >>= 7;
        }
        output.Add((byte)v);
    }

    public static void WriteTag(List<byte> output, int fieldNumber, int wireType)
    {
        // Field 1 with wire type 2 gives tag 0x0A.
        WriteVarint(output, (ulong)((fieldNumber << 3) | wireType));
    }

    private static bool ReadVarint(
        ReadOnlySpan<byte> d, ref int o, out ulong v, bool strict)
    {
        v = 0;
        // Reads at most ten bytes (shifts 0 through 63). Running out of data, or a tenth byte with
        // its high bit set, returns false, with o already advanced.
        for (var shift = 0; o < d.Length && shift < 70; shift += 7)
        {
            var b = d[o++];
            // At shift 63 only one bit still fits in 64, so strict mode rejects a tenth byte above
            // 1.
            if (strict && shift == 63 && b > 1)
                return false;
            v |= (ulong)(b & 0x7f) << shift;
            if ((b & 0x80) == 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Varint holds wire-type-0 values, cast so that values above long.MaxValue turn negative;
    /// Bytes holds the payload of every other wire type and is null for varints.
    /// </summary>
    public readonly struct Field
    {
        public readonly int Number;
        public readonly int WireType;
        public readonly long Varint;
        public readonly byte[] Bytes;

        public Field(int number, int wireType, long varint, byte[] bytes)
        {
            Number = number;
            WireType = wireType;
            Varint = varint;
            Bytes = bytes;
        }

        /// <summary>
        /// Returns null for varint fields; fixed-width payloads are decoded as text too.
        /// </summary>
        public string? AsUtf8()
        {
            if (Bytes == null)
                return null;
            try
            {
                return Encoding.UTF8.GetString(Bytes);
            }
            catch
            {
                return null;
            }
        }
    }
}

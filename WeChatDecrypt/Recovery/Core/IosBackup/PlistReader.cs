/*
 * parses Apple property lists from raw bytes into immutable PlistValue trees. Parse looks at the
 * header and sends data to one of two paths. Binary input goes through ParseBinary, which checks
 * the 32-byte trailer and builds an object offset table. ParseBinaryObject then walks that table
 * recursively from the top object, with ReadRefs and ReadBigEndian doing the byte-level reads. XML
 * input is decoded as UTF-8 and loaded into an XmlDocument, whose first element under the plist
 * root is converted by ParseXmlElement. Every rejected input surfaces as a FormatException.
 */
using System.Globalization;
using System.Text;
using System.Xml;

namespace WeChatDecrypt.Recovery.Core.IosBackup;

/// <summary>
/// reads Apple property lists (binary `bplist00` and XML) into `PlistValue` trees.
/// </summary>
public static class PlistReader
{
    // Limits so a hostile plist cannot exhaust memory or stack.
    private const int                               MaxObjects = 1_000_000;

    /// <summary>
    /// depth counts from 0 at the top object, so nested containers up to 129 levels deep are
    /// accepted before parsing stops.
    /// </summary>
    private const int                               MaxNesting = 128;

    /// <summary>
    /// this cap is checked only for data blobs; strings are bounded by the bytes remaining after
    /// their marker.
    /// </summary>
    private const long                              MaxLength  = 1L << 28; // 256 MiB of element data

    /// <summary>
    /// binary dates are seconds relative to this UTC instant, so a stored 86400.0 lands exactly one
    /// day after it and negative values fall before it.
    /// </summary>
    private static readonly DateTime                AppleEpoch = new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// parses a plist, auto-detecting XML vs binary by its header.
    /// </summary>
    public static PlistValue Parse(byte[] blob)
    {
        // null and empty input are both rejected here, so the header checks below can index the
        // first bytes once their own length test passes.
        if (blob is null || blob.Length == 0)
        {
            throw new FormatException("empty plist data");
        }

        // the first eight bytes must be the ASCII magic; any shorter or different blob falls
        // through to the XML path.
        if (blob.Length >= 8 &&
            blob[0] == 'b' &&
            blob[1] == 'p' &&
            blob[2] == 'l' &&
            blob[3] == 'i' &&
            blob[4] == 's' &&
            blob[5] == 't' &&
            blob[6] == '0' &&
            blob[7] == '0')
        {
            return ParseBinary(blob);
        }

        // XML plist: skip a BOM and leading whitespace, then require an XML tag.
        var start = 0;
        // only the UTF-8 byte order mark EF BB BF is skipped, so a UTF-16 document reaches the tag
        // check with a non-'<' byte and is rejected.
        if (blob.Length >= 3 && blob[0] == 0xEF && blob[1] == 0xBB && blob[2] == 0xBF)
        {
            start = 3;
        }

        // skips tab, line feed, carriage return and space, so indented XML still starts at its
        // '<'.
        while (start < blob.Length && blob[start] is 9 or 10 or 13 or 32)
        {
            start++;
        }

        if (start < blob.Length && blob[start] == (byte)'<')
        {
            // decoding begins at the tag, so neither the mark nor the leading whitespace reaches
            // the XML reader.
            var xml = Encoding.UTF8.GetString(blob, start, blob.Length - start);
            return ParseXml(xml);
        }

        throw new FormatException("not a recognised plist (no bplist00 magic or XML tag)");
    }

    /// <summary>
    /// parses an XML plist document.
    /// </summary>
    public static PlistValue ParseXml(string xml)
    {
        // DTD declarations are skipped rather than failing the load, no external resources are
        // resolved, and the reader stops documents longer than 64 Mi characters.
        var settings = new XmlReaderSettings
        {
            DtdProcessing           = DtdProcessing.Ignore,
            XmlResolver             = null,
            MaxCharactersInDocument = 64L * 1024 * 1024,
        };

        var document = new XmlDocument { XmlResolver = null };
        try
        {
            using (var stringReader = new StringReader(xml))
                using (var reader = XmlReader.Create(stringReader, settings))
                {
                    document.Load(reader);
                }
        }
        catch (XmlException ex)
        {
            // XML syntax errors are rewrapped so callers see the same FormatException type as for
            // every other rejection in this class.
            throw new FormatException("malformed XML plist: " + ex.Message, ex);
        }

        // the root is matched by local name, so a namespace prefix does not matter; a root with no
        // children at all is rejected here.
        if (document.DocumentElement is not { LocalName           : "plist" } root ||
            !root.HasChildNodes)
        {
            throw new FormatException("missing <plist> root element");
        }

        // text and comment nodes are skipped and only the first element child is parsed; any later
        // sibling elements are ignored.
        foreach (XmlNode? child in root.ChildNodes)
        {
            if (child is XmlElement element)
            {
                return ParseXmlElement(element);
            }
        }

        throw new FormatException("empty <plist> root element");
    }

    private static PlistValue ParseXmlElement(XmlElement element)
    {
        switch (element.LocalName)
        {
            case "dict":
            {
                // <dict> is a sequence of <key>name</key><value .../> pairs.
                var dictionary = new Dictionary<string, PlistValue>(StringComparer.Ordinal);
                // null means the next element must be a key, and a string means its value is
                // awaited, so children must strictly alternate key, value, key, value.
                string? pendingKey = null;

                foreach (XmlNode? node in element.ChildNodes)
                {
                    // whitespace text and comments between the pairs are skipped, so
                    // pretty-printed dictionaries parse.
                    if (node is not XmlElement child)
                    {
                        continue;
                    }

                    if (pendingKey is null)
                    {
                        if (child.LocalName != "key")
                        {
                            throw new FormatException("expected <key> inside <dict>");
                        }

                        pendingKey = child.InnerText;
                    }
                    else
                    {
                        // a repeated key overwrites the earlier value; the value element recurses,
                        // so nested dictionaries and arrays are built depth first.
                        dictionary[pendingKey] = ParseXmlElement(child);
                        pendingKey             = null;
                    }
                }

                // an odd number of element children leaves a key with no value.
                if (pendingKey is not null)
                {
                    throw new FormatException("<dict> key without a value");
                }

                return PlistValue.FromDictionary(dictionary);
            }
            case "array":
            {
                var items = new List<PlistValue>();
                foreach (XmlNode? node in element.ChildNodes)
                {
                    if (node is XmlElement child)
                    {
                        items.Add(ParseXmlElement(child));
                    }
                }

                return PlistValue.FromArray(items);
            }
            case "string":
                return PlistValue.FromString(element.InnerText);
            // a key element met outside the dictionary pairing is read as a plain string.
            case "key":
                return PlistValue.FromString(element.InnerText);
            case "data":
            {
                // base64, possibly wrapped in whitespace/newlines.
                var encoded = element.InnerText
                                     .Replace("\n", string.Empty)
                                     .Replace("\r", string.Empty)
                                     .Replace("\t", string.Empty)
                                     .Replace(" ", string.Empty);
                try
                {
                    return PlistValue.FromData(Convert.FromBase64String(encoded));
                }
                catch (FormatException ex)
                {
                    throw new FormatException("invalid <data> element", ex);
                }
            }
            case "integer":
            {
                // the text is trimmed and parsed with the invariant culture; an optional sign is
                // allowed, and values outside the long range fail.
                if (!long.TryParse(element.InnerText.Trim(),
                                   NumberStyles.Integer,
                                   CultureInfo.InvariantCulture,
                                   out var integer))
                {
                    throw new FormatException("invalid <integer> element: " + element.InnerText);
                }

                return PlistValue.FromInteger(integer);
            }
            case "real":
            {
                // Float style accepts a decimal point and an exponent, so "1.5e3" parses to 1500.
                if (!double.TryParse(element.InnerText.Trim(),
                                     NumberStyles.Float,
                                     CultureInfo.InvariantCulture,
                                     out var real))
                {
                    throw new FormatException("invalid <real> element: " + element.InnerText);
                }

                return PlistValue.FromReal(real);
            }
            case "true":
                return PlistValue.FromBoolean(true);
            case "false":
                return PlistValue.FromBoolean(false);
            case "date":
            {
                // RoundtripKind keeps a trailing Z as a UTC DateTime instead of converting it to
                // local time.
                if (!DateTime.TryParse(element.InnerText.Trim(),
                                       CultureInfo.InvariantCulture,
                                       DateTimeStyles.RoundtripKind,
                                       out var date))
                {
                    throw new FormatException("invalid <date> element: " + element.InnerText);
                }

                return PlistValue.FromDate(date);
            }
            default:
                throw new FormatException("unsupported plist element: " + element.LocalName);
        }
    }

    // ---- binary ------------------------------------------------------------------

    private static PlistValue ParseBinary(byte[] data)
    {
        // 40 bytes is the smallest possible input: the 8-byte header plus the 32-byte trailer.
        if (data.Length < 40)
        {
            throw new FormatException("binary plist is too small");
        }

        // Trailer: the last 32 bytes.
        var trailer     = data.Length - 32;
        // in the trailer, bytes 6 and 7 give the widths of offsets and references; three 8-byte
        // big-endian fields follow for object count, top object and table position.
        var offsetSize  = data[trailer + 6];
        var refSize     = data[trailer + 7];
        var numObjects  = (long)ReadBigEndian(data, trailer + 8,  8);
        var topObject   = (long)ReadBigEndian(data, trailer + 16, 8);
        var tableOffset = (long)ReadBigEndian(data, trailer + 24, 8);

        // || stops at the first failure, so the multiplication in the last test runs only after
        // numObjects is capped and cannot overflow. For example, 3 objects with offsetSize 2 and
        // tableOffset 100 need bytes 100 to 105 to lie before the trailer.
        if (offsetSize is < 1 or > 8 ||
            refSize    is < 1 or > 8 ||
            numObjects <= 0 ||
            numObjects > MaxObjects ||
            topObject < 0 ||
            topObject >= numObjects ||
            tableOffset < 8 ||
            tableOffset >= trailer ||
            tableOffset + numObjects * offsetSize > trailer)
        {
            throw new FormatException("invalid binary plist trailer");
        }

        // every table entry must point past the header and before the table itself, so later
        // marker reads stay within the object area.
        var offsets = new long[numObjects];
        for (long i = 0; i < numObjects; i++)
        {
            var offset = (long)ReadBigEndian(data, tableOffset + i * offsetSize, offsetSize);
            if (offset < 8 || offset >= tableOffset)
            {
                throw new FormatException("invalid object offset in binary plist");
            }

            offsets[i] = offset;
        }

        // parsing starts at the top object named in the trailer, at depth 0.
        return ParseBinaryObject(data, offsets, topObject, refSize, 0);
    }

    private static PlistValue ParseBinaryObject(byte[]      data,
                                                long[] offsets,
                                                long index,
                                                int         refSize,
                                                int         depth)
    {
        // because objects refer to each other by index, a reference cycle is also ended by this
        // depth check instead of recursing without end.
        if (depth > MaxNesting)
        {
            throw new FormatException("binary plist nesting too deep");
        }

        if (index < 0 || index >= offsets.Length)
        {
            throw new FormatException("object index out of range");
        }

        var pos   = offsets[index];
        // the high nibble of the marker is the type and the low nibble is the inline info; for
        // example, 0x5A is an ASCII string of 10 characters.
        var marker = data[pos];

        var type = marker >> 4;
        var info = marker & 0x0F;
        var next = pos + 1;

        // Resolve the (possibly extended) length for variable-sized objects.
        var length = (long)info;
        // info 0xF means the length follows as an integer object. For example, 0x5F 0x10 0x20
        // gives lenBytes 1 and length 32, and next advances by 2.
        if (info == 0x0F)
        {
            if (next >= data.Length)
            {
                throw new FormatException("truncated binary plist length");
            }

            var lengthMarker = data[next];
            if (lengthMarker >> 4 != 0x1)
            {
                throw new FormatException("unsupported binary plist length encoding");
            }

            // the length integer occupies 1 << n bytes; n above 3 would need more than 8 bytes and
            // is rejected.
            var lenBytes = 1 << (lengthMarker & 0x0F);
            if (lenBytes > 8 || next + 1 + lenBytes > data.Length)
            {
                throw new FormatException("truncated binary plist length bytes");
            }

            length = (long)ReadBigEndian(data, next + 1, lenBytes);
            next += 1 + lenBytes;
        }

        switch (type)
        {
            case 0x0: // null / false / true
                // 0x08 is false and 0x09 is true; any other info value, including 0x00, becomes
                // Null.
                return info switch
                {
                    0x8 => PlistValue.FromBoolean(false),
                    0x9 => PlistValue.FromBoolean(true),
                    _   => PlistValue.Null,
                };

            case 0x1: // integer
            {
                // info gives the byte count as a power of two: 0x10 reads 1 byte and 0x13 reads 8,
                // while wider integers are rejected. Short values are zero-extended, so 0x10 FF
                // gives 255, but eight FF bytes become -1 after the signed cast.
                var byteCount = 1 << info;
                if (byteCount > 8 || next + byteCount > data.Length)
                {
                    throw new FormatException("truncated binary plist integer");
                }

                ulong raw = ReadBigEndian(data, next, byteCount);
                return PlistValue.FromInteger((long)raw);
            }

            case 0x2: // real
            {
                var byteCount = 1 << info;
                // only info 2 (a 4-byte float, widened to double) and info 3 (an 8-byte double)
                // are accepted.
                if (byteCount is not (4 or 8) || next + byteCount > data.Length)
                {
                    throw new FormatException("truncated binary plist real");
                }

                ulong raw = ReadBigEndian(data, next, byteCount);
                return byteCount == 4
                           ? PlistValue.FromReal(BitConverter.Int32BitsToSingle((int)raw))
                           : PlistValue.FromReal(BitConverter.Int64BitsToDouble((long)raw));
            }

            case 0x3: // date (big-endian IEEE-754 double seconds since 2001-01-01)
            {
                if (next + 8 > data.Length)
                {
                    throw new FormatException("truncated binary plist date");
                }

                ulong raw = ReadBigEndian(data, next, 8);
                return PlistValue.FromDate(AppleEpoch.AddSeconds(BitConverter.Int64BitsToDouble((long)raw)));
            }

            case 0x4: // data
            {
                // the length is checked against the remaining bytes and MaxLength before
                // allocation, so the int casts passed to BlockCopy stay in range.
                if (length < 0 || length > MaxLength || length > data.Length - next)
                {
                    throw new FormatException("invalid binary plist data length");
                }

                var blob = new byte[length];
                Buffer.BlockCopy(data, (int)next, blob, 0, (int)length);
                return PlistValue.FromData(blob);
            }

            case 0x5: // ASCII string
            {
                if (length < 0 || length > data.Length - next)
                {
                    throw new FormatException("invalid binary plist string length");
                }

                return PlistValue.FromString(Encoding.ASCII.GetString(data, (int)next, (int)length));
            }

            case 0x6: // UTF-16 string
            {
                // length counts UTF-16 code units of two bytes each; dividing the remaining bytes
                // avoids multiplying an untrusted length before the check.
                if (length < 0 || length > (data.Length - next) / 2)
                {
                    throw new FormatException("invalid binary plist UTF-16 string length");
                }

                return PlistValue.FromString(Encoding.BigEndianUnicode.GetString(data, (int)next, (int)(length * 2)));
            }

            case 0x8: // UID
            {
                // a UID stores info + 1 bytes, so marker 0x80 reads one byte and 0x87 reads eight.
                var byteCount = info + 1;
                if (byteCount > 8 || next + byteCount > data.Length)
                {
                    throw new FormatException("truncated binary plist UID");
                }

                return PlistValue.FromUid(ReadBigEndian(data, next, byteCount));
            }

            case 0xA: // array
            {
                // the array body is length references of refSize bytes each, turned into object
                // indexes and parsed recursively; the initial capacity is capped at 1024, so a
                // huge declared count does not preallocate.
                var elementOffsets = ReadRefs(data, next, length, refSize, offsets.Length);

                var items = new List<PlistValue>((int)Math.Min(length, 1024));
                foreach (var elementIndex in elementOffsets)
                {
                    items.Add(ParseBinaryObject(data, offsets, elementIndex, refSize, depth + 1));
                }

                return PlistValue.FromArray(items);
            }
            // set members are kept in stored order as an array; nothing removes duplicates.
            case 0xC: // set (treated as array)
            {
                var elementOffsets = ReadRefs(data, next, length, refSize, offsets.Length);

                var items = new List<PlistValue>((int)Math.Min(length, 1024));
                foreach (var elementIndex in elementOffsets)
                {
                    items.Add(ParseBinaryObject(data, offsets, elementIndex, refSize, depth + 1));
                }

                return PlistValue.FromArray(items);
            }
            case 0xD: // dictionary
            {
                // n keys followed by n values.
                var keyRefs   = ReadRefs(data, next, length,            refSize, offsets.Length);
                // all key references come first, followed by all value references. With length 2
                // and refSize 1, keys sit at next and next+1 and values at next+2 and next+3.
                var valueRefs = ReadRefs(data, next + length * refSize, length, refSize, offsets.Length);

                var dictionary = new Dictionary<string, PlistValue>(StringComparer.Ordinal);
                for (long i = 0; i < length; i++)
                {
                    var keyValue = ParseBinaryObject(data, offsets, keyRefs[i], refSize, depth + 1);
                    // keys must decode to strings; a duplicate key keeps the value parsed last.
                    if (keyValue.Kind != PlistKind.String)
                    {
                        throw new FormatException("non-string key in binary plist dictionary");
                    }

                    dictionary[keyValue.AsString()!] = ParseBinaryObject(data, offsets, valueRefs[i], refSize, depth + 1);
                }

                return PlistValue.FromDictionary(dictionary);
            }
            default:
                throw new FormatException("unsupported binary plist object marker: " + type.ToString("X"));
        }
    }

    private static long[] ReadRefs(byte[] data, long start, long count, int refSize, long maxObjects)
    {
        // count is capped before the multiplication, and the whole reference list must end within
        // the data.
        if (count < 0 || count > MaxObjects || start + count * refSize > data.Length)
        {
            throw new FormatException("truncated binary plist reference list");
        }

        var refs = new long[count];
        for (long i = 0; i < count; i++)
        {
            var objectIndex = (long)ReadBigEndian(data, start + i * refSize, refSize);
            // each reference must index into the offset table, so ParseBinaryObject's range check
            // is met for every element.
            if (objectIndex < 0 || objectIndex >= maxObjects)
            {
                throw new FormatException("binary plist reference out of range");
            }

            refs[i] = objectIndex;
        }

        return refs;
    }

    /// <summary>
    /// reads an unsigned big-endian integer of the given byte length.
    /// </summary>
    private static ulong ReadBigEndian(byte[] data, long position, int byteCount)
    {
        // bytes are shifted in most significant first, so 01 02 gives 0x0102 = 258. Callers check
        // bounds and keep byteCount at 8 or less, so the value never overflows the ulong.
        ulong value = 0;
        for (var i = 0; i < byteCount; i++)
        {
            value = (value << 8) | data[position + i];
        }

        return value;
    }
}

/*
 * Turns a backup export into report entries, choosing the reader by file name: two name endings
 * select a line-based vCard or text-message reader, and every other file is streamed as XML, with
 * one exact file name switching the XML reader to call records. Line-based files pass through
 * EnumerateLogicalLines, which rejoins folded and quoted-printable continuation lines before
 * Contacts or Sms sees them. Those readers check that begin and end markers pair up, and they
 * throw InvalidDataException on bad nesting or when no record is found. The XML reader keeps a
 * stack of open record frames and fills each frame from attributes or from the text of direct
 * child elements. Both paths share IsVCardProperty, Unescape and Timestamp.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using WeChatDecrypt.Recovery.Core.PersonalData;

namespace Carving;

internal static class BackupParser
{
    /// <summary>
    /// One limit serves twice: a cap on the file length in bytes before parsing, and the XmlReader
    /// character cap.
    /// </summary>
    private const long MaximumDocumentCharacters = 64L * 1024 * 1024;
    /// <summary>
    /// Because throwOnInvalidBytes is set, malformed UTF-8 makes reading throw rather than be
    /// silently replaced, both in the line readers and in Unescape.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    private static readonly Regex EscapeSequence = new(Resources.Messages.Zg(), RegexOptions.CultureInvariant);
    private static readonly Regex VCardSeparator = new(Resources.Messages.ZH(), RegexOptions.CultureInvariant);
    private static readonly string[] xmlDateFormats = [Resources.Messages.Zh(), Resources.Messages.ZI()];

    internal static ReportBuilder ParseFile(string path, CancellationToken cancellationToken)
    {
        using FileStream stream = File.OpenRead(path);
        // Rejects the file from its stream length alone, before any content is read.
        if (stream.Length > MaximumDocumentCharacters) throw new InvalidDataException(Resources.Messages.yt());

        ReportBuilder result = new();
        string name = Path.GetFileName(path);
        bool isVCard = name.EndsWith(Resources.Messages.TP(), StringComparison.OrdinalIgnoreCase);
        if (isVCard || name.EndsWith(Resources.Messages.yU(), StringComparison.OrdinalIgnoreCase))
        {
            using StreamReader reader = new(stream, Utf8);
            // The enumerable is lazy, so it must be consumed before the reader is disposed;
            // Contacts and Sms iterate it fully before the method returns.
            IEnumerable<string> lines = EnumerateLogicalLines(reader, isVCard, cancellationToken);
            if (isVCard) Contacts(lines, result); else Sms(lines, result);
            return result;
        }

        // The file-name comparison is case-insensitive and exact, so any other XML file name is
        // read as messages.
        Xml(stream, name.Equals(Resources.Messages.yu(), StringComparison.OrdinalIgnoreCase), result, cancellationToken);
        return result;
    }

    private static IEnumerable<string> EnumerateLogicalLines(StreamReader reader, bool isVCard, CancellationToken cancellationToken)
    {
        StringBuilder logical = new();
        bool previousIsBase64 = false;
        bool previousFolds = false;
        bool previousContinuesQuotedPrintable = false;
        while (reader.ReadLine() is { } physical)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Quoted-printable soft break: when the previous property was encoded and the text so
            // far ends in '=', the '=' is dropped and the next physical line is joined on with one
            // leading space or tab removed. The flag is not reset here, so chains of such lines
            // keep joining.
            if (previousContinuesQuotedPrintable && logical.Length > 0 && logical[^1] == '=')
            {
                logical.Length--;
                // Example: "A=" followed by " B" yields "AB".
                logical.Append(Unfold(physical));
            }
            else if (previousFolds && physical.Length > 0 && (physical[0] == '\t' || physical[0] == ' '))
            {
                // RFC 2425 unfolding for vCard text/binary content lines.
                logical.Append(physical.AsSpan(1));
            }
            else
            {
                // Despite its name, this flag only records that a logical line has been started,
                // so the buffered line is emitted once the next line proves it is complete.
                if (previousIsBase64)
                {
                    yield return logical.ToString();
                }

                logical.Clear().Append(physical);
                previousIsBase64 = true;
                // Folding applies to every property in vCard mode, but in text-message mode only
                // to two property names; plain body lines there always start a new logical line.
                bool foldable = IsVCardProperty(physical, out VCardProperty parsed)
                    && (isVCard || parsed.Name == Resources.Messages.bfH() || parsed.Name == Resources.Messages.yY());
                previousFolds = foldable;
                previousContinuesQuotedPrintable = foldable && parsed.IsEncoded;
            }
        }

        // Flushes the last buffered line, which no following line could complete.
        if (previousIsBase64)
        {
            yield return logical.ToString();
        }
    }

    /// <summary>
    /// Removes at most one leading space or tab, matching the single character stripped in the
    /// folding branch.
    /// </summary>
    private static string Unfold(string value) => value.Length > 0 && (value[0] == '\t' || value[0] == ' ') ? value[1..] : value;

    /// <summary>
    /// Reads cards delimited by begin and end markers, keeping display name and organization
    /// outside the builder because either may serve as the card name.
    /// </summary>
    private static void Contacts(IEnumerable<string> lines, ReportBuilder result)
    {
        ContactItemBuilder? card = null;
        string displayName = Resources.Messages.ev();
        string organization = Resources.Messages.ev();
        int cards = 0;
        foreach (string physical in lines)
        {
            if (IsMarkerLine(physical, Resources.Messages.yV()))
            {
                // A begin marker while a card is still open means the cards are nested or
                // unterminated.
                if (card != null) throw new InvalidDataException(Resources.Messages.yv());
                card = new ContactItemBuilder(Resources.Messages.ev(), false, Resources.Messages.yW());
                displayName = organization = Resources.Messages.ev();
            }
            else if (IsMarkerLine(physical, Resources.Messages.yw()))
            {
                if (card == null) throw new InvalidDataException(Resources.Messages.yX());
                // The name prefers the display name and falls back to the organization, e.g.
                // display name "" and organization "X" gives "X".
                card.SetName(displayName.Length > 0 ? displayName : organization);
                PersonalContactItem item = card.Build();
                // Cards with no name, phone or email are counted but not reported.
                if (item.Name.Length != 0 || item.Phones.Count != 0 || item.Emails.Count != 0) result.GetContacts().Add(item);
                card = null;
                cards++;
            }
            else if (card != null && IsVCardProperty(physical, out VCardProperty property))
            {
                string name = property.Name;
                // Property names arrive upper-cased from IsVCardProperty, so these comparisons are
                // exact and ordinal.
                if (name == Resources.Messages.yx()) displayName = ReplaceEscapes(property.GetDecodedValue()).Trim();
                else if (name == Resources.Messages.ao()) organization = ImmutableSegment(property.GetDecodedValue());
                else if (name == Resources.Messages.yY()) card.AddPhone(Localized(ReplaceEscapes(property.GetDecodedValue()), Resources.Messages.yZ()));
                else if (name == Resources.Messages.yy()) card.AddEmail(Localized(ReplaceEscapes(property.GetDecodedValue()), Resources.Messages.yz()));
            }
        }
        // An unclosed final card, or an input that contains no card at all, is treated as
        // malformed.
        if (card != null || cards == 0) throw new InvalidDataException(Resources.Messages.ZA());
    }

    /// <summary>
    /// Splits the value only at separator matches equal to one specific text, advancing one
    /// character past each match; segments are unescaped, trimmed, and empty ones are dropped
    /// before joining.
    /// </summary>
    private static string ImmutableSegment(string value)
    {
        List<string> segments = [];
        int start = 0;
        foreach (Match match in VCardSeparator.Matches(value))
        {
            if (match.Value != Resources.Messages.Za()) continue;
            segments.Add(value[start..match.Index]);
            start = match.Index + 1;
        }
        // The tail after the last separator is always kept, so a value with no separators yields
        // one segment.
        segments.Add(value[start..]);
        IEnumerable<string> parts = segments.Select(static segment => ReplaceEscapes(segment).Trim()).Where(static part => part.Length != 0);
        // The joiner depends on whether any character lies in U+3400–U+9FFF. Example: segments
        // "A", " ", "B" become "A" and "B" before joining.
        return string.Join(value.Any(static character => character >= '\u3400' && character <= '\u9fff') ? Resources.Messages.ev() : Resources.Messages.bZ(), parts);
    }

    /// <summary>
    /// Each escape match is replaced by its first capture group, except two captured forms, which
    /// both map to the same replacement text.
    /// </summary>
    private static string ReplaceEscapes(string value) => EscapeSequence.Replace(value, static match =>
    {
        string escaped = match.Groups[1].Value;
        return escaped == Resources.Messages.bfO() || escaped == Resources.Messages.ao() ? Resources.Messages.mq() : escaped;
    });

    /// <summary>
    /// Reads outer records between begin and end markers and hands each inner line to a
    /// SmsRecordBuilder; lines outside any record are ignored.
    /// </summary>
    private static void Sms(IEnumerable<string> lines, ReportBuilder result)
    {
        SmsRecordBuilder? current = null;
        int messages = 0;
        foreach (string physical in lines)
        {
            if (IsMarkerLine(physical, Resources.Messages.ZB()))
            {
                if (current != null) throw new InvalidDataException(Resources.Messages.Zb());
                current = new SmsRecordBuilder();
            }
            else if (IsMarkerLine(physical, Resources.Messages.ZC()))
            {
                // An end marker is valid only when an outer record exists and its inner record has
                // been closed.
                if (current == null || current.IsRecordOpen) throw new InvalidDataException(Resources.Messages.Zc());
                PersonalSmsItem? item = current.BuildSms();
                if (item != null) result.GetSms().Add(item);
                current = null;
                // Records that build no item still count, so an input of empty records does not
                // trigger the final error.
                messages++;
            }
            else current?.ProcessLine(physical);
        }
        if (current != null || messages == 0) throw new InvalidDataException(Resources.Messages.ZD());
    }

    private static void Xml(Stream stream, bool calls, ReportBuilder result, CancellationToken cancellationToken)
    {
        // DTDs are prohibited and no resolver is set, so a document type declaration raises
        // XmlException and no external content is fetched.
        XmlReaderSettings settings = new()
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = MaximumDocumentCharacters
        };
        using XmlReader reader = XmlReader.Create(stream, settings);
        // Holds one frame per open, non-empty record element; only the top frame receives child
        // values.
        Stack<XmlElementFrame> stack = new();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (reader.NodeType == XmlNodeType.Element)
            {
                string name = reader.LocalName.ToLowerInvariant();
                // One element name is a record in both modes; two more names are added depending
                // on whether call or message records are wanted.
                bool record = name == Resources.Messages.Zd() || (calls
                    ? name == Resources.Messages.ZE() || name == Resources.Messages.Ze()
                    : name == Resources.Messages.yR() || name == Resources.Messages.fP());
                if (record)
                {
                    // The frame remembers the record's depth, so its end tag and its direct
                    // children can be recognised later.
                    XmlElementFrame pending = new(reader.Depth);
                    while (reader.MoveToNextAttribute())
                    {
                        string attribute = reader.LocalName.ToLowerInvariant();
                        // Attribute names are lower-cased, and TryAdd keeps the first value when a
                        // name repeats.
                        if (KnownAttribute(attribute, calls)) pending.GetAttributes().TryAdd(attribute, reader.Value);
                    }
                    // Returns from the attributes to the element node, which IsEmptyElement and
                    // the next Read rely on.
                    reader.MoveToElement();
                    // A self-closing record has no end tag, so it is emitted at once instead of
                    // being pushed.
                    if (reader.IsEmptyElement) AppendXml(pending, calls, result);
                    else stack.Push(pending);
                }
                else if (stack.TryPeek(out XmlElementFrame? parent) && reader.Depth == parent.GetDepth() + 1 && !reader.IsEmptyElement && KnownAttribute(name, calls))
                {
                    // A known-named direct child of the current record starts text capture under
                    // that name.
                    parent.PendingName = name;
                    parent.GetTextBuffer().Clear();
                }
            }
            else if (stack.TryPeek(out XmlElementFrame? current))
            {
                // A non-element node is acted on only while some record frame is open.
                if (reader.NodeType == XmlNodeType.EndElement)
                {
                    // The record's own end tag pops and emits its frame.
                    if (reader.Depth == current.GetDepth()) AppendXml(stack.Pop(), calls, result);
                    else if (reader.Depth == current.GetDepth() + 1 && current.PendingName != null)
                    {
                        // TryAdd gives attributes priority over child-element text of the same
                        // name.
                        current.GetAttributes().TryAdd(current.PendingName, current.GetTextBuffer().ToString());
                        current.PendingName = null;
                        current.GetTextBuffer().Clear();
                    }
                }
                else if (current.PendingName != null && reader.Depth == current.GetDepth() + 2 && reader.NodeType is XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.SignificantWhitespace or XmlNodeType.Whitespace)
                    current.GetTextBuffer().Append(reader.Value);
            }
        }
    }

    /// <summary>
    /// The shared names apply in both modes, and each mode adds its own three or two names; the
    /// same list filters both attributes and child elements.
    /// </summary>
    private static bool KnownAttribute(string name, bool calls) =>
        name == Resources.Messages.yP() || name == Resources.Messages.yQ() || name == Resources.Messages.yp() || name == Resources.Messages.Sz() || name == Resources.Messages.yo()
        || (calls
            ? name == Resources.Messages.HA() || name == Resources.Messages.ZF() || name == Resources.Messages.yq()
            : name == Resources.Messages.Su() || name == Resources.Messages.il());

    /// <summary>
    /// Turns one record frame into a call or message entry. Missing timestamps become 0 and an
    /// unparsable type becomes 0.
    /// </summary>
    private static void AppendXml(XmlElementFrame element, bool calls, ReportBuilder result)
    {
        // Calls and messages look up the same two address keys in opposite order of preference.
        string address = (calls
            ? element.GetAttribute(Resources.Messages.yQ(), Resources.Messages.yP())
            : element.GetAttribute(Resources.Messages.yP(), Resources.Messages.yQ()))?.Trim() ?? Resources.Messages.ev();
        long timestampMilliseconds = Timestamp(element.GetAttribute(Resources.Messages.yp(), Resources.Messages.Sz())).GetValueOrDefault();
        _ = int.TryParse(element.GetAttribute(Resources.Messages.yo()), NumberStyles.Integer, CultureInfo.InvariantCulture, out int type);

        if (calls)
        {
            // Calls without an address are dropped.
            if (address.Length == 0) return;
            // An unparsable duration leaves 0, and negative values are clamped to 0 below.
            _ = long.TryParse(element.GetAttribute(Resources.Messages.yq()), NumberStyles.Integer, CultureInfo.InvariantCulture, out long durationSeconds);
            result.GetCalls().Add(new PersonalCallItem(address, element.GetAttribute(Resources.Messages.HA(), Resources.Messages.ZF())?.Trim(), timestampMilliseconds, Math.Max(0L, durationSeconds), AndroidPersonalDataRecoveryService.MapCallType(type), false, Resources.Messages.Zf()));
        }
        else
        {
            string? body = element.GetAttribute(Resources.Messages.Su(), Resources.Messages.il());
            // Messages are dropped only when neither body key is present; an empty body is still
            // kept.
            if (body == null) return;
            // Only types 1 and 2 pass through; every other value becomes 0.
            result.GetSms().Add(new PersonalSmsItem(address, body, timestampMilliseconds, type is 1 or 2 ? type : 0, false, Resources.Messages.ZG()));
        }
    }

    /// <summary>
    /// Converts a timestamp text to Unix milliseconds, or returns null when it is empty or
    /// unparsable.
    /// </summary>
    private static long? Timestamp(string? value)
    {
        // Integers strictly between -100,000,000,000 and 100,000,000,000 are treated as seconds,
        // e.g. 1700000000 becomes 1700000000000; larger magnitudes are taken as milliseconds
        // already.
        if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long raw)) return raw > -100_000_000_000 && raw < 100_000_000_000 ? raw * 1000 : raw;
        // General date parsing is tried first, then two exact formats; text without an offset is
        // taken as UTC.
        if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeUniversal, out DateTimeOffset parsed) ||
            DateTimeOffset.TryParseExact(value, xmlDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeUniversal, out parsed))
            return parsed.ToUnixTimeMilliseconds();
        return null;
    }
    /// <summary>
    /// Marker lines match after trimming, regardless of case.
    /// </summary>
    private static bool IsMarkerLine(string value, string expected) => value.Trim().Equals(expected, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Strips the prefix case-insensitively, otherwise leaves the value unchanged.
    /// </summary>
    private static string Localized(string value, string prefix) => value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? value[prefix.Length..] : value;

    /// <summary>
    /// Parses "name;params:value". The name is cut at the first ';', any group prefix up to the
    /// last '.' is dropped, and the result must be ASCII letters, digits or '-'. Example:
    /// "item1.X-A;P=1:v" gives name "X-A" and value "v".
    /// </summary>
    private static bool IsVCardProperty(string physical, out VCardProperty property)
    {
        int length = physical.IndexOf(':');
        // A missing colon, or one at position 0, means the line is not a property.
        if (length <= 0)
        {
            property = default;
            return false;
        }

        string rawName = physical[..length];
        int parametersStart = rawName.IndexOf(';');
        string baseName = parametersStart < 0 ? rawName : rawName[..parametersStart];
        baseName = baseName[(baseName.LastIndexOf('.') + 1)..];
        if (baseName.Length == 0 || baseName.Any(static c => !char.IsAsciiLetterOrDigit(c) && c != '-'))
        {
            property = default;
            return false;
        }

        string name = baseName.ToUpperInvariant();
        string value = physical[(length + 1)..];
        // The encoded flag is set only when one parameter, after trimming, equals a specific text
        // regardless of case.
        bool quotedPrintable = parametersStart >= 0 && rawName[(parametersStart + 1)..].Split(';').Any(static parameter => parameter.Trim().Equals(Resources.Messages.bfo(), StringComparison.OrdinalIgnoreCase));
        property = new VCardProperty(name, value, quotedPrintable);
        return true;
    }

    /// <summary>
    /// Decodes "=XY" hex pairs at the byte level, so multi-byte characters are rebuilt: "=C3=A9"
    /// becomes the bytes C3 A9, which decode to "é". The write index never passes the read index,
    /// so the array is compacted in place.
    /// </summary>
    private static string Unescape(string value)
    {
        byte[] bytes = Utf8.GetBytes(value);
        int write = 0;
        for (int read = 0; read < bytes.Length; read++)
        {
            if (bytes[read] == (byte)'=')
            {
                if (read + 1 < bytes.Length && bytes[read + 1] == (byte)'\n') { read++; continue; }
                if (read + 2 < bytes.Length && Uri.IsHexDigit((char)bytes[read + 1]) && Uri.IsHexDigit((char)bytes[read + 2])) { bytes[write++] = (byte)((Uri.FromHex((char)bytes[read + 1]) << 4) | Uri.FromHex((char)bytes[read + 2])); read += 2; continue; }
            }
            bytes[write++] = bytes[read];
        }
        return Utf8.GetString(bytes, 0, write);
    }

    /// <summary>
    /// Collects one inner record: header properties set its fields until the first body line is
    /// stored, and later lines go to the body.
    /// </summary>
    private sealed class SmsRecordBuilder
    {
        private readonly List<string> bodyLines = [];
        private string address = Resources.Messages.ev();
        private string box = Resources.Messages.ev();
        private string? primaryDate;
        private string? fallbackDate;
        private VCardProperty? fallbackBody;
        private bool quotedPrintableBody;

        /// <summary>
        /// True between the inner begin and end markers; BuildSms is called only after it is false
        /// again.
        /// </summary>
        internal bool IsRecordOpen { get; private set; }

        internal void ProcessLine(string line)
        {
            if (IsMarkerLine(line, Resources.Messages.bfd()))
            {
                if (IsRecordOpen) throw new InvalidDataException(Resources.Messages.bfE());
                IsRecordOpen = true;
                return;
            }
            if (IsMarkerLine(line, Resources.Messages.bfe()))
            {
                if (!IsRecordOpen) throw new InvalidDataException(Resources.Messages.bfF());
                IsRecordOpen = false;
                return;
            }
            // Once a body line has been stored, property-looking lines are kept as body text.
            if (bodyLines.Count == 0 && IsVCardProperty(line, out VCardProperty property))
            {
                string name = property.Name;
                if (name == Resources.Messages.yY()) { address = Localized(property.GetDecodedValue().Trim(), Resources.Messages.yZ()); return; }
                if (name == Resources.Messages.bff()) { box = property.Value.Trim(); return; }
                if (name == Resources.Messages.bfG()) { primaryDate = property.Value; return; }
                if (name == Resources.Messages.bfg()) { fallbackDate = property.Value; return; }
                if (name == Resources.Messages.bfH()) { fallbackBody = property; return; }
                if (name == Resources.Messages.bfi()) { quotedPrintableBody = property.Value.Trim().Equals(Resources.Messages.bfK(), StringComparison.OrdinalIgnoreCase); return; }
                // These four properties are consumed without effect; unrecognised properties fall
                // through to the body while the record is open.
                if (name == Resources.Messages.bfJ() || name == Resources.Messages.bfj() || name == Resources.Messages.bfh() || name == Resources.Messages.bfI()) return;
            }
            if (IsRecordOpen) bodyLines.Add(line);
        }

        internal PersonalSmsItem? BuildSms()
        {
            // Body lines are joined, and leading and trailing '\n' are trimmed; other whitespace
            // is kept.
            string body = string.Join(Resources.Messages.mq(), bodyLines).Trim('\n');
            if (quotedPrintableBody && body.Length != 0) body = Unescape(body);
            // The fallback body is used only when the collected body is empty. It is unescaped
            // either by its own encoding flag or by the record-level flag.
            if (body.Length == 0 && fallbackBody is { } property)
                body = property.IsEncoded || !quotedPrintableBody ? property.GetDecodedValue() : Unescape(property.Value);
            // A record without an address or a body yields no item.
            if (address.Length == 0 && body.Length == 0) return null;

            string folder = box.ToUpperInvariant();
            // One folder name maps to type 1, three others to type 2, and anything else to 0.
            int type = folder == Resources.Messages.bfk()
                ? 1
                : folder == Resources.Messages.bfL() || folder == Resources.Messages.bfl() || folder == Resources.Messages.bfM() ? 2 : 0;
            // The primary date wins when it parses; otherwise the fallback date is used, and
            // otherwise 0.
            return new PersonalSmsItem(address, body, Timestamp(primaryDate) ?? Timestamp(fallbackDate).GetValueOrDefault(), type, false, Resources.Messages.bfm());
        }
    }

    /// <summary>
    /// State for one open XML record, tied to its element depth.
    /// </summary>
    private sealed class XmlElementFrame(int depth)
    {
        /// <summary>
        /// Keys are compared case-insensitively, though callers already store them lower-cased.
        /// </summary>
        private readonly Dictionary<string, string> attributes = new(StringComparer.OrdinalIgnoreCase);
        private readonly StringBuilder textBuffer = new();

        /// <summary>
        /// Names the direct child whose text is being captured, or null when none is.
        /// </summary>
        internal string? PendingName { get; set; }

        internal int GetDepth() => depth;

        internal Dictionary<string, string> GetAttributes() => attributes;

        internal StringBuilder GetTextBuffer() => textBuffer;

        /// <summary>
        /// Returns the first key's value when present, otherwise the second key's value, otherwise
        /// null.
        /// </summary>
        internal string? GetAttribute(string first, string? second = null)
        {
            if (attributes.TryGetValue(first, out string? value)) return value;
            if (second != null && attributes.TryGetValue(second, out value)) return value;
            return null;
        }
    }

    private readonly record struct VCardProperty(string Name, string Value, bool IsEncoded)
    {
        /// <summary>
        /// Unescapes the value only when the property carried the quoted-printable parameter.
        /// </summary>
        internal string GetDecodedValue() => IsEncoded ? Unescape(Value) : Value;
    }
}

/*
 * Repairs a PDF held in memory by carving its objects out of the raw bytes and wrapping them in a
 * freshly written file. RepairFile drives the flow. It finds where objects begin and returns early
 * if the existing structure already validates. Otherwise ScanObjects collects complete objects,
 * FindOriginalTrailer and SelectCatalog pick the root and the trailer references, Rebuild emits
 * the new file, and ValidatePdf checks that output before anything is written to disk. All
 * positions are byte offsets into one buffer, and the helpers share the same byte-level
 * whitespace, delimiter and digit rules.
 */
using System.Globalization;
using System.Text;
using WeChatDecrypt.Recovery.Core.Repair;

namespace Carving;

/// <summary>
/// Conservative safety net for PDFs whose cross-reference data is damaged.
/// It rebuilds the xref table and trailer from the intact objects, and it never
/// invents a document catalog or rewrites object contents.
/// </summary>
internal static class PdfRepairer {
    /// <summary>
    /// Exactly 2^30 bytes. It is passed as the read limit to FileHelper.ReadAllBytesLimited, so
    /// every offset in this class fits in an int.
    /// </summary>
    private const long SourceReadCapBytes = 1073741824L;
    /// <summary>
    /// Shared cap on cross-reference entries. RepairFile refuses to rebuild past it, and
    /// ValidatePdf rejects a larger count. For example, a highest object number of 10,000,000 needs
    /// 10,000,001 entries and is refused.
    /// </summary>
    private const int MaxXrefEntries = 10000000;

    /// <summary>
    /// Written verbatim straight after the first header line by Rebuild; never parsed.
    /// </summary>
    private static readonly byte[] HeaderBinaryMarker = [37, 226, 227, 207, 211, 10];
    /// <summary>
    /// The first match of this signature is taken as objectsStart. Scanning, the trailer search and
    /// validation all ignore bytes before it.
    /// </summary>
    private static readonly byte[] ObjectsStartSignature = Encoding.ASCII.GetBytes(Resources.Messages.LA());

    /// <summary>
    /// Returns AlreadyHealthy without writing anything when the file already validates. It writes
    /// destPath only after the rebuilt bytes pass ValidatePdf. In every other case it returns
    /// Unrepairable with the diagnostics collected so far.
    /// </summary>
    internal static RepairAttempt RepairFile(string sourcePath, string destPath, CancellationToken ct) {
        byte[] data = FileHelper.ReadAllBytesLimited(sourcePath, SourceReadCapBytes, ct);
        List<string> messages = [];

        int objectsStart = FindObjectsStart(data);
        if (objectsStart < 0) {
            return Unrepairable(messages, Resources.Messages.mc());
        }

        // Leading bytes before the signature are reported with their count, not treated as an
        // error.
        if (objectsStart > 0) {
            messages.Add($"{Resources.Messages.LB()}{objectsStart}{Resources.Messages.Lb()}");
        }

        // Validation starts at objectsStart, so a file with leading junk can still count as
        // healthy.
        if (ValidatePdf(data, objectsStart, out string? healthyDetail)) {
            return new RepairAttempt(
                RepairStatus.AlreadyHealthy,
                RepairFileKind.Pdf,
                null,
                0,
                CountOccurrences(data, objectsStart),
                0,
                Resources.Messages.mD(),
                messages);
        }

        // incomplete counts objects that have a header but no closing marker. It later decides
        // between Repaired and RecoveredLossy.
        List<ObjectEntry> found = ScanObjects(data, objectsStart, messages, out int incomplete, ct);
        if (found.Count == 0) {
            return Unrepairable(messages, Resources.Messages.md());
        }

        // found already holds one entry per object number, so this map only adds lookup by number
        // for SelectCatalog and Rebuild.
        var latestByObj = new Dictionary<int, ObjectEntry>();
        foreach (ObjectEntry record in found) {
            latestByObj[record.ObjectNumber] = record;
        }

        XrefTrailer original = FindOriginalTrailer(data, objectsStart);
        // The message depends on whether the original trailer had an ID array. Encrypted content
        // is copied unchanged.
        if (original.EncryptObjectNumber > 0) {
            messages.Add(string.IsNullOrEmpty(original.IdArray) ? Resources.Messages.me() : Resources.Messages.mE());
        }

        ObjectEntry? catalog = SelectCatalog(data, found, latestByObj, original, messages);

        if (catalog is null) {
            string detail = $"{Resources.Messages.mF()}{found.Count}{Resources.Messages.mf()}";
            return Unrepairable(messages, detail);
        }

        // size is the highest object number seen. Lower numbers that were not found become free
        // entries in the rebuilt table.
        int size = 0;
        foreach (ObjectEntry record in found) {
            size = Math.Max(size, record.ObjectNumber);
        }

        // The long cast keeps size + 1 from overflowing when size is int.MaxValue.
        if ((long)size + 1 > MaxXrefEntries) {
            return Unrepairable(messages, Resources.Messages.mG() + Resources.Messages.Nd() + Resources.Messages.LR());
        }

        byte[] rebuilt = Rebuild(data, found, size, catalog, latestByObj, original);
        // A rebuilt file that fails its own check is reported with the validator's detail, and
        // destPath is left untouched.
        if (!ValidatePdf(rebuilt, 0, out string? rebuiltHealth)) {
            return Unrepairable(messages, Resources.Messages.mG() + rebuiltHealth + Resources.Messages.LR());
        }

        File.WriteAllBytes(destPath, rebuilt);
        // The estimate is simply the size of the file written.
        long estimatedRecoverable = rebuilt.Length;

        // Any object left without a closing marker makes the result lossy, even though all
        // complete objects were kept.
        bool lossy = incomplete > 0;
        return new RepairAttempt(
            lossy ? RepairStatus.RecoveredLossy : RepairStatus.Repaired,
            RepairFileKind.Pdf,
            destPath,
            estimatedRecoverable,
            found.Count,
            incomplete,
            lossy
                ? $"{Resources.Messages.mh()}{found.Count}{Resources.Messages.mI()}{incomplete}{Resources.Messages.mi()}"
                : $"{Resources.Messages.mg()}{found.Count}{Resources.Messages.mH()}",
            messages);
    }

    private static RepairAttempt Unrepairable(List<string> messages, string detail) {
        return new RepairAttempt(
            RepairStatus.Unrepairable,
            RepairFileKind.Pdf,
            null,
            0,
            0,
            0,
            detail,
            messages);
    }

    /// <summary>
    /// Returns -1 when the signature is absent, which RepairFile treats as unrepairable.
    /// </summary>
    private static int FindObjectsStart(byte[] data) {
        return FileHelper.IndexOf(data, ObjectsStartSignature, 0);
    }

    /// <summary>
    /// Walks the object markers forward from searchStart. When an object number repeats, the later
    /// copy wins, as with incrementally updated files. The result is sorted by object number, which
    /// fixes the order Rebuild writes objects in.
    /// </summary>
    private static List<ObjectEntry> ScanObjects(
        byte[] data,
        int searchStart,
        List<string> messages,
        out int incomplete,
        CancellationToken ct) {
        var latestByObj = new Dictionary<int, ObjectEntry>();
        incomplete = 0;
        int pos = searchStart;

        while (pos < data.Length) {
            ct.ThrowIfCancellationRequested();
            int objAt = FileHelper.IndexOfAscii(data, Resources.Messages.mJ(), pos);
            if (objAt < 0) {
                break;
            }

            // A marker without a valid "number number" header in front of it is skipped by its
            // three-byte length, and the search continues.
            if (!TryReadObjectHeader(data, objAt, out int obj, out int gen, out int headerStart)) {
                pos = objAt + 3;
                continue;
            }

            int after = objAt + 3;
            // A header with no closing marker counts as incomplete and is dropped. Scanning
            // resumes just after the marker, so objects nested in the unclosed region can still be
            // found.
            if (!TryReadEndObjAt(data, after, out int tailAt)) {
                incomplete++;
                messages.Add($"{Resources.Messages.mj()}{obj}{Resources.Messages.bZ()}{gen}{Resources.Messages.mK()}");
                pos = objAt + 3;
                continue;
            }

            // The length runs from the first digit of the object number to just past the closing
            // marker.
            int length = tailAt - headerStart;
            if (length <= 0) {
                pos = objAt + 3;
                continue;
            }

            bool isCatalog = ContainsCatalogDictionary(data, headerStart, tailAt);
            var record = new ObjectEntry {
                ObjectNumber = obj,
                Generation = gen,
                Offset = headerStart,
                Length = length,
                IsInUse = isCatalog,
            };

            // A duplicate object number overwrites the earlier entry, including its offset and
            // catalog flag.
            latestByObj[obj] = record;
            // Resuming at the object's end skips marker-like bytes inside its body or stream.
            pos = Math.Max(tailAt, objAt + 3);
        }

        var found = new List<ObjectEntry>(latestByObj.Values);
        found.Sort(static (a, b) => a.ObjectNumber.CompareTo(b.ObjectNumber));
        return found;
    }

    /// <summary>
    /// Reads backwards from the marker. Example: with "12 0 obj" at offset 100, the marker sits at
    /// 105 and the generation digits end at 104. The parser reads gen = 0, crosses the space, reads
    /// obj = 12 from offsets 100 to 101, and sets start = 100.
    /// </summary>
    private static bool TryReadObjectHeader(byte[] data, int markerIndex, out int obj, out int gen, out int start) {
        obj = 0;
        gen = 0;
        start = -1;

        int back = markerIndex - 1;
        if (back < 0 || !IsWhitespace(data[back])) {
            return false;
        }

        while (back >= 0 && IsWhitespace(data[back])) {
            back--;
        }

        int genEnd = back + 1;
        while (back >= 0 && IsDigit(data[back])) {
            back--;
        }

        // At least one generation digit is required; a marker with nothing numeric before it is
        // rejected.
        if (back + 1 == genEnd) {
            return false;
        }

        if (!TryParseInt(data, back + 1, genEnd, out gen)) {
            return false;
        }

        if (back < 0 || !IsWhitespace(data[back])) {
            return false;
        }

        while (back >= 0 && IsWhitespace(data[back])) {
            back--;
        }

        int objEnd = back + 1;
        while (back >= 0 && IsDigit(data[back])) {
            back--;
        }

        if (back + 1 == objEnd) {
            return false;
        }

        if (!TryParseInt(data, back + 1, objEnd, out obj)) {
            return false;
        }

        // Object number 0 is rejected because table entry 0 is reserved for the head of the free
        // list.
        if (obj <= 0 || gen < 0) {
            return false;
        }

        // The object number must begin at the data start or after whitespace or a delimiter, so
        // digits glued to earlier text do not count.
        if (back >= 0 && !IsWhitespace(data[back]) && !IsDelimiter(data[back])) {
            return false;
        }

        // The byte after the three-byte marker must end the token, so longer words that begin with
        // the marker are rejected.
        int next = markerIndex + 3;
        if (next < data.Length && !IsWhitespace(data[next]) && !IsDelimiter(data[next])) {
            return false;
        }

        start = back + 1;
        return true;
    }

    /// <summary>
    /// Finds the closing marker of the object that starts before searchStart. If a stream keyword
    /// comes first, the search jumps past the end of that stream, so a closing marker inside binary
    /// stream data is not mistaken for the real one. tailEnd is six bytes past the match, which is
    /// the exclusive end of the object.
    /// </summary>
    private static bool TryReadEndObjAt(byte[] data, int searchStart, out int tailEnd) {
        int tailAt = FileHelper.IndexOfAscii(data, Resources.Messages.mk(), searchStart);
        int altAt = FileHelper.IndexOfAscii(data, Resources.Messages.mL(), searchStart);
        // Only a stream keyword that comes before the first closing marker triggers the stream
        // skip.
        if (altAt >= 0 && IsStreamKeyword(data, altAt)) {
            if (tailAt < 0 || altAt < tailAt) {
                int alt = FileHelper.IndexOfAscii(data, Resources.Messages.ml(), altAt + 6);
                // A stream with no end marker leaves the object incomplete.
                if (alt < 0) {
                    tailEnd = -1;
                    return false;
                }

                tailAt = FileHelper.IndexOfAscii(data, Resources.Messages.mk(), alt + 9);
            }
        }

        if (tailAt < 0) {
            tailEnd = -1;
            return false;
        }

        tailEnd = tailAt + 6;
        return true;
    }

    /// <summary>
    /// A match counts as a stream keyword only if it follows whitespace or '&gt;' (or starts the
    /// data) and the byte six positions on is CR or LF.
    /// </summary>
    private static bool IsStreamKeyword(byte[] data, int at) {
        if (at > 0) {
            byte before = data[at - 1];
            if (!IsWhitespace(before) && before != (byte)'>') {
                return false;
            }
        }

        int next = at + 6;
        return next < data.Length && (data[next] == (byte)'\r' || data[next] == (byte)'\n');
    }

    /// <summary>
    /// Searches only inside [searchStart, end). For each key match it skips whitespace after the
    /// five-byte key and checks for the literal "/Catalog".
    /// </summary>
    private static bool ContainsCatalogDictionary(byte[] data, int searchStart, int end) {
        int at = searchStart;
        while (at < end) {
            int slash = IndexOfAt(data, Resources.Messages.mM(), at, end);
            if (slash < 0) {
                return false;
            }
            int afterSlash = slash + 5;
            while (afterSlash < end && IsWhitespace(data[afterSlash])) {
                afterSlash++;
            }

            if (afterSlash + 8 <= end &&
                data.AsSpan(afterSlash, 8).SequenceEqual("/Catalog"u8)) {
                return true;
            }

            // Moves on past this key so later dictionaries in the same object are checked too.
            at = slash + 5;
        }

        return false;
    }

    /// <summary>
    /// Searches to the end of the data and discards matches at or beyond limit. This turns a match
    /// past limit into -1.
    /// </summary>
    private static int IndexOfAt(byte[] data, string marker, int searchStart, int limit) {
        int pos = FileHelper.IndexOfAscii(data, marker, searchStart);
        if (pos < 0 || pos >= limit) {
            return -1;
        }

        return pos;
    }

    /// <summary>
    /// Walks trailer markers backwards from the end of the file, stopping before limit. The latest
    /// trailer with a valid root reference wins outright. If none has one, the latest trailer with
    /// an Info or Encrypt reference supplies those values and the ID array, and the root stays 0.
    /// Zero in any field means that reference was not found.
    /// </summary>
    private static XrefTrailer FindOriginalTrailer(byte[] data, int limit) {
        int len = data.Length;
        int pos = LastIndexOf(data, Resources.Messages.mm(), len);
        int bestInfo = 0;
        int bestInfoGen = 0;
        int bestEncrypt = 0;
        int bestEncryptGen = 0;
        string? bestId = null;
        bool found = false;

        for (; pos >= limit; pos = LastIndexOf(data, Resources.Messages.mm(), pos - 1)) {
            // Each trailer dictionary is read within a window of at most 8192 bytes after the
            // marker. The long arithmetic keeps the window from overflowing near the end of the
            // buffer.
            int end = (int)Math.Min(data.Length, pos + 8192L);
            int dictStart = pos + 7;
            if (TryParseInt(data, Resources.Messages.mN(), dictStart, end, out int root, out int rootGen)) {
                TryParseInt(data, Resources.Messages.mn(), dictStart, end, out int info, out int infoGen);
                TryParseInt(data, Resources.Messages.mO(), dictStart, end, out int encrypt, out int encryptGen);
                return new XrefTrailer(root, rootGen, info, infoGen, encrypt, encryptGen, ParseIdArray(data, dictStart, end));
            }
            // Only the first (latest) fallback trailer is kept, because the walk runs from the end
            // of the file backwards.
            if (!found) {
                bool hasInfo = TryParseInt(data, Resources.Messages.mn(), dictStart, end, out int Info, out int InfoGen);
                bool hasEncrypt = TryParseInt(data, Resources.Messages.mO(), dictStart, end, out int Encrypt, out int EncryptGen);
                if (hasInfo | hasEncrypt) {
                    bestInfo = Info;
                    bestInfoGen = InfoGen;
                    bestEncrypt = Encrypt;
                    bestEncryptGen = EncryptGen;
                    bestId = ParseIdArray(data, dictStart, end);
                    found = true;
                }
            }
        }

        if (!found) {
            return new XrefTrailer(0, 0, 0, 0, 0, 0, null);
        }
        return new XrefTrailer(0, 0, bestInfo, bestInfoGen, bestEncrypt, bestEncryptGen, bestId);
    }

    /// <summary>
    /// Returns the key and its bracketed array as raw ASCII text, which Rebuild copies into the new
    /// trailer unchanged. Only spaces, CR and LF may come between the key and '['. The array ends
    /// at the first ']' inside the window, and anything unterminated yields null.
    /// </summary>
    private static string? ParseIdArray(byte[] data, int start, int end) {
        int idAt = IndexOfAt(data, Resources.Messages.mo(), start, end);
        if (idAt < 0) {
            return null;
        }

        int open = -1;
        for (int i = idAt + 3; i < end; i++) {
            if (data[i] == (byte)'[') {
                open = i;
                break;
            }

            if (data[i] != (byte)' ' && data[i] != (byte)'\r' && data[i] != (byte)'\n') {
                return null;
            }
        }

        if (open < 0) {
            return null;
        }

        for (int i = open + 1; i < end; i++) {
            if (data[i] == (byte)']') {
                return Encoding.ASCII.GetString(data, idAt, i - idAt + 1);
            }
        }

        return null;
    }

    /// <summary>
    /// A match must lie entirely before limit, so calling again with pos - 1 finds an earlier
    /// trailer. A limit of 0 or less returns -1, which ends the backward walk.
    /// </summary>
    private static int LastIndexOf(byte[] data, string marker, int limit) {
        if (limit <= 0) {
            return -1;
        }

        byte[] needle = Encoding.ASCII.GetBytes(marker);
        int end = Math.Min(limit, data.Length);
        return data.AsSpan(0, end).LastIndexOf(needle);
    }

    /// <summary>
    /// Parses an indirect reference "key obj gen R" inside [start, end). Example: a key followed by
    /// " 3 0 R" yields obj = 3 and gen = 0. It fails if either number is missing, longer than nine
    /// digits, or zero for obj, or if the 'R' is missing.
    /// </summary>
    private static bool TryParseInt(
        byte[] data,
        string key,
        int start,
        int end,
        out int obj,
        out int gen) {
        obj = 0;
        gen = 0;
        int at = IndexOfAt(data, key, start, end);
        if (at < 0) {
            return false;
        }

        int pos = at + key.Length;
        SkipWhitespace(data, ref pos, end);
        int objStart = pos;
        while (pos < end && IsDigit(data[pos])) {
            pos++;
        }

        if (pos == objStart || !TryParseInt(data, objStart, pos, out obj)) {
            return false;
        }

        SkipWhitespace(data, ref pos, end);
        int genStart = pos;
        while (pos < end && IsDigit(data[pos])) {
            pos++;
        }

        if (pos == genStart || !TryParseInt(data, genStart, pos, out gen)) {
            return false;
        }

        SkipWhitespace(data, ref pos, end);
        return pos < end && data[pos] == (byte)'R' && obj > 0;
    }

    /// <summary>
    /// Prefers the trailer's root when that object was scanned and contains a catalog dictionary.
    /// Otherwise it takes the catalog-bearing object at the highest source offset and notes any
    /// disagreement with the trailer. It returns null only when no scanned object carries a
    /// catalog.
    /// </summary>
    private static ObjectEntry? SelectCatalog(
        byte[] data,
        List<ObjectEntry> found,
        Dictionary<int, ObjectEntry> latestByObj,
        XrefTrailer original,
        List<string> messages) {
        if (original.RootObjectNumber > 0 && latestByObj.TryGetValue(original.RootObjectNumber, out ObjectEntry? byTrailer) && byTrailer.IsInUse) {
            return byTrailer;
        }

        ObjectEntry? firstCatalog = null;
        foreach (ObjectEntry record in found) {
            if (!record.IsInUse) {
                continue;
            }
            // A later offset wins, so the last catalog written in an incrementally updated file is
            // chosen.
            if (firstCatalog is null || record.Offset > firstCatalog.Offset) {
                firstCatalog = record;
            }
        }

        if (firstCatalog is null) {
            return null;
        }

        if (original.RootObjectNumber > 0 && original.RootObjectNumber != firstCatalog.ObjectNumber) {
            messages.Add($"{Resources.Messages.mP()}{original.RootObjectNumber}{Resources.Messages.mp()}{firstCatalog.ObjectNumber}{Resources.Messages.Iy()}");
        }

        return firstCatalog;
    }

    /// <summary>
    /// Writes the header, then each object's source bytes in ascending object number, then a single
    /// cross-reference section covering 0..size, the trailer and the startxref offset. Offsets are
    /// positions in the new stream, not the source. The trailer keeps Info and Encrypt only when
    /// those objects survived scanning.
    /// </summary>
    private static byte[] Rebuild(
        byte[] data,
        List<ObjectEntry> found,
        int size,
        ObjectEntry catalog,
        Dictionary<int, ObjectEntry> latestByObj,
        XrefTrailer original) {
        using var stream = new MemoryStream();
        WriteAsciiLine(stream, Resources.Messages.mQ());
        stream.Write(HeaderBinaryMarker, 0, HeaderBinaryMarker.Length);

        // Indexed by object number. A zero offset marks an object that was not found, because real
        // offsets always come after the header.
        long[] offsets = new long[size + 1];
        int[] generations = new int[size + 1];
        foreach (ObjectEntry record in found) {
            offsets[record.ObjectNumber] = stream.Position;
            generations[record.ObjectNumber] = record.Generation;
            stream.Write(data, record.Offset, record.Length);
            WriteAsciiLine(stream, Resources.Messages.mq());
        }

        long xrefAt = stream.Position;
        WriteAsciiLine(stream, Resources.Messages.mR());
        WriteAsciiLine(stream, Resources.Messages.mr() + (size + 1).ToString(CultureInfo.InvariantCulture) + Resources.Messages.mq());
        WriteAsciiLine(stream, Resources.Messages.mS());
        // Writes exactly one line per object number, so the count written above stays true.
        // ValidatePdf reads these entries as fixed 20-byte records, so the formats and separators
        // here must keep that width.
        for (int obj = 1; obj <= size; obj++) {
            if (offsets[obj] > 0) {
                WriteAsciiLine(stream,
                    offsets[obj].ToString(Resources.Messages.ms(), CultureInfo.InvariantCulture) + Resources.Messages.bZ() +
                    generations[obj].ToString(Resources.Messages.mT(), CultureInfo.InvariantCulture) + Resources.Messages.mt());
            } else {
                WriteAsciiLine(stream, Resources.Messages.mS());
            }
        }

        var trailer = new List<string>();
        trailer.Add(Resources.Messages.mU());
        trailer.Add(Resources.Messages.mu() + (size + 1).ToString(CultureInfo.InvariantCulture));
        trailer.Add(Resources.Messages.mV() + catalog.ObjectNumber.ToString(CultureInfo.InvariantCulture) + Resources.Messages.bZ() + catalog.Generation.ToString(CultureInfo.InvariantCulture) + Resources.Messages.mv());

        // A reference to an object that was not recovered is omitted, not written dangling.
        if (original.InfoObjectNumber > 0 && latestByObj.TryGetValue(original.InfoObjectNumber, out ObjectEntry? infoObj)) {
            trailer.Add(Resources.Messages.mW() + infoObj.ObjectNumber.ToString(CultureInfo.InvariantCulture) + Resources.Messages.bZ() + infoObj.Generation.ToString(CultureInfo.InvariantCulture) + Resources.Messages.mv());
        }

        if (original.EncryptObjectNumber > 0 && latestByObj.TryGetValue(original.EncryptObjectNumber, out ObjectEntry? encryptObj)) {
            trailer.Add(Resources.Messages.mw() + encryptObj.ObjectNumber.ToString(CultureInfo.InvariantCulture) + Resources.Messages.bZ() + encryptObj.Generation.ToString(CultureInfo.InvariantCulture) + Resources.Messages.mv());
        }

        if (!string.IsNullOrEmpty(original.IdArray)) {
            trailer.Add(original.IdArray);
        }

        trailer.Add(Resources.Messages.mX());
        // WriteAsciiLine adds no line break of its own; every line ending comes from the strings
        // joined here.
        WriteAsciiLine(stream, Resources.Messages.mx() + string.Join(Resources.Messages.bZ(), trailer) + Resources.Messages.mq());
        WriteAsciiLine(stream, Resources.Messages.mY() + xrefAt.ToString(CultureInfo.InvariantCulture) + Resources.Messages.my());

        return stream.ToArray();
    }

    /// <summary>
    /// Checks from fromInclusive: the header, the last EOF marker, and the startxref before it. The
    /// number after startxref must point at "xref". Every in-use entry in the first subsection must
    /// point at a matching "num gen obj" header. A trailer between the table and EOF must reference
    /// a root that the table marks in use. On success detail is the empty string.
    /// </summary>
    internal static bool ValidatePdf(byte[] data, int fromInclusive, out string? detail) {
        detail = string.Empty;
        // At least eight bytes are required, enough for the header bytes.
        if (fromInclusive < 0 || fromInclusive + 8 > data.Length) {
            detail = Resources.Messages.mZ();
            return false;
        }

        if (!data.AsSpan(fromInclusive, 5).SequenceEqual("%PDF-"u8)) {
            detail = Resources.Messages.mz();
            return false;
        }

        int eof = LastIndexOf(data, Resources.Messages.NA(), data.Length);
        if (eof < fromInclusive) {
            detail = Resources.Messages.Na();
            return false;
        }

        // Only a startxref that ends before the last EOF marker is considered.
        int startXref = LastIndexOf(data, Resources.Messages.NB(), eof);
        if (startXref < fromInclusive) {
            detail = Resources.Messages.Nb();
            return false;
        }

        int pos = startXref + 9;
        while (pos < data.Length && IsWhitespace(data[pos])) {
            pos++;
        }

        int numStart = pos;
        while (pos < data.Length && IsDigit(data[pos])) {
            pos++;
        }

        if (pos == numStart || !long.TryParse(Encoding.ASCII.GetString(data, numStart, pos - numStart), NumberStyles.None, CultureInfo.InvariantCulture, out long xref) ||
            xref < 0 || xref >= data.Length) {
            detail = Resources.Messages.NC();
            return false;
        }

        int xrefAt = (int)xref;
        if (xrefAt + 4 > data.Length || !data.AsSpan(xrefAt, 4).SequenceEqual("xref"u8)) {
            detail = Resources.Messages.Nc();
            return false;
        }

        pos = xrefAt + 4;
        while (pos < data.Length && IsWhitespace(data[pos])) {
            pos++;
        }

        int first = pos;
        while (pos < data.Length && IsDigit(data[pos])) {
            pos++;
        }

        if (pos == first || !int.TryParse(Encoding.ASCII.GetString(data, first, pos - first), NumberStyles.None, CultureInfo.InvariantCulture, out int firstObj)) {
            detail = Resources.Messages.ND();
            return false;
        }

        while (pos < data.Length && IsWhitespace(data[pos])) {
            pos++;
        }

        int countStart = pos;
        while (pos < data.Length && IsDigit(data[pos])) {
            pos++;
        }

        if (pos == countStart || !int.TryParse(Encoding.ASCII.GetString(data, countStart, pos - countStart), NumberStyles.None, CultureInfo.InvariantCulture, out int count) ||
            count <= 0 || count > MaxXrefEntries) {
            detail = Resources.Messages.Nd();
            return false;
        }

        // An optional CR and then an optional LF may follow the count line before the fixed-width
        // entries.
        if (pos < data.Length && data[pos] == (byte)'\r') {
            pos++;
        }

        if (pos < data.Length && data[pos] == (byte)'\n') {
            pos++;
        }

        var offsets = new Dictionary<int, long>();
        // Each entry is 20 bytes: a 10-digit offset at 0, a 5-digit generation at 11, and the type
        // byte at 17. Free entries are skipped without checks.
        for (int i = 0; i < count; i++) {
            if (pos + 20 > data.Length) {
                detail = Resources.Messages.NE();
                return false;
            }

            string entry = Encoding.ASCII.GetString(data, pos, 20);
            pos += 20;
            if (entry[17] != 'n') {
                continue;
            }

            if (!long.TryParse(entry.AsSpan(0, 10), NumberStyles.None, CultureInfo.InvariantCulture, out long offset) ||
                !int.TryParse(entry.AsSpan(11, 5), NumberStyles.None, CultureInfo.InvariantCulture, out int entryGen)) {
                detail = Resources.Messages.Ne();
                return false;
            }

            // Entries are numbered from the subsection's first object. For example, with first =
            // 0, entry i = 3 describes object 3.
            int obj = firstObj + i;
            offsets[obj] = offset;

            // The eight-byte margin makes sure some object header can follow the offset.
            if (offset < 0 || offset + 8 > data.Length) {
                detail = $"{Resources.Messages.mj()}{obj}{Resources.Messages.NF()}";
                return false;
            }

            int objectPos = (int)offset;
            while (objectPos < data.Length && IsWhitespace(data[objectPos])) {
                objectPos++;
            }

            int objStart = objectPos;
            while (objectPos < data.Length && IsDigit(data[objectPos])) {
                objectPos++;
            }

            if (objectPos == objStart || !int.TryParse(Encoding.ASCII.GetString(data, objStart, objectPos - objStart), NumberStyles.None, CultureInfo.InvariantCulture, out int gotObj) ||
                gotObj != obj) {
                detail = $"{Resources.Messages.mj()}{obj}{Resources.Messages.Nf()}";
                return false;
            }

            while (objectPos < data.Length && IsWhitespace(data[objectPos])) {
                objectPos++;
            }

            int genStart = objectPos;
            while (objectPos < data.Length && IsDigit(data[objectPos])) {
                objectPos++;
            }

            if (objectPos == genStart || !int.TryParse(Encoding.ASCII.GetString(data, genStart, objectPos - genStart), NumberStyles.None, CultureInfo.InvariantCulture, out int gotGen) ||
                gotGen != entryGen) {
                detail = $"{Resources.Messages.mj()}{obj}{Resources.Messages.NG()}";
                return false;
            }

            while (objectPos < data.Length && IsWhitespace(data[objectPos])) {
                objectPos++;
            }

            if (objectPos + 3 > data.Length || !data.AsSpan(objectPos, 3).SequenceEqual("obj"u8)) {
                detail = $"{Resources.Messages.mj()}{obj}{Resources.Messages.Ng()}";
                return false;
            }
        }

        // The trailer is searched only between the end of the entries and EOF, and its root must
        // be an in-use entry recorded above.
        int latestTrailer = IndexOfAt(data, Resources.Messages.mm(), pos, eof);
        if (latestTrailer < 0 || !TryParseInt(data, Resources.Messages.mN(), latestTrailer + 7, eof, out int rootObj, out _) ||
            !offsets.ContainsKey(rootObj)) {
            detail = Resources.Messages.NH();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Counts non-overlapping matches from searchStart, stepping seven bytes past each one. The
    /// result is reported only for files that are already healthy.
    /// </summary>
    private static int CountOccurrences(byte[] data, int searchStart) {
        int count = 0;
        int pos = searchStart;
        while (true) {
            pos = FileHelper.IndexOfAscii(data, Resources.Messages.Nh(), pos);
            if (pos < 0) {
                return count;
            }

            count++;
            pos += 7;
        }
    }

    /// <summary>
    /// Accepts one to nine ASCII digits. Nine digits at most is 999,999,999, so the checked
    /// arithmetic cannot overflow an int.
    /// </summary>
    private static bool TryParseInt(
        byte[] data,
        int start,
        int end,
        out int value) {
        value = 0;
        int len = end - start;
        if (len <= 0 || len > 9) {
            return false;
        }

        for (int i = start; i < end; i++) {
            int digit = data[i] - 48;
            if (digit is < 0 or > 9) {
                return false;
            }

            value = checked(value * 10 + digit);
        }

        return true;
    }

    private static void SkipWhitespace(byte[] data, ref int pos, int end) {
        while (pos < end && IsWhitespace(data[pos])) {
            pos++;
        }
    }

    /// <summary>
    /// The six PDF whitespace bytes: NUL, tab, LF, FF, CR and space.
    /// </summary>
    private static bool IsWhitespace(byte b) {
        return b is 0 or 9 or 10 or 12 or 13 or 32;
    }

    /// <summary>
    /// PDF delimiter characters; they can end a token just as whitespace does.
    /// </summary>
    private static bool IsDelimiter(byte b) {
        return b is (byte)'%' or (byte)'(' or (byte)')' or (byte)'/' or (byte)'<' or (byte)'>' or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}';
    }

    private static bool IsDigit(byte b) {
        return b >= 48 && b <= 57;
    }

    /// <summary>
    /// Encodes as ASCII, so any non-ASCII character would not be written as itself.
    /// </summary>
    private static void WriteAsciiLine(Stream stream, string text) {
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Describes one complete object found in the source buffer.
    /// </summary>
    private sealed class ObjectEntry {
        public required int ObjectNumber { get; init; }
        public required int Generation { get; init; }
        /// <summary>
        /// Offset and Length index the source buffer. They cover the object from its first number
        /// digit to the end of its closing marker.
        /// </summary>
        public required int Offset { get; init; }
        public required int Length { get; init; }
        /// <summary>
        /// Set from ContainsCatalogDictionary, so it is true only for objects holding a catalog
        /// dictionary.
        /// </summary>
        public bool IsInUse { get; set; }
    }

    /// <summary>
    /// Object numbers of 0 mean the reference was absent. IdArray is raw trailer text, or null when
    /// none was found.
    /// </summary>
    private readonly record struct XrefTrailer(
        int RootObjectNumber,
        int RootGeneration,
        int InfoObjectNumber,
        int InfoGeneration,
        int EncryptObjectNumber,
        int EncryptGeneration,
        string? IdArray = null);
}

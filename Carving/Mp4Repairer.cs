/*
 * Rebuilds a damaged MP4 or QuickTime file as a new file with three boxes in this order: the
 * header box, a movie box and one media-data box. RepairFile drives the work. It scans the
 * top-level boxes and reads the movie box into an AtomNode tree, taking it from the file or from a
 * reference sample. When the existing sample tables still resolve inside the media data, the file
 * is either reported healthy or its media data is copied unchanged with shifted chunk offsets.
 * Otherwise the media data is scanned for units, which are grouped into samples; the tables and
 * durations in the tree are rewritten and the chosen bytes are streamed out. Every written file is
 * read back by VerifyOutput, and the output path must not exist beforehand because it is opened
 * with FileMode.CreateNew.
 */
using System.Buffers.Binary;
using System.Text;
using WeChatDecrypt.Recovery.Core.Repair;

namespace Carving;

internal static partial class Mp4Repairer
{
    /// <summary>
    /// Movie boxes larger than 64 MiB are never read into memory. The same cap applies to the
    /// damaged file and to the reference sample.
    /// </summary>
    private const long MaxMoovBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Media data up to 256 MiB is scanned from one in-memory buffer. Larger data goes through the
    /// windowed streaming scanner, which handles only length-prefixed units.
    /// </summary>
    private const long MaxInMemoryMdatBytes = 256L * 1024 * 1024;
    /// <summary>
    /// Caps the top-level scan so that a file full of tiny garbage boxes cannot produce an
    /// unbounded list. Reaching the cap marks the parse unclean.
    /// </summary>
    private const int MaxTopLevelBoxes = 4096;
    /// <summary>
    /// A plain box header is a 32-bit size plus a four-character type. The 16-byte form puts 1 in
    /// the size field and a 64-bit size after the type.
    /// </summary>
    private const int BoxHeaderSize = 8;
    private const int LargeBoxHeaderSize = 16;

    /// <summary>
    /// Returns a RepairAttempt with status Unrepairable, AlreadyHealthy, Repaired or Partial. The
    /// notes list gathers diagnostic messages along the way and is passed to whichever attempt is
    /// returned. An output file is written only on the Repaired and Partial paths.
    /// </summary>
    internal static RepairAttempt RepairFile(
        string inputPath,
        string outputPath,
        FileRepairOptions options,
        bool isQuickTime,
        CancellationToken ct)
    {
        // The source stream stays open for every later read, including the final copy into the
        // output.
        using var source = FileHelper.OpenRead(inputPath);
        var fileLength = source.Length;
        var notes = new List<string>();
        // A file shorter than 16 bytes cannot hold even one large box header, so it is rejected
        // before any parsing.
        if (fileLength < 16)
            return Unrepairable(isQuickTime, notes, Resources.Messages.LU());

        // A nonzero result means junk precedes the first real box. The parse then starts there,
        // and the file can never count as already healthy.
        var firstBoxOffset = FindFirstBoxOffset(source, fileLength);
        if (firstBoxOffset > 0) notes.Add($"{Resources.Messages.LB()}{firstBoxOffset}{Resources.Messages.Lb()}");

        // Parses from the first box to end of file. topLevelClean turns false on a truncated box,
        // an unprintable type, a bad size or leftover trailing bytes, and that rules out the
        // healthy shortcut.
        var boxes = ParseTopLevelStrict(source, firstBoxOffset, fileLength, out _, out bool topLevelClean, out string? parseNote);
        if (parseNote is not null) notes.Add(parseNote);

        // Only the first box of each type is used; later duplicates are ignored.
        var headerBox = Find(boxes, Resources.Messages.Lu());
        var moovBox = Find(boxes, Resources.Messages.LV());
        var mdatBox = Find(boxes, Resources.Messages.Lv());

        if (mdatBox is null)
            return Unrepairable(isQuickTime, notes, Resources.Messages.LW());

        // mdatEnd adds the span's length to its offset because AtomSpan.EndOffset stores a length,
        // not a position. A truncated media box therefore ends at end of file.
        var mdat = mdatBox.Value;
        var mdatStart = mdat.PayloadStart;
        var mdatEnd = mdat.Offset + mdat.EndOffset;
        // The length is clamped at zero, so a media box that is only a header yields zero and is
        // rejected.
        var mdatLength = Math.Max(0L, mdatEnd - mdatStart);
        if (mdatLength <= 0)
            return Unrepairable(isQuickTime, notes, Resources.Messages.Lw());

        byte[]? moovBytes = null;
        RepairContext? parsedContext = null;

        if (moovBox is not null)
        {
            var moov = moovBox.Value;
            // EndOffset is the box length here. An oversized movie box is skipped with a note, and
            // the reference sample must then supply the tables.
            if (moov.EndOffset <= MaxMoovBytes)
            {
                moovBytes = ReadBox(source, moovBox.Value);
                // A movie box that fails to parse stays in moovBytes but leaves parsedContext
                // null. That skips both the healthy check and the passthrough copy.
                if (!TryParseMoov(moovBytes, out parsedContext, out string? moovReason))
                {
                    if (moovReason is not null) notes.Add(Resources.Messages.LX() + moovReason + Resources.Messages.Lx());
                    parsedContext = null;
                }
            }
            else
            {
                notes.Add(Resources.Messages.LY());
            }
        }

        // The caller's flag wins; otherwise the header box's brand decides whether the result is
        // reported and defaulted as QuickTime.
        var isMov = isQuickTime || HasQuickTimeBrand(source, headerBox);
        byte[] header = headerBox is not null ? ReadBox(source, headerBox.Value) : [];
        if (header.Length == 0)
        {
            // With no header box in the file, ReadReferenceHeader supplies one from the reference
            // sample when it returns a value. Otherwise BuildDefaultHeader creates one for the
            // chosen brand.
            header = ReadReferenceHeader(options.ReferenceSamplePath) ?? BuildDefaultHeader(isMov);
            notes.Add(Resources.Messages.Ly());
        }

        // The file counts as healthy only if four things hold: its own movie box parsed, the first
        // box sits at offset zero, the top level parsed cleanly, and every sample in the tables
        // resolves to a positive size inside the media box. Nothing is written in this case.
        if (parsedContext is not null && firstBoxOffset == 0 && topLevelClean
            && TryGetStszVideoSamples(parsedContext.SampleTable, mdatStart, mdatEnd, out int healthySamples, out _, out _) && healthySamples > 0)
        {
            return new RepairAttempt(
                RepairStatus.AlreadyHealthy,
                isMov ? RepairFileKind.Mov : RepairFileKind.Mp4,
                null, 0, healthySamples, 0,
                Resources.Messages.LZ(),
                notes);
        }

        // Any top-level box other than the three kept ones will be absent from the output, so a
        // note records the loss.
        if (boxes.Any(box => box.Name != Resources.Messages.Lu() && box.Name != Resources.Messages.LV() && box.Name != Resources.Messages.Lv()))
            notes.Add(Resources.Messages.Lz());

        // This is the passthrough path: the tables are still consistent but the layout around them
        // is not, for example leading junk, a truncated tail or extra boxes. The media data is
        // copied unchanged and only the chunk offsets move.
        if (parsedContext is not null && moovBytes is not null
            && TryGetStszVideoSamples(parsedContext.SampleTable, mdatStart, mdatEnd, out int sampleCount, out _, out _) && sampleCount > 0)
        {
            if (TryBuildMdatPayloadOutput(source, header, moovBytes, mdatStart, mdatLength, outputPath, out string? passthroughError, ct))
            {
                var outputSize = new FileInfo(outputPath).Length;
                notes.Add($"{Resources.Messages.lA()}{sampleCount}{Resources.Messages.la()}");
                return new RepairAttempt(
                    RepairStatus.Repaired,
                    isMov ? RepairFileKind.Mov : RepairFileKind.Mp4,
                    outputPath, outputSize, sampleCount, 0, Resources.Messages.lB(), notes);
            }
            // A failed passthrough falls through to the full rebuild, keeping its reason as a
            // note.
            if (passthroughError is not null) notes.Add(Resources.Messages.lb() + passthroughError);
        }

        // The file's own parsed tree is preferred. The reference sample supplies the codec setup,
        // timing and box skeleton only when the file's movie box is absent or unusable.
        RepairContext context;
        if (parsedContext is not null)
            context = parsedContext;
        else if (TryLoadReferenceContext(options.ReferenceSamplePath, out var referenceContext, out string? referenceReason))
            context = referenceContext!;
        else
        {
            if (referenceReason is not null) notes.Add(referenceReason);
            return Unrepairable(isMov, notes, Resources.Messages.lC());
        }

        // Scans the media data using the context's codec and length-prefix size, then merges the
        // units into runs. Each run becomes one sample in the rebuilt tables, and dropped counts
        // the rejected scan positions.
        var runs = GroupSamples(
            TryBuildSampleMap(source, mdatStart, mdatEnd, context.Codec, context.NalLengthSize, notes, out bool annexB, out int dropped, ct),
            context.NalLengthSize, annexB);
        if (runs.Count == 0)
            return Unrepairable(isMov, notes, Resources.Messages.lc());

        // Duration is in media timescale units. For example, 300 runs at a delta of 512 give
        // 153600, which is ten seconds at a media timescale of 15360.
        var duration = (long)runs.Count * context.SampleDelta;
        // The movie and track headers get the value rescaled from the media timescale to the movie
        // timescale; in the example, 153600 × 1000 / 15360 = 10000. The media header gets the
        // unscaled value.
        PatchDuration(context.Moov, Resources.Messages.lD(), ScaleDuration(duration, context.Timescale, context.MovieTimescale));
        // Patching happens before RemoveExtraTracks, so the headers changed are those of the track
        // that holds the chosen sample table.
        var sampleTableTrack = context.Moov.Children?.FirstOrDefault(track => ReferenceEquals(FindDescendant(track, Resources.Messages.lv()), context.SampleTable));
        if (sampleTableTrack is not null)
        {
            PatchDuration(sampleTableTrack, Resources.Messages.lE(), ScaleDuration(duration, context.Timescale, context.MovieTimescale));
            var media = Find(sampleTableTrack, Resources.Messages.le());
            if (media is not null)
                PatchDuration(media, Resources.Messages.lF(), duration);
        }

        // Afterwards only the first track whose handler subtype matches lu() remains, alongside
        // every non-track child of the movie box.
        var removedTracks = RemoveExtraTracks(context.Moov);
        foreach (var removedTrack in removedTracks)
            notes.Add(Resources.Messages.lf());

        // Replaces the timing, size, chunk and sync tables of the chosen sample table with new
        // ones. The new tables describe the runs as consecutive samples in a single chunk.
        RebuildSampleTable(context.SampleTable, runs, context.SampleDelta);

        // The movie box must be serialised before the payload offset is known, because the offset
        // depends on its byte length. Patching the chunk offset afterwards writes in place and
        // does not change that length.
        var newMoov = Serialize(context.Moov);
        // The media box uses the 16-byte header when the payload plus 8 would not fit in 32 bits.
        int mdatHeaderSize = runs.Sum(run => (long)run.Length) + 8 <= 0xFFFFFFFFL ? BoxHeaderSize : LargeBoxHeaderSize;
        // The output layout is header, then movie box, then media box, so the first sample starts
        // right after the media box header.
        long mdatPayloadStart = header.Length + (long)newMoov.Length + mdatHeaderSize;
        // Fails when the single chunk offset would exceed 32 bits, because the rebuilt chunk table
        // holds 32-bit entries.
        if (!TrySetChunkOffset(newMoov, mdatPayloadStart, out string? offsetError))
            return Unrepairable(isMov, notes, Resources.Messages.lG() + offsetError + Resources.Messages.jM());

        WriteRebuiltFile(source, header, newMoov, runs, mdatHeaderSize, outputPath, ct);

        // A rebuilt file that does not read back with the expected layout, sample count and offset
        // is deleted before failure is reported.
        if (!VerifyOutput(outputPath, runs.Count, mdatPayloadStart, out string? verifyError))
        {
            FileHelper.DeleteIfExists(outputPath);
            return Unrepairable(isMov, notes, Resources.Messages.lg() + verifyError + Resources.Messages.LR());
        }

        long outputLength = new FileInfo(outputPath).Length;
        // The result is Partial when any bytes were skipped during the scan or any track was
        // removed. The summary message then carries the dropped count.
        bool partial = dropped > 0 || removedTracks.Count > 0;

        return new RepairAttempt(
            partial ? RepairStatus.Partial : RepairStatus.Repaired,
            isMov ? RepairFileKind.Mov : RepairFileKind.Mp4,
            outputPath, outputLength, runs.Count, dropped,
            partial
                ? $"{Resources.Messages.lI()}{runs.Count}{Resources.Messages.li()}{dropped}{Resources.Messages.lJ()}" + (removedTracks.Count > 0 ? Resources.Messages.lj() : string.Empty) + Resources.Messages.Iy()
                : $"{Resources.Messages.lH()}{runs.Count}{Resources.Messages.lh()}",
            notes);
    }

    /// <summary>
    /// Keeps the notes gathered so far, so the caller can see why the repair stopped.
    /// </summary>
    private static RepairAttempt Unrepairable(bool isMov, List<string> notes, string message) => new(
        RepairStatus.Unrepairable,
        isMov ? RepairFileKind.Mov : RepairFileKind.Mp4,
        null, 0, 0, 0, message, notes);

    // ── 解析 ────────────────────────────────────────────────────
    private static long FindFirstBoxOffset(FileStream stream, long fileLength)
    {
        // Searches only the first MiB for the four-character type Lu(). A box starts four bytes
        // before its type, and a hit counts only if its declared size is at least 8 and stays
        // within the file. For example, 37 junk bytes put the type at index 41, and the method
        // returns 37.
        int probeLength = (int)Math.Min(fileLength, 1L << 20);
        if (probeLength < BoxHeaderSize) return 0;
        var probe = new byte[probeLength];
        ReadFull(stream, 0, probe);
        int typeIndex = FileHelper.IndexOfAscii(probe, Resources.Messages.Lu(), 0);
        // An index below 4 leaves no room for a size field, so such a match, or a failed search,
        // ends the loop with offset zero.
        while (typeIndex >= 4)
        {
            long candidate = typeIndex - 4;
            uint size = BinaryPrimitives.ReadUInt32BigEndian(probe.AsSpan((int)candidate, 4));
            if (size >= BoxHeaderSize && candidate + size <= fileLength)
                return candidate;
            // The search resumes after a rejected match, so a type string occurring inside junk
            // does not end the search.
            typeIndex = FileHelper.IndexOfAscii(probe, Resources.Messages.Lu(), typeIndex + 4);
        }
        return 0;
    }

    /// <summary>
    /// Walks the boxes from start to end without descending into them; each AtomSpan records only
    /// the bytes actually present. The walk stops at the first problem, sets clean to false and
    /// leaves one note. parsedEnd is where the walk stopped.
    /// </summary>
    private static List<AtomSpan> ParseTopLevelStrict(FileStream stream, long start, long end, out long parsedEnd, out bool clean, out string? note)
    {
        var spans = new List<AtomSpan>();
        parsedEnd = start;
        clean = true;
        note = null;
        var headerBuffer = new byte[16];

        var position = start;
        while (position + BoxHeaderSize <= end)
        {
            if (spans.Count >= MaxTopLevelBoxes) { clean = false; note = Resources.Messages.lK(); break; }
            // Reads 16 bytes so that a 64-bit size is available. Near end of file, read may be
            // shorter.
            int read = ReadFull(stream, position, headerBuffer.AsSpan(0, 16));
            uint size32 = BinaryPrimitives.ReadUInt32BigEndian(headerBuffer.AsSpan(0, 4));
            string type = Encoding.ASCII.GetString(headerBuffer, 4, 4);
            // An unprintable type means the walk can no longer trust box boundaries, so it stops
            // rather than follow the size.
            if (!IsPrintableType(type)) { clean = false; note = Resources.Messages.lk(); break; }
            int headerSize = BoxHeaderSize;
            long size;
            // A size field of 1 means the 64-bit size follows the type. Values beyond the range of
            // long are rejected.
            if (size32 == 1)
            {
                if (read < 16) { clean = false; note = Resources.Messages.lL(); break; }
                var size64 = BinaryPrimitives.ReadUInt64BigEndian(headerBuffer.AsSpan(8, 8));
                if (size64 > long.MaxValue) { clean = false; note = Resources.Messages.ll(); break; }
                size = (long)size64; headerSize = LargeBoxHeaderSize;
            }
            else if (size32 == 0) size = end - position;
            else size = size32;

            // A size of 0 reaches to the end. Any size smaller than its own header could not
            // advance the walk, so it stops it.
            if (size < headerSize) { clean = false; note = Resources.Messages.lM(); break; }
            // A box that claims more bytes than remain is recorded with the bytes that exist and
            // flagged truncated, and the walk ends there.
            long available = Math.Min(size, end - position);
            bool truncated = available < size;
            if (truncated) { clean = false; note = Resources.Messages.lm() + type + Resources.Messages.lN(); }
            spans.Add(new AtomSpan(type, position, available, headerSize, truncated));
            position += available;
            parsedEnd = position;
            if (truncated) break;
        }
        // Unparsed trailing bytes, such as fewer than eight left over, also mark the parse
        // unclean. An earlier, more specific note takes precedence.
        if (parsedEnd < end) { clean = false; note ??= Resources.Messages.ln(); }
        return spans;
    }

    /// <summary>
    /// Accepts exactly four characters, each in the printable ASCII range from space to tilde.
    /// </summary>
    private static bool IsPrintableType(string type) => type.Length == 4 && type.All(ch => ch is >= ' ' and <= '~');

    /// <summary>
    /// Returns the first span with exactly this name, or null.
    /// </summary>
    private static AtomSpan? Find(List<AtomSpan> spans, string name)
    {
        foreach (var span in spans)
        {
            if (string.Equals(span.Name, name, StringComparison.Ordinal))
                return span;
        }
        return null;
    }

    /// <summary>
    /// Reads a whole box including its header; span.EndOffset is its length, and the checked cast
    /// throws for boxes over 2 GiB. A short read throws InvalidDataException, which VerifyOutput
    /// catches.
    /// </summary>
    private static byte[] ReadBox(FileStream stream, AtomSpan span)
    {
        var buffer = new byte[checked((int)span.EndOffset)];
        int read = ReadFull(stream, span.Offset, buffer);
        return read != buffer.Length ? throw new InvalidDataException(Resources.Messages.lO()) : buffer;
    }

    /// <summary>
    /// Seeks, then loops because Stream.Read may return fewer bytes than asked for. Returns the
    /// count actually read, which falls short of the buffer only at end of stream.
    /// </summary>
    private static int ReadFull(Stream source, long offset, Span<byte> buffer)
    {
        source.Seek(offset, SeekOrigin.Begin);
        int total = 0;
        while (total < buffer.Length)
        {
            int read = source.Read(buffer[total..]);
            if (read <= 0) break;
            total += read;
        }
        return total;
    }

    /// <summary>
    /// Compares the first four payload bytes of the header box with "qt  ".
    /// </summary>
    private static bool HasQuickTimeBrand(FileStream stream, AtomSpan? headerBox)
    {
        if (headerBox is null || headerBox.Value.PayloadLength < 4) return false;
        var brand = new byte[4];
        return ReadFull(stream, headerBox.Value.PayloadStart, brand) == 4 && brand.AsSpan().SequenceEqual("qt  "u8);
    }

    /// <summary>
    /// Builds a 28-byte header box: an 8-byte box header, a major brand, minor version 512 and
    /// three compatible brands. The total is 28 only when each Resources string is four ASCII
    /// characters.
    /// </summary>
    private static byte[] BuildDefaultHeader(bool isMov)
    {
        var majorBrand = isMov ? Resources.Messages.lP() : Resources.Messages.lo();
        using var stream = new MemoryStream();
        WriteUInt32(stream, 28u);
        WriteAscii(stream, Resources.Messages.Lu());
        WriteAscii(stream, majorBrand);
        WriteUInt32(stream, 512u);
        WriteAscii(stream, isMov ? Resources.Messages.lP() : Resources.Messages.lo());
        WriteAscii(stream, isMov ? Resources.Messages.lP() : Resources.Messages.lp());
        WriteAscii(stream, isMov ? Resources.Messages.lP() : Resources.Messages.lQ());
        return stream.ToArray();
    }

    // ── 参考样本 ────────────────────────────────────────────────
    /// <summary>
    /// Returns the reference sample's header box, or null when no sample is given, it cannot be
    /// read, or it has no header box.
    /// </summary>
    private static byte[]? ReadReferenceHeader(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            using var stream = FileHelper.OpenRead(path);
            var length = stream.Length;
            var start = FindFirstBoxOffset(stream, length);
            var spans = ParseTopLevelStrict(stream, start, length, out _, out _, out _);
            var headerBox = Find(spans, Resources.Messages.Lu());
            return headerBox is null ? null : ReadBox(stream, headerBox.Value);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return null;
        }
    }

    private static bool TryLoadReferenceContext(string? path, out RepairContext? context, out string? reason)
    {
        // Loads the reference sample's movie box through the same top-level scan and movie-box
        // parser used for the damaged file. reason receives a message on every false return.
        context = null; reason = null;
        if (string.IsNullOrWhiteSpace(path)) { reason = Resources.Messages.lq(); return false; }
        if (!File.Exists(path)) { reason = Resources.Messages.lR() + path; return false; }
        try
        {
            using var stream = FileHelper.OpenRead(path);
            var length = stream.Length;
            var start = FindFirstBoxOffset(stream, length);
            // The reference sample is parsed leniently. Its cleanliness and notes are discarded;
            // it needs only a movie box within the size cap.
            var spans = ParseTopLevelStrict(stream, start, length, out _, out _, out _);
            var moovBox = Find(spans, Resources.Messages.LV());
            if (moovBox is null)
            {
                reason = Resources.Messages.lr();
                return false;
            }
            if (moovBox.Value.EndOffset > MaxMoovBytes)
            {
                reason = Resources.Messages.lS();
                return false;
            }
            var moovBytes = ReadBox(stream, moovBox.Value);
            if (!TryParseMoov(moovBytes, out context, out string? parseReason))
            {
                reason = Resources.Messages.ls() + parseReason + Resources.Messages.jM();
                return false;
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and permission errors become a reason. An InvalidDataException from a short
            // ReadBox still propagates.
            reason = Resources.Messages.lT() + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Parses the movie box into a tree and picks the first track that meets two conditions: its
    /// handler subtype (handler payload bytes 8–11) is lu(), and it has both the lv() table box and
    /// that box's lW() description child. It then gathers the media timescale, the movie timescale,
    /// an average sample delta, and the codec and length-prefix size from the description.
    /// </summary>
    private static bool TryParseMoov(byte[] moovBytes, out RepairContext? context, out string? reason)
    {
        context = null; reason = null;
        // The bytes must parse completely as exactly one box of type LV().
        if (!ParseBoxes(moovBytes, 0, moovBytes.Length, out var roots) || roots.Count != 1 || roots[0].AtomType != Resources.Messages.LV())
        {
            reason = Resources.Messages.lt();
            return false;
        }
        var moov = roots[0];
        AtomNode? videoTrack = null;
        foreach (var track in EnumerateChildren(moov, Resources.Messages.ld()))
        {
            var media = Find(track, Resources.Messages.le());
            if (media is null) continue;
            var handler = Find(media, Resources.Messages.lU());
            // The handler payload holds version and flags, four predefined bytes, then the
            // four-character subtype at offset 8, hence the 12-byte minimum.
            if (handler is null || handler.Payload.Length < 12) continue;
            if (Encoding.ASCII.GetString(handler.Payload, 8, 4) != Resources.Messages.lu()) continue;
            var mediaInfo = Find(media, Resources.Messages.lV());
            var sampleTableCandidate = mediaInfo is null ? null : Find(mediaInfo, Resources.Messages.lv());
            var descriptionCandidate = sampleTableCandidate is null ? null : Find(sampleTableCandidate, Resources.Messages.lW());
            if (sampleTableCandidate is not null && descriptionCandidate is not null)
            {
                videoTrack = track;
                break;
            }
        }
        if (videoTrack is null)
        {
            reason = Resources.Messages.lw();
            return false;
        }
        // These lookups cannot fail, because the loop accepted the track only when this same path
        // existed.
        var videoMedia = Find(videoTrack, Resources.Messages.le())!;
        var sampleTable = Find(Find(videoMedia, Resources.Messages.lV())!, Resources.Messages.lv())!;
        var sampleDescription = Find(sampleTable, Resources.Messages.lW())!;
        // The media timescale is required. The movie timescale falls back to it, and the delta
        // falls back to 1.
        if (!TryMediaTimescale(videoMedia, out int mediaTimescale) || mediaTimescale <= 0) { reason = Resources.Messages.lX(); return false; }
        if (!TryMovieTimescale(moov, out int movieTimescale) || movieTimescale <= 0) movieTimescale = mediaTimescale;
        if (!TryReadSampleDelta(sampleTable, out int sampleDelta) || sampleDelta <= 0) sampleDelta = 1;
        if (!TryStsdFrameInfo(sampleDescription, out string codec, out int nalLengthSize, out string? codecReason)) { reason = codecReason; return false; }
        context = new RepairContext
        {
            Moov = moov,
            SampleTable = sampleTable,
            SampleDescription = sampleDescription,
            Codec = codec,
            NalLengthSize = nalLengthSize,
            Timescale = mediaTimescale,
            MovieTimescale = movieTimescale,
            SampleDelta = sampleDelta
        };
        return true;
    }

    /// <summary>
    /// Recursively parses a byte range into nodes, descending into ContainerTypes and copying the
    /// payloads of leaf boxes. It fails on any box that overruns the range or is smaller than its
    /// header. Success also requires the boxes to fill start..end exactly, with nothing left over.
    /// </summary>
    private static bool ParseBoxes(ReadOnlySpan<byte> data, int start, int end, out List<AtomNode> nodes)
    {
        nodes = [];
        int position = start;
        while (position + 8 <= end)
        {
            uint size32 = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(position, 4));
            string type = Encoding.ASCII.GetString(data.Slice(position + 4, 4));
            int headerSize = 8;
            long size;
            if (size32 == 1)
            {
                // 64-bit sizes are capped at int.MaxValue because the data is an in-memory array
                // indexed by int.
                if (position + 16 > end) return false;
                var size64 = BinaryPrimitives.ReadUInt64BigEndian(data.Slice(position + 8, 8));
                if (size64 > int.MaxValue) return false;
                size = (long)size64; headerSize = 16;
            }
            else if (size32 == 0) size = end - position;
            else size = size32;
            // A size of 0 runs to the end of the enclosing range, so such a box can only be the
            // last one there.
            if (size < headerSize || position + size > end) return false;
            int payloadStart = position + headerSize;
            int payloadLength = (int)size - headerSize;
            var node = new AtomNode { AtomType = type };
            if (ContainerTypes.Contains(type))
            {
                if (!ParseBoxes(data, payloadStart, payloadStart + payloadLength, out var children)) return false;
                node.Children = children;
            }
            else node.Payload = data.Slice(payloadStart, payloadLength).ToArray();
            nodes.Add(node);
            position += (int)size;
        }
        // Fewer than eight leftover bytes leave position short of end, and the parse fails.
        return position == end;
    }

    /// <summary>
    /// Lazily yields every direct child of the given type, in order. A leaf node yields nothing.
    /// </summary>
    private static IEnumerable<AtomNode> EnumerateChildren(AtomNode parent, string type)
    {
        if (parent.Children is null) yield break;
        foreach (var child in parent.Children)
        {
            if (string.Equals(child.AtomType, type, StringComparison.Ordinal))
                yield return child;
        }
    }

    /// <summary>
    /// Finds the first direct child of the type, not a deeper descendant; FindDescendant searches
    /// deeper.
    /// </summary>
    private static AtomNode? Find(AtomNode parent, string type)
    {
        if (parent.Children is null) return null;
        foreach (var child in parent.Children)
        {
            if (string.Equals(child.AtomType, type, StringComparison.Ordinal)) return child;
        }
        return null;
    }

    /// <summary>
    /// Reads the 32-bit timescale from header box lF(). After 4 bytes of version and flags come the
    /// creation and modification times, 4 bytes each in version 0 or 8 bytes each in version 1, so
    /// the timescale sits at offset 12 or 20.
    /// </summary>
    private static bool TryMediaTimescale(AtomNode media, out int timescale)
    {
        timescale = 0;
        var header = Find(media, Resources.Messages.lF());
        // Requires a payload of at least 20 bytes for version 0 and 32 for version 1. A value of
        // zero or above int.MaxValue fails.
        if (header is null || header.Payload.Length < 20) return false;
        byte version = header.Payload[0];
        int offset = version == 1 ? 20 : 12;
        if (version == 1 && header.Payload.Length < 32) return false;
        if (offset + 4 > header.Payload.Length) return false;
        uint value = BinaryPrimitives.ReadUInt32BigEndian(header.Payload.AsSpan(offset, 4));
        if (value == 0 || value > int.MaxValue) return false;
        timescale = (int)value; return true;
    }

    /// <summary>
    /// Applies the same layout rule to header box lD(), with a 16-byte minimum for version 0.
    /// </summary>
    private static bool TryMovieTimescale(AtomNode moov, out int timescale)
    {
        timescale = 0;
        var header = Find(moov, Resources.Messages.lD());
        if (header is null || header.Payload.Length < 16) return false;
        byte version = header.Payload[0];
        int offset = version == 1 ? 20 : 12;
        if (version == 1 && header.Payload.Length < 32) return false;
        if (offset + 4 > header.Payload.Length) return false;
        uint value = BinaryPrimitives.ReadUInt32BigEndian(header.Payload.AsSpan(offset, 4));
        if (value == 0 || value > int.MaxValue) return false;
        timescale = (int)value; return true;
    }

    /// <summary>
    /// Averages the time-to-sample table: total duration divided by total count, truncated. For
    /// entries 10×512 and 2×1024, that is 7168 / 12 = 597. The rebuilt table then gives every
    /// sample this one delta.
    /// </summary>
    private static bool TryReadSampleDelta(AtomNode sampleTable, out int delta)
    {
        delta = 0;
        var box = Find(sampleTable, Resources.Messages.lx());
        if (box is null || box.Payload.Length < 8) return false;
        uint entryCount = BinaryPrimitives.ReadUInt32BigEndian(box.Payload.AsSpan(4, 4));
        // The entry count must be nonzero and fit the payload at eight bytes per entry.
        if (entryCount == 0 || box.Payload.Length < 8 + (long)entryCount * 8) return false;
        long totalCount = 0, totalDuration = 0;
        for (int i = 0; i < entryCount; i++)
        {
            int entry = 8 + i * 8;
            uint count = BinaryPrimitives.ReadUInt32BigEndian(box.Payload.AsSpan(entry, 4));
            uint sampleDelta = BinaryPrimitives.ReadUInt32BigEndian(box.Payload.AsSpan(entry + 4, 4));
            totalCount += count; totalDuration += (long)count * sampleDelta;
        }
        if (totalCount == 0 || totalDuration <= 0) return false;
        long average = totalDuration / totalCount;
        // An average that truncates to zero becomes 1, so durations stay positive.
        if (average <= 0) average = 1;
        if (average > int.MaxValue) return false;
        delta = (int)average; return true;
    }

    /// <summary>
    /// Reads the first sample entry's four-character type at payload offset 12, after version and
    /// flags, entry count and entry size, and picks a codec from it. The length-prefix size is the
    /// low two bits of one byte in the located configuration box, plus one, so it is always between
    /// 1 and 4.
    /// </summary>
    private static bool TryStsdFrameInfo(AtomNode sampleDescription, out string codec, out int nalLengthSize, out string? reason)
    {
        codec = string.Empty; nalLengthSize = 4; reason = null;
        if (sampleDescription.Payload.Length < 16) { reason = Resources.Messages.lY(); return false; }
        var entryType = Encoding.ASCII.GetString(sampleDescription.Payload, 12, 4);
        var payload = sampleDescription.Payload;
        if (entryType == Resources.Messages.lQ() || entryType == Resources.Messages.ly())
        {
            // The configuration box is found by searching the whole description payload for its
            // type string. config is the index of that type, so the box payload starts at config +
            // 4 and the byte read is payload byte 4.
            int config = FileHelper.IndexOfAscii(payload, Resources.Messages.lZ(), 0);
            if (config < 0 || config + 9 > payload.Length) { reason = Resources.Messages.lz(); return false; }
            codec = Resources.Messages.MA();
            nalLengthSize = (payload[config + 8] & 3) + 1;
        }
        else if (entryType == Resources.Messages.Ma() || entryType == Resources.Messages.MB())
        {
            // For this entry family the byte read is payload byte 21 of the configuration box, so
            // 26 bytes must exist from the type index onward.
            int config = FileHelper.IndexOfAscii(payload, Resources.Messages.Mb(), 0);
            if (config < 0 || config + 26 > payload.Length) { reason = Resources.Messages.MC(); return false; }
            codec = Resources.Messages.Mc();
            nalLengthSize = (payload[config + 25] & 3) + 1;
        }
        else { reason = Resources.Messages.MD() + entryType + Resources.Messages.hg(); return false; }

        if (nalLengthSize is < 1 or > 4) { reason = Resources.Messages.Md(); return false; }
        return true;
    }

    /// <summary>
    /// Maps every sample in the size table to a file position by walking the chunk table with the
    /// sample-to-chunk runs; samples in a chunk lie back to back from the chunk offset. It fails
    /// when any sample is empty or falls outside the media payload. It also fails when a chunk maps
    /// to zero samples or when the chunks hold fewer samples than the size table lists.
    /// </summary>
    private static bool TryGetStszVideoSamples(AtomNode sampleTable, long mdatStart, long mdatEnd, out int sampleCount, out List<(long Offset, int Size)> samples, out string? reason)
    {
        samples = [];
        reason = null;
        sampleCount = 0;
        if (!TryReadStsz(sampleTable, out int count, out var sizes))
        {
            reason = Resources.Messages.ME();
            return false;
        }
        if (!TryReadStsc(sampleTable, out var chunkEntries))
        {
            reason = Resources.Messages.Me();
            return false;
        }
        if (!TryReadStco(sampleTable, out var chunkOffsets))
        {
            reason = Resources.Messages.MF();
            return false;
        }
        int sampleIndex = 0;
        // Chunks beyond the last sample are ignored; the loop stops once every listed sample has
        // been placed.
        for (int chunk = 0; chunk < chunkOffsets.Length && sampleIndex < count; chunk++)
        {
            // Chunk numbers in the sample-to-chunk table start at 1.
            uint samplesInChunk = SamplesForChunk(chunkEntries, (uint)(chunk + 1));
            if (samplesInChunk == 0)
            {
                reason = Resources.Messages.Mf();
                return false;
            }
            long position = chunkOffsets[chunk];
            for (uint i = 0; i < samplesInChunk && sampleIndex < count; sampleIndex++, i++)
            {
                long size = sizes[sampleIndex];
                // Chunk offsets are absolute file positions, so samples are checked against this
                // file's media payload bounds.
                if (position < mdatStart || position + size > mdatEnd || size <= 0)
                {
                    reason = $"{Resources.Messages.MG()}{sampleIndex + 1}{Resources.Messages.Mg()}";
                    return false;
                }
                samples.Add((position, (int)size));
                position += size;
            }
        }
        if (sampleIndex != count) { reason = Resources.Messages.MH(); return false; }
        sampleCount = count;
        return true;
    }

    /// <summary>
    /// Reads the size table. A nonzero fixed size at payload offset 4 applies to every sample;
    /// otherwise one 32-bit size per entry follows the count at offset 8. A count of zero or above
    /// 50 million fails.
    /// </summary>
    private static bool TryReadStsz(AtomNode sampleTable, out int count, out uint[] sizes)
    {
        count = 0;
        sizes = [];
        var box = Find(sampleTable, Resources.Messages.Mh());
        if (box is null || box.Payload.Length < 12) return false;
        uint fixedSize = BinaryPrimitives.ReadUInt32BigEndian(box.Payload.AsSpan(4, 4));
        uint entryCount = BinaryPrimitives.ReadUInt32BigEndian(box.Payload.AsSpan(8, 4));
        if (entryCount == 0 || entryCount > 50_000_000) return false;
        int entries = (int)entryCount;
        if (fixedSize != 0)
        {
            sizes = new uint[entries]; Array.Fill(sizes, fixedSize); count = entries; return true;
        }
        if (box.Payload.Length < 12 + (long)entries * 4) return false;
        sizes = new uint[entries];
        for (int i = 0; i < entries; i++) sizes[i] = BinaryPrimitives.ReadUInt32BigEndian(box.Payload.AsSpan(12 + i * 4, 4));
        count = entries; return true;
    }

    /// <summary>
    /// Reads the sample-to-chunk entries as (first chunk, samples per chunk) pairs. Each 12-byte
    /// entry also holds a third field, which is skipped.
    /// </summary>
    private static bool TryReadStsc(AtomNode sampleTable, out List<(uint FirstChunk, uint SamplesPerChunk)> entries)
    {
        entries = [];
        var box = Find(sampleTable, Resources.Messages.MI());
        if (box is null || box.Payload.Length < 8) return false;
        uint entryCount = BinaryPrimitives.ReadUInt32BigEndian(box.Payload.AsSpan(4, 4));
        if (entryCount == 0 || box.Payload.Length < 8 + (long)entryCount * 12) return false;
        for (int i = 0; i < entryCount; i++)
        {
            int entry = 8 + i * 12;
            uint firstChunk = BinaryPrimitives.ReadUInt32BigEndian(box.Payload.AsSpan(entry, 4));
            uint samplesPerChunk = BinaryPrimitives.ReadUInt32BigEndian(box.Payload.AsSpan(entry + 4, 4));
            entries.Add((firstChunk, samplesPerChunk));
        }
        return true;
    }

    /// <summary>
    /// Returns the samples-per-chunk of the last entry whose first chunk is at most chunkNumber,
    /// and stops at the first entry beyond it, so entries are read as ascending. With entries
    /// (1,30) and (5,10), chunk 4 gets 30 and chunk 7 gets 10. A chunk before the first entry gets
    /// 0.
    /// </summary>
    private static uint SamplesForChunk(List<(uint FirstChunk, uint SamplesPerChunk)> entries, uint chunkNumber)
    {
        uint samples = 0;
        foreach (var (firstChunk, samplesPerChunk) in entries)
        {
            if (chunkNumber < firstChunk) break;
            samples = samplesPerChunk;
        }
        return samples;
    }

    /// <summary>
    /// Prefers the 32-bit chunk table Mi() and falls back to the 64-bit table MJ(). A 32-bit table
    /// that is present but malformed fails without trying the other. 64-bit values above the range
    /// of long fail.
    /// </summary>
    private static bool TryReadStco(AtomNode sampleTable, out long[] offsets)
    {
        offsets = [];
        var stco = Find(sampleTable, Resources.Messages.Mi());
        if (stco is not null && stco.Payload.Length >= 8)
        {
            uint entryCount = BinaryPrimitives.ReadUInt32BigEndian(stco.Payload.AsSpan(4, 4));
            if (entryCount == 0 || stco.Payload.Length < 8 + (long)entryCount * 4) return false;
            offsets = new long[(int)entryCount];
            for (int i = 0; i < entryCount; i++) offsets[i] = BinaryPrimitives.ReadUInt32BigEndian(stco.Payload.AsSpan(8 + i * 4, 4));
            return true;
        }
        var co64 = Find(sampleTable, Resources.Messages.MJ());
        if (co64 is not null && co64.Payload.Length >= 8)
        {
            uint entryCount = BinaryPrimitives.ReadUInt32BigEndian(co64.Payload.AsSpan(4, 4));
            if (entryCount == 0 || co64.Payload.Length < 8 + (long)entryCount * 8) return false;
            offsets = new long[(int)entryCount];
            for (int i = 0; i < entryCount; i++)
            {
                var value = BinaryPrimitives.ReadUInt64BigEndian(co64.Payload.AsSpan(8 + i * 8, 8));
                if (value > long.MaxValue) return false;
                offsets[i] = (long)value;
            }
            return true;
        }
        return false;
    }

    // ── 构建 ────────────────────────────────────────────────────
    private static List<SampleRecord> TryBuildSampleMap(FileStream source, long start, long end, string codec, int nalLengthSize, List<string> notes, out bool annexB, out int dropped, CancellationToken ct)
    {
        // Chooses the scanner. Media data up to the in-memory limit is read whole and may be Annex
        // B or length-prefixed; larger data is streamed and must be length-prefixed.
        annexB = false; dropped = 0;
        long length = end - start;
        if (length <= MaxInMemoryMdatBytes)
        {
            // A short read leaves the tail of body zero-filled and only adds a note.
            var body = new byte[checked((int)length)];
            if (ReadFull(source, start, body) != body.Length)
                notes.Add(Resources.Messages.Mj());
            return TryBuildSampleMap(body, start, codec, nalLengthSize, out annexB, out dropped);
        }

        // Large data that begins with a start code and does not parse as length-prefixed is
        // rejected with a note and no records, which makes RepairFile report the file unrepairable.
        if (StartsWithStartCode(source, start, end) && !LooksLengthPrefixed(source, start, end, codec, nalLengthSize))
        {
            notes.Add(Resources.Messages.MK());
            return [];
        }

        return TryBuildLengthPrefixedSampleMap(source, start, end, codec, nalLengthSize, ct, out dropped);
    }

    /// <summary>
    /// Checks up to the first 8 bytes of the range for a 4-byte or 3-byte start code. A short read
    /// returns false.
    /// </summary>
    private static bool StartsWithStartCode(FileStream stream, long start, long end)
    {
        var probe = new byte[(int)Math.Min(8, end - start)];
        if (ReadFull(stream, start, probe) != probe.Length) return false;
        return probe.AsSpan().StartsWith<byte>(new byte[] { 0, 0, 0, 1 }) || probe.AsSpan().StartsWith<byte>(new byte[] { 0, 0, 1 });
    }

    /// <summary>
    /// Decides the format from the first units only. A buffer that begins with a start code is
    /// Annex B unless its first units also parse as length-prefixed; anything else is
    /// length-prefixed with nalLengthSize.
    /// </summary>
    private static List<SampleRecord> TryBuildSampleMap(byte[] data, long dataOffset, string codec, int nalLengthSize, out bool annexB, out int dropped)
    {
        dropped = 0;
        annexB = StartsWithStartCode(data) && !LooksLengthPrefixed(new MemoryStream(data, false), 0, data.Length, codec, nalLengthSize);
        var records = new List<SampleRecord>();
        if (annexB)
            TryBuildAnnexBSampleMap(data, dataOffset, codec, records, ref dropped);
        else
            TryBuildLengthPrefixedSampleMap(data, dataOffset, codec, nalLengthSize, records, ref dropped);
        return records;
    }

    private static bool StartsWithStartCode(ReadOnlySpan<byte> data) =>
        data.StartsWith<byte>(new byte[] { 0, 0, 0, 1 }) || data.StartsWith<byte>(new byte[] { 0, 0, 1 });

    /// <summary>
    /// Reports whether the first unit, and the second when one follows, parse as length-prefixed
    /// units with valid headers inside start..end.
    /// </summary>
    private static bool LooksLengthPrefixed(Stream stream, long start, long end, string codec, int nalLengthSize)
    {
        var unit = new byte[nalLengthSize + 1];
        long position = start;
        for (int i = 0; i < 2 && position < end; i++)
        {
            if (position + unit.Length > end || ReadFull(stream, position, unit) != unit.Length) return false;
            long nalLength = ReadBig(unit.AsSpan(0, nalLengthSize));
            if (nalLength <= 0 || position + nalLengthSize + nalLength > end || !IsValidNalHeader(codec, unit[nalLengthSize])) return false;
            position += nalLengthSize + nalLength;
        }
        return true;
    }

    /// <summary>
    /// Walks length-prefixed units from the start of the buffer. A position is rejected if its
    /// length is zero, runs past the buffer, or is followed by an invalid header byte; the walk
    /// then moves on one byte, so dropped counts skipped byte positions, not units. Record offsets
    /// are absolute file positions of the prefix, and Size includes the prefix.
    /// </summary>
    private static void TryBuildLengthPrefixedSampleMap(byte[] data, long dataOffset, string codec, int nalLengthSize, List<SampleRecord> records, ref int dropped)
    {
        int offset = 0;
        // The prefix plus one header byte must lie in range before anything is read.
        while (offset + nalLengthSize + 1 <= data.Length)
        {
            long nalLength = ReadBig(data.AsSpan(offset, nalLengthSize));
            long headerOffset = offset + nalLengthSize;
            if (nalLength <= 0 || headerOffset + nalLength > data.Length || !IsValidNalHeader(codec, data[(int)headerOffset]))
            {
                dropped++;
                offset++;
                continue;
            }
            int nalType = GetNalType(codec, data[(int)headerOffset]);
            records.Add(new SampleRecord
            {
                Offset = dataOffset + offset,
                Size = checked((int)(nalLengthSize + nalLength)),
                NalType = nalType,
                IsVcl = IsVclNalType(codec, nalType),
                IsSync = IsIdrNalType(codec, nalType),
                IsNonVcl = IsParameterSetNalType(codec, nalType)
            });
            // Jumps to the byte after the unit. Checked arithmetic throws instead of wrapping on
            // an oversized unit.
            offset = checked((int)(headerOffset + nalLength));
        }
    }

    /// <summary>
    /// Splits the buffer at three-byte start codes. Each unit runs from the byte after one start
    /// code to the next start code, minus trailing zeros, so the leading zero of a four-byte start
    /// code is trimmed from the previous unit. Offsets point at the unit's header byte, and Size
    /// excludes the start code.
    /// </summary>
    private static void TryBuildAnnexBSampleMap(byte[] data, long dataOffset, string codec, List<SampleRecord> records, ref int dropped)
    {
        int offset = 0;
        while (offset + 3 <= data.Length)
        {
            int start = ByteArrayIndexOfStartCode(data, offset);
            if (start < 0)
                break;
            int headerOffset = start + 3;
            // A start code in the last three bytes has no unit after it.
            if (headerOffset >= data.Length)
                break;
            int nextStart = ByteArrayIndexOfStartCode(data, headerOffset);
            int endOffset = nextStart < 0 ? data.Length : TrimTrailingZeroBytes(data, headerOffset, nextStart);
            int length = endOffset - headerOffset;
            // An empty unit, such as two start codes back to back, is skipped without counting as
            // dropped.
            if (length <= 0)
            {
                offset = start + 3;
                continue;
            }
            byte header = data[headerOffset];
            int nalType = GetNalType(codec, header);
            // A unit with an invalid header is dropped whole, and the scan resumes at the next
            // start code.
            if (!IsValidNalHeader(codec, header))
            {
                dropped++;
                offset = nextStart < 0 ? data.Length : nextStart;
                continue;
            }
            records.Add(new SampleRecord
            {
                Offset = dataOffset + headerOffset,
                Size = length,
                NalType = nalType,
                IsVcl = IsVclNalType(codec, nalType),
                IsSync = IsIdrNalType(codec, nalType),
                IsNonVcl = IsParameterSetNalType(codec, nalType)
            });
            offset = nextStart < 0 ? data.Length : nextStart;
        }
    }

    /// <summary>
    /// Searches linearly for 00 00 01 from the given index; returns -1 when none remains.
    /// </summary>
    private static int ByteArrayIndexOfStartCode(byte[] data, int from)
    {
        for (int i = from; i + 3 <= data.Length; i++)
        {
            if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1) return i;
        }
        return -1;
    }

    /// <summary>
    /// Moves end back over zero bytes but never past start. For example, 65 88 00 00 00 01 puts the
    /// next start code at index 3 and trims the unit to 65 88.
    /// </summary>
    private static int TrimTrailingZeroBytes(byte[] data, int start, int end)
    {
        int trimmed = end;
        while (trimmed > start && data[trimmed - 1] == 0) trimmed--;
        return trimmed;
    }

    /// <summary>
    /// Runs the same length-prefixed walk through a 1 MiB window. Only the prefix and header byte
    /// must be in the window; unit bodies are never read, since a record needs only their position
    /// and length. The window is refilled at the current position whenever that pair is not
    /// covered, and cancellation is checked on every iteration.
    /// </summary>
    private static List<SampleRecord> TryBuildLengthPrefixedSampleMap(FileStream stream, long start, long end, string codec, int nalLengthSize, CancellationToken ct, out int dropped)
    {
        dropped = 0;
        var records = new List<SampleRecord>();
        var windowBuffer = new byte[1 << 20];
        long windowStart = start;
        int bytesRead = 0;
        long position = start;
        while (position + nalLengthSize + 1 <= end)
        {
            ct.ThrowIfCancellationRequested();
            // Stops when a refill cannot supply a prefix plus header byte, such as after a short
            // read.
            if (!EnsureWindow()) break;
            int index = checked((int)(position - windowStart));
            long nalLength = ReadBig(windowBuffer.AsSpan(index, nalLengthSize));
            long headerPosition = position + nalLengthSize;
            // Uses the same resync rule as the in-memory walk: each rejected position adds one to
            // dropped and advances one byte.
            if (nalLength <= 0 || headerPosition + nalLength > end || !IsValidNalHeader(codec, windowBuffer[index + nalLengthSize]))
            {
                dropped++;
                position++;
                continue;
            }
            byte header = windowBuffer[index + nalLengthSize];
            int nalType = GetNalType(codec, header);
            records.Add(new SampleRecord
            {
                Offset = position,
                Size = checked((int)(nalLengthSize + nalLength)),
                NalType = nalType,
                IsVcl = IsVclNalType(codec, nalType),
                IsSync = IsIdrNalType(codec, nalType),
                IsNonVcl = IsParameterSetNalType(codec, nalType)
            });
            position = headerPosition + nalLength;
        }
        return records;

        // Local function that shares position, windowStart and bytesRead with the loop. A refill
        // discards the old window contents.
        bool EnsureWindow()
        {
            if (position >= windowStart && position - windowStart + nalLengthSize + 1L <= bytesRead) return true;
            if (position + nalLengthSize + 1L > end) return false;
            windowStart = position;
            int count = (int)Math.Min(1L << 20, end - position);
            bytesRead = ReadFull(stream, position, windowBuffer.AsSpan(0, count));
            return bytesRead > nalLengthSize;
        }
    }

    /// <summary>
    /// Returns the big-endian unsigned value of up to four bytes. A long holds every such value, so
    /// the result is never negative.
    /// </summary>
    private static long ReadBig(ReadOnlySpan<byte> bytes)
    {
        long value = 0;
        foreach (byte b in bytes) value = (value << 8) | b;
        return value;
    }

    /// <summary>
    /// For codec Mc() the type is the six bits in positions 1–6 of the first header byte; for any
    /// other codec it is the low five bits. For example, header 0x65 gives 5 for the other codec.
    /// </summary>
    private static int GetNalType(string codec, byte header) => codec == Resources.Messages.Mc() ? (header >> 1) & 0x3F : header & 0x1F;

    private static bool IsValidNalHeader(string codec, byte header)
    {
        if ((header & 0x80) != 0)
            return false; // forbidden_zero_bit
        int nalType = GetNalType(codec, header);
        // For Mc() every type up to 40 passes. For other codecs only types 1 to 23 pass, so type 0
        // and types 24–31 are rejected.
        return codec == Resources.Messages.Mc() ? nalType <= 40 : nalType is >= 1 and <= 23;
    }

    /// <summary>
    /// A record's IsVcl comes from this test: types 1–5, or any type up to 31 for Mc().
    /// </summary>
    private static bool IsVclNalType(string codec, int nalType) => codec == Resources.Messages.Mc() ? nalType <= 31 : nalType is >= 1 and <= 5;

    /// <summary>
    /// A record's IsSync comes from this test. It later decides which runs enter the sync table.
    /// </summary>
    private static bool IsIdrNalType(string codec, int nalType) => codec == Resources.Messages.Mc() ? nalType is >= 16 and <= 23 : nalType == 5;

    /// <summary>
    /// Records of these types set IsNonVcl. Such a record starts a new run once the current run
    /// already holds an IsVcl record.
    /// </summary>
    private static bool IsParameterSetNalType(string codec, int nalType) => codec == Resources.Messages.Mc() ? nalType is >= 32 and <= 35 or 39 : nalType is >= 6 and <= 9;

    /// <summary>
    /// Merges consecutive records into runs that become output samples. A run closes once it holds
    /// an IsVcl record and the next record is itself IsVcl, is IsNonVcl, or (for
    /// length-prefixed data) does not start where the previous record ended. Records before the
    /// first IsVcl record join the run that follows, and a trailing run without one is
    /// discarded.
    /// </summary>
    private static List<SampleRun> GroupSamples(List<SampleRecord> samples, int nalLengthSize, bool annexB)
    {
        var runs = new List<SampleRun>();
        SampleRun? current = null;
        SampleRecord? previous = null;
        foreach (var sample in samples)
        {
            // Gaps matter only for length-prefixed data, because those runs are later copied as
            // one contiguous byte range. Annex B runs keep each unit's location instead.
            bool gap = !annexB && current is not null && previous is not null && sample.Offset != previous.Offset + previous.Size;
            if (current is not null && current.HasVcl && (sample.IsVcl || sample.IsNonVcl || gap))
            {
                if (current.HasVcl) runs.Add(current);
                current = null;
            }
            current ??= new SampleRun { KeepsSampleList = annexB, NalLengthSize = nalLengthSize };
            // Annex B units gain a length prefix when written, so the run's output Length counts
            // nalLengthSize extra bytes per unit. For example, units of 100 and 50 bytes with
            // 4-byte prefixes give 158.
            if (annexB)
            {
                current.SampleLocations.Add((sample.Offset, sample.Size));
                current.Length += nalLengthSize + sample.Size;
            }
            else
            {
                // The first record of a length-prefixed run fixes where its contiguous copy
                // starts; that record's Size already includes the prefix.
                if (current.TotalBytes == 0)
                    current.StartOffset = sample.Offset;
                current.TotalBytes += sample.Size;
                current.Length += sample.Size;
            }
            current.HasVcl = current.HasVcl || sample.IsVcl;
            // HasSync marks the runs that will be listed in the sync table.
            current.HasSync = current.HasSync || sample.IsSync;
            previous = sample;
        }
        if (current is not null && current.HasVcl) runs.Add(current);
        return runs;
    }

    /// <summary>
    /// Keeps every non-track child and the first track whose handler subtype equals lu(). Every
    /// other track is returned as removed, including later tracks of that subtype and tracks
    /// without a handler. The children list is replaced rather than edited in place.
    /// </summary>
    private static List<AtomNode> RemoveExtraTracks(AtomNode moov)
    {
        var removed = new List<AtomNode>();
        if (moov.Children is null) return removed;
        int videoTracks = 0;
        var kept = new List<AtomNode>();
        foreach (var child in moov.Children)
        {
            if (child.AtomType != Resources.Messages.ld()) { kept.Add(child); continue; }
            var media = Find(child, Resources.Messages.le());
            var handler = media is null ? null : Find(media, Resources.Messages.lU());
            if (handler is not null && handler.Payload.Length >= 12 && Encoding.ASCII.GetString(handler.Payload, 8, 4) == Resources.Messages.lu() && videoTracks == 0)
            {
                videoTracks++;
                kept.Add(child);
            }
            else removed.Add(child);
        }
        moov.Children = kept;
        return removed;
    }

    /// <summary>
    /// Drops every known sample-table child and inserts the newly built tables directly after the
    /// description box lW(), or at the front when that box is absent. Known children are matched by
    /// name after a cheap switch on the third character. All other children keep their original
    /// order.
    /// </summary>
    private static void RebuildSampleTable(AtomNode sampleTable, List<SampleRun> runs, int sampleDelta)
    {
        sampleTable.Children ??= [];
        var keep = new List<AtomNode>();
        foreach (var child in sampleTable.Children)
        {
            string n = child.AtomType;
            bool sample = n.Length == 4 && n[2] switch
            {
                't' => n == Resources.Messages.lx() || n == Resources.Messages.Mk() || n == Resources.Messages.ML(),
                's' => n == Resources.Messages.MI() || n == Resources.Messages.Mh() || n == Resources.Messages.Ml() || n == Resources.Messages.MM(),
                'z' => n == Resources.Messages.Mm(),
                'c' => n == Resources.Messages.Mi(),
                '6' => n == Resources.Messages.MJ(),
                'l' => n == Resources.Messages.MN(),
                'd' => n == Resources.Messages.Mn() || n == Resources.Messages.MO(),
                'g' => n == Resources.Messages.Mo(),
                'p' => n == Resources.Messages.MP(),
                'b' => n == Resources.Messages.Mp(),
                'i' => n == Resources.Messages.MQ() || n == Resources.Messages.Mq(),
                _ => false,
            };
            if (!sample) keep.Add(child);
        }

        int insertIndex = 0;
        for (int i = 0; i < keep.Count; i++)
        {
            if (keep[i].AtomType == Resources.Messages.lW()) { insertIndex = i + 1; break; }
        }

        var section = new List<AtomNode>
        {
            BuildStts(runs.Count, sampleDelta),
            BuildStsc(runs.Count),
            BuildStsz(runs),
            BuildStco()
        };
        // Sync sample numbers are 1-based. The sync table is written only when some, but not all,
        // runs qualify.
        var syncSamples = new List<int>();
        for (int i = 0; i < runs.Count; i++)
        {
            if (runs[i].HasSync) syncSamples.Add(i + 1);
        }
        if (syncSamples.Count > 0 && syncSamples.Count < runs.Count)
            section.Add(BuildStss(syncSamples));

        keep.InsertRange(insertIndex, section);
        sampleTable.Children = keep;
    }

    /// <summary>
    /// Writes a single time-to-sample entry in which every sample lasts sampleDelta. Bytes 0–3 stay
    /// zero as version and flags.
    /// </summary>
    private static AtomNode BuildStts(int sampleCount, int sampleDelta)
    {
        var payload = new byte[16];
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(4, 4), 1);
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(8, 4), (uint)sampleCount);
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(12, 4), (uint)sampleDelta);
        return new AtomNode { AtomType = Resources.Messages.lx(), Payload = payload };
    }

    /// <summary>
    /// Writes a single entry that puts all samples in chunk 1 with description index 1, so one
    /// chunk offset covers the whole media payload.
    /// </summary>
    private static AtomNode BuildStsc(int sampleCount)
    {
        var payload = new byte[20];
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(4, 4), 1);
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(8, 4), 1);
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(12, 4), (uint)sampleCount);
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(16, 4), 1);
        return new AtomNode { AtomType = Resources.Messages.MI(), Payload = payload };
    }

    /// <summary>
    /// Writes variable sizes (fixed size 0) with one 32-bit entry per run, in run order, which
    /// matches the order in which WriteRebuiltFile writes the runs.
    /// </summary>
    private static AtomNode BuildStsz(List<SampleRun> runs)
    {
        var payload = new byte[12 + runs.Count * 4];
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(4, 4), 0);
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(8, 4), (uint)runs.Count);
        for (int i = 0; i < runs.Count; i++)
            BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(12 + i * 4, 4), (uint)runs[i].Length);
        return new AtomNode { AtomType = Resources.Messages.Mh(), Payload = payload };
    }

    /// <summary>
    /// Declares one chunk whose offset is left at 0 here. TrySetChunkOffset fills it in within the
    /// serialised bytes once the payload position is known.
    /// </summary>
    private static AtomNode BuildStco()
    {
        var payload = new byte[12];
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(4, 4), 1);
        return new AtomNode { AtomType = Resources.Messages.Mi(), Payload = payload };
    }

    /// <summary>
    /// Writes the count followed by 1-based sample numbers.
    /// </summary>
    private static AtomNode BuildStss(List<int> syncSamples)
    {
        var payload = new byte[8 + syncSamples.Count * 4];
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(4, 4), (uint)syncSamples.Count);
        for (int i = 0; i < syncSamples.Count; i++) BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(8 + i * 4, 4), (uint)syncSamples[i]);
        return new AtomNode { AtomType = Resources.Messages.Ml(), Payload = payload };
    }

    /// <summary>
    /// Writes the duration field of the first box of the given type at or below node, using the
    /// field offset for version 0 or 1. Only the three header types named here are handled; any
    /// other type is ignored. A payload too short for the field is left unchanged.
    /// </summary>
    private static void PatchDuration(AtomNode node, string type, long duration)
    {
        AtomNode? target = string.Equals(node.AtomType, type, StringComparison.Ordinal) ? node : FindDescendant(node, type);
        if (target is null || target.Payload.Length < 4) return;
        byte version = target.Payload[0];
        int offset;
        // The duration offsets are 16 or 24 for lD() and lF(), and 20 or 28 for lE(), for version
        // 0 and version 1 respectively.
        if (type == Resources.Messages.lD()) offset = version == 1 ? 24 : 16;
        else if (type == Resources.Messages.lE()) offset = version == 1 ? 28 : 20;
        else if (type == Resources.Messages.lF()) offset = version == 1 ? 24 : 16;
        else return;
        if (version == 1)
        {
            if (offset + 8 > target.Payload.Length) return;
            ulong value = (ulong)(duration <= 0L ? 0L : duration);
            BinaryPrimitives.WriteUInt64BigEndian(target.Payload.AsSpan(offset, 8), value);
        }
        else
        {
            if (offset + 4 > target.Payload.Length) return;
            // Version 0 fields are 32 bits, so larger durations are clamped to 0xFFFFFFFF and
            // non-positive ones become zero.
            uint value = duration <= 0 ? 0u : (uint)Math.Min(duration, 0xFFFFFFFFL);
            BinaryPrimitives.WriteUInt32BigEndian(target.Payload.AsSpan(offset, 4), value);
        }
    }

    /// <summary>
    /// Searches depth-first, in pre-order, below node; node itself is not tested.
    /// </summary>
    private static AtomNode? FindDescendant(AtomNode node, string type)
    {
        if (node.Children is null) return null;
        foreach (var child in node.Children)
        {
            if (string.Equals(child.AtomType, type, StringComparison.Ordinal)) return child;
            var found = FindDescendant(child, type);
            if (found is not null) return found;
        }
        return null;
    }

    /// <summary>
    /// Converts a duration between timescales, rounding half away from zero and never returning
    /// less than 1. A non-positive source timescale returns the input unchanged. For example,
    /// 153600 converted from timescale 15360 to 1000 gives 10000.
    /// </summary>
    private static long ScaleDuration(long duration, int fromTimescale, int toTimescale) =>
        fromTimescale <= 0 ? duration : Math.Max(1L, (long)Math.Round((double)duration * toTimescale / fromTimescale, MidpointRounding.AwayFromZero));

    // ── box IO ──────────────────────────────────────────────────
    private static byte[] Serialize(AtomNode node)
    {
        // Serialises a node and all its children into one byte array.
        using var stream = new MemoryStream();
        WriteBox(stream, node);
        return stream.ToArray();
    }

    /// <summary>
    /// Writes a node recursively. Children are serialised first into a temporary stream, because
    /// the parent's size depends on their total length. A node with Children ignores its Payload.
    /// </summary>
    private static void WriteBox(Stream stream, AtomNode node)
    {
        byte[] payload;
        if (node.Children is not null)
        {
            using var children = new MemoryStream();
            foreach (var child in node.Children) WriteBox(children, child);
            payload = children.ToArray();
        }
        else payload = node.Payload;

        long size = BoxHeaderSize + payload.Length;
        // In the 64-bit form the size adds 8 more bytes for the extended size field, so the
        // written size covers the full 16-byte header.
        if (size <= 0xFFFFFFFFL) { WriteUInt32(stream, (uint)size); WriteAscii(stream, node.AtomType); }
        else { WriteUInt32(stream, 1); WriteAscii(stream, node.AtomType); WriteUInt64(stream, (ulong)(size + 8)); }
        stream.Write(payload, 0, payload.Length);
    }

    /// <summary>
    /// Patches the first chunk-offset box Mi() found in the serialised movie box. That box must
    /// hold exactly one entry, as BuildStco writes it. Offsets beyond 32 bits fail because the
    /// entry is 32-bit.
    /// </summary>
    private static bool TrySetChunkOffset(byte[] moov, long offset, out string? error)
    {
        error = null;
        int payloadStart = FindPayloadOffset(moov, Resources.Messages.Mi());
        if (payloadStart < 0) { error = Resources.Messages.MR(); return false; }
        if (payloadStart + 12 > moov.Length) { error = Resources.Messages.Mr(); return false; }
        if (BinaryPrimitives.ReadUInt32BigEndian(moov.AsSpan(payloadStart + 4, 4)) != 1)
        {
            error = Resources.Messages.MS(); return false;
        }
        if (offset > 0xFFFFFFFFL) { error = Resources.Messages.Ms(); return false; }
        BinaryPrimitives.WriteUInt32BigEndian(moov.AsSpan(payloadStart + 8, 4), (uint)offset);
        return true;
    }

    /// <summary>
    /// Returns the byte index where the payload of the first box of the given type begins,
    /// searching depth-first into ContainerTypes. Returns -1 when the box is absent or a size is
    /// inconsistent. The index points into data, so writing through it changes the serialised bytes
    /// directly.
    /// </summary>
    private static int FindPayloadOffset(byte[] data, string type)
    {
        int position = 0;
        while (position + 8 <= data.Length)
        {
            uint size32 = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(position, 4));
            string boxType = Encoding.ASCII.GetString(data, position + 4, 4);
            int headerSize = 8;
            long size;
            if (size32 == 1)
            {
                if (position + 16 > data.Length) return -1;
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(position + 8, 8));
                headerSize = 16;
            }
            else if (size32 == 0) size = data.Length - position;
            else size = size32;
            if (size < headerSize || position + size > data.Length) return -1;
            if (string.Equals(boxType, type, StringComparison.Ordinal)) return position + headerSize;
            if (ContainerTypes.Contains(boxType))
            {
                int found = FindPayloadOffset(data, position + headerSize, (int)(position + size), type);
                if (found >= 0) return found;
            }
            position += (int)size;
        }
        return -1;
    }

    /// <summary>
    /// Runs the same search restricted to start..end, and is used for container payloads.
    /// </summary>
    private static int FindPayloadOffset(byte[] data, int start, int end, string type)
    {
        int position = start;
        while (position + 8 <= end)
        {
            uint size32 = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(position, 4));
            string boxType = Encoding.ASCII.GetString(data, position + 4, 4);
            int headerSize = 8;
            long size;
            if (size32 == 1)
            {
                if (position + 16 > end) return -1;
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(position + 8, 8));
                headerSize = 16;
            }
            else if (size32 == 0) size = end - position;
            else size = size32;
            if (size < headerSize || position + size > end) return -1;
            if (string.Equals(boxType, type, StringComparison.Ordinal)) return position + headerSize;
            if (ContainerTypes.Contains(boxType))
            {
                int found = FindPayloadOffset(data, position + headerSize, (int)(position + size), type);
                if (found >= 0) return found;
            }
            position += (int)size;
        }
        return -1;
    }

    // ── 输出 ────────────────────────────────────────────────────
    private static bool TryBuildMdatPayloadOutput(FileStream source, byte[] header, byte[] moovBytes, long mdatStart, long mdatLength, string outputPath, out string? error, CancellationToken ct)
    {
        // Writes the header, the file's own movie box and the media payload copied byte for byte,
        // moving every track's chunk offsets by the distance the payload moves. For example, a
        // payload at 1048600 followed by a 32-byte header, a 5000-byte movie box and an 8-byte
        // media header now starts at 5040, so offsets shift by -1043560.
        error = null;
        if (!ParseBoxes(moovBytes, 0, moovBytes.Length, out var roots) || roots.Count != 1 || roots[0].AtomType != Resources.Messages.LV())
        {
            error = Resources.Messages.lt(); return false;
        }
        // This first serialisation only measures the movie box length needed to compute the shift.
        var moov = Serialize(roots[0]);
        // If mdatLength + 8 exceeds 32 bits, the 16-byte header is needed.
        int mdatHeaderSize = mdatLength + 8 <= 0xFFFFFFFFL ? BoxHeaderSize : LargeBoxHeaderSize;
        long payloadStart = header.Length + (long)moov.Length + mdatHeaderSize;
        long shift = payloadStart - mdatStart;
        if (!ShiftChunkOffsets(roots[0], shift, out error)) return false;
        // The tree is serialised again after shifting. Its size must not have changed, or the
        // shift was computed against the wrong payload position; the next check rejects that case.
        moov = Serialize(roots[0]);
        payloadStart = header.Length + (long)moov.Length + mdatHeaderSize;
        if (payloadStart - mdatStart != shift) { error = Resources.Messages.MT(); return false; }

        using (var output = new FileStream(outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16, FileOptions.SequentialScan))
        {
            output.Write(header, 0, header.Length);
            output.Write(moov, 0, moov.Length);
            WriteMdatHeader(output, mdatLength, mdatHeaderSize);
            var copyBuffer = new byte[1 << 16];
            FileHelper.CopySegment(source, mdatStart, mdatLength, output, copyBuffer, ct);
        }

        // With zero expected samples, verification checks only box order, cleanliness and payload
        // position, since the other tracks' tables stay as they were.
        if (VerifyOutput(outputPath, 0, payloadStart, out error)) return true;
        FileHelper.DeleteIfExists(outputPath);
        return false;
    }

    /// <summary>
    /// Adds delta to every chunk-offset entry of every track's sample table; delta 0 changes
    /// nothing. Stops at the first table that is malformed or whose shifted value leaves its range.
    /// </summary>
    private static bool ShiftChunkOffsets(AtomNode moov, long delta, out string? error)
    {
        error = null;
        if (delta == 0) return true;
        foreach (var track in EnumerateChildren(moov, Resources.Messages.ld()))
        {
            var media = Find(track, Resources.Messages.le());
            var mediaInfo = media is null ? null : Find(media, Resources.Messages.lV());
            var sampleTable = mediaInfo is null ? null : Find(mediaInfo, Resources.Messages.lv());
            if (sampleTable?.Children is not null)
            {
                foreach (var child in sampleTable.Children)
                {
                    if (child.AtomType == Resources.Messages.Mi()) { if (!ShiftStco(child, delta, out error)) return false; }
                    else if (child.AtomType == Resources.Messages.MJ() && !ShiftCo64(child, delta, out error)) return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// For 32-bit entries, shifted values must stay within 0..0xFFFFFFFF.
    /// </summary>
    private static bool ShiftStco(AtomNode box, long delta, out string? error)
    {
        error = null;
        if (box.Payload.Length < 8) { error = Resources.Messages.Mt(); return false; }
        uint entryCount = BinaryPrimitives.ReadUInt32BigEndian(box.Payload.AsSpan(4, 4));
        if (box.Payload.Length < 8 + (long)entryCount * 4) { error = Resources.Messages.MU(); return false; }
        for (int i = 0; i < entryCount; i++)
        {
            long shifted = BinaryPrimitives.ReadUInt32BigEndian(box.Payload.AsSpan(8 + i * 4, 4)) + delta;
            if (shifted < 0 || shifted > 0xFFFFFFFFL) { error = Resources.Messages.Mu(); return false; }
            BinaryPrimitives.WriteUInt32BigEndian(box.Payload.AsSpan(8 + i * 4, 4), (uint)shifted);
        }
        return true;
    }

    /// <summary>
    /// For 64-bit entries, values above the range of long fail, and so do negative results.
    /// </summary>
    private static bool ShiftCo64(AtomNode box, long delta, out string? error)
    {
        error = null;
        if (box.Payload.Length < 8) { error = Resources.Messages.MV(); return false; }
        uint entryCount = BinaryPrimitives.ReadUInt32BigEndian(box.Payload.AsSpan(4, 4));
        if (box.Payload.Length < 8 + (long)entryCount * 8) { error = Resources.Messages.Mv(); return false; }
        for (int i = 0; i < entryCount; i++)
        {
            ulong value = BinaryPrimitives.ReadUInt64BigEndian(box.Payload.AsSpan(8 + i * 8, 8));
            if (value > long.MaxValue) { error = Resources.Messages.MW(); return false; }
            long shifted = (long)value + delta;
            if (shifted < 0) { error = Resources.Messages.Mw(); return false; }
            BinaryPrimitives.WriteUInt64BigEndian(box.Payload.AsSpan(8 + i * 8, 8), (ulong)shifted);
        }
        return true;
    }

    /// <summary>
    /// Writes the header, the movie box and the media header, then each run in order. Annex B runs
    /// write a length prefix before copying each unit; length-prefixed runs copy their contiguous
    /// range. The bytes written per run equal the run's Length, from which the size table and media
    /// header were built.
    /// </summary>
    private static void WriteRebuiltFile(FileStream source, byte[] header, byte[] moov, List<SampleRun> runs, int mdatHeaderSize, string outputPath, CancellationToken ct)
    {
        // Computed the same way as the header-size choice in RepairFile, so the two agree.
        long payloadLength = runs.Sum(run => (long)run.Length);
        byte[] copyBuffer = new byte[1 << 16];
        using var output = new FileStream(outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16, FileOptions.SequentialScan);
        output.Write(header, 0, header.Length);
        output.Write(moov, 0, moov.Length);
        WriteMdatHeader(output, payloadLength, mdatHeaderSize);

        foreach (var run in runs)
        {
            ct.ThrowIfCancellationRequested();
            if (run.KeepsSampleList)
            {
                foreach (var (offset, size) in run.SampleLocations)
                {
                    WriteLengthPrefix(output, size, run.NalLengthSize);
                    FileHelper.CopySegment(source, offset, size, output, copyBuffer, ct);
                }
            }
            else FileHelper.CopySegment(source, run.StartOffset, run.TotalBytes, output, copyBuffer, ct);
        }
    }

    /// <summary>
    /// Writes the media box header sized for the payload. The 16-byte form puts 1 in the size field
    /// and the full size after the type.
    /// </summary>
    private static void WriteMdatHeader(Stream stream, long payloadLength, int headerSize)
    {
        if (headerSize == BoxHeaderSize) { WriteUInt32(stream, (uint)(payloadLength + BoxHeaderSize)); WriteAscii(stream, Resources.Messages.Lv()); return; }
        WriteUInt32(stream, 1); WriteAscii(stream, Resources.Messages.Lv()); WriteUInt64(stream, (ulong)(payloadLength + LargeBoxHeaderSize));
    }

    /// <summary>
    /// Reads the written file back and requires a clean top-level parse to end of file. The first
    /// three boxes must be Lu(), LV() and Lv() in that order, with the payload starting at
    /// expectedPayloadStart. When expectedSamples is above zero, the first track of subtype lu()
    /// must also list that many sizes, summing to the media payload length, with a single chunk at
    /// the payload start.
    /// </summary>
    private static bool VerifyOutput(string path, int expectedSamples, long expectedPayloadStart, out string? error)
    {
        error = null;
        try
        {
            using var stream = FileHelper.OpenRead(path);
            long length = stream.Length;
            var spans = ParseTopLevelStrict(stream, 0, length, out long parsedEnd, out bool clean, out _);
            if (!clean || parsedEnd != length) { error = Resources.Messages.MX(); return false; }
            if (spans.Count < 3 || spans[0].Name != Resources.Messages.Lu() || spans[1].Name != Resources.Messages.LV() || spans[2].Name != Resources.Messages.Lv()) { error = Resources.Messages.Mx(); return false; }
            var mdat = spans[2];
            if (mdat.PayloadStart != expectedPayloadStart) { error = Resources.Messages.MY(); return false; }
            if (expectedSamples == 0) return true;

            var moovBytes = ReadBox(stream, spans[1]);
            if (!ParseBoxes(moovBytes, 0, moovBytes.Length, out var roots) || roots.Count != 1) { error = Resources.Messages.My(); return false; }
            AtomNode? videoTrack = null;
            foreach (var track in EnumerateChildren(roots[0], Resources.Messages.ld()))
            {
                var media = Find(track, Resources.Messages.le());
                var handler = media is null ? null : Find(media, Resources.Messages.lU());
                if (handler is null || handler.Payload.Length < 12) continue;
                if (Encoding.ASCII.GetString(handler.Payload, 8, 4) != Resources.Messages.lu()) continue;
                videoTrack = track;
                break;
            }
            if (videoTrack is null) { error = Resources.Messages.MZ(); return false; }
            var videoMedia = Find(videoTrack, Resources.Messages.le());
            var mediaInfo = videoMedia is null ? null : Find(videoMedia, Resources.Messages.lV());
            var sampleTable = mediaInfo is null ? null : Find(mediaInfo, Resources.Messages.lv());
            if (sampleTable is null) { error = Resources.Messages.Mz(); return false; }
            if (!TryReadStsz(sampleTable, out int sampleCount, out uint[] sizes) || sampleCount != expectedSamples) { error = Resources.Messages.mA(); return false; }
            long totalSize = 0;
            // Sizes are summed into a long, so many large samples cannot overflow the total.
            foreach (uint size in sizes) totalSize += size;
            if (totalSize != mdat.PayloadLength) { error = Resources.Messages.ma(); return false; }
            if (!TryReadStco(sampleTable, out long[] chunkOffsets) || chunkOffsets.Length != 1 || chunkOffsets[0] != expectedPayloadStart) { error = Resources.Messages.mB(); return false; }
            return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            // Read failures, including ReadBox's short-read exception, become the error text
            // instead of propagating.
            error = ex.Message;
            return false;
        }
    }

    // ── small helpers ────────────────────────────
    private static void WriteUInt32(Stream stream, uint value)
    {
        Span<byte> buffer = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(buffer, value);
        stream.Write(buffer);
    }

    /// <summary>
    /// Writes the low byteCount bytes of the big-endian value; for example, 300 written with two
    /// bytes gives 01 2C.
    /// </summary>
    private static void WriteLengthPrefix(Stream stream, int value, int byteCount)
    {
        Span<byte> buffer = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(buffer, (uint)value);
        stream.Write(buffer[(4 - byteCount)..]);
    }

    private static void WriteUInt64(Stream stream, ulong value)
    {
        Span<byte> buffer = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(buffer, value);
        stream.Write(buffer);
    }

    /// <summary>
    /// Encoding.ASCII turns any non-ASCII character into '?', so type and brand strings are written
    /// correctly only when they are pure ASCII.
    /// </summary>
    private static void WriteAscii(Stream stream, string text)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Lists the box types whose payloads ParseBoxes and FindPayloadOffset treat as child boxes;
    /// every other type stays raw bytes. A listed type whose payload is not made entirely of boxes
    /// makes the movie box fail to parse.
    /// </summary>
    private static readonly HashSet<string> ContainerTypes = new(StringComparer.Ordinal)
    {
        Resources.Messages.LV(), Resources.Messages.ld(), Resources.Messages.le(), Resources.Messages.lV(), Resources.Messages.lv(), Resources.Messages.mb(), Resources.Messages.mC()
    };

    /// <summary>
    /// A node is either a container with Children or a leaf with Payload. The serialiser and the
    /// lookups rely on this split.
    /// </summary>
    private sealed class AtomNode
    {
        internal required string AtomType { get; init; }
        internal byte[] Payload { get; set; } = [];
        internal List<AtomNode>? Children { get; set; }
    }

    /// <summary>
    /// Describes a top-level box located in the file. Offset is absolute; EndOffset is the box's
    /// length as far as the file reaches, not an absolute end; HeaderSize is 8 or 16.
    /// </summary>
    private readonly record struct AtomSpan(string Name, long Offset, long EndOffset, int HeaderSize, bool IsTruncated)
    {
        internal long PayloadStart => Offset + HeaderSize;
        internal long PayloadLength => EndOffset - HeaderSize;
    }

    /// <summary>
    /// Describes one unit found in the media data. Offset is an absolute file position: that of the
    /// length prefix for length-prefixed data, or of the header byte for Annex B. Size is measured
    /// from that same start.
    /// </summary>
    private sealed class SampleRecord
    {
        internal required long Offset { get; init; }
        internal required int Size { get; init; }
        internal required int NalType { get; init; }
        internal required bool IsVcl { get; init; }
        internal required bool IsSync { get; init; }
        internal required bool IsNonVcl { get; init; }
    }

    /// <summary>
    /// Describes a group of units written out as one sample. Length-prefixed runs use StartOffset
    /// and TotalBytes for one contiguous copy. Annex B runs list SampleLocations and use
    /// NalLengthSize for the prefixes they gain. Length is always the number of bytes written.
    /// </summary>
    private sealed class SampleRun
    {
        internal long StartOffset { get; set; }
        internal int TotalBytes { get; set; }
        internal int Length { get; set; }
        internal bool HasSync { get; set; }
        internal bool HasVcl { get; set; }
        internal bool KeepsSampleList { get; init; }
        internal int NalLengthSize { get; init; } = 4;
        internal List<(long Offset, int Size)> SampleLocations { get; } = [];
    }

    /// <summary>
    /// Holds the tree and parameters the rebuild works from. MovieTimescale is the target timescale
    /// for ScaleDuration; Timescale is the media timescale.
    /// </summary>
    private sealed class RepairContext
    {
        internal required AtomNode Moov { get; init; }
        internal required AtomNode SampleTable { get; init; }
        internal required AtomNode SampleDescription { get; init; }
        internal required string Codec { get; init; }
        internal required int NalLengthSize { get; init; }
        internal required int Timescale { get; init; }
        internal required int MovieTimescale { get; init; }
        internal required int SampleDelta { get; init; }
    }
}

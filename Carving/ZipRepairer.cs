/*
 * Rebuilds a damaged ZIP archive by scanning its raw bytes for local entry headers instead of
 * relying on its central directory. Repair loads the whole input and returns early if the
 * framework reader and the raw scan agree on every entry. Otherwise it scans, checks each payload
 * by decoding it against the header's CRC and size, and keeps the last copy of each name. Kept
 * entries are written to a new archive at the temporary path, which is then reopened and read to
 * the end. The result counts only if it holds as many entries as were kept, and skip reasons
 * accumulate as notes for the caller.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using App.NtfsStreams;
using WeChatDecrypt.Recovery.Core.Repair;

namespace Carving;

internal static class ZipRepairer
{
    private const uint LocalHeaderSignature = 0x04034B50;
    private const uint CentralHeaderSignature = 0x02014B50;
    private const uint DataDescriptorSignature = 0x08074B50;
    private const int MaximumEntryPayloadValidationBufferBytes = 64 * 1024;

    /// <summary>
    /// Returns AlreadyHealthy with no output, Unrepairable when nothing usable is found or
    /// read-back disagrees, PartiallyRepaired when any entry was skipped or kept with a mismatch,
    /// and ReadyForAtomicReplacement otherwise. Exceptions from writing or read-back are not caught
    /// here.
    /// </summary>
    internal static RepairAttempt Repair(string path, string temporaryOutputPath, RepairFileKind fileKind, CancellationToken cancellationToken)
    {
        // The whole input is held in memory because entry offsets are int indices into this array.
        // Anything above MaxFileSize throws SizeLimitException before allocation.
        var input = FileHelper.ReadAllBytesLimited(path, FileHelper.MaxFileSize, cancellationToken);
        var editSkippedEntries = new List<string>();
        // For an intact archive nothing is written, so the attempt carries a null output path and
        // zero bytes.
        if (IsAcceptedZipEdition(input, out var inputEntryCount, cancellationToken))
        {
            return new RepairAttempt(
                RepairStatus.AlreadyHealthy,
                fileKind,
                null,
                0,
                inputEntryCount,
                0,
                Resources.Messages.OuputRepairSkippedBecauseTheInputZipWa,
                editSkippedEntries);
        }

        var scanned = ScanLocalEntries(input, editSkippedEntries, out var entriesSkipped, cancellationToken);
        if (scanned.Count == 0)
        {
            return new RepairAttempt(
                RepairStatus.Unrepairable,
                fileKind,
                null,
                0,
                0,
                entriesSkipped,
                Resources.Messages.NoReadableStoredOrDeflatedZipEntriesW,
                editSkippedEntries);
        }

        var kind = GetProbableFileKind(scanned);
        // The writer opens with FileMode.CreateNew, so an existing file at the temporary path
        // makes this throw rather than be overwritten.
        WriteZipFile(input, scanned, temporaryOutputPath, cancellationToken);
        var opened = ValidateZipFileCanBeReadBounded(temporaryOutputPath, cancellationToken);
        // Directory entries count on both sides, so a difference means the reader saw another
        // entry set. The output is removed so it is never offered for replacement.
        if (opened != scanned.Count)
        {
            FileHelper.DeleteIfExists(temporaryOutputPath);
            return new RepairAttempt(
                RepairStatus.Unrepairable,
                kind,
                null,
                0,
                0,
                entriesSkipped,
                Resources.Messages.REBUILDEDZIPOUPUTCOULDNTBEREADBACKCL,
                editSkippedEntries);
        }

        var bytesWritten = new FileInfo(temporaryOutputPath).Length;
        // For example, 12 kept and 1 skipped gives PartiallyRepaired, while 12 kept with none
        // skipped and no mismatch gives ReadyForAtomicReplacement.
        var hasDamagedEntries = entriesSkipped > 0 || scanned.Exists(static entry => entry.CrcMismatch);
        var message = hasDamagedEntries
            ? Resources.Messages.RepairedZipArchiveFormatByRebuildingTh + scanned.Count + Resources.Messages.zdCI + entriesSkipped + Resources.Messages.ScxDEN + Resources.Messages.SkippedEntriesNote
            : Resources.Messages.RepairedZipArchiveFormatByRebuildingtA + scanned.Count + Resources.Messages.RepairedEntryCountSuffix;
        return new RepairAttempt(
            hasDamagedEntries ? RepairStatus.PartiallyRepaired : RepairStatus.ReadyForAtomicReplacement,
            kind,
            temporaryOutputPath,
            bytesWritten,
            scanned.Count,
            entriesSkipped,
            message,
            editSkippedEntries);
    }

    /// <summary>
    /// True only when the framework reader opens the archive with at least one entry and a raw scan
    /// of the same bytes skips nothing, finds the same number of distinct names and sees no CRC or
    /// size mismatch.
    /// </summary>
    private static bool IsAcceptedZipEdition(byte[] input, out int entryCount, CancellationToken cancellationToken)
    {
        entryCount = 0;
        int archiveEntryCount;

        List<string> notes;
        List<ZipEntryInfo> scanned;
        int skipped;
        try
        {
            using var stream = new MemoryStream(input, writable: false);
            using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false);
            archiveEntryCount = zip.Entries.Count;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or ArgumentException or NotSupportedException)
        {
            return false;
        }

        // An archive with no entries is not healthy; the later scan finds nothing and reports it
        // Unrepairable.
        if (archiveEntryCount <= 0)
        {
            return false;
        }

        notes = new List<string>();
        scanned = ScanLocalEntries(input, notes, out skipped, cancellationToken);
        // The scan keeps one entry per name, so a directory listing 10 entries with only 9
        // distinct names fails here.
        if (skipped != 0 || scanned.Count != archiveEntryCount)
        {
            return false;
        }

        foreach (var entry in scanned)
        {
            if (entry.CrcMismatch)
            {
                return false;
            }
        }

        entryCount = archiveEntryCount;
        return true;
    }

    /// <summary>
    /// Each candidate signature is parsed, its payload extent resolved and its data decoded. Any
    /// failure counts as skipped, and the search resumes four bytes after that signature, so a
    /// corrupt header cannot hide a real one starting inside it.
    /// </summary>
    private static List<ZipEntryInfo> ScanLocalEntries(byte[] input, List<string> notes, out int skippedCount, CancellationToken cancellationToken)
    {
        var entries = new List<ZipEntryInfo>();
        var indexByEntryName = new Dictionary<string, int>(StringComparer.Ordinal);
        skippedCount = 0;
        var offset = 0;
        while (offset < input.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var headerOffset = FileHelper.IndexOfUInt32(input, LocalHeaderSignature, offset);
            if (headerOffset < 0)
            {
                break;
            }

            if (!TryReadLocalHeader(input, headerOffset, out var header))
            {
                skippedCount++;
                offset = headerOffset + 4;
                continue;
            }

            // Bit 0 of the general purpose flags marks an encrypted entry, whose data can't be
            // decoded here, so it is skipped with a note.
            if ((header.Flags & 1) != 0)
            {
                skippedCount++;
                notes.Add(Resources.Messages.ZipEntryGT + header.Name + Resources.Messages.IsEncryptedAndCantBePayloadVali);
                offset = headerOffset + 4;
                continue;
            }

            var dataStart = header.DataEnd;
            if (dataStart < 0 || dataStart > input.Length)
            {
                skippedCount++;
                offset = headerOffset + 4;
                continue;
            }

            if (!TryResolveEntryPayload(input, header, dataStart, out var payloadSize, out var nextLocalHeaderSearchStart))
            {
                skippedCount++;
                notes.Add(Resources.Messages.ZipEntryGT + header.Name + Resources.Messages.DataBodyDoesntFitInTheFileC);
                offset = headerOffset + 4;
                continue;
            }

            // Bit 3 means the CRC and sizes follow the data, which allows retries with bytes
            // trimmed from the end of a guessed window.
            var payloadAccepted = TryValidateEntryPayload(
                input,
                dataStart,
                payloadSize,
                header.Method,
                header.Crc32,
                header.UncompressedSize,
                (header.Flags & 8) != 0,
                out var decodedBytes,
                out var crcMismatch,
                out var acceptedPayloadSize,
                out var failure);
            if (!payloadAccepted)
            {
                skippedCount++;
                var entryName = header.Name;
                var reason = failure;
                notes.Add(Resources.Messages.ZipEntryGT + entryName + Resources.Messages.SPayloadCantBeReadLikelyRuin + reason + ')');
                offset = headerOffset + 4;
                continue;
            }

            // A non-directory that decoded to nothing while its header declared a size is dropped;
            // a header declaring size 0 is kept as an empty entry.
            if (decodedBytes == 0 && header.UncompressedSize > 0 && !header.Name.EndsWith("/", StringComparison.Ordinal))
            {
                skippedCount++;
                notes.Add(Resources.Messages.ZipEntryGT + header.Name + Resources.Messages.HadNoUsablePayloadBytes);
                offset = headerOffset + 4;
                continue;
            }
            // Mismatched entries are kept because their data decoded, but this note and the
            // PartiallyRepaired status flag them.
            if (crcMismatch)
            {
                notes.Add(Resources.Messages.ZipEntryGT + header.Name + Resources.Messages.KeepingEntryButVerifyingItSInnerData);
            }

            // Offset and Length describe the raw payload window in input, possibly trimmed; the
            // writer decodes it again from there.
            var current = new ZipEntryInfo
            {
                Name = header.Name,
                Offset = dataStart,
                Length = acceptedPayloadSize,
                Method = header.Method,
                Crc32 = header.Crc32,
                IsDirectory = header.Name.EndsWith("/", StringComparison.Ordinal),
                CrcMismatch = crcMismatch
            };

            // A later entry replaces the earlier one in the earlier slot; e.g. scanning a, b and a
            // second a yields [second a, b].
            if (indexByEntryName.TryGetValue(current.Name, out var existingEntryIndex))
            {
                entries[existingEntryIndex] = current;
                notes.Add(Resources.Messages.ZipEntryGT + current.Name + Resources.Messages.AppearsMoreThanOnceKeepingTheLa);
            }
            else
            {
                indexByEntryName[current.Name] = entries.Count;
                entries.Add(current);
            }

            // Resuming after the payload avoids matching signature bytes inside compressed data.
            // Max guarantees at least four bytes of progress.
            offset = Math.Max(nextLocalHeaderSearchStart, headerOffset + 4);
        }

        return entries;
    }

    /// <summary>
    /// Reads the 30-byte fixed header: flags at 6, method 8, CRC 14, compressed size 18,
    /// uncompressed size 22, name length 26 and extra length 28. A header at 100 with a 19-byte
    /// name and no extra field has its data at 149.
    /// </summary>
    private static bool TryReadLocalHeader(byte[] buffer, int headerOffset, out LocalHeader result)
    {
        result = default;
        if (headerOffset < 0 || headerOffset + 30 > buffer.Length)
        {
            return false;
        }

        var header = buffer.AsSpan(headerOffset, 30);
        if (FileHelper.ReadUInt32(header) != LocalHeaderSignature)
        {
            return false;
        }

        var flags = FileHelper.ReadUInt16(header[6..]);
        var method = FileHelper.ReadUInt16(header[8..]);
        var crc32 = FileHelper.ReadUInt32(header[14..]);
        var size = FileHelper.ReadUInt32(header[18..]);
        var uncompressedSize = FileHelper.ReadUInt32(header[22..]);
        var fileNameLength = FileHelper.ReadUInt16(header[26..]);
        var extraLength = FileHelper.ReadUInt16(header[28..]);
        // Only stored (0) and deflated (8) data can be decoded here, so other methods count as an
        // unreadable header.
        if (method != 0 && method != 8)
        {
            return false;
        }

        var nameStart = headerOffset + 30L;
        var dataStart = nameStart + fileNameLength + extraLength;
        if (fileNameLength == 0 || nameStart + fileNameLength > buffer.Length || dataStart > buffer.Length)
        {
            return false;
        }

        // Names are decoded as UTF-8 whatever the flags say; invalid sequences become replacement
        // characters rather than failing.
        var name = Encoding.UTF8.GetString(buffer, (int)nameStart, fileNameLength);
        if (name.Length == 0 || name.IndexOf('\0') >= 0)
        {
            return false;
        }

        result = new LocalHeader(flags, method, crc32, size, uncompressedSize, name, checked((int)dataStart));
        return true;
    }

    /// <summary>
    /// When bit 3 is clear and a size is given, that size is trusted: data at 149 with size 500
    /// ends at 649. Otherwise the payload runs to the nearest following local, central or
    /// descriptor signature; with signatures at 700 and 900 it is 551 bytes. It fails only when a
    /// declared size runs past the array.
    /// </summary>
    private static bool TryResolveEntryPayload(byte[] buffer, LocalHeader header, int dataOffset, out int payloadSize, out int nextLocalHeaderSearchStart)
    {
        payloadSize = 0;
        nextLocalHeaderSearchStart = dataOffset;
        if ((header.Flags & 8) == 0 && header.CompressedSize != 0)
        {
            // An int plus a uint is computed as long, so a huge declared size cannot wrap around.
            var end = dataOffset + header.CompressedSize;
            if (end > buffer.Length)
            {
                return false;
            }

            payloadSize = checked((int)header.CompressedSize);
            nextLocalHeaderSearchStart = (int)end;
            return true;
        }

        var nextLocalHeaderOffset = FindNextLocalHeader(buffer, dataOffset);
        if (nextLocalHeaderOffset < 0)
        {
            // With no later signature, the payload runs to the end of the array, and it is zero
            // bytes long if dataOffset equals the length.
            payloadSize = buffer.Length - dataOffset;
            nextLocalHeaderSearchStart = buffer.Length;
            return payloadSize >= 0;
        }

        payloadSize = nextLocalHeaderOffset - dataOffset;
        nextLocalHeaderSearchStart = nextLocalHeaderOffset;
        return payloadSize >= 0;
    }

    /// <summary>
    /// Returns the smallest of the three signature positions at or after offset, or -1 when none
    /// occurs. A search for one type alone would miss a closer signature of another type.
    /// </summary>
    private static int FindNextLocalHeader(byte[] buffer, int offset)
    {
        var localHeader = FileHelper.IndexOfUInt32(buffer, LocalHeaderSignature, offset);
        var centralHeader = FileHelper.IndexOfUInt32(buffer, CentralHeaderSignature, offset);
        var dataDescriptor = FileHelper.IndexOfUInt32(buffer, DataDescriptorSignature, offset);
        var next = -1;
        Span<int> candidates = stackalloc int[] { localHeader, centralHeader, dataDescriptor };
        for (var i = 0; i < candidates.Length; i++)
        {
            var candidate = candidates[i];
            if (candidate < offset)
            {
                continue;
            }

            if (next < 0 || candidate < next)
            {
                next = candidate;
            }
        }

        return next;
    }

    /// <summary>
    /// Tries the whole window first. For a deflated entry with bit 3 set, it then retries with 16,
    /// 12 and then 8 bytes cut from the end; e.g. a failing 551-byte window is retried as 535, 539
    /// and 543. The first trim that decodes sets acceptedPayloadSize, and if all fail, failure
    /// keeps the full-window message.
    /// </summary>
    private static bool TryValidateEntryPayload(
        byte[] buffer,
        int dataOffset,
        int payloadSize,
        ushort method,
        uint expectedCrc,
        uint expectedSize,
        bool allowTrailingDataDescriptor,
        out int decodedBytes,
        out bool crcMismatch,
        out int acceptedPayloadSize,
        out string? failure)
    {
        acceptedPayloadSize = payloadSize;
        if (TryValidatePayloadWindow(buffer, dataOffset, payloadSize, method, expectedCrc, expectedSize, out decodedBytes, out crcMismatch, out failure))
        {
            return true;
        }

        if ((method == 8) && allowTrailingDataDescriptor)
        {
            foreach (var suffixTrim in new[] { 16, 12, 8 })
            {
                var trimmedLength = payloadSize - suffixTrim;
                if (trimmedLength > 0 && TryValidatePayloadWindow(buffer, dataOffset, trimmedLength, method, expectedCrc, expectedSize, out decodedBytes, out crcMismatch, out _))
                {
                    acceptedPayloadSize = trimmedLength;
                    failure = null;
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Stored data is hashed directly and deflated data through DeflateStream, with every decoded
    /// chunk fed to the running CRC. The method returns false only when decoding throws; a CRC or
    /// size disagreement still returns true with crcMismatch set.
    /// </summary>
    private static bool TryValidatePayloadWindow(
        byte[] buffer,
        int dataOffset,
        int payloadSize,
        ushort method,
        uint expectedCrc,
        uint expectedSize,
        out int decodedBytes,
        out bool crcMismatch,
        out string? failure)
    {
        decodedBytes = 0;
        crcMismatch = false;
        failure = null;
        try
        {
            // The MemoryStream is a read-only view over this window of the input array, so no
            // payload bytes are copied.
            using var payloadStream = new MemoryStream(buffer, dataOffset, payloadSize, writable: false);
            var actualCrc = Crc32.GetInitialCrc();
            var bytes = new byte[MaximumEntryPayloadValidationBufferBytes];
            int read;
            if (method == 0)
            {
                while ((read = payloadStream.Read(bytes, 0, bytes.Length)) > 0)
                {
                    actualCrc = Crc32.Update(actualCrc, bytes.AsSpan(0, read), CancellationToken.None);
                    decodedBytes += read;
                }
            }
            else
            {
                using var deflateStream = new DeflateStream(payloadStream, CompressionMode.Decompress, leaveOpen: false);
                while ((read = deflateStream.Read(bytes, 0, bytes.Length)) > 0)
                {
                    // This keeps a small window from inflating past MaxFileSize. The
                    // InvalidDataException thrown here is caught below and reported as a failed
                    // window.
                    if ((long)decodedBytes + read > FileHelper.MaxFileSize)
                    {
                        throw new InvalidDataException();
                    }

                    actualCrc = Crc32.Update(actualCrc, bytes.AsSpan(0, read), CancellationToken.None);
                    decodedBytes += read;
                }
            }

            var actualCrcFinal = Crc32.Finish(actualCrc);
            // A zero expected CRC or size is treated as unknown, as local headers of bit-3 entries
            // carry zeros, so only nonzero values are compared.
            if (expectedCrc != 0 && actualCrcFinal != expectedCrc)
            {
                crcMismatch = true;
            }

            if (expectedSize != 0 && decodedBytes != (int)expectedSize)
            {
                crcMismatch = true;
            }

            return true;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            decodedBytes = 0;
            crcMismatch = false;
            failure = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Docx wins over Xlsx, and Xlsx over Pptx, when several main parts are present. Names are
    /// compared case-insensitively after backslashes become slashes, and with none of the three the
    /// kind is Zip.
    /// </summary>
    private static RepairFileKind GetProbableFileKind(List<ZipEntryInfo> entries)
    {
        var sawDocx = false;
        var sawXlsx = false;
        var sawPptx = false;
        foreach (var entry in entries)
        {
            var normalizedEntryName = entry.Name.Replace('\\', '/');
            if (normalizedEntryName.Equals("word/document.xml", StringComparison.OrdinalIgnoreCase))
            {
                sawDocx = true;
                continue;
            }

            if (normalizedEntryName.Equals("xl/workbook.xml", StringComparison.OrdinalIgnoreCase))
            {
                sawXlsx = true;
                continue;
            }

            if (normalizedEntryName.Equals("ppt/presentation.xml", StringComparison.OrdinalIgnoreCase))
            {
                sawPptx = true;
            }
        }

        if (sawDocx)
        {
            return RepairFileKind.Docx;
        }

        if (sawXlsx)
        {
            return RepairFileKind.Xlsx;
        }

        if (sawPptx)
        {
            return RepairFileKind.Pptx;
        }

        return RepairFileKind.Zip;
    }

    /// <summary>
    /// Writes kept entries in scan order. Stored data is copied with NoCompression, while deflated
    /// data is inflated and compressed again at Optimal, so output bytes differ from the input.
    /// Directories get only a header. The archive is disposed before the FileStream, so its central
    /// directory is written before the stream closes.
    /// </summary>
    private static void WriteZipFile(byte[] input, List<ZipEntryInfo> entries, string outputPath, CancellationToken cancellationToken)
    {
        using var stream = new FileStream(outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.SequentialScan);
        using var zipArchive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true);
        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var archiveEntry = zipArchive.CreateEntry(entry.Name, entry.Method == 0 ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
            if (entry.IsDirectory)
            {
                continue;
            }

            using var entryStream = archiveEntry.Open();
            using var payload = new MemoryStream(input, entry.Offset, entry.Length, writable: false);
            if (entry.Method == 0)
            {
                payload.CopyTo(entryStream);
            }
            else
            {
                using var inflated = new DeflateStream(payload, CompressionMode.Decompress, leaveOpen: false);
                inflated.CopyTo(entryStream);
            }
        }
    }

    /// <summary>
    /// Reads every entry of the rebuilt archive to its end with a fixed buffer so that
    /// decompression errors surface as exceptions, and counts entries, directories included. An
    /// archive with no entries throws InvalidDataException.
    /// </summary>
    private static int ValidateZipFileCanBeReadBounded(string path, CancellationToken cancellationToken)
    {
        using var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
        using var archive = new ZipArchive(fileStream, ZipArchiveMode.Read, leaveOpen: false);
        var bytes = new byte[MaximumEntryPayloadValidationBufferBytes];
        var entryCount = 0;
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var stream = entry.Open();
            while (stream.Read(bytes, 0, bytes.Length) > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            entryCount++;
        }

        if (entryCount == 0)
        {
            throw new InvalidDataException(Resources.Messages.TheRebuiltZipDidNotContainAnyReada);
        }

        return entryCount;
    }

    /// <summary>
    /// DataEnd is the array index just past the name and extra field, where the payload starts.
    /// </summary>
    private readonly record struct LocalHeader(ushort Flags, ushort Method, uint Crc32, uint CompressedSize, uint UncompressedSize, string Name, int DataEnd);

    /// <summary>
    /// Offset and Length index into the input array that Repair holds; CrcMismatch also covers a
    /// size mismatch.
    /// </summary>
    private sealed class ZipEntryInfo
    {
        internal required string Name { get; init; }
        internal required int Offset { get; init; }
        internal required int Length { get; init; }
        internal required ushort Method { get; init; }
        internal required uint Crc32 { get; init; }
        internal required bool IsDirectory { get; init; }
        internal required bool CrcMismatch { get; init; }
    }
}

/*
 * Reads a JSON-like manifest back byte by byte and rejects it unless it matches exactly what the
 * same header, budget and metrics would produce. ManifestReader drives BufferedFileReader, which
 * pulls bounded chunks from a file handle and parses literals, strings and integers in one
 * canonical form. Each entry is re-derived through BackupEntryExtractor and cross-checked before
 * its counters are updated, and FinishManifest compares the totals with the recorded metrics.
 * ChunkReader is a separate open-addressing index of paths whose memory is charged against a byte
 * ceiling, so rebuilt files and folders can be matched against the listed tree. CaptureContext
 * records which named identities were bound during a capture.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
using AndroidBackupCrypto;
using WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

namespace Backup;

internal sealed partial class BackupArchive2 : IAsyncDisposable
{
    /// <summary>
    /// Holds one pass over a manifest: the constructor consumes the header, TryReadEntry is called
    /// until it returns false, and the closing checks run when the list ends.
    /// </summary>
    private sealed class ManifestReader : IDisposable
    {
        private readonly BufferedFileReader reader;
        private readonly AndroidBackupBudget budget;
        private readonly AndroidBackupMetrics metrics;
        /// <summary>
        /// Caps how many entries may be read; FinishManifest also requires the final entry count to
        /// equal it exactly.
        /// </summary>
        private readonly long pathLimit;
        private readonly BudgetLedger bodyBudget;
        private readonly BackupEntryExtractor entryDecoder;
        /// <summary>
        /// Counts every entry read so far; it also decides whether a separator must precede the
        /// next entry.
        /// </summary>
        private long fileCount;
        /// <summary>
        /// Incremented for file entries and compared with metrics.TargetFiles at the end, while
        /// entryCount is incremented for directory entries and compared with
        /// metrics.TargetDirectories.
        /// </summary>
        private long directoryCount;
        private long entryCount;
        private long payloadBytes;
        private long pathBytes;
        /// <summary>
        /// Counts entries whose archive path equals Resources.Messages.bNS(); the manifest is
        /// accepted only if this ends at exactly 1.
        /// </summary>
        private long rootCount;
        private bool finished;
        /// <summary>
        /// Starts at -1 so that any first ordinal of 1 or more passes the strictly-increasing
        /// check.
        /// </summary>
        private long lastEntryOrdinal = -1;

        /// <summary>
        /// Rejects a negative or oversized length before any read, then parses the header at once,
        /// so a constructed reader is always positioned at the first entry or at the end of the
        /// list.
        /// </summary>
        internal ManifestReader(
            SafeFileHandle handle,
            long length,
            ArtifactInfo header,
            AndroidBackupBudget budget,
            AndroidBackupMetrics metrics,
            long pathLimit,
            string scopeName,
            CancellationToken cancellationToken)
        {
            if (length < 0 || length > budget.MaximumArtifactManifestBytes)
            {
                throw new ArchiveFormatException(Resources.Messages.bNp());
            }

            reader = new BufferedFileReader(handle, length, cancellationToken);
            this.budget = budget;
            this.metrics = metrics;
            this.pathLimit = pathLimit;
            bodyBudget = new BudgetLedger(budget);
            entryDecoder = new BackupEntryExtractor(scopeName, bodyBudget);
            // The caller never receives the object if the header check throws, so the pooled
            // buffer must be released here.
            try
            {
                this.ReadManifestHeader(header);
            }
            catch
            {
                reader.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns one validated entry per call; once the closing bracket is seen it runs the final
        /// checks and then returns false on every later call.
        /// </summary>
        internal bool TryReadEntry(out SnapshotSummary summary)
        {
            if (finished)
            {
                summary = null;
                return false;
            }

            // Peeking leaves the bracket unread, so FinishManifest can consume it through its own
            // literal.
            if (reader.PeekByte() == (byte)']')
            {
                this.FinishManifest();
                summary = null;
                return false;
            }

            // Entries after the first must be preceded by the same separator literal used between
            // diagnostics in the header.
            if (fileCount != 0)
            {
                reader.ExpectLiteral(Resources.Messages.wY());
            }
            reader.ExpectLiteral(Resources.Messages.Byd());
            long index = reader.ReadInteger();
            reader.ExpectLiteral(Resources.Messages.ByE());
            // Fields must appear in this fixed order, each introduced by its own literal, so
            // reordered or missing keys fail at the first literal that differs.
            string archivePath = reader.ReadString(BackupArchive2.ComputeBufferSize(budget));
            reader.ExpectLiteral(Resources.Messages.Bye());
            string normalizedArchivePath = reader.ReadString(BackupArchive2.ComputeBufferSize(budget));
            reader.ExpectLiteral(Resources.Messages.ByF());
            // The kind and source fields are only compared against short fixed values, so a
            // 16-byte cap is enough and longer input fails early.
            string nodeKind = reader.ReadString(16);
            reader.ExpectLiteral(Resources.Messages.Byf());
            string pathSource = reader.ReadString(16);
            reader.ExpectLiteral(Resources.Messages.ByH());
            string pathSha256 = reader.ReadNullableString(Math.Max(16, budget.MaximumComponentBytes));
            reader.ExpectLiteral(Resources.Messages.Byh());
            long uncompressedLength = reader.ReadInteger();
            reader.ExpectLiteral(Resources.Messages.ByI());
            string sha256 = reader.ReadNullableString(64);
            reader.ExpectLiteral(Resources.Messages.BYb());

            if (nodeKind != Resources.Messages.eQ() && nodeKind != Resources.Messages.bA())
            {
                throw new ArchiveFormatException(Resources.Messages.bNQ());
            }
            bool isDirectory = nodeKind == Resources.Messages.eQ();
            if (pathSource != Resources.Messages.Byg() && pathSource != Resources.Messages.ByG())
            {
                throw new ArchiveFormatException(Resources.Messages.bNq());
            }
            // Byg() marks the escaped realpath form and ByG() the archive-reported path; both feed
            // the re-derivation below and must match what it reports back.
            DecodeState pathProvenance = pathSource == Resources.Messages.Byg()
                ? DecodeState.OwnerScopedEscapedWholeEntryTextFromUtf8RealpathPlusEvidenceSuffix
                : DecodeState.ArchiveReportedPathString;
            PayloadKind kind = isDirectory ? PayloadKind.Directory : PayloadKind.File;
            // Ordinals must be at least 1, strictly increasing, and within both the budget and the
            // recorded archive entry count; directories must carry size 0 and no hash, and files
            // must carry a hash that IsSha256Hex accepts.
            if (index < 1 ||
                index <= lastEntryOrdinal ||
                index > budget.MaximumArchiveEntries ||
                index > metrics.ArchiveEntries ||
                (isDirectory && (uncompressedLength != 0 || sha256 != null) || (!isDirectory && (sha256 == null || !BackupArchive2.IsSha256Hex(sha256)))))
            {
                throw new ArchiveFormatException(Resources.Messages.bNR());
            }

            // The path bytes are only needed for the extractor call and are zeroed right after it,
            // whether or not Extract throws.
            byte[] utf8 = BackupArchive2.strictUtf8.GetBytes(archivePath);
            BackupFileEntry pathFrame;
            try
            {
                pathFrame = entryDecoder.Extract(new PayloadRecord(index, utf8, kind, pathProvenance, uncompressedLength));
            }
            finally
            {
                CryptographicOperations.ZeroMemory(utf8);
            }
            // The extractor's result must reproduce every field the manifest stored, so a manifest
            // whose normalized path, path hash, kind, provenance or size was written separately
            // from the archive path is rejected.
            if (!pathFrame.GetIsMaterialized() ||
                !string.Equals(pathFrame.GetContentHash(), archivePath, StringComparison.Ordinal) ||
                !string.Equals(pathFrame.MaterializedRelativePath, normalizedArchivePath, StringComparison.Ordinal) ||
                !string.Equals(pathFrame.KnownDomain, pathSha256, StringComparison.Ordinal) ||
                pathFrame.GetDomainKind() != kind ||
                pathFrame.GetEntryFlags() != pathProvenance ||
                pathFrame.GetFileSize() != uncompressedLength)
            {
                throw new ArchiveFormatException(Resources.Messages.bNr());
            }

            // The entry at this path must be a file, and rootCount tracks how often it appears for
            // the final exactly-once check.
            if (string.Equals(archivePath, Resources.Messages.bNS(), StringComparison.Ordinal))
            {
                if (isDirectory) throw new ArchiveFormatException(Resources.Messages.bNs());
                rootCount = checked(rootCount + 1);
            }
            if (isDirectory)
            {
                entryCount = checked(entryCount + 1);
            }
            else
            {
                directoryCount = checked(directoryCount + 1);
                payloadBytes = checked(payloadBytes + uncompressedLength);
            }
            // Path bytes are summed as strict UTF-8 and later only required to stay at or below
            // metrics.AggregatePathBytes.
            pathBytes = checked(pathBytes + BackupArchive2.strictUtf8.GetByteCount(archivePath));
            lastEntryOrdinal = index;
            fileCount = checked(fileCount + 1);
            // The count is checked after incrementing, so with pathLimit 3 a fourth entry throws
            // here even before the list ends.
            if (fileCount > pathLimit || fileCount > budget.MaximumPathIndexNodes)
            {
                throw new ArchiveFormatException(Resources.Messages.bNT());
            }

            summary = new SnapshotSummary(
                index,
                archivePath,
                normalizedArchivePath,
                isDirectory,
                uncompressedLength,
                sha256);
            return true;
        }

        public void Dispose()
        {
            reader.Dispose();
        }

        /// <summary>
        /// Each expected value is derived from the header or budget and compared literally, so the
        /// manifest must agree byte for byte with one produced from the same inputs.
        /// </summary>
        private void ReadManifestHeader(ArtifactInfo header)
        {
            reader.ExpectLiteral(Resources.Messages.BYn());
            reader.ExpectString(Resources.Messages.BYO());
            reader.ExpectLiteral(Resources.Messages.BYo());
            reader.ExpectString(Resources.Messages.BXm());
            reader.ExpectLiteral(Resources.Messages.BYP());
            // The manifest stores a SHA-256 hex digest of header.AcquisitionScopeKey here, not the value itself.
            reader.ExpectString(BackupArchive2.HashSha256Hex(header.AcquisitionScopeKey));
            reader.ExpectLiteral(Resources.Messages.BYp());
            reader.ExpectString(header.Source.Sha256);
            reader.ExpectLiteral(Resources.Messages.BYQ());
            reader.ExpectInteger(header.Source.Length);
            reader.ExpectLiteral(Resources.Messages.BYq());
            reader.ExpectInteger(header.Source.LastWriteTimeUtc.UtcTicks);
            reader.ExpectLiteral(Resources.Messages.BYR());
            // Only the two known container kinds map to text; any other enum value is treated as a
            // program error rather than a format error.
            reader.ExpectString(header.Format switch
            {
                AndroidBackupContainerKind.AndroidBackup => Resources.Messages.BYr(),
                AndroidBackupContainerKind.XiaomiAllBackup => Resources.Messages.BYS(),
                _ => throw new InvalidOperationException(),
            });
            reader.ExpectLiteral(Resources.Messages.BYs());
            reader.ExpectNullableInteger(header.Version);
            reader.ExpectLiteral(Resources.Messages.BYT());
            // The container header's length is stored as a plain integer.
            reader.ExpectInteger(header.HeaderLength);
            reader.ExpectLiteral(Resources.Messages.BYt());
            reader.ExpectInteger(header.CryptoVersion);
            reader.ExpectLiteral(Resources.Messages.BYU());
            reader.ExpectString(header.Compression == default ? Resources.Messages.ax() : Resources.Messages.BYu());
            reader.ExpectLiteral(Resources.Messages.BYV());
            reader.ExpectString(header.Encryption == default ? Resources.Messages.ax() : Resources.Messages.BYv());
            reader.ExpectLiteral(Resources.Messages.BYW());
            reader.ExpectString(header.Checksum switch
            {
                ChecksumKind.Capable => Resources.Messages.ax(),
                ChecksumKind.Incapable => Resources.Messages.BYw(),
                ChecksumKind.Unknown => Resources.Messages.BYX(),
                _ => throw new InvalidOperationException(),
            });
            reader.ExpectLiteral(Resources.Messages.BYx());
            reader.ExpectString(header.IntegrityLevel == default
                ? Resources.Messages.BYY()
                : Resources.Messages.BYy());
            reader.ExpectLiteral(Resources.Messages.BYZ());
            // The budget block is compared by a helper on the outer class that uses the same
            // reader.
            BackupArchive2.WriteBudgetTo(reader, budget);
            reader.ExpectLiteral(Resources.Messages.BYz());
            // Diagnostics are compared in list order, with enum names converted by ToSnakeCase, so
            // the same diagnostics in another order fail.
            for (int i = 0; i < header.Diagnostics.Count; i++)
            {
                if (i != 0) reader.ExpectLiteral(Resources.Messages.wY());
                AndroidBackupDiagnostic diagnostic = header.Diagnostics[i];
                reader.ExpectLiteral(Resources.Messages.ByA());
                reader.ExpectString(BackupArchive2.ToSnakeCase(diagnostic.Code.ToString()));
                reader.ExpectLiteral(Resources.Messages.Bya());
                reader.ExpectString(BackupArchive2.ToSnakeCase(diagnostic.Stage.ToString()));
                reader.ExpectLiteral(Resources.Messages.ByB());
                reader.ExpectNullableInteger(diagnostic.EntryOrdinal);
                reader.ExpectLiteral(Resources.Messages.Byb());
                reader.WriteNullableString(diagnostic.ArchivePathSha256);
                reader.ExpectLiteral(Resources.Messages.BYb());
            }
            reader.ExpectLiteral(Resources.Messages.wy());
            reader.ExpectLiteral(Resources.Messages.bNt());
        }

        /// <summary>
        /// Runs once when the entry list closes, checking the accumulated counters against both the
        /// recorded metrics and the extractor's own ledger.
        /// </summary>
        private void FinishManifest()
        {
            reader.ExpectLiteral(Resources.Messages.wy());
            // Example: with 10 target files and 2 target directories, exactly 12 entries must have
            // been read, pathLimit must be 12, file sizes must sum to TargetPayloadBytes, and the
            // file's length must equal ArtifactManifestBytes.
            if (fileCount != pathLimit || fileCount != checked((long)metrics.TargetFiles + metrics.TargetDirectories) || fileCount > metrics.ArchiveEntries ||
                directoryCount != metrics.TargetFiles || entryCount != metrics.TargetDirectories || payloadBytes != metrics.TargetPayloadBytes ||
                pathBytes > metrics.AggregatePathBytes || rootCount != 1 ||
                bodyBudget.Metrics.TargetFiles != metrics.TargetFiles || bodyBudget.Metrics.TargetDirectories != metrics.TargetDirectories ||
                bodyBudget.Metrics.TargetPayloadBytes != metrics.TargetPayloadBytes || bodyBudget.Metrics.AggregatePathBytes > metrics.AggregatePathBytes ||
                metrics.ArtifactManifestBytes != reader.Length)
            {
                throw new ArchiveFormatException(Resources.Messages.bNU());
            }
            // The metrics block is compared after the totals, and EnsureEnd then requires that no
            // byte follows it.
            reader.ExpectLiteral(Resources.Messages.bNu());
            BackupArchive2.WriteMetricsTo(reader, metrics);
            reader.ExpectLiteral(Resources.Messages.bNV());
            reader.EnsureEnd();
            // Set last so that a failed check leaves the reader unfinished and any retry fails
            // again instead of returning false.
            finished = true;
        }
    }

    /// <summary>
    /// Pairs a required identity with an optional second one.
    /// </summary>
    internal readonly record struct CaptureResult(FileIdentity First, FileIdentity? Second);

    /// <summary>
    /// Works in one of two modes chosen by the constructor: a single target name that may be
    /// resolved once, or a set of names each bound at most once.
    /// </summary>
    internal sealed class CaptureContext
    {
        private readonly string targetName;
        private readonly HashSet<string> targetNames;
        private readonly Dictionary<string, FileIdentity> bindings = new Dictionary<string, FileIdentity>(StringComparer.Ordinal);
        private FileIdentity? resolvedId;

        internal CaptureContext(string targetName)
        {
            this.targetName = targetName;
        }

        internal CaptureContext(IReadOnlyCollection<string> targetNames)
        {
            this.targetNames = new HashSet<string>(targetNames, StringComparer.Ordinal);
        }

        internal FileIdentity? GetResolvedId() => resolvedId;

        private void SetResolvedId(FileIdentity? value) => resolvedId = value;

        internal IReadOnlyDictionary<string, FileIdentity> GetBindings() => bindings;

        /// <summary>
        /// In single mode the name must have been resolved; in set mode every name must have been
        /// bound, which a count check proves because only names from the set are ever added.
        /// </summary>
        internal void Validate()
        {
            if (targetName is not null && GetResolvedId() is null || targetNames is not null && bindings.Count != targetNames.Count)
            {
                throw new ArchiveFormatException(Resources.Messages.bNX());
            }
        }

        /// <summary>
        /// Names outside the target set, or different from the single target, are ignored; a second
        /// binding for a tracked name throws rather than replacing the first.
        /// </summary>
        internal void Bind(string name, FileIdentity identity)
        {
            if (targetNames is not null)
            {
                if (targetNames.Contains(name) && !bindings.TryAdd(name, identity))
                {
                    throw new ArchiveFormatException(Resources.Messages.bNx());
                }

                return;
            }

            if (targetName is not null && string.Equals(name, targetName, StringComparison.Ordinal))
            {
                if (GetResolvedId() is not null)
                {
                    throw new ArchiveFormatException(Resources.Messages.bNx());
                }

                SetResolvedId(identity);
            }
        }
    }

    /// <summary>
    /// Derives from IOException, so callers that already handle I/O failures also catch malformed
    /// manifests.
    /// </summary>
    internal sealed class ArchiveFormatException : IOException
    {
        public ArchiveFormatException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Sequential reader over a file handle with a known length, using positional reads so no
    /// shared file position is needed; every failure to match the expected form becomes an
    /// ArchiveFormatException.
    /// </summary>
    private sealed class BufferedFileReader : IDisposable
    {
        private readonly SafeFileHandle handle;
        private readonly long totalLength;
        private readonly CancellationToken cancellation;
        /// <summary>
        /// Rented from the shared pool, so it may be larger than requested; FillBuffer uses its
        /// full length.
        /// </summary>
        private readonly byte[] buffer;
        /// <summary>
        /// Offset in the file just past the bytes already loaded into the buffer, not the parse
        /// position.
        /// </summary>
        private long fileOffset;
        private int bufferPos;
        private int bufferEnd;
        private int disposed;

        internal BufferedFileReader(SafeFileHandle handle, long totalLength, CancellationToken cancellation)
        {
            this.handle = handle;
            this.totalLength = totalLength;
            this.cancellation = cancellation;
            buffer = ArrayPool<byte>.Shared.Rent(16 * 1024);
        }

        internal long Length => totalLength;

        /// <summary>
        /// Loads more data when the buffer is empty and throws at end of file instead of returning
        /// a sentinel byte.
        /// </summary>
        internal byte PeekByte()
        {
            this.FillBuffer();
            return buffer[bufferPos];
        }

        /// <summary>
        /// Matches the literal byte by byte as ASCII; a non-ASCII character in the literal always
        /// fails.
        /// </summary>
        internal void ExpectLiteral(string literal)
        {
            foreach (char current in literal)
            {
                if (current > 127 || this.ReadByte() != (byte)current)
                {
                    throw new ArchiveFormatException(Resources.Messages.bNY());
                }
            }
        }

        /// <summary>
        /// The byte cap is at least 128 and at least the expected length, so an overlong stored
        /// string fails without allocating beyond that.
        /// </summary>
        internal void ExpectString(string expected)
        {
            if (!string.Equals(
                    this.ReadString(Math.Max(128, BackupArchive2.strictUtf8.GetByteCount(expected))),
                    expected,
                    StringComparison.Ordinal))
            {
                throw new ArchiveFormatException(Resources.Messages.bNy());
            }
        }

        internal void WriteNullableString(string expected)
        {
            if (expected is null)
            {
                this.ExpectLiteral(Resources.Messages.QI());
            }
            else
            {
                this.ExpectString(expected);
            }
        }

        /// <summary>
        /// A leading 'n' selects the null literal; anything else must be a quoted string.
        /// </summary>
        internal string ReadNullableString(int maxBytes)
        {
            if (this.PeekByte() == (byte)'n')
            {
                this.ExpectLiteral(Resources.Messages.QI());
                return null;
            }

            return this.ReadString(maxBytes);
        }

        /// <summary>
        /// Reads a quoted string, decoding escapes into raw bytes, counting the cap against decoded
        /// bytes, and decoding strict UTF-8 only at the end.
        /// </summary>
        internal string ReadString(int maxBytes)
        {
            if (maxBytes < 0) throw new ArgumentOutOfRangeException(Resources.Messages.bNZ());
            if (this.ReadByte() != (byte)'"') throw new ArchiveFormatException(Resources.Messages.bNz());
            // Starts with a small buffer of at most 256 bytes that grows only as bytes arrive, so
            // a large cap does not allocate up front.
            ArrayBufferWriter<byte> output = new ArrayBufferWriter<byte>(Math.Min(Math.Max(1, maxBytes), 256));
            while (true)
            {
                byte current = this.ReadByte();
                if (current == (byte)'"') break;
                if (current == (byte)'\\')
                {
                    current = this.ReadByte() switch
                    {
                        (byte)'"' => (byte)'"',
                        (byte)'\\' => (byte)'\\',
                        (byte)'b' => (byte)'\b',
                        (byte)'f' => (byte)'\f',
                        (byte)'n' => (byte)'\n',
                        (byte)'r' => (byte)'\r',
                        (byte)'t' => (byte)'\t',
                        (byte)'u' => this.ReadUnicodeEscape(),
                        _ => throw new ArchiveFormatException(Resources.Messages.bnA()),
                    };
                }
                else if (current < 0x20)
                {
                    throw new ArchiveFormatException(Resources.Messages.bna());
                }

                // Example: with maxBytes 16, the 17th decoded byte throws before it is stored.
                if (output.WrittenCount >= maxBytes) throw new ArchiveFormatException(Resources.Messages.bnB());
                output.GetSpan(1)[0] = current;
                output.Advance(1);
            }

            try
            {
                // Invalid UTF-8 sequences become a format error here rather than escaping as a
                // decoder exception.
                return BackupArchive2.strictUtf8.GetString(output.WrittenSpan);
            }
            catch (DecoderFallbackException)
            {
                throw new ArchiveFormatException(Resources.Messages.bnb());
            }
        }

        /// <summary>
        /// Accepts only unsigned decimal digits with no leading zeros; "0" followed by another
        /// digit is rejected and "123" accumulates 1, 12, 123.
        /// </summary>
        internal long ReadInteger()
        {
            byte current = this.PeekByte();
            if (current is < (byte)'0' or > (byte)'9')
            {
                throw new ArchiveFormatException(Resources.Messages.bnC());
            }

            long value = 0;
            if (current == (byte)'0')
            {
                this.ReadByte();
                if (this.HasMoreData())
                {
                    current = this.PeekByte();
                    if (current is >= (byte)'0' and <= (byte)'9')
                    {
                        throw new ArchiveFormatException(Resources.Messages.bnc());
                    }
                }

                return 0;
            }

            // Digits are consumed until a non-digit or end of file, so the following literal check
            // catches any trailing junk.
            while (this.HasMoreData() && this.PeekByte() is >= (byte)'0' and <= (byte)'9')
            {
                current = this.ReadByte();
                try
                {
                    // Overflow past long.MaxValue is converted into a format error.
                    value = checked(value * 10 + current - (byte)'0');
                }
                catch (OverflowException)
                {
                    throw new ArchiveFormatException(Resources.Messages.bnD());
                }
            }

            return value;
        }

        internal void ExpectInteger(long expected)
        {
            if (this.ReadInteger() != expected)
            {
                throw new ArchiveFormatException(Resources.Messages.bnC());
            }
        }

        internal void ExpectNullableInteger(long? expected)
        {
            if (expected is null)
            {
                this.ExpectLiteral(Resources.Messages.QI());
                return;
            }

            this.ExpectInteger(expected.Value);
        }

        /// <summary>
        /// Both checks are needed: the buffer must be fully consumed and every byte of the file
        /// must have been loaded.
        /// </summary>
        internal void EnsureEnd()
        {
            if (bufferPos != bufferEnd || fileOffset != totalLength) throw new ArchiveFormatException(Resources.Messages.bnd());
        }

        /// <summary>
        /// The exchange makes disposal run once, so the buffer is never zeroed or returned to the
        /// pool twice.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }

            CryptographicOperations.ZeroMemory(buffer);
            ArrayPool<byte>.Shared.Return(buffer);
        }

        private byte ReadUnicodeEscape()
        {
            if (this.ReadByte() != (byte)'0' || this.ReadByte() != (byte)'0') throw new ArchiveFormatException(Resources.Messages.bnE());
            int high = HexDigitValue(this.ReadByte());
            int low = HexDigitValue(this.ReadByte());
            int value = (high * 16) + low;
            if (value is >= 0x20 or 8 or 9 or 10 or 12 or 13) throw new ArchiveFormatException(Resources.Messages.bne());
            return (byte)value;
        }

        /// <summary>
        /// Only uppercase hex digits are accepted, which keeps escapes in one canonical spelling.
        /// </summary>
        private static int HexDigitValue(byte digit) => digit switch
        {
            >= (byte)'0' and <= (byte)'9' => digit - (byte)'0',
            >= (byte)'A' and <= (byte)'F' => digit - (byte)'A' + 10,
            _ => throw new ArchiveFormatException(Resources.Messages.bnF()),
        };

        private byte ReadByte()
        {
            this.FillBuffer();
            return buffer[bufferPos++];
        }

        /// <summary>
        /// True while unread bytes remain either in the buffer or in the file.
        /// </summary>
        private bool HasMoreData() => bufferPos < bufferEnd || fileOffset < totalLength;

        /// <summary>
        /// Refills only when the buffer is exhausted; cancellation is checked before each file
        /// read, never between buffered bytes.
        /// </summary>
        private void FillBuffer()
        {
            if (Volatile.Read(ref disposed) != 0) throw new ObjectDisposedException(Resources.Messages.bnf());
            if (bufferPos < bufferEnd) return;
            cancellation.ThrowIfCancellationRequested();
            if (fileOffset >= totalLength) throw new ArchiveFormatException(Resources.Messages.bnG());
            // Never requests past the declared length, so bytes beyond it are never read.
            int requested = (int)Math.Min(buffer.Length, totalLength - fileOffset);
            int read = RandomAccess.Read(handle, buffer.AsSpan(0, requested), fileOffset);
            // A zero-length read before the declared end means the file is shorter than recorded
            // and is treated as a format error.
            if (read <= 0 || read > requested) throw new ArchiveFormatException(Resources.Messages.bng());
            fileOffset = checked(fileOffset + read);
            bufferPos = 0;
            bufferEnd = read;
        }
    }

    private sealed partial class ChunkReader : IDisposable
    {
        /// <summary>
        /// Path index with open-addressing hash buckets, path bytes packed into shared chunks, and
        /// every array's size charged against a byte ceiling before it is allocated.
        /// </summary>
        private const int ChunkBytes = 64 * 1024;
        private const int EntryBytes = 64;
        private const int HeaderBytes = 32;
        private readonly AndroidBackupBudget budget;
        private readonly TreeMigrationPlan allocator;
        private readonly long maxEntries;
        private readonly long maxAllocatedBytes;
        /// <summary>
        /// Path bytes live in chunks of at least ChunkBytes; each node records chunk index, offset
        /// and length in Reserved0, Reserved1 and Reserved2.
        /// </summary>
        private byte[][] pathChunks;
        private int chunkCount;
        /// <summary>
        /// Node flags: bit0 marks a directory, bit1 marks a path listed explicitly rather than
        /// implied as an ancestor, bit2 marks a node already confirmed.
        /// </summary>
        private DigestBlock[] entries;
        /// <summary>
        /// Holds node index plus one, so 0 means an empty slot; its length stays a power of two for
        /// mask-based probing.
        /// </summary>
        private int[] buckets;
        private int entryCount;
        private int chunkUsed;
        private long allocatedBytes;
        private int completedCount;
        private int disposedFlag;

        internal ChunkReader(AndroidBackupBudget budget, TreeMigrationPlan allocator)
        {
            this.budget = budget;
            this.allocator = allocator;
            // One more node than MaximumPathIndexNodes is allowed.
            maxEntries = checked(budget.MaximumPathIndexNodes + 1L);
            // The ceiling is the smaller of the budget limit and any reservation the allocator
            // reports.
            long max = allocator.ReservedBytes ?? budget.MaximumPathIndexAllocatedBytes;
            maxAllocatedBytes = Math.Min(budget.MaximumPathIndexAllocatedBytes, max);
            // Example: on a 64-bit process the initial arrays charge 32+8*64=544, 96 (32+16*4) and
            // 32+4*8=64 bytes.
            int initialNodes = checked((int)Math.Min(8L, Math.Max(1L, maxEntries)));
            long initialNodeBytes = checked(HeaderBytes + (initialNodes * (long)EntryBytes));
            this.Charge(initialNodeBytes);
            entries = this.AllocateEntries(initialNodes, initialNodeBytes);
            long initialSlotBytes = 96;
            this.Charge(initialSlotBytes);
            buckets = this.ReadIntArray(16, initialSlotBytes);
            long initialStorageBytes = checked(HeaderBytes + (4L * IntPtr.Size));
            this.Charge(initialStorageBytes);
            pathChunks = this.ReadByteArrays(4, initialStorageBytes);
        }

        internal void AddFile(string path, long size, string sha256)
        {
            this.InsertNode(path, isDirectory: false, isFile: true, size, sha256);
        }

        /// <summary>
        /// Inserts every ancestor prefix as an implied directory, then the path itself as an
        /// explicit node.
        /// </summary>
        internal void AddPath(string path, bool isDirectory, long size, string sha256)
        {
            if (!BackupArchive2.IsSafeRelativePath(path)) throw new ArchiveFormatException(Resources.Messages.bnH());
            // Depth counts components: with MaximumPathDepth 2, "a/b/c" inserts "a" and then
            // throws on reaching the third component.
            int depth = 1;
            for (int i = path.IndexOf('/'); i >= 0; i = path.IndexOf('/', i + 1))
            {
                depth++;
                if (depth > budget.MaximumPathDepth) throw new ArchiveFormatException(Resources.Messages.bnh());
                this.InsertNode(path[..i], isDirectory: true, isFile: false, 0, null);
            }
            this.InsertNode(path, isDirectory, isFile: true, size, sha256);
        }

        /// <summary>
        /// A directory is confirmed only if it was indexed as a directory and not confirmed before.
        /// </summary>
        internal void MarkDirectory(string path)
        {
            int index = this.FindNode(path);
            if (index < 0 || !entries[index].IsBit0Set() || entries[index].IsBit2Set())
            {
                throw new ArchiveFormatException(Resources.Messages.bnI());
            }
            entries[index].SetBit2(true);
            completedCount++;
        }

        /// <summary>
        /// A file is confirmed only if it exists as a non-directory, was not confirmed before, and
        /// its size and digest both match what was indexed.
        /// </summary>
        internal void MarkFile(string path, long size, string sha256)
        {
            int index = this.FindNode(path);
            if (index < 0 || entries[index].IsBit0Set() || entries[index].IsBit2Set() || entries[index].Reserved4 != size || !DigestMatches(entries[index], sha256))
            {
                throw new ArchiveFormatException(Resources.Messages.bni());
            }
            entries[index].SetBit2(true);
            completedCount++;
        }

        /// <summary>
        /// Implied ancestors count as nodes too, so every folder created along the way must also be
        /// confirmed.
        /// </summary>
        internal void VerifyComplete()
        {
            if (completedCount != entryCount) throw new ArchiveFormatException(Resources.Messages.bnJ());
        }

        /// <summary>
        /// Zeroes path bytes and clears every array once; the guard makes repeated calls harmless.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposedFlag, 1) != 0) return;
            for (int i = 0; i < chunkCount; i++)
            {
                CryptographicOperations.ZeroMemory(pathChunks[i]);
            }
            Array.Clear(entries);
            Array.Clear(buckets);
            Array.Clear(pathChunks);
        }

        /// <summary>
        /// Adds or updates a node; an implied node may later be listed explicitly once, which fills
        /// in its size and digest.
        /// </summary>
        private void InsertNode(string path, bool isDirectory, bool isFile, long size, string sha256)
        {
            byte[] utf8 = BackupArchive2.strictUtf8.GetBytes(path);
            try
            {
                ulong hash = ComputeFnv1aHash(utf8);
                int existing = FindIndex(utf8, hash);
                if (existing >= 0)
                {
                    ref DigestBlock current = ref entries[existing];
                    // A kind mismatch, or a second explicit listing of the same path, is rejected.
                    if (current.IsBit0Set() != isDirectory || (isFile && current.IsBit1Set()))
                    {
                        throw new ArchiveFormatException(Resources.Messages.bnj());
                    }
                    if (isFile)
                    {
                        current.SetBit1(true);
                        current.Reserved4 = size;
                        ParseDigest(ref current, sha256);
                    }
                    return;
                }
                // The limit is checked before any growth, so a full index throws without charging
                // more memory.
                if (entryCount >= maxEntries)
                {
                    throw new ArchiveFormatException(Resources.Messages.bnK());
                }
                EnsureEntryCapacity();
                EnsureBucketCapacity();
                // Bytes are copied into chunk storage before the node is linked into the buckets,
                // so lookups never see a node without its path.
                var (index, offset) = this.AppendPathBytes(utf8);
                ref DigestBlock node = ref entries[entryCount];
                node.Reserved0 = index;
                node.Reserved1 = offset;
                node.Reserved2 = utf8.Length;
                node.Reserved3 = hash;
                node.SetBit0(isDirectory);
                node.SetBit1(isFile);
                node.Reserved4 = size;
                ParseDigest(ref node, sha256);
                InsertIntoBuckets(entryCount);
                entryCount++;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(utf8);
            }
        }

        private int FindNode(string path)
        {
            byte[] utf8 = BackupArchive2.strictUtf8.GetBytes(path);
            try
            {
                return this.FindIndex(utf8, ComputeFnv1aHash(utf8));
            }
            finally
            {
                CryptographicOperations.ZeroMemory(utf8);
            }
        }

        /// <summary>
        /// Linear probing from the masked hash; the table is kept at most half full, so an empty
        /// slot always ends the loop.
        /// </summary>
        private int FindIndex(ReadOnlySpan<byte> pathBytes, ulong hash)
        {
            int slot = (int)(hash & ((uint)buckets.Length - 1));
            while (buckets[slot] != 0)
            {
                int candidate = buckets[slot] - 1;
                ref DigestBlock node = ref entries[candidate];
                // The stored hash is compared first, and the full bytes only on a hash match.
                if (node.Reserved3 == hash && GetPathBytes(node).SequenceEqual(pathBytes))
                {
                    return candidate;
                }
                slot = (slot + 1) & (buckets.Length - 1);
            }
            return -1;
        }

        private ReadOnlySpan<byte> GetPathBytes(DigestBlock node) => pathChunks[node.Reserved0].AsSpan(node.Reserved1, node.Reserved2);

        private (int Index, int Offset) AppendPathBytes(ReadOnlySpan<byte> pathBytes)
        {
            // A path that does not fit in the rest of the current chunk starts a new one, leaving
            // the tail unused; a path longer than ChunkBytes gets a chunk of its own size.
            if (chunkCount == 0 || pathChunks[chunkCount - 1].Length - chunkUsed < pathBytes.Length)
            {
                int length = Math.Max(ChunkBytes, pathBytes.Length);
                EnsureChunkCapacity();
                long bytes = checked(32 + length);
                this.Charge(bytes);
                pathChunks[chunkCount++] = this.ReadByteArray(length, bytes);
                chunkUsed = 0;
            }
            int index = chunkCount - 1;
            int offset = chunkUsed;
            pathBytes.CopyTo(pathChunks[index].AsSpan(offset));
            chunkUsed = checked(chunkUsed + pathBytes.Length);
            return (index, offset);
        }

        /// <summary>
        /// Doubles the node array up to maxEntries; the new array is charged before the old one is
        /// released, so both count during the copy.
        /// </summary>
        private void EnsureEntryCapacity()
        {
            if (entryCount < entries.Length) return;
            // Example: growing from 8 to 16 nodes charges 32+16*64=1056 bytes while the old 544
            // are still counted, then releases 544.
            int newSize = checked((int)Math.Min(maxEntries, (long)entries.Length * 2));
            long newBytes = checked(32 + ((long)newSize * EntryBytes));
            this.Charge(newBytes);
            DigestBlock[] bigger = this.AllocateEntries(newSize, newBytes);
            Array.Copy(entries, bigger, entryCount);
            long oldBytes = checked(32 + ((long)entries.Length * EntryBytes));
            this.Release(oldBytes);
            entries = bigger;
        }

        /// <summary>
        /// Keeps the bucket array at least twice the node count after the next insert, then
        /// rehashes every node into the new array.
        /// </summary>
        private void EnsureBucketCapacity()
        {
            if (checked((entryCount + 1) * 2) <= buckets.Length) return;
            int newSize = checked(buckets.Length * 2);
            long newBytes = checked(32 + ((long)newSize * 4));
            this.Charge(newBytes);
            int[] old = buckets;
            buckets = this.ReadIntArray(newSize, newBytes);
            for (int i = 0; i < entryCount; i++) InsertIntoBuckets(i);
            long oldBytes = checked(32 + ((long)old.Length * 4));
            this.Release(oldBytes);
        }

        /// <summary>
        /// Grows the chunk reference array by doubling, charging each reference at IntPtr.Size
        /// bytes.
        /// </summary>
        private void EnsureChunkCapacity()
        {
            if (chunkCount < pathChunks.Length) return;
            int newSize = checked(pathChunks.Length * 2);
            long newBytes = checked(32L + ((long)newSize * IntPtr.Size));
            this.Charge(newBytes);
            byte[][] bigger = this.ReadByteArrays(newSize, newBytes);
            Array.Copy(pathChunks, bigger, chunkCount);
            long oldBytes = checked(32L + ((long)pathChunks.Length * IntPtr.Size));
            this.Release(oldBytes);
            pathChunks = bigger;
        }

        /// <summary>
        /// Probes to the first empty slot; callers must have ensured capacity so one exists.
        /// </summary>
        private void InsertIntoBuckets(int entryIndex)
        {
            int slot = (int)(entries[entryIndex].Reserved3 & (uint)(buckets.Length - 1));
            while (buckets[slot] != 0) slot = (slot + 1) & (buckets.Length - 1);
            buckets[slot] = entryIndex + 1;
        }

        /// <summary>
        /// Throws before updating the total, so a rejected charge leaves the running count
        /// unchanged.
        /// </summary>
        private void Charge(long bytes)
        {
            long next = checked(allocatedBytes + bytes);
            if (next > maxAllocatedBytes) throw new ArchiveFormatException(Resources.Messages.bnk());
            allocatedBytes = next;
        }

        private void Release(long bytes) => allocatedBytes = checked(allocatedBytes - bytes);

        /// <summary>
        /// An allocator factory may supply the array, but it must be a DigestBlock array of exactly
        /// the requested length; the running total passed to it already includes this charge.
        /// </summary>
        private DigestBlock[] AllocateEntries(int count, long bytes)
        {
            this.ReportBegin(Resources.Messages.bnL(), bytes);
            DigestBlock[] nodes = (allocator.TreeAllocationFactory?.Invoke(Resources.Messages.bnL(), count, allocatedBytes) ?? new DigestBlock[count]) as DigestBlock[];
            if (nodes is null || nodes.Length != count) throw new InvalidOperationException(Resources.Messages.bnl());
            this.ReportEnd(Resources.Messages.bnL(), bytes);
            return nodes;
        }
    }
}

/*
 * The core of BackupArchive2: its state, its constructor, ValidateAsync and the helpers the other
 * pieces share. The staged record file (the workspace's lock file inside staging) starts with
 * headerMagic and holds one record a staged entry: a 4-byte little-endian length, then a 31-byte
 * fixed part (ordinal, size, kind, path provenance, presence bits and three string lengths), the
 * archive path, the relative path, the known-domain text and, for files, the 32-byte digest.
 * PrepareAsync turns those records into the manifest that ManifestReader reads back, and
 * ValidateAsync publishes the staging tree and checks the published tree against that manifest.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Globalization;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Acquisition;
using AndroidBackupCrypto;
using Microsoft.Win32.SafeHandles;
using WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

namespace Backup;

[SupportedOSPlatform("windows")]
internal sealed partial class BackupArchive2 : IAsyncDisposable
{
    /// <summary>Bytes of a record body before its variable parts.</summary>
    private const int RecordFixedBytes = 31;

    private static readonly UTF8Encoding strictUtf8 = new(false, true);

    /// <summary>Opens the staged record file; an archive with no entries holds only these bytes.</summary>
    private static readonly byte[] headerMagic = "BKARCHV1"u8.ToArray();

    private readonly AndroidBackupWorkspace source;
    private readonly BudgetLedger limits;
    /// <summary>Held by each public operation from CloseAsync until its finally block.</summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private FileStream? outputStream;
    private IncrementalHash? hash;
    /// <summary>Identity of the staged record file, taken when WriteAsync creates it.</summary>
    private FileIdentity? result;
    /// <summary>The sealed record file as FinishAsync recorded it.</summary>
    private Snapshot? manifest;
    /// <summary>The commit PrepareAsync handed out; ValidateAsync accepts only this one.</summary>
    private CommitResult? selectedCapture;
    private long lastOffset;
    private long bytesWritten;
    /// <summary>Set once WriteAsync has created the record file and written the magic with the first record.</summary>
    private bool disposed;
    /// <summary>Set when FinishAsync has sealed the record file; no entry may be added afterwards.</summary>
    private bool isLocked;
    /// <summary>Set when PrepareAsync has written the manifest; only ValidateAsync may follow.</summary>
    private bool finalizing;
    private int writeCount;
    private int disposeState;

    internal BackupArchive2(AndroidBackupWorkspace workspace, BudgetLedger budget)
    {
        source = workspace ?? throw new ArgumentNullException(nameof(workspace));
        limits = budget ?? throw new ArgumentNullException(nameof(budget));
    }

    /// <summary>
    /// Closes the lock session of the commit (which removes the staged record file), renames
    /// staging to ready, and checks every file and folder of the ready tree against the manifest.
    /// The returned session owns the workspace from then on.
    /// </summary>
    public async ValueTask<BackupSession> ValidateAsync(CommitResult commit, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(commit);
        await CloseAsync(cancellationToken).ConfigureAwait(false);
        bool commitClosed = false;
        try
        {
            try
            {
                if (!finalizing || !ReferenceEquals(commit, selectedCapture) || Volatile.Read(ref writeCount) != 1)
                {
                    throw new InvalidOperationException();
                }

                await commit.CloseAsync().ConfigureAwait(false);
                commitClosed = true;
                cancellationToken.ThrowIfCancellationRequested();
                FileIdentity ready = await source.ReadIdentityAsync(cancellationToken).ConfigureAwait(false);
                string readyPath = source.CurrentPath;
                string manifestPath = Path.Combine(readyPath, Path.GetFileName(commit.Path()));
                BackupEntry entry = new(commit.Request(), readyPath, manifestPath, commit.Size(), commit.Hash(),
                    commit.Identity(), ready, commit.Count(), limits.Metrics);
                await TryMaterializeAsync(entry, null, cancellationToken).ConfigureAwait(false);
                BackupSession session = new(source, commit.Request(), manifestPath, readyPath, commit.Size(), commit.Hash(),
                    commit.Identity(), ready, commit.Count(), limits.Metrics, cancellationToken.IsCancellationRequested);
                selectedCapture = null;
                Volatile.Write(ref writeCount, 2);
                return session;
            }
            catch (Exception exception)
            {
                await ReportFailureAsync(commit, exception, commitClosed, false).ConfigureAwait(false);
                throw;
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Takes the gate for one operation; a disposed archive refuses at once.</summary>
    private async ValueTask CloseAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposeState) != 0, this);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Entries may be added and the record file sealed only before FinishAsync has run.</summary>
    private void EnsureUsable()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposeState) != 0, this);
        if (isLocked || finalizing)
        {
            throw new InvalidOperationException();
        }
    }

    /// <summary>The manifest is written once, from a sealed record file.</summary>
    private void EnsureReady()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposeState) != 0, this);
        if (!isLocked || finalizing || manifest is null)
        {
            throw new InvalidOperationException();
        }
    }

    private static void ValidateRequest(ArtifactInfo request)
    {
        ArgumentNullException.ThrowIfNull(request.AcquisitionScopeKey);
        ArgumentNullException.ThrowIfNull(request.Source);
        ArgumentNullException.ThrowIfNull(request.Diagnostics);
        if (!Enum.IsDefined(request.Format) || !Enum.IsDefined(request.IntegrityLevel))
        {
            throw new ArgumentOutOfRangeException(nameof(request));
        }
    }

    private static BudgetException CreateStagingIssue() =>
        new(new AndroidBackupIssue(AndroidBackupIssueCode.StagingValidationFailed, AndroidBackupStage.Manifest));

    private static BudgetException CreateStageIssue(AndroidBackupStage stage) =>
        new(new AndroidBackupIssue(AndroidBackupIssueCode.StagingValidationFailed, stage));

    private static BudgetException CreateEntryIssue(BackupFileEntry entry) =>
        new(new AndroidBackupIssue(AndroidBackupIssueCode.StagingValidationFailed, AndroidBackupStage.Materialization,
            null, entry.GetEntryOffset(), null, null, null, HashLengthPrefixedSha256(entry.GetContentHash())));

    private static BudgetException CreateRowIssue(AndroidBackupIssueCode code, ChunkWriter? row) =>
        new(new AndroidBackupIssue(code, AndroidBackupStage.TargetVerification, null, row?.GetOrdinal(), null, null, null,
            row is null ? null : HashLengthPrefixedSha256(row.GetArchivePath())));

    /// <summary>Same volume, same file id and the same path, ignoring case.</summary>
    private static bool SameSourceIdentity(FileIdentity? expected, FileIdentity? actual) =>
        expected is not null && actual is not null
        && expected.VolumeSerial == actual.VolumeSerial
        && expected.FileId == actual.FileId
        && string.Equals(expected.Path, actual.Path, StringComparison.OrdinalIgnoreCase);

    private static bool IsMissingFileError(IOException exception) =>
        exception is FileNotFoundException or DirectoryNotFoundException;

    /// <summary>Only materialized entries of the given kind, with a relative path, are staged.</summary>
    private static void RequireEntryMode(BackupFileEntry entry, PayloadKind kind)
    {
        if (!entry.GetIsMaterialized() || entry.GetDomainKind() != kind || string.IsNullOrEmpty(entry.MaterializedRelativePath))
        {
            throw CreateEntryIssue(entry);
        }
    }

    /// <summary>Charges bytes of the record file to the journal and total-written budgets and checks the free space.</summary>
    private void ReportBudgetExceeded(long size, long? ordinal, string? displayPath)
    {
        limits.ChargeDimension(AndroidBackupBudgetDimension.ManifestJournalBytes, size, AndroidBackupStage.Manifest, null, ordinal, displayPath);
        limits.ChargeDimension(AndroidBackupBudgetDimension.TotalWrittenBytes, size, AndroidBackupStage.Manifest, null, ordinal, displayPath);
        source.ReserveSpace(size, AndroidBackupStage.Manifest);
    }

    /// <summary>The largest record body ReadRecordAsync accepts.</summary>
    private int ComputeManifestLimit()
    {
        AndroidBackupBudget budget = limits.Limits;
        return checked(RecordFixedBytes + (2 * ComputeBufferSize(budget)) + Math.Max(16, budget.MaximumComponentBytes) + 32);
    }

    /// <summary>Byte cap of an archive path or relative path in the manifest.</summary>
    private static int ComputeBufferSize(AndroidBackupBudget budget) =>
        checked(budget.MaximumArchivePathBytes + budget.MaximumComponentBytes);

    /// <summary>Sizes the record of one staged entry; Flags holds the whole record length with its prefix.</summary>
    private ChunkHeader BuildLayout(BackupFileEntry entry, Snapshot snapshot)
    {
        int pathBytes = strictUtf8.GetByteCount(snapshot.Path);
        int relativeBytes = strictUtf8.GetByteCount(snapshot.Label);
        int domainBytes = entry.KnownDomain is null ? 0 : strictUtf8.GetByteCount(entry.KnownDomain);
        int digestBytes = snapshot.Sha256 is null ? 0 : 32;
        int body = checked(RecordFixedBytes + pathBytes + relativeBytes + domainBytes + digestBytes);
        if (body > ComputeManifestLimit())
        {
            throw CreateEntryIssue(entry);
        }

        return new ChunkHeader
        {
            HeaderSize = RecordFixedBytes,
            Flags = checked(4 + body),
            Index = pathBytes,
            Offset = relativeBytes,
            Size = domainBytes,
            Checksum = digestBytes,
        };
    }

    private static byte[] BuildRecordBytes(BackupFileEntry entry, Snapshot snapshot, ChunkHeader layout, bool includeMagic)
    {
        byte[] bytes = new byte[checked(layout.GetVersionMajor() + (includeMagic ? headerMagic.Length : 0))];
        Span<byte> span = bytes;
        if (includeMagic)
        {
            headerMagic.CopyTo(span);
            span = span[headerMagic.Length..];
        }

        BinaryPrimitives.WriteInt32LittleEndian(span, layout.GetVersionMajor() - 4);
        Span<byte> body = span[4..];
        BinaryPrimitives.WriteInt64LittleEndian(body, snapshot.Length);
        BinaryPrimitives.WriteInt64LittleEndian(body[8..], snapshot.Timestamp);
        body[16] = snapshot.IsComplete ? (byte)1 : (byte)0;
        body[17] = (byte)entry.GetEntryFlags();
        body[18] = (byte)((entry.KnownDomain is null ? 0 : 1) | (snapshot.Sha256 is null ? 0 : 2));
        BinaryPrimitives.WriteInt32LittleEndian(body[19..], layout.GetVersionMinor());
        BinaryPrimitives.WriteInt32LittleEndian(body[23..], layout.Offset);
        BinaryPrimitives.WriteInt32LittleEndian(body[27..], layout.Size);
        int position = layout.GetHeaderSize();
        position += strictUtf8.GetBytes(snapshot.Path, body[position..]);
        position += strictUtf8.GetBytes(snapshot.Label, body[position..]);
        if (entry.KnownDomain is not null)
        {
            position += strictUtf8.GetBytes(entry.KnownDomain, body[position..]);
        }

        if (snapshot.Sha256 is not null)
        {
            Convert.FromHexString(snapshot.Sha256).CopyTo(body[position..]);
        }

        return bytes;
    }

    /// <summary>Decodes one record body; any length, flag or text that does not fit is a staging issue.</summary>
    private static ChunkWriter ParseRow(ReadOnlySpan<byte> record)
    {
        if (record.Length < RecordFixedBytes)
        {
            throw CreateStagingIssue();
        }

        long ordinal = BinaryPrimitives.ReadInt64LittleEndian(record);
        long length = BinaryPrimitives.ReadInt64LittleEndian(record[8..]);
        byte kind = record[16];
        byte provenance = record[17];
        byte presence = record[18];
        int pathBytes = BinaryPrimitives.ReadInt32LittleEndian(record[19..]);
        int relativeBytes = BinaryPrimitives.ReadInt32LittleEndian(record[23..]);
        int domainBytes = BinaryPrimitives.ReadInt32LittleEndian(record[27..]);
        int digestBytes = (presence & 2) != 0 ? 32 : 0;
        if (kind > 1 || !Enum.IsDefined((DecodeState)provenance) || (presence & ~3) != 0
            || pathBytes < 0 || relativeBytes < 0 || domainBytes < 0 || ((presence & 1) == 0 && domainBytes != 0)
            || (long)RecordFixedBytes + pathBytes + relativeBytes + domainBytes + digestBytes != record.Length)
        {
            throw CreateStagingIssue();
        }

        try
        {
            int position = RecordFixedBytes;
            string archivePath = strictUtf8.GetString(record.Slice(position, pathBytes));
            position += pathBytes;
            string relativePath = strictUtf8.GetString(record.Slice(position, relativeBytes));
            position += relativeBytes;
            string? knownDomain = (presence & 1) != 0 ? strictUtf8.GetString(record.Slice(position, domainBytes)) : null;
            position += domainBytes;
            string? sha256 = digestBytes != 0 ? Convert.ToHexString(record.Slice(position, digestBytes)).ToLowerInvariant() : null;
            return new ChunkWriter(ordinal, archivePath, relativePath, kind == 1, (DecodeState)provenance, knownDomain, length, sha256);
        }
        catch (DecoderFallbackException)
        {
            throw CreateStagingIssue();
        }
    }

    /// <summary>A folder row carries no size or digest, a file row a SHA-256 digest; the relative path stays inside the tree.</summary>
    private static void ValidateRowTarget(ChunkWriter row)
    {
        bool invalid = row.GetIsDirectory()
            ? row.GetLength() != 0 || row.Sha256 is not null
            : row.GetLength() < 0 || row.Sha256 is null || !IsSha256Hex(row.Sha256);
        if (invalid || !IsSafeRelativePath(row.GetRelativePath()))
        {
            throw CreateStagingIssue();
        }
    }

    /// <summary>The target's content must be strict UTF-8 text.</summary>
    private static void ValidateManifest(byte[] content, ChunkWriter row)
    {
        try
        {
            strictUtf8.GetCharCount(content);
        }
        catch (DecoderFallbackException)
        {
            throw CreateRowIssue(AndroidBackupIssueCode.TargetManifestMismatch, row);
        }
    }

    /// <summary>Reads the manifest at the handle into a path index of every listed file and folder.</summary>
    private ChunkReader CollectFileRecords(SafeFileHandle handle, long length, CommitResult header, string destinationDir, CancellationToken cancellationToken)
    {
        ChunkReader reader = new(limits.Limits, source.Hooks);
        try
        {
            using ManifestReader manifestReader = new(handle, length, header.Request(), limits.Limits, limits.Metrics, header.Count(), destinationDir, cancellationToken);
            while (manifestReader.TryReadEntry(out SnapshotSummary entry))
            {
                reader.AddPath(entry.Label, entry.IsComplete, entry.Timestamp, entry.Sha256);
            }

            return reader;
        }
        catch
        {
            reader.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The manifest's length: the header, the rows measured by the null writer and the metrics
    /// block, which itself records that length, so the figure is settled by repeating until it stays.
    /// </summary>
    private long ComputeArchiveSize(ArtifactInfo request, AndroidBackupMetrics metrics, long measuredBytes)
    {
        BackupWriter header = BackupWriter.CreateNullWriter();
        WriteHeader(header, request);
        header.WriteAscii(Resources.Messages.ManifestPrefix());
        long fixedBytes = checked(header.GetBytesWritten() + measuredBytes - Resources.Messages.ManifestMeasurePrefix().Length);
        long size = fixedBytes;
        for (int attempt = 0; attempt < 32; attempt++)
        {
            long total = metrics.TotalWrittenBytes > long.MaxValue - size ? long.MaxValue : metrics.TotalWrittenBytes + size;
            BackupWriter tail = BackupWriter.CreateNullWriter();
            WriteMetrics(tail, metrics with { ArtifactManifestBytes = size, TotalWrittenBytes = total });
            long next = checked(fixedBytes + tail.GetBytesWritten());
            if (next == size)
            {
                return size;
            }

            size = next;
        }

        throw CreateStagingIssue();
    }

    /// <summary>Writes the header exactly as ManifestReader.ReadManifestHeader expects it, up to the closing of the diagnostics.</summary>
    private void WriteHeader(BackupWriter writer, ArtifactInfo header)
    {
        writer.WriteAscii(Resources.Messages.BYn());
        writer.WriteString(Resources.Messages.BYO());
        writer.WriteAscii(Resources.Messages.BYo());
        writer.WriteString(Resources.Messages.BXm());
        writer.WriteAscii(Resources.Messages.BYP());
        writer.WriteString(HashSha256Hex(header.AcquisitionScopeKey));
        writer.WriteAscii(Resources.Messages.BYp());
        writer.WriteString(header.Source.Sha256);
        writer.WriteAscii(Resources.Messages.BYQ());
        writer.WriteInteger(header.Source.Length);
        writer.WriteAscii(Resources.Messages.BYq());
        writer.WriteInteger(header.Source.LastWriteTimeUtc.UtcTicks);
        writer.WriteAscii(Resources.Messages.BYR());
        writer.WriteString(header.Format switch
        {
            AndroidBackupContainerKind.AndroidBackup => Resources.Messages.BYr(),
            AndroidBackupContainerKind.XiaomiAllBackup => Resources.Messages.BYS(),
            _ => throw new InvalidOperationException(),
        });
        writer.WriteAscii(Resources.Messages.BYs());
        writer.WriteInteger(header.Version);
        writer.WriteAscii(Resources.Messages.BYT());
        writer.WriteInteger(header.HeaderLength);
        writer.WriteAscii(Resources.Messages.BYt());
        writer.WriteInteger(header.CryptoVersion);
        writer.WriteAscii(Resources.Messages.BYU());
        writer.WriteString(header.Compression == default ? Resources.Messages.ax() : Resources.Messages.BYu());
        writer.WriteAscii(Resources.Messages.BYV());
        writer.WriteString(header.Encryption == default ? Resources.Messages.ax() : Resources.Messages.BYv());
        writer.WriteAscii(Resources.Messages.BYW());
        writer.WriteString(header.Checksum switch
        {
            ChecksumKind.Capable => Resources.Messages.ax(),
            ChecksumKind.Incapable => Resources.Messages.BYw(),
            ChecksumKind.Unknown => Resources.Messages.BYX(),
            _ => throw new InvalidOperationException(),
        });
        writer.WriteAscii(Resources.Messages.BYx());
        writer.WriteString(header.IntegrityLevel == default ? Resources.Messages.BYY() : Resources.Messages.BYy());
        writer.WriteAscii(Resources.Messages.BYZ());
        WriteBudgetTo(writer, limits.Limits);
        writer.WriteAscii(Resources.Messages.BYz());
        for (int i = 0; i < header.Diagnostics.Count; i++)
        {
            if (i != 0) writer.WriteAscii(Resources.Messages.wY());
            AndroidBackupDiagnostic diagnostic = header.Diagnostics[i];
            writer.WriteAscii(Resources.Messages.ByA());
            writer.WriteString(ToSnakeCase(diagnostic.Code.ToString()));
            writer.WriteAscii(Resources.Messages.Bya());
            writer.WriteString(ToSnakeCase(diagnostic.Stage.ToString()));
            writer.WriteAscii(Resources.Messages.ByB());
            writer.WriteNullableInteger(diagnostic.EntryOrdinal);
            writer.WriteAscii(Resources.Messages.Byb());
            writer.WriteNullableString(diagnostic.ArchivePathSha256);
            writer.WriteAscii(Resources.Messages.BYb());
        }
        writer.WriteAscii(Resources.Messages.wy());
    }

    /// <summary>Writes one manifest entry in the field order ManifestReader.TryReadEntry reads.</summary>
    private static void WriteRow(BackupWriter writer, ChunkWriter row)
    {
        writer.WriteAscii(Resources.Messages.Byd());
        writer.WriteInteger(row.GetOrdinal());
        writer.WriteAscii(Resources.Messages.ByE());
        writer.WriteString(row.GetArchivePath());
        writer.WriteAscii(Resources.Messages.Bye());
        writer.WriteString(row.GetRelativePath());
        writer.WriteAscii(Resources.Messages.ByF());
        writer.WriteString(row.GetIsDirectory() ? Resources.Messages.eQ() : Resources.Messages.bA());
        writer.WriteAscii(Resources.Messages.Byf());
        writer.WriteString(row.EntryFlags == DecodeState.OwnerScopedEscapedWholeEntryTextFromUtf8RealpathPlusEvidenceSuffix
            ? Resources.Messages.Byg()
            : Resources.Messages.ByG());
        writer.WriteAscii(Resources.Messages.ByH());
        writer.WriteNullableString(row.KnownDomain);
        writer.WriteAscii(Resources.Messages.Byh());
        writer.WriteInteger(row.GetLength());
        writer.WriteAscii(Resources.Messages.ByI());
        writer.WriteNullableString(row.Sha256);
        writer.WriteAscii(Resources.Messages.BYb());
    }

    /// <summary>Writes the metrics block and the manifest's last bytes.</summary>
    private static void WriteMetrics(BackupWriter writer, AndroidBackupMetrics metrics)
    {
        WriteMetricsTo(writer, metrics);
        writer.WriteAscii(Resources.Messages.bNV());
    }

    private static void WriteBudgetTo(BackupWriter writer, AndroidBackupBudget budget) => WriteFields(writer, budget);

    private static void WriteBudgetTo(BufferedFileReader reader, AndroidBackupBudget budget) => ExpectFields(reader, budget);

    private static void WriteMetricsTo(BackupWriter writer, AndroidBackupMetrics metrics) => WriteFields(writer, metrics);

    private static void WriteMetricsTo(BufferedFileReader reader, AndroidBackupMetrics metrics) => ExpectFields(reader, metrics);

    /// <summary>A record's numeric properties in declaration order, named in snake case.</summary>
    private static IEnumerable<(string Name, long Value)> NumericFields(object record) =>
        record.GetType()
            .GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
            .OrderBy(property => property.MetadataToken)
            .Select(property => (ToSnakeCase(property.Name), Convert.ToInt64(property.GetValue(record), CultureInfo.InvariantCulture)));

    private static void WriteFields(BackupWriter writer, object record)
    {
        writer.WriteAscii("{");
        bool first = true;
        foreach ((string name, long value) in NumericFields(record))
        {
            if (!first) writer.WriteAscii(",");
            first = false;
            writer.WriteString(name);
            writer.WriteAscii(":");
            writer.WriteInteger(value);
        }
        writer.WriteAscii("}");
    }

    private static void ExpectFields(BufferedFileReader reader, object record)
    {
        reader.ExpectLiteral("{");
        bool first = true;
        foreach ((string name, long value) in NumericFields(record))
        {
            if (!first) reader.ExpectLiteral(",");
            first = false;
            reader.ExpectString(name);
            reader.ExpectLiteral(":");
            reader.ExpectInteger(value);
        }
        reader.ExpectLiteral("}");
    }

    /// <summary>"BudgetExceeded" becomes "budget_exceeded".</summary>
    private static string ToSnakeCase(string name)
    {
        StringBuilder builder = new(name.Length + 8);
        for (int i = 0; i < name.Length; i++)
        {
            if (i != 0 && char.IsUpper(name[i])) builder.Append('_');
            builder.Append(char.ToLowerInvariant(name[i]));
        }
        return builder.ToString();
    }

    /// <summary>Exactly 64 lowercase hex digits, the form the hashing helpers produce.</summary>
    private static bool IsSha256Hex(string value) =>
        value.Length == 64 && value.All(ch => ch is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static string HashSha256Hex(string value) =>
        Convert.ToHexString(SHA256.HashData(strictUtf8.GetBytes(value))).ToLowerInvariant();

    /// <summary>SHA-256 of the UTF-8 text preceded by its byte length as 4 little-endian bytes.</summary>
    private static string HashLengthPrefixedSha256(string value)
    {
        byte[] text = strictUtf8.GetBytes(value);
        byte[] buffer = new byte[checked(4 + text.Length)];
        BinaryPrimitives.WriteInt32LittleEndian(buffer, text.Length);
        text.CopyTo(buffer, 4);
        return Convert.ToHexString(SHA256.HashData(buffer)).ToLowerInvariant();
    }

    /// <summary>'/'-separated segments, none empty, "." or "..", with no backslash, colon or control character.</summary>
    private static bool IsSafeRelativePath(string path) =>
        !string.IsNullOrEmpty(path)
        && path.IndexOfAny(new[] { '\\', ':' }) < 0
        && !TextChecks.Instance.HasControlChar(path)
        && path.Split('/').All(segment => segment.Length != 0 && segment is not "." and not "..");

    private readonly partial struct ChunkHeader
    {
        private readonly int headerSize;
        private readonly int flags;
        private readonly int index;
        private readonly int fileCount;
        private readonly int blockCount;
        private readonly int checksum;

        public int HeaderSize
        {
            init => headerSize = value;
        }

        public int Flags
        {
            init => flags = value;
        }

        internal int GetHeaderSize() => headerSize;

        internal int GetVersionMajor() => flags;

        internal int GetVersionMinor() => index;
    }

    /// <summary>Counts of one pass over the staged records, and the manifest length measured from them.</summary>
    private sealed class ManifestInfo
    {
        private readonly long entryCount;
        private readonly long targetCount;
        private long measuredBytes;

        internal ManifestInfo(long entryCount, long targetCount, long measuredBytes)
        {
            this.entryCount = entryCount;
            this.targetCount = targetCount;
            this.measuredBytes = measuredBytes;
        }

        internal long GetCreatedTime() => entryCount;

        internal long GetTargetCount() => targetCount;

        internal long GetChangedTime() => measuredBytes;

        internal void SetChangedTime(long value) => measuredBytes = value;
    }

    /// <summary>
    /// One staged record: its ordinal, archive path, relative path, whether it is a folder, where its
    /// path came from, the known-domain text, its size and its digest.
    /// </summary>
    private sealed record ChunkWriter(
        long Ordinal,
        string ArchivePath,
        string RelativePath,
        bool IsDirectory,
        DecodeState EntryFlags,
        string? KnownDomain,
        long Length,
        string? Sha256)
    {
        internal long GetOrdinal() => Ordinal;

        internal string GetArchivePath() => ArchivePath;

        internal string GetRelativePath() => RelativePath;

        internal bool GetIsDirectory() => IsDirectory;

        internal long GetLength() => Length;
    }

    /// <summary>
    /// Writes manifest text: ASCII literals, quoted strings with the escapes ManifestReader decodes,
    /// and unsigned integers. The null writer only counts; the file writer also hashes and writes.
    /// </summary>
    private sealed class BackupWriter : IDisposable
    {
        private const int FlushThreshold = 64 * 1024;
        private readonly FileStream? stream;
        private readonly AndroidBackupWorkspace? workspace;
        private readonly TreeMigrationPlan? plan;
        private readonly CancellationToken cancellationToken;
        private readonly IncrementalHash? digest;
        private readonly ArrayBufferWriter<byte> pending = new();
        private long bytesWritten;
        private bool disposed;

        private BackupWriter(FileStream? stream, AndroidBackupWorkspace? workspace, TreeMigrationPlan? plan, CancellationToken cancellationToken)
        {
            this.stream = stream;
            this.workspace = workspace;
            this.plan = plan;
            this.cancellationToken = cancellationToken;
            digest = stream is null ? null : IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        }

        internal static BackupWriter CreateNullWriter() => new(null, null, null, CancellationToken.None);

        internal static BackupWriter Create(FileStream stream, AndroidBackupWorkspace workspace, TreeMigrationPlan plan, CancellationToken cancellationToken) =>
            new(stream ?? throw new ArgumentNullException(nameof(stream)), workspace, plan, cancellationToken);

        internal long GetBytesWritten() => bytesWritten;

        internal void WriteAscii(string text)
        {
            Span<byte> one = stackalloc byte[1];
            foreach (char current in text)
            {
                if (current > 127) throw new ArgumentException(null, nameof(text));
                one[0] = (byte)current;
                Append(one);
            }
        }

        internal void WriteString(string value)
        {
            Span<byte> escape = stackalloc byte[6];
            WriteAscii("\"");
            foreach (byte current in strictUtf8.GetBytes(value))
            {
                byte code = current switch
                {
                    (byte)'"' => (byte)'"',
                    (byte)'\\' => (byte)'\\',
                    (byte)'\b' => (byte)'b',
                    (byte)'\f' => (byte)'f',
                    (byte)'\n' => (byte)'n',
                    (byte)'\r' => (byte)'r',
                    (byte)'\t' => (byte)'t',
                    _ => 0,
                };
                if (code != 0)
                {
                    escape[0] = (byte)'\\';
                    escape[1] = code;
                    Append(escape[..2]);
                }
                else if (current < 0x20)
                {
                    WriteAscii("\\u00" + current.ToString("X2", CultureInfo.InvariantCulture));
                }
                else
                {
                    escape[0] = current;
                    Append(escape[..1]);
                }
            }
            WriteAscii("\"");
        }

        internal void WriteNullableString(string? value)
        {
            if (value is null) WriteAscii(Resources.Messages.QI());
            else WriteString(value);
        }

        internal void WriteInteger(long value)
        {
            ArgumentOutOfRangeException.ThrowIfNegative(value);
            WriteAscii(value.ToString(CultureInfo.InvariantCulture));
        }

        internal void WriteNullableInteger(long? value)
        {
            if (value is null) WriteAscii(Resources.Messages.QI());
            else WriteInteger(value.Value);
        }

        /// <summary>Writes what is still buffered and returns the lowercase hex SHA-256 of every byte written.</summary>
        internal ValueTask<string> ComputeHashAsync()
        {
            if (digest is null) throw new InvalidOperationException();
            FlushPending();
            return ValueTask.FromResult(Convert.ToHexString(digest.GetHashAndReset()).ToLowerInvariant());
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            digest?.Dispose();
        }

        private void Append(ReadOnlySpan<byte> bytes)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            bytesWritten = checked(bytesWritten + bytes.Length);
            if (stream is null) return;
            bytes.CopyTo(pending.GetSpan(bytes.Length));
            pending.Advance(bytes.Length);
            if (pending.WrittenCount >= FlushThreshold) FlushPending();
        }

        private void FlushPending()
        {
            if (pending.WrittenCount == 0) return;
            cancellationToken.ThrowIfCancellationRequested();
            workspace!.ReserveSpace(pending.WrittenCount, AndroidBackupStage.Manifest);
            plan!.ProgressReporter?.Invoke(SlotIndex.Slot04);
            stream!.Write(pending.WrittenSpan);
            digest!.AppendData(pending.WrittenSpan);
            pending.Clear();
        }
    }

    /// <summary>One node of ChunkReader's index: path location and hash, flags, size and digest.</summary>
    private struct DigestBlock
    {
        internal int Reserved0;
        internal int Reserved1;
        internal int Reserved2;
        private int bits;
        internal ulong Reserved3;
        internal long Reserved4;
        internal ulong Digest0;
        internal ulong Digest1;
        internal ulong Digest2;
        internal ulong Digest3;

        internal bool IsBit0Set() => (bits & 1) != 0;

        internal bool IsBit1Set() => (bits & 2) != 0;

        internal bool IsBit2Set() => (bits & 4) != 0;

        internal bool HasDigest() => (bits & 8) != 0;

        internal void SetBit0(bool value) => Set(1, value);

        internal void SetBit1(bool value) => Set(2, value);

        internal void SetBit2(bool value) => Set(4, value);

        internal void SetDigest(bool value) => Set(8, value);

        private void Set(int mask, bool value) => bits = value ? bits | mask : bits & ~mask;
    }

    private sealed partial class ChunkReader
    {
        private int[] ReadIntArray(int count, long bytes) => Allocate<int>(nameof(buckets), count, bytes);

        private byte[][] ReadByteArrays(int count, long bytes) => Allocate<byte[]>(nameof(pathChunks), count, bytes);

        private byte[] ReadByteArray(int length, long bytes) => Allocate<byte>(nameof(ChunkBytes), length, bytes);

        /// <summary>Same contract as AllocateEntries: a factory may supply the array, of exactly the requested type and length.</summary>
        private T[] Allocate<T>(string name, int count, long bytes)
        {
            this.ReportBegin(name, bytes);
            T[]? array = (allocator.TreeAllocationFactory?.Invoke(name, count, allocatedBytes) ?? new T[count]) as T[];
            if (array is null || array.Length != count) throw new InvalidOperationException(Resources.Messages.bnl());
            this.ReportEnd(name, bytes);
            return array;
        }

        /// <summary>Tells the plan's checkpoint which array is about to be allocated and what it was charged.</summary>
        private void ReportBegin(string name, long bytes) => allocator.TreeAllocationCheckpoint?.Invoke(name, bytes);

        /// <summary>The running total, this array included, must still be within the ceiling.</summary>
        private void ReportEnd(string name, long bytes)
        {
            if (allocatedBytes > maxAllocatedBytes || bytes > allocatedBytes) throw new ArchiveFormatException(Resources.Messages.bnk());
        }

        /// <summary>64-bit FNV-1a.</summary>
        private static ulong ComputeFnv1aHash(ReadOnlySpan<byte> bytes)
        {
            ulong value = 14695981039346656037UL;
            foreach (byte current in bytes)
            {
                value = (value ^ current) * 1099511628211UL;
            }
            return value;
        }

        /// <summary>Stores a hex digest in the node, or marks it as having none.</summary>
        private static void ParseDigest(ref DigestBlock node, string? sha256)
        {
            node.Digest0 = node.Digest1 = node.Digest2 = node.Digest3 = 0;
            node.SetDigest(sha256 is not null);
            if (sha256 is null) return;
            if (!IsSha256Hex(sha256)) throw new ArchiveFormatException(Resources.Messages.bni());
            byte[] raw = Convert.FromHexString(sha256);
            node.Digest0 = BinaryPrimitives.ReadUInt64BigEndian(raw);
            node.Digest1 = BinaryPrimitives.ReadUInt64BigEndian(raw.AsSpan(8));
            node.Digest2 = BinaryPrimitives.ReadUInt64BigEndian(raw.AsSpan(16));
            node.Digest3 = BinaryPrimitives.ReadUInt64BigEndian(raw.AsSpan(24));
        }

        private static bool DigestMatches(DigestBlock node, string? sha256)
        {
            if (sha256 is null || !node.HasDigest()) return sha256 is null && !node.HasDigest();
            if (!IsSha256Hex(sha256)) return false;
            byte[] raw = Convert.FromHexString(sha256);
            return node.Digest0 == BinaryPrimitives.ReadUInt64BigEndian(raw)
                && node.Digest1 == BinaryPrimitives.ReadUInt64BigEndian(raw.AsSpan(8))
                && node.Digest2 == BinaryPrimitives.ReadUInt64BigEndian(raw.AsSpan(16))
                && node.Digest3 == BinaryPrimitives.ReadUInt64BigEndian(raw.AsSpan(24));
        }
    }
}

/// <summary>
/// The manifest PrepareAsync wrote (or a manifest a capture re-reads): the request it describes, its
/// path, length, digest and identity, the number of entries it lists, and the lock session on the
/// staged record file, which it owns until CloseAsync.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class CommitResult : IDisposable, IAsyncDisposable
{
    private readonly ArtifactInfo request;
    private readonly string path;
    private readonly long size;
    private readonly string hash;
    private readonly FileIdentity identity;
    private readonly long count;
    private FileHandleSession? session;

    internal CommitResult(ArtifactInfo request, string path, long size, string hash, FileIdentity identity, long count, FileHandleSession? session = null)
    {
        this.request = request;
        this.path = path;
        this.size = size;
        this.hash = hash;
        this.identity = identity;
        this.count = count;
        this.session = session;
    }

    internal ArtifactInfo Request() => request;

    internal string Path() => path;

    internal long Size() => size;

    internal string Hash() => hash;

    internal FileIdentity Identity() => identity;

    internal long Count() => count;

    /// <summary>Closes the lock session once; later calls do nothing.</summary>
    internal async ValueTask CloseAsync()
    {
        FileHandleSession? current = Interlocked.Exchange(ref session, null);
        if (current is not null)
        {
            await current.CloseAsync().ConfigureAwait(false);
        }
    }

    public ValueTask DisposeAsync() => CloseAsync();

    public void Dispose() => CloseAsync().AsTask().GetAwaiter().GetResult();
}

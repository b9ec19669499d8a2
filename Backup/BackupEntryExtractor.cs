/*
 * Turns one archive payload record into a BackupFileEntry and decides whether and where it may be
 * written under the output root. Extract hashes the raw path bytes into an identity that tags
 * every budget check and issue, then decodes and normalizes the path and charges path budgets on
 * the shared BudgetLedger. Only entries under apps/com.tencent.mm are mapped. Their segments are
 * escaped, the joined path must resolve inside the root, and a slot is reserved, registered and
 * committed in that order. Every rejection throws a Path-stage BudgetException.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using AndroidBackupCrypto;
using WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

namespace Backup;

internal sealed partial class BackupEntryExtractor {
    /// <summary>
    /// Limit, in chars, for one segment after escaping.
    /// </summary>
    private const int MaxSegmentLength = 255;
    private const int MaxFullPathLength = 30000;
    /// <summary>
    /// Throws instead of substituting replacement characters, so malformed UTF-8 in an archive path
    /// is rejected rather than silently altered.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);
    /// <summary>
    /// Exact, case-sensitive strings compared against the third path segment only; a match becomes
    /// the entry's KnownDomain.
    /// </summary>
    private static readonly HashSet<string> KnownDomains = new(StringComparer.Ordinal)
    {
        "obb", "k", "f", "nb", "db", "sp", "c", "ef", "d_r", "d_f", "d_nb", "d_db", "d_sp", "d_c",
        "a/_bizMsgTime", "a/config_backup_account", "a/config_emotion", "a/emoji_set_v2.sqlcipher", "a/f/i/o.db",
        "a/image2/f/30e043ec3e3cb2e02fbf34e8be74a654.db", "a/image2/f/7f2f405e7eb4660809261758b30e6f73.db", "a/image2/fa/96801a03f4a840b7488b2929817226c9", "a/image2/fb/a7fcfd061e7caa360ade2def3f7a95f7", "a/shared_pref/notify_key_pref.xml", "a/shared_pref/remote_reminder_send_level", "a/shared_pref/remote_reminder_send_level.xml", "a/shared_pref/update_key_pref.xml", "a/voice2/67/83/msg_41b47b0bc057a2c208b67f5f1151379c.silk", "a/voice2/9a/5a/msg_c82da0eef87091b72f659e6843d5ba03.silk", "r/0c43497606c00b6f4c84b18b2026b1ab"
    };

    private readonly string _root;
    /// <summary>
    /// Root with exactly one trailing separator, so the prefix test cannot accept a sibling folder
    /// such as C:\out2 for the root C:\out.
    /// </summary>
    private readonly string _rootPrefix;
    private readonly BudgetLedger _ledger;
    private readonly EntryPathRegistry _pathRegistry;

    internal BackupEntryExtractor(string root, BudgetLedger ledger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _root = Path.GetFullPath(root);
        _rootPrefix = _root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        _pathRegistry = new EntryPathRegistry(_ledger, null);
    }

    /// <summary>
    /// All size checks run before anything is registered. The path bytes are charged to the ledger
    /// only after decoding and the segment checks have passed.
    /// </summary>
    internal BackupFileEntry Extract(PayloadRecord record) {
        ArgumentNullException.ThrowIfNull(record);
        var pathBytes = record.Data.ToArray();
        var identity = ComputeIdentityHash(pathBytes);
        _ledger.RequireDimensionWithin(AndroidBackupBudgetDimension.ArchivePathBytes, pathBytes.Length, AndroidBackupStage.Path, null, record.Offset, identity);
        var decodedPath = DecodeArchivePath(pathBytes, record.Kind, record.Offset, identity, out var normalizedPath, out var segments);
        // Reuses the raw bytes when decoding left the path unchanged. A directory path whose
        // trailing slash was trimmed, such as apps/x/ becoming apps/x, is re-encoded so the
        // registry sees the trimmed form.
        var normalizedBytes = decodedPath.Equals(normalizedPath, StringComparison.Ordinal) ? pathBytes : StrictUtf8.GetBytes(normalizedPath);
        foreach (var segment in segments)
        {
            // Measured in UTF-8 bytes, not chars, so 100 three-byte characters count as 300.
            _ledger.RequireDimensionWithin(AndroidBackupBudgetDimension.PathSegmentBytes, StrictUtf8.GetByteCount(segment), AndroidBackupStage.Path, null, record.Offset, identity);
        }

        _ledger.RequireDimensionWithin(AndroidBackupBudgetDimension.PathSegmentCount, segments.Length, AndroidBackupStage.Path, null, record.Offset, identity);
        _ledger.ChargeArchivePath(pathBytes.Length);
        if (record.Kind == PayloadKind.Directory)
        {
            _ledger.RequireDimensionWithin(AndroidBackupBudgetDimension.DirectoryPayloadBytes, record.Length, AndroidBackupStage.Path, null, record.Offset, identity);
        }

        // Entries outside apps/com.tencent.mm are still registered, without a mapped path, but are
        // never materialized and carry no diagnostics.
        if (!(segments.Length >= 2 && segments[0].Equals("apps", StringComparison.Ordinal) && segments[1].Equals("com.tencent.mm", StringComparison.Ordinal)))
        {
            _pathRegistry.Register(normalizedBytes, record.Kind, record.Offset, identity);
            return CreateEntry(record, pathBytes, decodedPath, false, null, null, identity, Array.Empty<AndroidBackupDiagnostic>());
        }

        // The package folder itself arriving as a directory entry is refused outright.
        if (segments.Length == 2 && record.Kind == PayloadKind.Directory)
        {
            throw CreateIssue(AndroidBackupIssueCode.UnsafeArchivePath, record.Offset, identity);
        }

        var diagnostics = new List<AndroidBackupDiagnostic>();
        var mapped = new string[segments.Length];
        var anyEscaped = false;
        for (var index = 0; index < segments.Length; index++)
        {
            // Escaping can lengthen a segment, so the 255-char limit applies to the escaped form.
            mapped[index] = EscapeWindowsSegment(segments[index], out var segmentEscaped);
            anyEscaped |= segmentEscaped;
            if (mapped[index].Length > MaxSegmentLength)
            {
                throw CreateIssue(AndroidBackupIssueCode.PathNotRepresentable, record.Offset, identity);
            }
        }

        if (anyEscaped)
        {
            diagnostics.Add(new AndroidBackupDiagnostic(AndroidBackupDiagnosticCode.WindowsNameEscaped, AndroidBackupStage.Path, record.Offset, identity));
        }

        var mappedPath = string.Join('/', mapped);
        // Rejects the joined path if it cannot be resolved, is too long, or lands outside the
        // root.
        EnsureRepresentable(mappedPath, record.Offset, identity);
        var mappedDomain = (string?)null;
        if (segments.Length >= 3)
        {
            var domain = segments[2];
            // Segments a and r produce neither a domain nor a diagnostic. Any other third segment
            // is either recognized or flagged UnknownTargetDomain, and is materialized in both
            // cases.
            if (domain is not "a" and not "r")
            {
                if (KnownDomains.Contains(segments[2]))
                {
                    mappedDomain = segments[2];
                }
                else
                {
                    diagnostics.Add(new AndroidBackupDiagnostic(AndroidBackupDiagnosticCode.UnknownTargetDomain, AndroidBackupStage.Path, record.Offset, identity));
                }
            }
        }

        // Commit follows registration, so if Register throws, the reserved slot is never
        // committed.
        if (record.Kind == PayloadKind.Directory)
        {
            var directory = _ledger.ReserveTargetDirectory(AndroidBackupStage.Path, record.Offset, identity);
            _pathRegistry.Register(normalizedBytes, mappedPath, record.Kind, record.Offset, identity);
            _ledger.CommitTargetDirectory(directory);
        }
        else
        {
            // A file named exactly a directly under the package folder is also held to the
            // ApkBytes limit, checked at the Materialization stage.
            if (segments.Length == 3 && segments[2] == "a")
            {
                _ledger.RequireDimensionWithin(AndroidBackupBudgetDimension.ApkBytes, record.Length, AndroidBackupStage.Materialization, null, record.Offset, identity);
            }

            var file = _ledger.ReserveTargetFile(record.Length, AndroidBackupStage.Path, record.Offset, identity);
            _pathRegistry.Register(normalizedBytes, mappedPath, record.Kind, record.Offset, identity);
            _ledger.CommitTargetFile(file);
        }

        return CreateEntry(record, pathBytes, decodedPath, true, mappedPath, mappedDomain, identity, diagnostics);
    }

    /// <summary>
    /// Rejects the path if it is empty, starts with a slash or backslash, contains a NUL byte, is
    /// invalid UTF-8, has a bad trailing slash, has an empty, . or .. segment, or starts with a
    /// drive letter. It returns the untrimmed text, while normalizedPath and segments hold the
    /// trimmed form.
    /// </summary>
    private static string DecodeArchivePath(ReadOnlySpan<byte> raw, PayloadKind kind, long offset, string identity, out string normalizedPath, out string[] segments)
    {
        if (raw.Length == 0 || raw[0] is (byte)'/' or (byte)'\\')
        {
            throw CreateIssue(AndroidBackupIssueCode.UnsafeArchivePath, offset, identity);
        }

        foreach (var byteValue in raw)
        {
            if (byteValue == 0)
            {
                throw CreateIssue(AndroidBackupIssueCode.UnsafeArchivePath, offset, identity);
            }
        }

        string path;
        try
        {
            path = StrictUtf8.GetString(raw);
        }
        catch (DecoderFallbackException)
        {
            throw CreateIssue(AndroidBackupIssueCode.UnsafeArchivePath, offset, identity);
        }

        if (!TrimDirectoryMarker(path, kind, out normalizedPath))
        {
            throw CreateIssue(AndroidBackupIssueCode.UnsafeArchivePath, offset, identity);
        }

        segments = normalizedPath.Split('/');
        // Empty segments catch doubled slashes inside a path, such as a//b.
        if (segments.Length == 0 || Array.Exists(segments, static segment => segment.Length == 0 || segment == "." || segment == ".."))
        {
            throw CreateIssue(AndroidBackupIssueCode.UnsafeArchivePath, offset, identity);
        }

        var first = segments[0];
        // Rejects a first segment that starts with a letter and a colon, such as C: or d:data.
        if (first.Length >= 2 && first[0] is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') && first[1] == ':')
        {
            throw CreateIssue(AndroidBackupIssueCode.UnsafeArchivePath, offset, identity);
        }

        return path;
    }

    /// <summary>
    /// A path without a trailing slash is accepted unchanged, except that an empty path fails. A
    /// trailing slash is stripped only on a Directory record, so a/b/ becomes a/b. A file ending in
    /// a slash, a bare / and any path ending in // all return false.
    /// </summary>
    internal static bool TrimDirectoryMarker(string path, PayloadKind kind, out string trimmed)
    {
        trimmed = path;
        if (path.Length == 0 || path[^1] != '/')
        {
            return path.Length != 0;
        }

        if (kind != PayloadKind.Directory || path.Length == 1 || path[^2] == '/')
        {
            return false;
        }

        trimmed = path[..^1];
        return true;
    }

    /// <summary>
    /// Compares the part before the first dot, after trailing spaces and dots are dropped: con,
    /// nul.txt and COM1.log match, while COM10 and CONX do not. COM and LPT need exactly one digit
    /// 1 to 9 or a superscript one, two or three.
    /// </summary>
    private static bool IsReservedDeviceName(string segment)
    {
        var trimmed = segment.TrimEnd(' ', '.');
        var dot = trimmed.IndexOf('.');
        var stem = dot < 0 ? trimmed : trimmed[..dot];
        if (stem.Equals("CON", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("PRN", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("AUX", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("NUL", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (stem.Length < 4)
        {
            return false;
        }

        var prefix = stem[..3];
        if (!prefix.Equals("COM", StringComparison.OrdinalIgnoreCase) &&
            !prefix.Equals("LPT", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var suffix = stem[3..];
        return suffix.Length == 1 && suffix[0] is >= '1' and <= '9' or '\u00b2' or '\u00b3' or '\u00b9';
    }

    private void EnsureRepresentable(string relativePath, long offset, string identity)
    {
        string full;
        try
        {
            full = Path.GetFullPath(Path.Combine(_root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw CreateIssue(AndroidBackupIssueCode.PathNotRepresentable, offset, identity);
        }

        // The comparison ignores case. Because the prefix ends with a separator, only paths
        // beneath the root pass, never the root itself.
        if (full.Length > MaxFullPathLength || !full.StartsWith(_rootPrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw CreateIssue(AndroidBackupIssueCode.PathNotRepresentable, offset, identity);
        }
    }

    private static BackupFileEntry CreateEntry(PayloadRecord record, byte[] pathBytes, string decodedPath, bool materialized, string? mapped, string? knownDomain, string identity, IReadOnlyList<AndroidBackupDiagnostic> diagnostics)
    {
        // Copies the list into a fresh array so later changes to it do not reach the entry. The
        // positional arguments place the decoded path in ContentHash and the identity hash in
        // DisplayPath.
        var diags = new AndroidBackupDiagnostic[diagnostics.Count];
        for (var index = 0; index < diags.Length; index++)
        {
            diags[index] = diagnostics[index];
        }

        return new BackupFileEntry(record.Offset, pathBytes, decodedPath, materialized, mapped, knownDomain, record.Kind, record.State, record.Length, identity, Array.AsReadOnly(diags));
    }

    /// <summary>
    /// Hashes the byte length, written as a little-endian 32-bit prefix, together with the bytes,
    /// giving a 64-char lowercase hex SHA-256 identity.
    /// </summary>
    private static string ComputeIdentityHash(ReadOnlySpan<byte> pathBytes)
    {
        var buffer = new byte[checked(4 + pathBytes.Length)];
        BinaryPrimitives.WriteInt32LittleEndian(buffer, pathBytes.Length);
        pathBytes.CopyTo(buffer.AsSpan(4));
        return Convert.ToHexString(SHA256.HashData(buffer)).ToLowerInvariant();
    }

    private static BudgetException CreateIssue(AndroidBackupIssueCode code, long offset, string identity)
    {
        return new BudgetException(new AndroidBackupIssue(code, AndroidBackupStage.Path, null, offset, null, null, null, identity));
    }
}

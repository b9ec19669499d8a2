/*
 * Reads a decrypted SQLite hardlink database and turns every row of its image, file and voice
 * tables into a HardlinkMediaRecord that ends up resolved, rejected as failed, or marked
 * unavailable. ParseAsync runs the work on the thread pool, and Parse checks its inputs and turns
 * any exception other than cancellation into an unavailable result. ParseConnected loads the
 * dir2id id-to-name table once and hands it to ReadMediaTable for each table in turn. Each row's
 * extra_buffer is decoded by a small protobuf wire-format reader, and ParseExtraBuffer then runs
 * checks in a fixed order, stopping at the first failure. It builds a path confined to the account
 * root and compares the size on disk with the expected size, adding every outcome to one shared
 * HardlinkMediaImportResult.
 */
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;
using Records;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Recovery.Core;

namespace WeChatDecrypt.Desktop.Services;

public sealed class HardlinkMediaParser
{
    /// <summary>
    /// Throws on invalid byte sequences instead of inserting replacement characters, so bad UTF-8
    /// in protobuf string fields raises DecoderFallbackException, which TryReadProtobufFields
    /// reports as a malformed buffer; the false argument means no byte order mark is emitted.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// Reason codes are stored as the record's FailureReason; which helper uses a code decides
    /// whether the row counts as failed (bad row data) or unavailable (bad file on disk).
    /// </summary>
    public const string MissingOrInvalidMd5 = "missing_or_invalid_md5";
    public const string MissingFileName = "missing_file_name";
    public const string UnsupportedType = "unsupported_type";
    public const string MissingDir1Mapping = "missing_dir1_mapping";
    public const string MissingDir2Mapping = "missing_dir2_mapping";
    public const string MalformedExtraBuffer = "malformed_extra_buffer";
    public const string MissingProtobufField1 = "missing_protobuf_field1";
    public const string MissingProtobufField2 = "missing_protobuf_field2";
    public const string MissingProtobufField3 = "missing_protobuf_field3";
    public const string PathOutsideAccountRoot = "path_outside_account_root";
    public const string PhysicalFileMissing = "physical_file_missing";
    public const string PhysicalSizeMismatch = "physical_size_mismatch";
    public const string PhysicalFileInspectFailed = "physical_file_inspect_failed";
    /// <summary>
    /// Recorded on each record as its source path only; the database actually read is the
    /// decryptedDatabasePath argument.
    /// </summary>
    private const string HardlinkDatabaseRelativePath = "hardlink/hardlink.db";

    /// <summary>
    /// The token is also passed to Task.Run, so an already-cancelled token keeps Parse from
    /// starting at all.
    /// </summary>
    public static Task<HardlinkMediaImportResult> ParseAsync(
        string decryptedDatabasePath,
        string accountRootDirectory,
        CancellationToken cancellationToken = default)
        => Task.Run(() => Parse(decryptedDatabasePath, accountRootDirectory, cancellationToken), cancellationToken);

    private static HardlinkMediaImportResult Parse(
        string? decryptedDatabasePath,
        string? accountRootDirectory,
        CancellationToken cancellationToken)
    {
        // A missing input returns an unavailable result rather than throwing.
        if (string.IsNullOrWhiteSpace(decryptedDatabasePath) || !File.Exists(decryptedDatabasePath))
        {
            return HardlinkMediaImportResult.Unavailable(Wcf2McfText.HardlinkDecryptedDatabaseMissing);
        }

        if (string.IsNullOrWhiteSpace(accountRootDirectory))
        {
            return HardlinkMediaImportResult.Unavailable(Wcf2McfText.HardlinkAccountRootMissing);
        }

        try
        {
            // Normalising and trimming the trailing separator gives IsDescendantPath one canonical
            // root, for example "C:\acct\" becomes "C:\acct".
            var fullAccountRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(accountRootDirectory));
            return ParseConnected(decryptedDatabasePath, fullAccountRoot, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so callers see a cancellation, not an unavailable result built from its
            // message by the catch below.
            throw;
        }
        catch (Exception exception)
        {
            // Any other error, such as a missing table or a non-numeric value in an integer
            // column, discards every record gathered so far and reports only the exception
            // message.
            return HardlinkMediaImportResult.Unavailable(exception.Message);
        }
    }

    private static HardlinkMediaImportResult ParseConnected(
        string databasePath,
        string accountRootDirectory,
        CancellationToken cancellationToken)
    {
        var result = new HardlinkMediaImportResult();
        using var connection = SqliteConnectionFactory.OpenConnection(databasePath, SqliteCacheMode.Default);
        connection.Open();

        // One dictionary serves both dir1 and dir2 lookups for all three tables.
        var dirMapping = LoadDir2Id(connection, cancellationToken);

        // Tables are read in this order, so all image records come before file records and file
        // records before voice records.
        ReadMediaTable(
            connection,
            "hardlink_image_hardlink_info_v4",
            HardlinkMediaRecord.ImageKind,
            dirMapping,
            accountRootDirectory,
            result,
            cancellationToken);
        ReadMediaTable(
            connection,
            "hardlink_file_hardlink_info",
            HardlinkMediaRecord.FileKind,
            dirMapping,
            accountRootDirectory,
            result,
            cancellationToken);
        ReadMediaTable(
            connection,
            "hardlink_voice_hardlink_info",
            HardlinkMediaRecord.VoiceKind,
            dirMapping,
            accountRootDirectory,
            result,
            cancellationToken);

        return result;
    }

    private static Dictionary<long, string> LoadDir2Id(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        var mapping = new Dictionary<long, string>();
        using var command = connection.CreateCommand();
        // Rows where either column is null are skipped; rowid keys are unique, so no entry is
        // overwritten.
        command.CommandText = "SELECT rowid, dir2id FROM dir2id;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!reader.IsDBNull(0) && !reader.IsDBNull(1))
            {
                mapping[reader.GetInt64(0)] = reader.GetString(1);
            }
        }

        return mapping;
    }

    private static void ReadMediaTable(
        SqliteConnection connection,
        string tableName,
        string mediaKind,
        IReadOnlyDictionary<long, string> dirMapping,
        string accountRootDirectory,
        HardlinkMediaImportResult result,
        CancellationToken cancellationToken)
    {
        using var command = connection.CreateCommand();
        // The table name is put straight into the SQL text; it is only ever one of the three fixed
        // names above. Ordering by rowid keeps the output order stable, and the column indexes
        // read below depend on this SELECT order.
        command.CommandText =
            "SELECT rowid, md5, file_md5, type, file_name, file_size, modify_time, dir1, dir2, extra_buffer " +
            $"FROM {tableName} ORDER BY rowid ASC;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Null columns become 0 or an empty string through the Read helpers, so a missing
            // file_md5 later shows up as an invalid md5 instead of an exception. Md5Hash comes
            // from the md5 column, and Md5 comes from file_md5.
            var row = new HardlinkMediaRecord
            {
                MediaKind = mediaKind,
                Md5Hash = ReadInt64(reader, 1),
                Md5 = ReadText(reader, 2),
                Type = ReadInt32(reader, 3),
                FileName = ReadText(reader, 4),
                LogicalFileSize = ReadInt64(reader, 5),
                ModifyTime = ReadInt64(reader, 6),
                Dir1Id = ReadInt64(reader, 7),
                Dir2Id = ReadInt64(reader, 8),
                SourceDatabaseRole = WcfDatabase.RoleHardlink,
                SourceDatabasePath = HardlinkDatabaseRelativePath,
                SourceTable = tableName,
                SourceRowId = ReadInt64(reader, 0)
            };
            // A null or non-blob value is treated as an empty buffer. An empty buffer decodes
            // successfully with no fields, so any required field is later reported as missing
            // rather than malformed.
            var rawExtraBuffer = reader.IsDBNull(9) ? [] : reader.GetValue(9) as byte[] ?? [];
            ParseExtraBuffer(row, rawExtraBuffer, dirMapping, accountRootDirectory, result);
        }
    }

    private static void ParseExtraBuffer(
        HardlinkMediaRecord row,
        byte[] rawExtraBuffer,
        IReadOnlyDictionary<long, string> dirMapping,
        string accountRootDirectory,
        HardlinkMediaImportResult result)
    {
        // Decoding comes first, so a malformed buffer is rejected before any other check and the
        // record carries no protobuf values.
        if (!TryReadProtobufFields(rawExtraBuffer, out var fields))
        {
            AddFailedRecord(result, row, MalformedExtraBuffer);
            return;
        }

        // The decoded values are copied before validation so that rejected records still carry
        // them.
        row = row with
        {
            ProtobufField1 = fields.ProtobufField1,
            WrappedPhysicalSize = fields.WrappedPhysicalSize,
            ProtobufField3 = fields.ProtobufField3
        };

        // The order of these checks decides which single reason a row with several problems gets;
        // a row with a bad md5 and no file name is reported as missing_or_invalid_md5.
        if (!IsValidMd5(row.Md5))
        {
            AddFailedRecord(result, row, MissingOrInvalidMd5);
            return;
        }

        if (string.IsNullOrWhiteSpace(row.FileName))
        {
            AddFailedRecord(result, row, MissingFileName);
            return;
        }

        if (!IsSupportedType(row.MediaKind, row.Type))
        {
            AddFailedRecord(result, row, UnsupportedType);
            return;
        }

        if (!dirMapping.TryGetValue(row.Dir1Id, out var dir1Name))
        {
            AddFailedRecord(result, row, MissingDir1Mapping);
            return;
        }

        // Among supported combinations, type 6 only occurs for files, so dir2 is required for all
        // images and for file type 6; otherwise dir2Name stays null and the path skips it. The
        // rejected record still carries the resolved dir1 name.
        var requiresDir2 = row.MediaKind == HardlinkMediaRecord.ImageKind || row.Type == 6;
        string? dir2Name = null;
        if (requiresDir2 && !dirMapping.TryGetValue(row.Dir2Id, out dir2Name))
        {
            AddFailedRecord(result, row with { Dir1Name = dir1Name }, MissingDir2Mapping);
            return;
        }

        row = row with { Dir1Name = dir1Name, Dir2Name = dir2Name };
        // && binds tighter than ||. Field 1 is a path component for image type 4 and file type 6,
        // so those combinations need it.
        if (row.MediaKind == HardlinkMediaRecord.ImageKind && row.Type == 4 ||
            row.MediaKind == HardlinkMediaRecord.FileKind && row.Type == 6)
        {
            if (string.IsNullOrWhiteSpace(fields.ProtobufField1))
            {
                AddFailedRecord(result, row, MissingProtobufField1);
                return;
            }
        }

        // Every image needs field 2, because its size check uses that value.
        if (row.MediaKind == HardlinkMediaRecord.ImageKind)
        {
            if (fields.WrappedPhysicalSize is null)
            {
                AddFailedRecord(result, row, MissingProtobufField2);
                return;
            }
        }

        if (row.MediaKind == HardlinkMediaRecord.FileKind && row.Type == 6 &&
            string.IsNullOrWhiteSpace(fields.ProtobufField3))
        {
            AddFailedRecord(result, row, MissingProtobufField3);
            return;
        }

        // Every path-building failure gets this reason, including an unsafe component or an
        // exception, not only escaping the root.
        if (!TryBuildPhysicalPath(row, accountRootDirectory, out var physicalPath))
        {
            AddFailedRecord(result, row, PathOutsideAccountRoot);
            return;
        }

        row = row with { PhysicalPath = physicalPath };
        // From here on the row itself is well-formed, so problems with the file on disk are
        // recorded as unavailable rather than failed.
        if (!File.Exists(physicalPath))
        {
            AddUnavailableRecord(result, row, PhysicalFileMissing);
            return;
        }

        long actualSize;
        try
        {
            // This can still throw, for example if the file disappears between the existence check
            // and this read.
            actualSize = new FileInfo(physicalPath).Length;
        }
        catch (Exception)
        {
            AddUnavailableRecord(result, row, PhysicalFileInspectFailed);
            return;
        }

        row = row with { PhysicalFileSize = actualSize };
        // Field 2 is preferred as the expected size. File and voice rows without it fall back to
        // the file_size column. For example, a file row with file_size 1000 and no field 2
        // resolves if the file on disk is 1000 bytes and gets physical_size_mismatch if it is 999.
        var expectedPhysicalSize = row.WrappedPhysicalSize;
        if (expectedPhysicalSize is null &&
            (row.MediaKind == HardlinkMediaRecord.FileKind || row.MediaKind == HardlinkMediaRecord.VoiceKind))
        {
            expectedPhysicalSize = row.LogicalFileSize;
        }

        if (expectedPhysicalSize is not null && expectedPhysicalSize.Value != actualSize)
        {
            AddUnavailableRecord(result, row, PhysicalSizeMismatch);
            return;
        }

        // FailureReason is cleared explicitly so that a resolved record never carries a reason.
        result.AddResolvedRecord(row with { ParseStatus = HardlinkMediaRecord.AvailableStatus, FailureReason = null });
    }

    /// <summary>
    /// Only these kind and type pairs have a path layout in TryBuildPhysicalPath; any other kind
    /// string is unsupported.
    /// </summary>
    private static bool IsSupportedType(string mediaKind, int type)
        => mediaKind switch
        {
            HardlinkMediaRecord.ImageKind => type is 2 or 4,
            HardlinkMediaRecord.FileKind => type is 1 or 6,
            HardlinkMediaRecord.VoiceKind => type is 3,
            _ => false
        };

    /// <summary>
    /// Builds the path as root/msg/... with a layout chosen by kind and type. For example, image
    /// type 2 with dir1 "a", dir2 "b" and file "x.dat" gives root/msg/attach/a/b/Img/x.dat. File
    /// type 1 and voice use the kind constant's own value as a folder name.
    /// </summary>
    private static bool TryBuildPhysicalPath(
        HardlinkMediaRecord row,
        string accountRootDirectory,
        out string physicalPath)
    {
        // Assigned only to satisfy the out parameter; callers read physicalPath only when the
        // method returns true.
        physicalPath = null!;
        List<string> relativeParts = ["msg"];
        switch (row.MediaKind, row.Type)
        {
            case (HardlinkMediaRecord.ImageKind, 2):
                relativeParts.AddRange(["attach", row.Dir1Name!, row.Dir2Name!, "Img", row.FileName!]);
                break;
            case (HardlinkMediaRecord.ImageKind, 4):
                relativeParts.AddRange(
                    ["attach", row.Dir1Name!, row.Dir2Name!, "Img", row.ProtobufField1!, "Img", row.FileName!]);
                break;
            case (HardlinkMediaRecord.FileKind, 1):
                relativeParts.AddRange([HardlinkMediaRecord.FileKind, row.Dir1Name!, row.FileName!]);
                break;
            case (HardlinkMediaRecord.FileKind, 6):
                relativeParts.AddRange(
                    ["attach", row.Dir1Name!, row.Dir2Name!, "Img", row.ProtobufField1!,
                        "Video", row.ProtobufField3!, row.FileName!]);
                break;
            case (HardlinkMediaRecord.VoiceKind, 3):
                relativeParts.AddRange([HardlinkMediaRecord.VoiceKind, row.Dir1Name!, row.FileName!]);
                break;
            default:
                return false;
        }

        // Checking each component on its own stops a database value containing a separator or ".."
        // from moving the path elsewhere.
        foreach (var part in relativeParts)
        {
            if (!IsSafePathPart(part))
            {
                return false;
            }
        }

        try
        {
            // GetFullPath plus the descendant check is a second guard after the component checks.
            // Exceptions from invalid path characters make the method return false.
            var candidatePath = Path.GetFullPath(Path.Combine([accountRootDirectory, .. relativeParts]));
            if (!IsDescendantPath(candidatePath, accountRootDirectory))
            {
                return false;
            }

            physicalPath = candidatePath;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Rejects null or blank values, "." and "..", rooted values, and any value containing either
    /// directory separator.
    /// </summary>
    private static bool IsSafePathPart(string? value)
    {
        var invalid = string.IsNullOrWhiteSpace(value);
        if (!invalid)
        {
            invalid = value is "." or "..";
        }

        if (invalid || Path.IsPathRooted(value))
        {
            return false;
        }

        return value!.IndexOf(Path.DirectorySeparatorChar) < 0 &&
               value.IndexOf(Path.AltDirectorySeparatorChar) < 0;
    }

    /// <summary>
    /// A path outside root gives a relative path that is "..", starts with "..\" or "../", or is
    /// rooted (such as a different drive). The root itself gives "." and counts as a descendant.
    /// </summary>
    private static bool IsDescendantPath(string candidatePath, string root)
    {
        var relativePath = Path.GetRelativePath(root, candidatePath);
        return !Path.IsPathRooted(relativePath) &&
               !string.Equals(relativePath, "..", StringComparison.Ordinal) &&
               !relativePath.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) &&
               !relativePath.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal);
    }

    /// <summary>
    /// Requires exactly 32 hexadecimal characters; Uri.IsHexDigit accepts both upper and lower
    /// case.
    /// </summary>
    private static bool IsValidMd5(string value)
    {
        if (value.Length != 32)
        {
            return false;
        }

        foreach (var character in value)
        {
            if (!Uri.IsHexDigit(character))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Keeps fields 1 and 3 as length-delimited UTF-8 strings and field 2 as a varint, and skips
    /// other fields by wire type. Group wire types 3 and 4, and the undefined types 6 and 7, fail.
    /// A field number seen under a different wire type is ignored, and a repeated field overwrites
    /// the earlier value. Example: bytes 0x10 0x96 0x01 decode as key 0x10, which is field 2 with
    /// wire type 0, holding value 150.
    /// </summary>
    private static bool TryReadProtobufFields(
        ReadOnlySpan<byte> buffer,
        out HardlinkProtobufFields fields)
    {
        fields = new HardlinkProtobufFields();
        var offset = 0;
        try
        {
            while (offset < buffer.Length)
            {
                // Key 0 would mean field number 0, which the wire format does not allow.
                if (!TryReadVarint(buffer, ref offset, out var key) || key == 0)
                {
                    return false;
                }

                // A field number above int.MaxValue throws OverflowException, which is caught
                // below and returns false.
                var fieldNumber = checked((int)(key >> 3));
                var wireType = (int)(key & 7);
                switch (wireType)
                {
                    case 0:
                        if (!TryReadVarint(buffer, ref offset, out var varintValue))
                        {
                            return false;
                        }

                        if (fieldNumber == 2)
                        {
                            // The size is stored as a long, so varints above long.MaxValue are
                            // rejected instead of wrapping to a negative value.
                            if (varintValue > long.MaxValue)
                            {
                                return false;
                            }

                            fields = fields with { WrappedPhysicalSize = (long)varintValue };
                        }

                        break;
                    case 1:
                        if (!TrySkip(buffer, ref offset, 8))
                        {
                            return false;
                        }

                        break;
                    case 2:
                        // Lengths above int.MaxValue are rejected before the cast, and
                        // TryReadSlice rejects lengths that run past the end of the buffer.
                        if (!TryReadVarint(buffer, ref offset, out var lengthValue) ||
                            lengthValue > int.MaxValue ||
                            !TryReadSlice(buffer, ref offset, (int)lengthValue, out var lengthDelimited))
                        {
                            return false;
                        }

                        if (fieldNumber == 1)
                        {
                            fields = fields with { ProtobufField1 = StrictUtf8.GetString(lengthDelimited) };
                        }
                        else if (fieldNumber == 3)
                        {
                            fields = fields with { ProtobufField3 = StrictUtf8.GetString(lengthDelimited) };
                        }

                        break;
                    case 5:
                        if (!TrySkip(buffer, ref offset, 4))
                        {
                            return false;
                        }

                        break;
                    default:
                        return false;
                }
            }

            return true;
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Decodes a little-endian base-128 varint of up to 10 bytes. It fails if the buffer ends
    /// mid-value or if the tenth byte still has its continuation bit set. Example: 0x96 0x01 gives
    /// 0x16 | (0x01 &lt;&lt; 7) = 150.
    /// </summary>
    private static bool TryReadVarint(ReadOnlySpan<byte> buffer, ref int offset, out ulong value)
    {
        value = 0;
        for (var shift = 0; shift < 64 && offset < buffer.Length; shift += 7)
        {
            var current = buffer[offset++];
            value |= (ulong)(current & 0x7f) << shift;
            if ((current & 0x80) == 0)
            {
                return true;
            }
        }

        return false;
    }

    private static bool TrySkip(ReadOnlySpan<byte> buffer, ref int offset, int byteCount)
    {
        // Written as offset > length - count so the bounds test cannot overflow the way offset +
        // count could.
        if (byteCount < 0 || offset > buffer.Length - byteCount)
        {
            return false;
        }

        offset += byteCount;
        return true;
    }

    private static bool TryReadSlice(
        ReadOnlySpan<byte> buffer,
        ref int offset,
        int byteCount,
        out ReadOnlySpan<byte> slice)
    {
        if (byteCount < 0 || offset > buffer.Length - byteCount)
        {
            slice = default;
            return false;
        }

        slice = buffer.Slice(offset, byteCount);
        offset += byteCount;
        return true;
    }

    /// <summary>
    /// Convert accepts integer, real or text column values, and null maps to 0. Text that is not a
    /// number throws, which Parse turns into an unavailable import.
    /// </summary>
    private static long ReadInt64(SqliteDataReader reader, int index)
        => reader.IsDBNull(index) ? 0 : Convert.ToInt64(reader.GetValue(index), CultureInfo.InvariantCulture);

    private static int ReadInt32(SqliteDataReader reader, int index)
        => reader.IsDBNull(index) ? 0 : Convert.ToInt32(reader.GetValue(index), CultureInfo.InvariantCulture);

    private static string ReadText(SqliteDataReader reader, int index)
        => reader.IsDBNull(index)
            ? string.Empty
            : Convert.ToString(reader.GetValue(index), CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// Failed records go through AddRejectedRecord, while AddUnavailableRecord below uses
    /// AddUnresolvedRecord; both attach the reason to the record and also pass it to the result.
    /// </summary>
    private static void AddFailedRecord(
        HardlinkMediaImportResult result,
        HardlinkMediaRecord row,
        string reason)
    {
        result.AddRejectedRecord(row with { ParseStatus = HardlinkMediaRecord.FailedStatus, FailureReason = reason }, reason);
    }

    private static void AddUnavailableRecord(
        HardlinkMediaImportResult result,
        HardlinkMediaRecord row,
        string reason)
    {
        result.AddUnresolvedRecord(row with { ParseStatus = HardlinkMediaRecord.UnavailableStatus, FailureReason = reason }, reason);
    }

    /// <summary>
    /// Holds the decoded extra_buffer values; null means the field was absent from the buffer.
    /// </summary>
    private sealed record HardlinkProtobufFields
    {
        public string? ProtobufField1 { get; init; }

        public long? WrappedPhysicalSize { get; init; }

        public string? ProtobufField3 { get; init; }
    }
}

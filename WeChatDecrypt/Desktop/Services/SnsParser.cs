/*
 * Reads a decrypted SNS SQLite database and turns its rows into timeline, interaction and
 * auxiliary records, collecting per-table statistics, rejections and warnings in one
 * SnsImportResult. ParseAsync runs Parse on the thread pool; Parse opens the database, runs a
 * quick check, then walks the fixed TableDefinitions list and calls ParseTable for each entry.
 * ParseTable builds a projection query, TryExtractRow checks each projected value's storage class,
 * byte length and UTF-8 encoding, and the row then goes to TryMapTimeline, TryMapInteraction or
 * MapAuxiliary according to the table kind. Timeline rows are parsed as XML, and their media
 * references are classified against an optional resource root. A dictionary of accepted timelines
 * keyed by tid is shared across tables, so the timeline table must be parsed before the
 * interaction table that links to it.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;
using Records;
using WeChatDecrypt.Desktop.Models;
using UiStrings = global::Localization.UiStrings;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Parses a decrypted SNS timeline database into timeline, interaction and auxiliary records.
/// Every projected column is checked against its expected SQLite storage class and size; rejected
/// rows and warnings are recorded per table.
/// </summary>
public sealed class SnsParser
{
    /// <summary>
    /// Public reason codes for callers. Within this class, rejection and warning text is assembled
    /// from UiStrings values, with the table and column names appended.
    /// </summary>
    public const string DatabaseUnavailable = "sns_database_unavailable";
    public const string DatabaseReadFailed = "sns_database_read_failed";
    public const string QuickCheckFailed = "quick_check_failed";
    public const string TableMissing = "table_missing";
    public const string MissingColumn = "missing_column";
    public const string InvalidNumericField = "invalid_numeric_field";
    public const string InvalidTextType = "invalid_text_type";
    public const string InvalidBlobType = "invalid_blob_type";
    public const string InvalidTextEncoding = "invalid_text_encoding";
    public const string TextTooLarge = "text_too_large";
    public const string BlobTooLarge = "blob_too_large";
    public const string XmlTooLarge = "xml_too_large";
    public const string XmlDtdProhibited = "xml_dtd_prohibited";
    public const string MalformedXml = "malformed_xml";
    public const string InvalidXmlCharacterReferenceSanitized = "invalid_xml_character_reference_sanitized";
    public const string TextControlSanitized = "text_control_sanitized";
    public const string IdentityMissing = "identity_missing";
    public const string DuplicateTimelineIdentity = "duplicate_timeline_identity";
    public const string DuplicateCommentIdentity = "duplicate_comment_identity";
    public const string TimelineIdMismatch = "timeline_id_mismatch";
    public const string PublisherMismatch = "publisher_mismatch";
    public const string InvalidTimestamp = "invalid_timestamp";
    public const string InvalidInteractionType = "invalid_interaction_type";
    public const string InvalidBooleanField = "invalid_boolean_field";
    public const string OrphanFeed = "orphan_feed";
    public const string ResourcePathOutsideRoot = "resource_path_outside_root";
    public const string InvalidResourcePath = "invalid_resource_path";
    public const string RowReadFailed = "row_read_failed";
    /// <summary>
    /// Size limits in bytes: 1 MiB for XML text and for Real or Blob columns, 256 KiB for plain
    /// text, and 16 KiB for any single resource reference. Each is compared with a strict "&gt;",
    /// so a value of exactly the limit is accepted.
    /// </summary>
    public const int MaximumXmlBytes = 1048576;
    public const int MaximumTextBytes = 262144;
    public const int MaximumBlobBytes = 1048576;
    public const int MaximumResourceReferenceBytes = 16384;
    /// <summary>
    /// Only this many leading bytes of a blob are kept as hex in its descriptor. The rest of the
    /// blob is represented by its size and SHA-256.
    /// </summary>
    public const int BlobPreviewBytes = 64;
    private const string SnsRelativePath = @"sns/sns.db";
    /// <summary>
    /// Inclusive bounds, in Unix seconds, used by IsPlausibleUnixSeconds. Zero and negative values
    /// always fall outside them.
    /// </summary>
    private const long MinimumPlausibleUnixSeconds = 946684800;
    private const long MaximumPlausibleUnixSeconds = 32503680000;
    /// <summary>
    /// UTF-8 without a BOM that throws DecoderFallbackException on invalid bytes instead of
    /// substituting U+FFFD. TryDecodeStrictUtf8 relies on that throw to reject undecodable text.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// The pattern comes from UiStrings.abr(). The replacement callback expects a group named by
    /// UiStrings.Dt() that holds the reference number, optionally prefixed with x or X for hex. The
    /// 250 ms timeout raises RegexMatchTimeoutException, which ParseTable turns into a single-row
    /// rejection.
    /// </summary>
    private static readonly Regex InvalidXmlCharacterReference = new(
        UiStrings.abr(),
        RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(250));
    /// <summary>
    /// Built once per process. The order matters: the timeline entry comes first, so timelineByTid
    /// is filled before the interaction table is read.
    /// </summary>
    private static readonly IReadOnlyList<SnsTableSpec> TableDefinitions = CreateTableDefinitions();

    /// <summary>
    /// Runs the synchronous parse on the thread pool. A token that is already cancelled keeps the
    /// work from starting, and cancellation during the parse surfaces as a cancelled task.
    /// </summary>
    public static Task<SnsImportResult> ParseAsync(
        string? decryptedDatabasePath,
        SnsParseContext? context = null,
        CancellationToken cancellationToken = default)
        => Task.Run(() => Parse(decryptedDatabasePath, context, cancellationToken), cancellationToken);

    private static SnsImportResult Parse(
        string? decryptedDatabasePath,
        SnsParseContext? context,
        CancellationToken cancellationToken)
    {
        // An empty or whitespace path stays empty instead of being resolved, so the existence
        // check below reports it as unavailable.
        string decryptedPath = string.IsNullOrWhiteSpace(decryptedDatabasePath)
            ? string.Empty
            : Path.GetFullPath(decryptedDatabasePath);
        // A caller-supplied isolation key wins, after trimming. Otherwise the key is derived from
        // the resolved path, so the same file yields the same key on every run.
        string accountKey = !string.IsNullOrWhiteSpace(context?.AccountIsolationKey)
            ? context.AccountIsolationKey.Trim()
            : ComputeFallbackAccountKey(decryptedPath);
        if (decryptedPath.Length == 0 || !File.Exists(decryptedPath))
            return SnsImportResult.Unavailable(decryptedPath, accountKey, UiStrings.aaN());

        var result = new SnsImportResult
        {
            AccountIsolationKey = accountKey,
            SourcePhysicalDatabasePath = decryptedPath
        };
        // Every registered table gets a statistics entry up front. The result therefore lists all
        // of them even when parsing stops early on an error.
        foreach (SnsTableSpec definition in TableDefinitions)
            result.AddTable(definition.TableName);

        string resourceRoot;
        try
        {
            // A missing root is carried as null. TryClassifyCarrier then accepts only relative
            // paths that have no UiStrings.gG() segment.
            resourceRoot = string.IsNullOrWhiteSpace(context?.ResourceRootPath)
                ? null!
                : Path.GetFullPath(context.ResourceRootPath);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // An unusable root path fails the whole import before the database is opened.
            result.ErrorReason = UiStrings.Qg();
            return result;
        }

        try
        {
            using var connection = OpenConnection(decryptedPath);
            // The check's text is stored on the result, which decides through QuickCheckPassed
            // whether any table is read.
            result.QuickCheckResult = RunQuickCheck(connection);
            if (!result.QuickCheckPassed)
            {
                // A failed check stops before any rows are touched, and its text is appended to
                // the reason for diagnosis.
                result.ErrorReason = UiStrings.lx() + result.QuickCheckResult;
                return result;
            }

            HashSet<string> tables = ReadTableNames(connection);
            // Tables absent from TableDefinitions are reported only when they hold at least one
            // row. The name comparison ignores case, matching the comparer ReadTableNames uses.
            result.SetUnregisteredTables(tables
                .Where(name => !TableDefinitions.Any(definition =>
                    string.Equals(definition.TableName, name, StringComparison.OrdinalIgnoreCase)))
                .Where(name => CountRows(connection, name) > 0));
            // Shared across all ParseTable calls. The timeline table fills it, and the interaction
            // table reads it to link rows to their post by feed id.
            var timelineByTid = new Dictionary<long, SnsTimelineRecord>();
            foreach (SnsTableSpec definition in TableDefinitions)
            {
                // Cancellation is checked between tables here, and again per row inside
                // ParseTable.
                cancellationToken.ThrowIfCancellationRequested();
                ParseTable(
                    connection,
                    definition,
                    tables,
                    resourceRoot!,
                    timelineByTid,
                    result,
                    cancellationToken);
            }

            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown instead of becoming an error reason, so callers see a
            // cancelled task rather than a partial result.
            throw;
        }
        catch (Exception ex) when (ex is SqliteException or IOException or InvalidOperationException)
        {
            // Database-level failures keep the statistics and records gathered so far. Only the
            // exception type name goes into the reason, not its message.
            result.ErrorReason = UiStrings.aan() + ex.GetType().Name;
            return result;
        }
    }

    /// <summary>
    /// Parses one registered table into the result. A missing table or missing columns are recorded
    /// on the statistics and end the method without reading rows. Otherwise each row passes through
    /// TryExtractRow and then the mapper for the table kind. Each failing row becomes a one-row
    /// rejection, and the scan moves on to the next row.
    /// </summary>
    private static void ParseTable(
        SqliteConnection connection,
        SnsTableSpec definition,
        IReadOnlySet<string> tables,
        string resourceRoot,
        Dictionary<long, SnsTimelineRecord> timelineByTid,
        SnsImportResult result,
        CancellationToken cancellationToken)
    {
        var statistics = result.ForTable(definition.TableName);
        if (!tables.Contains(definition.TableName))
        {
            statistics.Exists = false;
            statistics.SchemaValid = false;
            statistics.ErrorReason = UiStrings.qA();
            return;
        }
        statistics.Exists = true;
        // The raw count is taken before the column check, so a schema failure can reject every row
        // by count alone.
        statistics.RawRows = CountRows(connection, definition.TableName);
        HashSet<string> columns = ReadColumnNames(connection, definition.TableName);
        string[] missingColumns = definition.Columns.Select(column => column.Name)
            .Where(name => !columns.Contains(name))
            .ToArray();
        if (missingColumns.Length > 0)
        {
            statistics.SchemaValid = false;
            statistics.SetMissingColumns(missingColumns);
            statistics.ErrorReason = UiStrings.qa() + string.Join(UiStrings.qB(), missingColumns);
            // All RawRows are rejected in a single entry, because none of them can be projected
            // without the missing columns.
            result.RecordRejection(definition.TableName, UiStrings.qa() + definition.TableName + UiStrings.kF() + string.Join(UiStrings.qB(), missingColumns), statistics.RawRows);
            return;
        }

        statistics.SchemaValid = true;
        // An empty table is still marked schema-valid. There is simply nothing to scan.
        if (statistics.RawRows == 0) return;

        // Holds identities seen in this table only. Duplicates within a table are rejected;
        // duplicates across tables are not checked here.
        var acceptedIdentities = new HashSet<string>(StringComparer.Ordinal);
        SnsColumnPosition[] projection = CreateProjection(definition);
        // Counts rows fetched so far, so a mid-scan database failure can report how many rows were
        // never reached.
        int scannedRows = 0;
        try
        {
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = BuildProjectionSql(definition, projection);
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();
                scannedRows++;
                try
                {
                    // Per-row warning list. TryExtractRow adds text-sanitization warnings and
                    // TryMapTimeline adds its own, then copies the distinct set into the timeline
                    // record.
                    var values = new List<string>();
                    if (!TryExtractRow(reader, definition, projection, result, values, out SnsRowValues row, out string? rejectionReason))
                    {
                        result.RecordRejection(definition.TableName, rejectionReason ?? UiStrings.qC(), 1);
                        continue;
                    }

                    switch (definition.Kind)
                    {
                        case TableKind.Timeline:
                            // A timeline is built only from a fully extracted row. Any reason
                            // TryMapTimeline sets is recorded as-is.
                            if (!TryMapTimeline(row, resourceRoot, values, result, out SnsTimelineRecord? timeline, out string? timelineReason))
                            {
                                result.RecordRejection(definition.TableName, timelineReason ?? UiStrings.qC(), 1);
                                continue;
                            }
                            // The timeline identity is derived from the tid alone. This check
                            // therefore also keeps the Add into timelineByTid below from throwing
                            // on a repeated tid.
                            if (!acceptedIdentities.Add(timeline!.CanonicalIdentity))
                            {
                                result.RecordRejection(definition.TableName, UiStrings.aaO(), 1);
                                continue;
                            }
                            result.AddTimeline(timeline);
                            timelineByTid.Add(timeline.Tid, timeline);
                            break;
                        case TableKind.Interaction:
                            // An interaction whose feed has no accepted timeline is still mapped.
                            // Only the interaction's own field rules can reject it.
                            if (!TryMapInteraction(row, definition.TableName, timelineByTid, out SnsInteractionRecord? interaction, out string? interactionReason))
                            {
                                result.RecordRejection(definition.TableName, interactionReason ?? UiStrings.qC(), 1);
                                continue;
                            }
                            // Two interaction rows of the same kind on the same feed collide when
                            // they share a sender (type 1) or a comment id (type 2). The later row
                            // is rejected.
                            if (!acceptedIdentities.Add(interaction!.CanonicalIdentity))
                            {
                                result.RecordRejection(definition.TableName, UiStrings.aao(), 1);
                                continue;
                            }
                            result.AddInteraction(interaction);
                            break;
                        default:
                            // Auxiliary rows need nothing beyond extraction, except that their
                            // declared timestamp columns must be null, zero or plausible.
                            if (!HasPlausibleTimestamps(definition, row, out string? timestampReason))
                            {
                                result.RecordRejection(definition.TableName, timestampReason!, 1);
                                continue;
                            }
                            SnsAuxiliaryRecord auxiliary = MapAuxiliary(definition, row);
                            result.AddAuxiliary(auxiliary);
                            break;
                    }
                }
                catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException
                    or DecoderFallbackException or IOException or XmlException or RegexMatchTimeoutException)
                {
                    // Conversion, decoding, length-mismatch, XML and regex-timeout failures reject
                    // only the current row. The reason holds the table name and the exception type
                    // name.
                    result.RecordRejection(definition.TableName, UiStrings.aaP() + definition.TableName + UiStrings.kF() + ex.GetType().Name, 1);
                }
            }
        }
        catch (SqliteException ex)
        {
            // Rows the reader never reached are counted as rejected. Example: with RawRows 100 and
            // Read() failing after 40 rows were scanned, 60 are recorded. Math.Max keeps the count
            // at zero if the table gained rows after CountRows ran.
            int skipped = Math.Max(0, statistics.RawRows - scannedRows);
            result.RecordRejection(definition.TableName, UiStrings.qC() + UiStrings.kF() + definition.TableName + UiStrings.kF() + ex.GetType().Name, skipped);
        }
    }

    /// <summary>
    /// Reads one projected row into three dictionaries keyed by column name: integers, decoded
    /// text, and blob descriptors for Real and Blob columns. The row is rejected at the first
    /// column whose storage class, byte length or UTF-8 encoding does not fit its spec. The reason
    /// is built from a UiStrings code, the table name and the column name.
    /// </summary>
    private static bool TryExtractRow(
        SqliteDataReader reader,
        SnsTableSpec definition,
        IReadOnlyList<SnsColumnPosition> projection,
        SnsImportResult result,
        ICollection<string> warnings,
        out SnsRowValues values,
        out string? rejectionReason)
    {
        values = null!;
        rejectionReason = null;
        object sourceRowValue = reader.GetValue(0);
        // Column 0 is the leading expression of the projection query. A row whose value there is
        // not an integer cannot be identified and is rejected.
        if (sourceRowValue is not long sourceRowId)
        {
            rejectionReason = UiStrings.qD() + definition.TableName + UiStrings.qd();
            return false;
        }
        var text = new Dictionary<string, string>(StringComparer.Ordinal);
        var integer = new Dictionary<string, long?>(StringComparer.Ordinal);
        var media = new Dictionary<string, SnsBlobDescriptor>(StringComparer.Ordinal);
        foreach (SnsColumnPosition projected in projection)
        {
            SnsColumnSpec column = projected.Column;
            // The storage-class expression at TextIndex is read as a string for every column,
            // integer or not.
            string actualType = reader.GetString(projected.TextIndex);
            // When the storage class equals UiStrings.WM(), the column counts as absent. Integers
            // store null and text stores an empty string. Real and Blob columns add no descriptor,
            // so the later BlobFields lookups find nothing.
            if (string.Equals(actualType, UiStrings.WM(), StringComparison.Ordinal))
            {
                if (column.ColumnType == ColumnType.Integer)
                {
                    integer[column.Name] = null;
                }
                else if (column.ColumnType == ColumnType.Text)
                {
                    text[column.Name] = string.Empty;
                }
                continue;
            }

            if (column.ColumnType == ColumnType.Integer)
            {
                // Integer columns need both the storage class UiStrings.Pe() and a value that
                // arrives as a long. Anything else rejects the whole row; for example, a number
                // stored as text does not count.
                if (!string.Equals(actualType, UiStrings.Pe(), StringComparison.Ordinal)
                    || reader.GetValue(projected.ValueIndex) is not long numericValue)
                {
                    rejectionReason = UiStrings.pp() + UiStrings.kF() + definition.TableName + UiStrings.kF() + column.Name;
                    return false;
                }
                integer[column.Name] = numericValue;
                continue;
            }

            // Non-integer columns carry a separate byte-length expression at NumericIndex. A null
            // length is taken as 0, and ReadBlobPreviewSource answers 0 with an empty array
            // without reading the value.
            long length = reader.IsDBNull(projected.NumericIndex)
                ? 0L
                : Convert.ToInt64(reader.GetValue(projected.NumericIndex), CultureInfo.InvariantCulture);
            // Real columns are handled like blobs: they are hashed and previewed rather than
            // decoded as text.
            bool binary = column.ColumnType is ColumnType.Real or ColumnType.Blob;
            // The size limit is checked before the storage class, so an oversized value is never
            // passed to ReadBlobPreviewSource. Example: a plain text column of 300,000 bytes
            // exceeds 262,144 and is rejected with UiStrings.qE(). A text column created with the
            // sanitize flag uses UiStrings.QK(), the same code TryParseXml uses for oversized XML.
            if (length < 0 || length > column.MaxBytes)
            {
                string failure = binary ? UiStrings.qe() : column.SanitizeControls ? UiStrings.QK() : UiStrings.qE();
                rejectionReason = failure + UiStrings.kF() + definition.TableName + UiStrings.kF() + column.Name;
                return false;
            }

            // Text columns require UiStrings.PE() and Real columns require UiStrings.Pf(). Blob
            // columns accept either of the two.
            bool typeMatches = column.ColumnType switch
            {
                ColumnType.Text => string.Equals(actualType, UiStrings.PE(), StringComparison.Ordinal),
                ColumnType.Real => string.Equals(actualType, UiStrings.Pf(), StringComparison.Ordinal),
                ColumnType.Blob => actualType == UiStrings.Pf() || actualType == UiStrings.PE(),
                _ => false
            };
            if (!typeMatches)
            {
                rejectionReason = (binary ? UiStrings.aaQ() : UiStrings.aap()) + UiStrings.kF() + definition.TableName + UiStrings.kF() + column.Name;
                return false;
            }

            // The value must be a byte array of exactly the measured length. Any other type or
            // length throws, and ParseTable turns that exception into a single-row rejection.
            byte[] bytes = ReadBlobPreviewSource(reader, projected.ValueIndex, checked((int)length));
            if (binary)
            {
                // declaredAsText records that a Blob column held the storage class that Text
                // columns expect.
                media[column.Name] = CreateBlobDescriptor(column.Name, bytes, actualType == UiStrings.PE());
                continue;
            }

            // Invalid UTF-8 rejects the row instead of being replaced with substitute characters.
            if (!TryDecodeStrictUtf8(bytes, out string decodedText))
            {
                rejectionReason = UiStrings.aaq() + UiStrings.kF() + definition.TableName + UiStrings.kF() + column.Name;
                return false;
            }
            // Columns created with the sanitize flag are only newline-normalized and trimmed here,
            // keeping their control characters for the XML stage. Other text columns have control
            // characters replaced, and that is the only path that sets changed.
            string sanitized = SanitizeText(decodedText, !column.SanitizeControls, out bool changed);
            text[column.Name] = sanitized;
            if (changed)
            {
                string warning = UiStrings.aaR() + UiStrings.kF() + definition.TableName + UiStrings.kF() + column.Name;
                // The warning goes both to the result totals and to the per-row list that
                // TryMapTimeline copies into its record.
                result.RecordWarning(warning, 1);
                warnings.Add(warning);
            }
        }

        values = new SnsRowValues(result.AccountIsolationKey, sourceRowId, text, integer, media);
        return true;
    }

    /// <summary>
    /// Turns an extracted timeline row into a record. The row needs a non-zero tid and a username.
    /// Its XML must parse, have the expected root and timeline element, repeat the same tid, and
    /// carry a plausible publish time. Resources are then extracted, and title, body and keywords
    /// are assembled. Every failure returns a reason instead of throwing.
    /// </summary>
    private static bool TryMapTimeline(
        SnsRowValues values,
        string resourceRoot,
        ICollection<string> warnings,
        SnsImportResult result,
        out SnsTimelineRecord? record,
        out string? rejectionReason)
    {
        record = null;
        rejectionReason = null;
        if (!TryReadRequiredInteger(values, UiStrings.aar(), out long tid) || tid == 0)
        {
            rejectionReason = UiStrings.aaS();
            return false;
        }
        string username = values.GetText(UiStrings.Ou());
        if (username.Length == 0)
        {
            rejectionReason = UiStrings.aas();
            return false;
        }
        // TryParseXml sets rejectionReason itself, so it is passed straight through.
        if (!TryParseXml(values.GetText(UiStrings.RT()), out XDocument? document, out int sanitizedReferences, out rejectionReason))
            return false;
        // Replaced character references only produce a warning; the row is still accepted.
        if (sanitizedReferences > 0)
        {
            string warning = UiStrings.aaT();
            result.RecordWarning(warning, 1);
            warnings.Add(warning);
        }
        XElement? root = document!.Root;
        // Only the first child with the expected local name is used. Namespaces are ignored
        // because FirstChild compares local names only.
        XElement? timeline = root != null && string.Equals(root.Name.LocalName, UiStrings.aat(), StringComparison.Ordinal)
            ? FirstChild(root, UiStrings.aaU())
            : null;
        if (timeline == null)
        {
            rejectionReason = UiStrings.pH();
            return false;
        }
        // The XML id is parsed as unsigned and reinterpreted as signed before comparing. Example:
        // a database tid of -1 matches XML text 18446744073709551615, since that ulong cast to
        // long is -1.
        if (!ulong.TryParse(GetChildValue(timeline, UiStrings.KK()), NumberStyles.Integer, CultureInfo.InvariantCulture, out ulong xmlTid))
        {
            rejectionReason = UiStrings.aau();
            return false;
        }
        if ((long)xmlTid != tid)
        {
            rejectionReason = UiStrings.aaV();
            return false;
        }
        // The publish time is required. A value that does not parse as long fails exactly like one
        // outside the plausible range.
        if (!long.TryParse(GetChildValue(timeline, UiStrings.aav()), NumberStyles.Integer, CultureInfo.InvariantCulture, out long publishedAtUnix)
            || !IsPlausibleUnixSeconds(publishedAtUnix))
        {
            rejectionReason = UiStrings.aaW();
            return false;
        }
        string xmlUsername = GetChildValue(timeline, UiStrings.iA());
        // A different publisher name in the XML only produces a warning. An empty XML name is not
        // compared at all.
        if (xmlUsername.Length > 0 && !string.Equals(xmlUsername, username, StringComparison.Ordinal))
        {
            string warning = UiStrings.aaw();
            result.RecordWarning(warning, 1);
            warnings.Add(warning);
        }
        XElement? contentDescription = FirstChild(timeline, UiStrings.aaX());
        // Both content fields are optional, but any value that is present must parse as int.
        if (!TryOptionalInteger(GetChildValue(contentDescription, UiStrings.My()), out int? contentType)
            || !TryOptionalInteger(GetChildValue(contentDescription, UiStrings.aax()), out int? contentSubStyle))
        {
            rejectionReason = UiStrings.aaY();
            return false;
        }
        if (!TryExtractTimelineResources(timeline, resourceRoot, out var resources, out rejectionReason))
            return false;

        // The nickname comes from an attribute on a direct child of the root, not from inside the
        // timeline element.
        string nickname = GetAttribute(FirstChild(root, UiStrings.aay()), UiStrings.OZ());
        string title = GetChildValue(contentDescription, UiStrings.Oy());
        string mediaDescription = GetChildValue(contentDescription, UiStrings.aaZ());
        // The body joins up to three description sources with Environment.NewLine, dropping empty
        // and repeated ones.
        string shareDescription = JoinMeaningful(
            GetChildValue(timeline, UiStrings.aaz()),
            mediaDescription,
            GetChildValue(FirstChild(contentDescription, UiStrings.aBA()), UiStrings.pq()));
        // Title fallback order: explicit title, then the first line of the body cut to 160 code
        // points, then nickname, then username. Example: with no title and body "Hello" followed
        // by a newline and "world", the title becomes "Hello".
        string selectedTitle = title;
        if (selectedTitle.Length == 0) selectedTitle = CompactPreview(shareDescription, 160);
        if (selectedTitle.Length == 0) selectedTitle = nickname.Length > 0 ? nickname : username;
        // Empty and repeated entries are removed later by Keywords, so blank fields are harmless
        // here.
        var keywords = new List<string> { username, xmlUsername, nickname, selectedTitle, GetChildValue(timeline, UiStrings.aBa()), GetChildValue(timeline, UiStrings.aBB()), GetChildValue(timeline, UiStrings.aBb()), mediaDescription };
        foreach (SnsResourceRecord resource in resources)
        {
            keywords.Add(resource.MediaId);
            keywords.Add(resource.Title);
            keywords.Add(resource.Description);
            keywords.Add(resource.Md5);
            keywords.Add(resource.VideoMd5);
        }
        // packInfo stays null only when the column was stored as absent. A zero-length value still
        // produces a descriptor of size 0.
        values.BlobFields.TryGetValue(UiStrings.aBC(), out SnsBlobDescriptor? packInfo);
        // The identity depends only on the tid, formatted as unsigned so that negative tids still
        // give a digit string.
        string identity = UiStrings.aBc() + FormatUInt64(tid);
        record = new SnsTimelineRecord
        {
            AccountIsolationKey = result.AccountIsolationKey,
            Tid = tid,
            TidUnsigned = FormatUInt64(tid),
            Username = username,
            Nickname = nickname,
            PublishedAtUnix = publishedAtUnix,
            PublishedAtUtc = DateTimeOffset.FromUnixTimeSeconds(publishedAtUnix),
            ContentType = contentType,
            ContentSubStyle = contentSubStyle,
            Title = selectedTitle,
            Body = shareDescription,
            Keywords = Keywords(keywords),
            Resources = resources,
            PackInfo = packInfo,
            Warnings = warnings.Distinct(StringComparer.Ordinal).ToArray(),
            CanonicalIdentity = identity,
            SourceRowId = values.SourceRowId
        };
        return true;
    }

    /// <summary>
    /// Turns an extracted interaction row into a record, validating ids, time, type, flags and
    /// sender. Type 1 rows are identified by feed and sender, and type 2 rows by feed and comment
    /// id. The feed is looked up in the timelines accepted earlier; a miss is recorded on the
    /// record rather than rejecting it.
    /// </summary>
    private static bool TryMapInteraction(
        SnsRowValues values,
        string sourceTable,
        IReadOnlyDictionary<long, SnsTimelineRecord> timelines,
        out SnsInteractionRecord? record,
        out string? rejectionReason)
    {
        record = null;
        rejectionReason = null;
        // localId must be positive and the feed id non-zero. The feed may be negative, because it
        // is compared as raw signed bits with timeline tids.
        if (!TryReadRequiredInteger(values, UiStrings.LC(), out long localId) || localId <= 0
            || !TryReadRequiredInteger(values, UiStrings.aBD(), out long feed) || feed == 0)
        {
            rejectionReason = UiStrings.aBd();
            return false;
        }
        if (!TryReadRequiredInteger(values, UiStrings.LE(), out long createdAtUnix) || !IsPlausibleUnixSeconds(createdAtUnix))
        {
            rejectionReason = UiStrings.aBE();
            return false;
        }
        // Only raw types 1 and 2 are accepted. The type decides the kind string and which identity
        // scheme is used below.
        if (!TryReadRequiredInteger(values, UiStrings.My(), out long rawType) || rawType != 1 && rawType != 2)
        {
            rejectionReason = UiStrings.aBe();
            return false;
        }
        // All four values must be present. The flag and the delete status must also fit in int.
        if (!TryReadRequiredInteger(values, UiStrings.aBF(), out long commentIdValue)
            || !TryReadRequiredInteger(values, UiStrings.aBf(), out long comment64IdValue)
            || !TryReadInt32(values, UiStrings.aBG(), out int commentFlag)
            || !TryReadInt32(values, UiStrings.aBg(), out int deleteStatus))
        {
            rejectionReason = UiStrings.aBH();
            return false;
        }
        // These two fields must be exactly 0 or 1. Null, 2 or -1 rejects the row.
        if (!TryReadStrictBoolean(values, UiStrings.aBh(), out bool isUnread)
            || !TryReadStrictBoolean(values, UiStrings.aBI(), out bool isRelativeToAccount))
        {
            rejectionReason = UiStrings.aBi();
            return false;
        }

        string from = values.GetText(UiStrings.aBJ());
        if (from.Length == 0)
        {
            rejectionReason = UiStrings.aBj();
            return false;
        }
        string kind = rawType == 1 ? UiStrings.NV() : UiStrings.Nv();
        string identity;
        if (kind == UiStrings.NV())
        {
            // The sender is passed through EscapeSeparator, so any UiStrings.dA() text inside it
            // is replaced before it is joined after the separator.
            identity = UiStrings.aBK() + FormatUInt64(feed) + UiStrings.dA() + EscapeSeparator(from);
        }
        else
        {
            // The comment64 id wins when positive, else the plain comment id is used. If neither
            // is positive, the row has no identity and is rejected. Example: comment64 0 and
            // comment 17 give an identity ending in 17.
            long referencedCommentId = comment64IdValue > 0 ? comment64IdValue : commentIdValue;
            if (referencedCommentId <= 0)
            {
                rejectionReason = UiStrings.aBk();
                return false;
            }
            identity = UiStrings.aBL() + FormatUInt64(feed) + UiStrings.dA() + referencedCommentId.ToString(CultureInfo.InvariantCulture);
        }

        // A missing timeline is recorded through TimelineAssociationStatus and a failure reason.
        // The record is still returned.
        bool timelinePresent = timelines.TryGetValue(feed, out SnsTimelineRecord? timeline);
        string clientId = values.GetText(UiStrings.aBl());
        // The subject shows the client id when present and otherwise falls back to the sender
        // username.
        string fromNickname = clientId.Length > 0 ? clientId : from;
        string subject = kind == UiStrings.NV()
            ? UiStrings.aBm() + fromNickname
            : UiStrings.aBM() + fromNickname;
        var keywords = new List<string>
        {
            kind,
            from,
            clientId,
            values.GetText(UiStrings.aBN()),
            values.GetText(UiStrings.aBn()),
            values.GetText(UiStrings.aBO()),
            timeline?.Username ?? string.Empty,
            timeline?.Nickname ?? string.Empty
        };
        // Both serialized fields are optional. A descriptor exists only when the Real column held
        // a value.
        values.BlobFields.TryGetValue(UiStrings.aBo(), out SnsBlobDescriptor? serializedComment);
        values.BlobFields.TryGetValue(UiStrings.aBP(), out SnsBlobDescriptor? serializedReference);
        record = new SnsInteractionRecord
        {
            AccountIsolationKey = values.AccountIsolationKey,
            LocalId = localId,
            CreatedAtUnix = createdAtUnix,
            CreatedAtUtc = DateTimeOffset.FromUnixTimeSeconds(createdAtUnix),
            RawType = checked((int)rawType),
            Kind = kind,
            FeedId = feed,
            FeedIdUnsigned = FormatUInt64(feed),
            CommentIdUnsigned = FormatUInt64(commentIdValue),
            ReplyCommentIdUnsigned = string.Empty,
            ParentIdUnsigned = string.Empty,
            IsSentByAccount = null,
            Warnings = [],
            SourceDatabaseRole = Localization.SmsLiterals.TimelineDatabaseRole(),
            SourceDatabasePath = Localization.SmsLiterals.DefaultSourceDatabasePath(),
            SourceTable = sourceTable,
            FromUsername = from,
            FromNickname = clientId,
            ToUsername = values.GetText(UiStrings.aBN()),
            ToNickname = values.GetText(UiStrings.aBn()),
            Content = values.GetText(UiStrings.RT()),
            CommentId = commentIdValue,
            Comment64Id = comment64IdValue,
            ClientId = values.GetText(UiStrings.aBO()),
            CommentFlag = commentFlag,
            DeleteStatus = deleteStatus,
            IsUnread = isUnread,
            IsRelativeToAccount = isRelativeToAccount,
            SerializedComment = serializedComment,
            SerializedReference = serializedReference,
            TimelineAssociationStatus = timelinePresent ? UiStrings.PD() : UiStrings.qL(),
            TimelineAssociationFailureReason = timelinePresent ? null : UiStrings.aBp(),
            TimelineCanonicalIdentity = timeline?.CanonicalIdentity,
            Title = subject,
            Body = values.GetText(UiStrings.RT()),
            Keywords = Keywords(keywords),
            CanonicalIdentity = identity,
            SourceRowId = values.SourceRowId
        };
        return true;
    }

    /// <summary>
    /// Keeps every extracted field as it is. The identity combines the table name and the source
    /// row id, so it is distinct for each row of each table.
    /// </summary>
    private static SnsAuxiliaryRecord MapAuxiliary(SnsTableSpec definition, SnsRowValues values)
        => new()
        {
            AccountIsolationKey = values.AccountIsolationKey,
            CanonicalIdentity = UiStrings.aBQ() + definition.TableName + UiStrings.dA() + values.SourceRowId.ToString(CultureInfo.InvariantCulture),
            TextFields = values.TextFields,
            IntegerFields = values.IntegerFields,
            BlobFields = values.BlobFields,
            SourceTable = definition.TableName,
            SourceRowId = values.SourceRowId
        };

    /// <summary>
    /// Null and zero count as unset and pass. Any other value must fall within the plausible range.
    /// Example: 1 fails, while 1700000000 passes.
    /// </summary>
    private static bool HasPlausibleTimestamps(
        SnsTableSpec definition,
        SnsRowValues values,
        out string? rejectionReason)
    {
        rejectionReason = null;
        foreach (string timestampColumn in definition.TimestampColumns)
        {
            long? timestamp = values.GetInteger(timestampColumn);
            if (timestamp.HasValue && timestamp.Value != 0 && !IsPlausibleUnixSeconds(timestamp.Value))
            {
                rejectionReason = UiStrings.aBq() + UiStrings.kF() + definition.TableName + UiStrings.kF() + timestampColumn;
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Parses timeline XML with a size bound, DTDs prohibited and no resolver, and drops comments
    /// and processing instructions. Content containing UiStrings.Qk() or UiStrings.aBR() anywhere,
    /// in any letter case, is rejected before parsing. Invalid character references and characters
    /// are then replaced so the reader can load the rest. Any XmlException becomes the malformed
    /// reason.
    /// </summary>
    private static bool TryParseXml(string content, out XDocument? document, out int sanitizedReferences, out string? rejectionReason)
    {
        document = null;
        sanitizedReferences = 0;
        rejectionReason = null;
        // The limit is measured in UTF-8 bytes of the decoded string, so exactly 1,048,576 bytes
        // still passes.
        if (StrictUtf8.GetByteCount(content) > MaximumXmlBytes)
        {
            rejectionReason = UiStrings.QK();
            return false;
        }
        if (content.IndexOf(UiStrings.Qk(), StringComparison.OrdinalIgnoreCase) >= 0
            || content.IndexOf(UiStrings.aBR(), StringComparison.OrdinalIgnoreCase) >= 0)
        {
            rejectionReason = UiStrings.QL();
            return false;
        }
        string safeXml = SanitizeInvalidXmlCharacterReferences(content, out sanitizedReferences);
        // DTDs are prohibited, so no custom entities can be declared. MaxCharactersFromEntities
        // only bounds expansion of the predefined ones.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = MaximumXmlBytes,
            MaxCharactersFromEntities = 1024,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true
        };
        try
        {
            using var input = new StringReader(safeXml);
            using var reader = XmlReader.Create(input, settings);
            document = XDocument.Load(reader, LoadOptions.None);
            return true;
        }
        catch (XmlException)
        {
            rejectionReason = UiStrings.pH();
            return false;
        }
    }

    /// <summary>
    /// Makes text loadable by XmlReader in two passes and counts every replacement. The first pass
    /// replaces each matched reference with UiStrings.BPO() when its number fails to parse or names
    /// a character XML forbids. The second pass replaces raw characters that XmlConvert.IsXmlChar
    /// rejects, including lone surrogates, with U+FFFD, while keeping valid surrogate pairs.
    /// </summary>
    private static string SanitizeInvalidXmlCharacterReferences(string content, out int sanitized)
    {
        int count = 0;
        string replaced = InvalidXmlCharacterReference.Replace(content, match =>
        {
            string value = match.Groups[UiStrings.Dt()].Value;
            // Example: a group value of x1F is hex 31, which is not permitted, so the reference is
            // replaced and counted. A value of 65 is decimal and permitted, so the match is kept
            // as written. A lone x is too short for hex and fails to parse, so it is replaced.
            bool hex = value.Length > 1 && value[0] is 'X' or 'x';
            string number = hex ? value[1..] : value;
            bool parsed = uint.TryParse(number, hex ? NumberStyles.AllowHexSpecifier : NumberStyles.None, CultureInfo.InvariantCulture, out uint scalar);
            if (!parsed || !IsPermittedXmlCharacter(scalar))
            {
                count++;
                return UiStrings.BPO();
            }
            return match.Value;
        });
        // The builder is created only at the first bad character, copying everything before it.
        // Until then valid characters are merely skipped, and text with nothing to replace is
        // returned unchanged.
        StringBuilder? builder = null;
        for (int index = 0; index < replaced.Length; index++)
        {
            char character = replaced[index];
            // A valid pair is checked as a unit, because IsXmlChar rejects each surrogate half on
            // its own.
            if (char.IsHighSurrogate(character) && index + 1 < replaced.Length && char.IsLowSurrogate(replaced[index + 1]))
            {
                if (builder != null)
                {
                    builder.Append(character);
                    builder.Append(replaced[++index]);
                }
                else
                {
                    index++;
                }
            }
            else if (XmlConvert.IsXmlChar(character))
            {
                builder?.Append(character);
            }
            else
            {
                builder ??= new StringBuilder(replaced.Length).Append(replaced, 0, index);
                builder.Append('\uFFFD');
                count++;
            }
        }
        sanitized = count;
        return builder?.ToString() ?? replaced;
    }

    /// <summary>
    /// Collects a timeline's resources in a fixed order. First come each media element and its
    /// nested video element, then the media under the UiStrings.aBA() section, then a single URL
    /// and a single local path from the content element. Ordinal is the list position at creation,
    /// so numbering runs 0, 1, 2 across all groups. The first resource that fails validation
    /// rejects the whole timeline.
    /// </summary>
    private static bool TryExtractTimelineResources(
        XElement timeline,
        string resourceRoot,
        out IReadOnlyList<SnsResourceRecord> resources,
        out string? rejectionReason)
    {
        var list = new List<SnsResourceRecord>();
        resources = null!;
        rejectionReason = null;
        XElement? content = FirstChild(timeline, UiStrings.aaX());
        foreach (XElement media in Children(FirstChild(content, UiStrings.aBr()), UiStrings.gV()))
        {
            if (!TryBuildResource(media, UiStrings.gV(), list.Count, resourceRoot, out SnsResourceRecord? primary, out rejectionReason))
                return false;
            list.Add(primary!);
            // Example: two media elements, the first with a nested video, give ordinals 0 (media),
            // 1 (video) and 2 (media).
            XElement? videoElement = FirstChild(FirstChild(media, UiStrings.aBS()), UiStrings.aBs());
            if (videoElement != null)
            {
                if (!TryBuildResource(videoElement, UiStrings.aBT(), list.Count, resourceRoot, out SnsResourceRecord? video, out rejectionReason))
                    return false;
                list.Add(video!);
            }
        }
        foreach (XElement attachment in Children(FirstChild(FirstChild(content, UiStrings.aBA()), UiStrings.aBr()), UiStrings.gV()))
        {
            if (!TryBuildResource(attachment, UiStrings.aBt(), list.Count, resourceRoot, out SnsResourceRecord? linked, out rejectionReason))
                return false;
            list.Add(linked!);
        }
        // The single URL is the primary carrier. Its title and description come from the content
        // element, not from a media element.
        string singleUrl = GetChildValue(content, UiStrings.aBU());
        if (singleUrl.Length > 0)
        {
            if (!ClassifyCarriers(singleUrl, string.Empty, string.Empty, resourceRoot, out string locationStatus, out rejectionReason))
                return false;
            list.Add(new SnsResourceRecord
            {
                Ordinal = list.Count,
                Kind = UiStrings.aBu(),
                Url = singleUrl,
                LocationStatus = locationStatus,
                Title = GetChildValue(content, UiStrings.Oy()),
                Description = GetChildValue(content, UiStrings.aaZ())
            });
        }
        // The local path is passed as the third carrier, so only path rules apply to it.
        string singleLocalPath = GetChildValue(FirstChild(content, UiStrings.aBV()), UiStrings.aBv());
        if (singleLocalPath.Length > 0)
        {
            if (!ClassifyCarriers(string.Empty, string.Empty, singleLocalPath, resourceRoot, out string localStatus, out rejectionReason))
                return false;
            list.Add(new SnsResourceRecord
            {
                Ordinal = list.Count,
                Kind = UiStrings.aBW(),
                LocalPath = singleLocalPath,
                LocationStatus = localStatus
            });
        }
        resources = list;
        return true;
    }

    /// <summary>
    /// Reads one resource element into a record. Elements of kind UiStrings.aBt() take every value
    /// from child elements and have no size, md5 or video md5. Other kinds read the url and
    /// thumbnail children, plus attributes on the url and size elements. Numbers must parse and be
    /// non-negative, and the links go through ClassifyCarriers.
    /// </summary>
    private static bool TryBuildResource(XElement element, string kind, int ordinal, string resourceRoot, out SnsResourceRecord? resource, out string? rejectionReason)
    {
        resource = null;
        rejectionReason = null;
        string url;
        string thumbnailUrl;
        string typeValue;
        string durationValue;
        string widthValue;
        string heightValue;
        string sizeValue;
        string md5;
        string videoMd5;
        if (kind == UiStrings.aBt())
        {
            url = GetChildValue(element, UiStrings.RG());
            thumbnailUrl = GetChildValue(element, UiStrings.aBw());
            typeValue = GetChildValue(element, UiStrings.aBX());
            durationValue = GetChildValue(element, UiStrings.aBx());
            widthValue = GetChildValue(element, UiStrings.aBY());
            heightValue = GetChildValue(element, UiStrings.aBy());
            sizeValue = string.Empty;
            md5 = string.Empty;
            videoMd5 = string.Empty;
        }
        else
        {
            XElement? urlElement = FirstChild(element, UiStrings.RG());
            XElement? thumbnailElement = FirstChild(element, UiStrings.Qf());
            XElement? sizeElement = FirstChild(element, UiStrings.Dy());
            // Url and thumbnail are read from the element text, while md5 values come from
            // attributes on the same url element below.
            url = SanitizeText(urlElement?.Value ?? string.Empty, replaceControls: true, out _);
            thumbnailUrl = SanitizeText(thumbnailElement?.Value ?? string.Empty, replaceControls: true, out _);
            typeValue = GetChildValue(element, UiStrings.My());
            durationValue = GetChildValue(element, UiStrings.aBZ());
            widthValue = GetAttribute(sizeElement, UiStrings.aBY());
            heightValue = GetAttribute(sizeElement, UiStrings.aBy());
            sizeValue = GetAttribute(sizeElement, UiStrings.aBz());
            md5 = GetAttribute(urlElement, UiStrings.MZ());
            videoMd5 = GetAttribute(urlElement, UiStrings.abA());
        }
        // An empty string gives null, and null compares false with "< 0", so missing dimensions
        // pass. Example: a width of -1 rejects the resource, while a width of 1e3 becomes 1000.
        if (!TryOptionalInteger(typeValue, out int? mediaType)
            || !TryDoubleValue(widthValue, out double? width)
            || !TryDoubleValue(heightValue, out double? height)
            || !TryLongValue(sizeValue, out long? size)
            || !TryDoubleValue(durationValue, out double? duration)
            || width < 0 || height < 0 || size < 0 || duration < 0)
        {
            rejectionReason = UiStrings.pp();
            return false;
        }
        if (!ClassifyCarriers(url, thumbnailUrl, string.Empty, resourceRoot, out string locationStatus, out rejectionReason))
            return false;

        resource = new SnsResourceRecord
        {
            Ordinal = ordinal,
            Kind = kind,
            MediaId = GetAttribute(element, UiStrings.KK()),
            MediaType = mediaType,
            Url = url,
            ThumbnailUrl = thumbnailUrl,
            LocationStatus = locationStatus,
            Md5 = md5,
            VideoMd5 = videoMd5,
            Width = width,
            Height = height,
            DeclaredSize = size,
            DurationSeconds = duration,
            Title = GetChildValue(element, UiStrings.Oy()),
            Description = GetChildValue(element, UiStrings.aaZ())
        };
        return true;
    }

    /// <summary>
    /// Validates up to three references and picks one status for the resource. Empty candidates are
    /// skipped, and a candidate over 16 KiB in UTF-8, or one that TryClassifyCarrier rejects, fails
    /// the whole resource. UiStrings.HN() outranks UiStrings.Ho(), which outranks any other status;
    /// otherwise the first status replaces the initial UiStrings.HO(). Example: a non-file URL
    /// followed by a path inside the root gives HN().
    /// </summary>
    private static bool ClassifyCarriers(string primary, string secondary, string tertiary, string resourceRoot, out string locationStatus, out string? rejectionReason)
    {
        locationStatus = UiStrings.HO();
        rejectionReason = null;
        foreach (string candidate in new[] { primary, secondary, tertiary })
        {
            if (candidate.Length == 0) continue;
            if (StrictUtf8.GetByteCount(candidate) > MaximumResourceReferenceBytes)
            {
                rejectionReason = UiStrings.qE();
                return false;
            }
            if (!TryClassifyCarrier(candidate, resourceRoot, out string carrierStatus, out rejectionReason))
                return false;
            if (carrierStatus == UiStrings.HN())
            {
                locationStatus = carrierStatus;
            }
            else if (locationStatus != UiStrings.HN() && carrierStatus == UiStrings.Ho())
            {
                locationStatus = carrierStatus;
            }
            else if (locationStatus == UiStrings.HO())
            {
                locationStatus = carrierStatus;
            }
        }
        return true;
    }

    /// <summary>
    /// Classifies one reference. Text starting with UiStrings.aba() but not UiStrings.abB(), or any
    /// absolute non-file URI, gets UiStrings.Ho(). File URIs and plain text are treated as paths.
    /// With no root, a path gets UiStrings.nT() only when it is relative and has no UiStrings.gG()
    /// segment. With a root, it must resolve inside the root to get UiStrings.HN().
    /// </summary>
    private static bool TryClassifyCarrier(string value, string resourceRoot, out string status, out string? rejectionReason)
    {
        status = UiStrings.HO();
        rejectionReason = null;
        if (value.StartsWith(UiStrings.aba(), StringComparison.Ordinal)
            && !value.StartsWith(UiStrings.abB(), StringComparison.Ordinal))
        {
            status = UiStrings.Ho();
            return true;
        }
        if (Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) && !uri.IsFile)
        {
            status = UiStrings.Ho();
            return true;
        }

        // A file URI contributes its local path, so it is checked against the root like plain path
        // text.
        string pathValue = uri?.IsFile == true ? uri.LocalPath : value;
        try
        {
            if (resourceRoot == null)
            {
                if (Path.IsPathRooted(pathValue) || ContainsParentSegment(pathValue))
                {
                    rejectionReason = UiStrings.abb();
                    return false;
                }
                status = UiStrings.nT();
                return true;
            }

            // Relative paths are resolved against the root. GetFullPath collapses segments, so an
            // escape from the root shows up in the normalized result.
            string absolute = Path.IsPathRooted(pathValue)
                ? Path.GetFullPath(pathValue)
                : Path.GetFullPath(Path.Combine(resourceRoot, pathValue));
            string relative = Path.GetRelativePath(resourceRoot, absolute);
            // The UiStrings.gG() prefix tests cover both separator characters. A rooted relative
            // result means the path lies on another volume, for which GetRelativePath returns the
            // absolute path.
            if (relative == UiStrings.gG()
                || relative.StartsWith(UiStrings.gG() + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                || relative.StartsWith(UiStrings.gG() + Path.AltDirectorySeparatorChar, StringComparison.Ordinal)
                || Path.IsPathRooted(relative))
            {
                rejectionReason = UiStrings.abb();
                return false;
            }
            status = UiStrings.HN();
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            rejectionReason = UiStrings.Qg();
            return false;
        }
    }

    /// <summary>
    /// Normalizes backslashes to slashes and compares whole segments, so a segment that merely
    /// contains UiStrings.gG() text does not match.
    /// </summary>
    private static bool ContainsParentSegment(string value)
        => value.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Any(static segment => segment == UiStrings.gG());

    /// <summary>
    /// Columns that are absent or stored as absent both fail. Zero and negative values succeed,
    /// leaving range rules to the caller.
    /// </summary>
    private static bool TryReadRequiredInteger(SnsRowValues row, string name, out long value)
    {
        value = 0;
        long? nullable = row.GetInteger(name);
        if (!nullable.HasValue) return false;
        value = nullable.Value;
        return true;
    }

    /// <summary>
    /// Values outside int fail instead of wrapping. Example: 2147483648 is rejected.
    /// </summary>
    private static bool TryReadInt32(SnsRowValues row, string name, out int value)
    {
        value = 0;
        long? nullable = row.GetInteger(name);
        if (!nullable.HasValue || nullable.Value is < int.MinValue or > int.MaxValue)
            return false;
        value = (int)nullable.Value;
        return true;
    }

    /// <summary>
    /// The pattern also matches null, so a missing value fails just like 2 or -1.
    /// </summary>
    private static bool TryReadStrictBoolean(SnsRowValues row, string name, out bool value)
    {
        value = false;
        long? nullable = row.GetInteger(name);
        if (nullable is not 0 and not 1)
            return false;
        value = nullable.Value == 1;
        return true;
    }

    /// <summary>
    /// Empty means absent and succeeds with null. NumberStyles.Integer allows a sign and
    /// surrounding whitespace, so " 5" passes while "5.0" fails.
    /// </summary>
    private static bool TryOptionalInteger(string value, out int? result)
    {
        result = null;
        if (value.Length == 0) return true;
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
            return false;
        result = parsed;
        return true;
    }

    /// <summary>
    /// Same rule as TryOptionalInteger, widened to long, for declared resource sizes.
    /// </summary>
    private static bool TryLongValue(string value, out long? result)
    {
        result = null;
        if (value.Length == 0) return true;
        if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed))
            return false;
        result = parsed;
        return true;
    }

    /// <summary>
    /// NumberStyles.Float accepts exponents but not thousands separators. NaN, infinity and
    /// overflowing input are rejected by IsFinite even though they parse.
    /// </summary>
    private static bool TryDoubleValue(string value, out double? result)
    {
        result = null;
        if (value.Length == 0) return true;
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
            || !double.IsFinite(parsed))
            return false;
        result = parsed;
        return true;
    }

    /// <summary>
    /// Both ends are inclusive, matching the constants exactly.
    /// </summary>
    private static bool IsPlausibleUnixSeconds(long value)
        => value is >= MinimumPlausibleUnixSeconds and <= MaximumPlausibleUnixSeconds;

    /// <summary>
    /// Accepts tab, LF, CR and three ranges, leaving out surrogates and U+FFFE and U+FFFF. Example:
    /// 0x1F and 0xD800 fail, while 0x1F600 passes.
    /// </summary>
    private static bool IsPermittedXmlCharacter(uint value)
    {
        return value == 0x9 || value == 0xA || value == 0xD
            || value is >= 0x20 and <= 0xD7FF
            || value is >= 0xE000 and <= 0xFFFD
            || value is >= 0x10000 and <= 0x10FFFF;
    }

    /// <summary>
    /// A missing parent or child yields an empty string. Value joins all descendant text, and
    /// control characters are replaced.
    /// </summary>
    private static string GetChildValue(XElement? parent, string localName)
        => SanitizeText(FirstChild(parent, localName)?.Value ?? string.Empty, replaceControls: true, out _);

    /// <summary>
    /// Takes the first attribute with the given local name, ignoring its namespace.
    /// </summary>
    private static string GetAttribute(XElement? element, string localName)
        => SanitizeText(element?.Attributes().FirstOrDefault(attribute => attribute.Name.LocalName == localName)?.Value ?? string.Empty, replaceControls: true, out _);

    /// <summary>
    /// Looks at direct children only. A null parent returns null, which lets lookups chain without
    /// checks.
    /// </summary>
    private static XElement? FirstChild(XElement? parent, string localName)
        => parent?.Elements().FirstOrDefault(element => element.Name.LocalName == localName);

    /// <summary>
    /// A null parent gives an empty sequence, so foreach over missing sections simply does nothing.
    /// </summary>
    private static IEnumerable<XElement> Children(XElement? parent, string localName)
        => parent?.Elements().Where(element => element.Name.LocalName == localName) ?? [];

    private static string JoinMeaningful(params string[] values)
        => string.Join(Environment.NewLine, Keywords(values));

    /// <summary>
    /// Sanitizes each value, drops empty results, and removes exact ordinal duplicates.
    /// </summary>
    private static IReadOnlyList<string> Keywords(IEnumerable<string> values)
        => values.Select(value => SanitizeText(value, replaceControls: true, out _))
            .Where(value => value.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

    /// <summary>
    /// Keeps the first line, trimmed, and cuts it to at most maximumCodePointCount code points. A
    /// surrogate pair counts once and is not split. Example: a 200-character ASCII line with a
    /// limit of 160 returns its first 160 characters.
    /// </summary>
    private static string CompactPreview(string value, int maximumCodePointCount)
    {
        string normalized = value.Split('\n', 2, StringSplitOptions.None)[0].Trim();
        int index = 0;
        for (int count = 0; count < maximumCodePointCount && index < normalized.Length; count++)
            index += char.IsSurrogatePair(normalized, index) ? 2 : 1;
        return index >= normalized.Length
            ? normalized
            : normalized[..index];
    }

    /// <summary>
    /// Reinterprets the signed bits as unsigned. Example: -1 formats as 18446744073709551615.
    /// </summary>
    private static string FormatUInt64(long value)
        => unchecked((ulong)value).ToString(CultureInfo.InvariantCulture);

    private static string EscapeSeparator(string value) => value.Replace(UiStrings.dA(), UiStrings.JI(), StringComparison.Ordinal);

    private static string SanitizeText(string value, bool replaceControls, out bool sanitized)
    {
        sanitized = false;
        string normalized = value.Replace(UiStrings.hY(), UiStrings.Es(), StringComparison.Ordinal)
            .Replace('\r', '\n');
        if (!replaceControls)
            return normalized.Trim();
        var builder = new StringBuilder(normalized.Length);
        for (int index = 0; index < normalized.Length; index++)
        {
            char character = normalized[index];
            if (char.IsControl(character) && character is not '\t' and not '\n')
            {
                builder.Append('\uFFFD');
                sanitized = true;
            }
            else
            {
                builder.Append(character);
            }
        }
        return builder.ToString().Trim();
    }

    /// <summary>
    /// Converts the strict decoder's exception into a false return, so callers can reject the row
    /// with a reason.
    /// </summary>
    private static bool TryDecodeStrictUtf8(byte[] bytes, out string value)
    {
        value = null!;
        try
        {
            value = StrictUtf8.GetString(bytes);
            return true;
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
    }

    /// <summary>
    /// Example: a 100-byte blob gives Size 100, a 64-character lowercase SHA-256, a 128-character
    /// preview of its first 64 bytes, and PreviewTruncated true. An empty blob gives an empty
    /// preview and the hash of no bytes.
    /// </summary>
    internal static SnsBlobDescriptor CreateBlobDescriptor(string columnName, byte[] bytes, bool declaredAsText)
    {
        int previewLength = Math.Min(bytes.Length, BlobPreviewBytes);
        return new SnsBlobDescriptor
        {
            ColumnName = columnName,
            Size = bytes.Length,
            Sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
            PreviewHex = Convert.ToHexString(bytes.AsSpan(0, previewLength)).ToLowerInvariant(),
            PreviewTruncated = bytes.Length > previewLength,
            WasDeclaredAsText = declaredAsText
        };
    }

    /// <summary>
    /// The value is not read when the length is 0. Otherwise it must be a byte array of exactly the
    /// expected length, or the method throws an exception that ParseTable turns into a row
    /// rejection.
    /// </summary>
    private static byte[] ReadBlobPreviewSource(SqliteDataReader reader, int ordinal, int expectedLength)
    {
        if (expectedLength == 0)
            return [];
        if (reader.GetValue(ordinal) is not byte[] bytes)
            throw new InvalidCastException(UiStrings.qP() + ordinal + UiStrings.abC());
        if (bytes.Length != expectedLength)
            throw new IOException(UiStrings.qQ() + expectedLength + UiStrings.qq() + bytes.Length + UiStrings.DT());
        return bytes;
    }

    /// <summary>
    /// Assigns reader ordinals after the leading expression at 0. Integer columns take two slots
    /// (type, value) and the rest take three (type, length, value). Example: an integer column A
    /// and a text column B give A type 1, value 2, and B type 3, length 4, value 5.
    /// </summary>
    private static SnsColumnPosition[] CreateProjection(SnsTableSpec definition)
    {
        var columns = new List<SnsColumnPosition>();
        int ordinal = 1;
        foreach (SnsColumnSpec column in definition.Columns)
        {
            if (column.ColumnType == ColumnType.Integer)
            {
                columns.Add(new SnsColumnPosition(column, ordinal, -1, ordinal + 1));
                ordinal += 2;
            }
            else
            {
                columns.Add(new SnsColumnPosition(column, ordinal, ordinal + 1, ordinal + 2));
                ordinal += 3;
            }
        }
        return columns.ToArray();
    }

    /// <summary>
    /// Emits the leading UiStrings.Lc() expression, then for each column a type expression and
    /// either the raw value (integers) or a length and a value expression. The order matches
    /// exactly how CreateProjection numbered them. Every identifier is quoted.
    /// </summary>
    private static string BuildProjectionSql(SnsTableSpec definition, IReadOnlyList<SnsColumnPosition> projection)
    {
        var segments = new List<string> { UiStrings.Lc() };
        foreach (SnsColumnPosition projected in projection)
        {
            string columnName = QuoteIdentifier(projected.Column.Name);
            segments.Add(UiStrings.abc() + columnName + UiStrings.kE());
            if (projected.Column.ColumnType == ColumnType.Integer)
            {
                segments.Add(columnName);
            }
            else
            {
                segments.Add(UiStrings.ql() + columnName + UiStrings.qM());
                segments.Add(UiStrings.qm() + columnName + UiStrings.qN());
            }
        }
        return UiStrings.qn() + string.Join(UiStrings.kl(), segments) + UiStrings.qO() + QuoteIdentifier(definition.TableName) + UiStrings.qo();
    }

    private static SqliteConnection OpenConnection(string path)
    {
        // Uses a private cache so this read does not share cached pages with other connections in
        // the process.
        SqliteConnection connection = SqliteConnectionFactory.OpenConnection(path, SqliteCacheMode.Private);
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Returns the first result cell as text, or an empty string when there is none.
    /// </summary>
    private static string RunQuickCheck(SqliteConnection connection)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = UiStrings.lM();
        return Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// The case-insensitive set lets ParseTable find registered tables whatever their stored letter
    /// case.
    /// </summary>
    private static HashSet<string> ReadTableNames(SqliteConnection connection)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = UiStrings.abD();
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read()) result.Add(reader.GetString(0));
        return result;
    }

    /// <summary>
    /// Takes field 1 of each result row as the column name. The set ignores case, like the table
    /// set.
    /// </summary>
    private static HashSet<string> ReadColumnNames(SqliteConnection connection, string tableName)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = UiStrings.kd() + QuoteIdentifier(tableName) + UiStrings.kE();
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read()) result.Add(reader.GetString(1));
        return result;
    }

    /// <summary>
    /// The checked cast throws OverflowException for a count above int.MaxValue instead of
    /// wrapping.
    /// </summary>
    private static int CountRows(SqliteConnection connection, string tableName)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = UiStrings.kf() + QuoteIdentifier(tableName);
        return checked((int)Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Table and column names cannot be bound as parameters, so each one goes through this before
    /// it is placed in SQL text.
    /// </summary>
    private static string QuoteIdentifier(string value) => UiStrings.kG() + value.Replace(UiStrings.kG(), UiStrings.kg(), StringComparison.Ordinal) + UiStrings.kG();

    /// <summary>
    /// Uppercasing before hashing makes paths that differ only in letter case share a key. Twelve
    /// of the 32 hash bytes give 24 lowercase hex characters after the UiStrings.abd() prefix.
    /// </summary>
    private static string ComputeFallbackAccountKey(string path)
    {
        string normalized = path.Length == 0 ? path : Path.GetFullPath(path);
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(normalized.ToUpperInvariant()));
        return UiStrings.abd() + Convert.ToHexString(bytes.AsSpan(0, 12)).ToLowerInvariant();
    }

    /// <summary>
    /// The list holds one timeline table first, one interaction table second, and auxiliary tables
    /// after them. The last list in each entry names integer columns for HasPlausibleTimestamps,
    /// which only auxiliary rows go through. Text columns built with the true flag get the 1 MiB
    /// limit and keep their control characters.
    /// </summary>
    private static IReadOnlyList<SnsTableSpec> CreateTableDefinitions()
    {
        return
        [
            new(
                UiStrings.abE(),
                TableKind.Timeline,
                [
                    NumericColumn(UiStrings.aar()),
                    TextColumn(UiStrings.Ou()),
                    TextColumn(UiStrings.RT(), true),
                    BlobColumn(UiStrings.aBC())
                ],
                []),
            new(
                UiStrings.abe(),
                TableKind.Interaction,
                [
                    NumericColumn(UiStrings.LC()),
                    NumericColumn(UiStrings.LE()),
                    NumericColumn(UiStrings.My()),
                    NumericColumn(UiStrings.aBD()),
                    NumericColumn(UiStrings.aBh()),
                    TextColumn(UiStrings.aBJ()),
                    TextColumn(UiStrings.aBl()),
                    TextColumn(UiStrings.aBN()),
                    TextColumn(UiStrings.aBn()),
                    TextColumn(UiStrings.RT()),
                    RealColumn(UiStrings.aBo()),
                    RealColumn(UiStrings.aBP()),
                    NumericColumn(UiStrings.aBF()),
                    TextColumn(UiStrings.aBO()),
                    NumericColumn(UiStrings.aBf()),
                    NumericColumn(UiStrings.aBG()),
                    NumericColumn(UiStrings.aBg()),
                    NumericColumn(UiStrings.aBI())
                ],
                [UiStrings.LE()]),
            new(
                UiStrings.abF(),
                TableKind.Auxiliary,
                [
                    NumericColumn(UiStrings.aar()),
                    TextColumn(UiStrings.iA()),
                    TextColumn(UiStrings.RT(), true),
                    NumericColumn(UiStrings.LE()),
                    TextColumn(UiStrings.abf(), true),
                    NumericColumn(UiStrings.abG()),
                    NumericColumn(UiStrings.abg()),
                    NumericColumn(UiStrings.abH()),
                    TextColumn(UiStrings.abh()),
                    TextColumn(UiStrings.abI()),
                    TextColumn(UiStrings.abi())
                ],
                [UiStrings.LE(), UiStrings.abG(), UiStrings.abg()]),
            new(
                UiStrings.abJ(),
                TableKind.Auxiliary,
                [
                    NumericColumn(UiStrings.LC()),
                    NumericColumn(UiStrings.LE()),
                    NumericColumn(UiStrings.abj()),
                    TextColumn(UiStrings.RT(), true),
                    TextColumn(UiStrings.aBO()),
                    NumericColumn(UiStrings.ic())
                ],
                [UiStrings.LE()]),
            new(
                UiStrings.abK(),
                TableKind.Auxiliary,
                [
                    NumericColumn(UiStrings.LC()),
                    NumericColumn(UiStrings.abk()),
                    NumericColumn(UiStrings.abL()),
                    NumericColumn(UiStrings.aar()),
                    TextColumn(UiStrings.abl())
                ],
                [UiStrings.abL()]),
            new(
                UiStrings.abM(),
                TableKind.Auxiliary,
                [
                    NumericColumn(UiStrings.aar())
                ],
                []),
            new(
                UiStrings.oD(),
                TableKind.Auxiliary,
                [
                    NumericColumn(UiStrings.aar()),
                    NumericColumn(UiStrings.abm()),
                    NumericColumn(UiStrings.abN()),
                    NumericColumn(UiStrings.abn())
                ],
                []),
            new(
                UiStrings.abO(),
                TableKind.Auxiliary,
                [
                    NumericColumn(UiStrings.aar()),
                    TextColumn(UiStrings.abo()),
                    BlobColumn(UiStrings.abP())
                ],
                []),
            new(
                UiStrings.abp(),
                TableKind.Auxiliary,
                [
                    NumericColumn(UiStrings.LC()),
                    NumericColumn(UiStrings.LE()),
                    NumericColumn(UiStrings.abj()),
                    TextColumn(UiStrings.RT(), true),
                    TextColumn(UiStrings.aBO()),
                    NumericColumn(UiStrings.ic()),
                    TextColumn(UiStrings.aar())
                ],
                [UiStrings.LE()]),
            new(
                UiStrings.abQ(),
                TableKind.Auxiliary,
                [
                    NumericColumn(UiStrings.LC()),
                    NumericColumn(UiStrings.LE()),
                    NumericColumn(UiStrings.abj()),
                    TextColumn(UiStrings.RT(), true),
                    TextColumn(UiStrings.aBO()),
                    NumericColumn(UiStrings.ic())
                ],
                [UiStrings.LE()]),
            new(
                UiStrings.oC(),
                TableKind.Auxiliary,
                [
                    NumericColumn(UiStrings.aar()),
                    TextColumn(UiStrings.iA()),
                    TextColumn(UiStrings.Cs()),
                    NumericColumn(UiStrings.LE()),
                    NumericColumn(UiStrings.abq()),
                    NumericColumn(UiStrings.abR())
                ],
                [UiStrings.LE(), UiStrings.abq()]),
            new(
                UiStrings.oc(),
                TableKind.Auxiliary,
                [
                    NumericColumn(UiStrings.aar()),
                    NumericColumn(UiStrings.abm()),
                    NumericColumn(UiStrings.abN()),
                    NumericColumn(UiStrings.abn()),
                    TextColumn(UiStrings.Ou())
                ],
                [])
        ];
    }

    private static SnsColumnSpec NumericColumn(string name) => new(name, ColumnType.Integer, MaximumTextBytes, false);
    /// <summary>
    /// The flag raises the limit to the XML size and keeps control characters untouched in
    /// TryExtractRow.
    /// </summary>
    private static SnsColumnSpec TextColumn(string name, bool sanitizeControls = false) => new(name, ColumnType.Text, sanitizeControls ? MaximumXmlBytes : MaximumTextBytes, sanitizeControls);
    /// <summary>
    /// Real columns share the blob limit and are hashed and previewed, not decoded.
    /// </summary>
    private static SnsColumnSpec RealColumn(string name) => new(name, ColumnType.Real, MaximumBlobBytes, false);
    private static SnsColumnSpec BlobColumn(string name) => new(name, ColumnType.Blob, MaximumBlobBytes, false);

    private enum ColumnType { Integer, Text, Real, Blob }
    /// <summary>
    /// Selects the mapper in ParseTable. Anything not Timeline or Interaction falls to the
    /// auxiliary path.
    /// </summary>
    private enum TableKind { Timeline, Interaction, Auxiliary }
    /// <summary>
    /// MaxBytes is compared with the byte length reported by the projection query for non-integer
    /// columns.
    /// </summary>
    private sealed record SnsColumnSpec(string Name, ColumnType ColumnType, int MaxBytes, bool SanitizeControls);
    private sealed record SnsTableSpec(
        string TableName,
        TableKind Kind,
        IReadOnlyList<SnsColumnSpec> Columns,
        IReadOnlyList<string> TimestampColumns);
    /// <summary>
    /// Reader ordinals for one column: the storage-class expression, the byte length (-1 for
    /// integer columns, which have none) and the value.
    /// </summary>
    private sealed record SnsColumnPosition(SnsColumnSpec Column, int TextIndex, int NumericIndex, int ValueIndex);

    /// <summary>
    /// Holds one extracted row. Lookups of names not in the dictionaries return empty text or null
    /// instead of throwing, so mappers can read optional fields directly.
    /// </summary>
    private sealed class SnsRowValues
    {
        public SnsRowValues(
            string accountIsolationKey,
            long sourceRowId,
            IReadOnlyDictionary<string, string> textFields,
            IReadOnlyDictionary<string, long?> integerFields,
            IReadOnlyDictionary<string, SnsBlobDescriptor> blobFields)
        {
            AccountIsolationKey = accountIsolationKey;
            SourceRowId = sourceRowId;
            TextFields = textFields;
            IntegerFields = integerFields;
            BlobFields = blobFields;
        }

        public long SourceRowId { get; }
        public string AccountIsolationKey { get; }
        public IReadOnlyDictionary<string, string> TextFields { get; }
        public IReadOnlyDictionary<string, long?> IntegerFields { get; }
        public IReadOnlyDictionary<string, SnsBlobDescriptor> BlobFields { get; }

        public string GetText(string name) => TextFields.TryGetValue(name, out string? value) ? value : string.Empty;
        public long? GetInteger(string name) => IntegerFields.TryGetValue(name, out long? value) ? value : null;
    }
}

/*
 * Builds searchable documents from a decrypted contact search database and, when given, a
 * decrypted primary contact database, and records counts, warnings and rejections in one
 * ContactSearchImportResult. Parse first loads the rowid-to-username map, the primary contact rows
 * keyed by username, and the chatroom auxiliary rows. The three raw content tables are then turned
 * into UnifiedSearchDocument entries through those lookups. Each document is marked unresolved,
 * with pipe-joined reason codes, when a lookup fails. The pinyin docsize tables are then compared
 * with their content tables by id, and primary contacts that no raw contact row referenced are
 * reported as index gaps. Cancellation is rethrown; any other exception becomes an unavailable
 * result carrying the exception message.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Records;
using WeChatDecrypt.Desktop.Models;
using UiStrings = Localization.UiStrings;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>解析联系人搜索库及基础联系人索引，并对齐 FTS 内容表与拼音表。</summary>
public sealed class ContactSearchParser
{
    /// <summary>
    /// Reason codes written into FailureReason and into result warnings or rejections; several may
    /// be joined with '|' by CombineReasons.
    /// </summary>
    public const string DatabaseUnavailable = "contact_search_database_unavailable";
    public const string PrimaryContactDatabaseUnavailable = "primary_contact_database_unavailable";
    public const string MissingShadowTable = "missing_shadow_table";
    public const string MissingShadowColumn = "missing_shadow_column";
    public const string NameMappingMissing = "name_mapping_missing";
    public const string PrimaryContactMissing = "primary_contact_missing";
    public const string ChatroomAuxMissing = "chatroom_aux_missing";
    public const string ChatroomAuxMismatch = "chatroom_aux_mismatch";
    public const string ChatroomAuxUnavailable = "chatroom_aux_unavailable";
    public const string ChatroomAuxOrphan = "chatroom_aux_orphan";
    public const string InvalidNumericReference = "invalid_numeric_reference";
    public const string InvalidSortTime = "invalid_sort_time";
    public const string ControlCharacterNormalized = "control_character_normalized";
    public const string PinyinRowMissing = "pinyin_row_missing";
    public const string PinyinRowOrphan = "pinyin_row_orphan";

    /// <summary>
    /// Table names in the contact search database; the *_content tables hold the raw rows, the
    /// *_docsize tables are compared against them by id, and name2id maps rowids to usernames.
    /// </summary>
    private const string ContactExternalContentTable = "contact_fts_v5_content";
    private const string ContactPinyinDocsizeTable = "contact_fts_pinyin_v5_docsize";
    private const string ChatroomExternalContentTable = "chatroom_member_fts_v3_content";
    private const string ChatroomAuxiliaryTable = "chatroom_member_fts_v3_aux";
    private const string WaExternalContentTable = "wa_contact_fts_v1_content";
    private const string WaPinyinDocsizeTable = "wa_contact_fts_pinyin_v1_docsize";
    private const string NameToIdentifierTable = "name2id";

    /// <summary>
    /// Relative paths stored on each document as source or target, instead of the absolute paths
    /// that were actually opened.
    /// </summary>
    private const string ContactSearchDatabaseRelativePath = "contact/contact_fts.db";
    private const string ContactDatabaseRelativePath = "contact/contact.db";

    /// <summary>
    /// Runs the synchronous parse on the thread pool. The token goes both to Task.Run, so the task
    /// is cancelled if it has not started yet, and to Parse, which checks it once per row read.
    /// </summary>
    public static Task<ContactSearchImportResult> ParseAsync(
        string decryptedContactSearchDatabasePath,
        string? decryptedContactDatabasePath = null,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(
            () => Parse(
                decryptedContactSearchDatabasePath,
                decryptedContactDatabasePath,
                cancellationToken),
            cancellationToken);
    }

    /// <summary>
    /// The order of steps matters: the name map, primary contacts and auxiliary rows must exist
    /// before the raw tables are parsed. The content-table id sets are captured before
    /// reconciliation, and the raw contact usernames gathered while parsing feed the final
    /// index-gap count.
    /// </summary>
    private static ContactSearchImportResult Parse(
        string decryptedContactSearchDatabasePath,
        string? decryptedContactDatabasePath,
        CancellationToken cancellationToken)
    {
        // A blank or absent search database path yields an unavailable result without opening
        // anything; a missing primary contact database only adds a warning later.
        if (string.IsNullOrWhiteSpace(decryptedContactSearchDatabasePath)
            || !File.Exists(decryptedContactSearchDatabasePath))
        {
            return ContactSearchImportResult.Unavailable(
                ContactSearchLocalizedStrings.ContactSearchDatabaseUnavailable);
        }

        try
        {
            var result = new ContactSearchImportResult();
            using var connection = OpenReadOnlyConnection(decryptedContactSearchDatabasePath);
            var nameMap = ReadNameMap(connection, result, cancellationToken);
            var primaryContacts = ReadPrimaryContacts(
                decryptedContactDatabasePath,
                result,
                cancellationToken);
            var chatroomAuxiliary = ReadChatroomAuxiliary(
                connection,
                result,
                cancellationToken);

            var contactPresence = ReadPinyinDocidPresence(
                connection,
                ContactExternalContentTable,
                out var contactPinyinError,
                checkSizeColumn: false);
            var waContactPresence = ReadPinyinDocidPresence(
                connection,
                WaExternalContentTable,
                out var waPinyinError,
                checkSizeColumn: false);
            var rawContactIdentifiers = ParseRawContacts(
                connection,
                nameMap,
                primaryContacts,
                result,
                cancellationToken);
            ParseRawChatroomMembers(
                connection,
                nameMap,
                primaryContacts,
                chatroomAuxiliary,
                result,
                cancellationToken);
            ParseRawWaContacts(connection, nameMap, result, cancellationToken);

            ReconcilePinyinRows(
                connection,
                contactPresence,
                ContactPinyinDocsizeTable,
                contactPinyinError,
                result.ContactPinyin,
                result);
            ReconcilePinyinRows(
                connection,
                waContactPresence,
                WaPinyinDocsizeTable,
                waPinyinError,
                result.WaContactPinyin,
                result);
            CountContactIndexedRows(primaryContacts, rawContactIdentifiers, result);
            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is propagated so the awaiting caller sees a cancelled task rather than
            // an unavailable result.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, such as a corrupt file or a SQL error, turns the whole import
            // into an unavailable result, so documents already added are not returned.
            return ContactSearchImportResult.Unavailable(ex.Message);
        }
    }

    /// <summary>
    /// Returns rowid to trimmed username from name2id. If the table or its username column is
    /// missing, one warning is added and an empty map is returned, so every later ResolveName call
    /// counts as missing.
    /// </summary>
    private static Dictionary<long, string> ReadNameMap(
        SqliteConnection connection,
        ContactSearchImportResult result,
        CancellationToken cancellationToken)
    {
        var map = new Dictionary<long, string>();
        // The row count is recorded before validation; CountTable returns 0 when the table does
        // not exist.
        result.NameMapRows = CountTable(connection, NameToIdentifierTable);
        if (!ValidateTable(connection, NameToIdentifierTable, ["username"], out var error))
        {
            result.AddWarning(error!, 1);
            return map;
        }

        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT rowid, CAST(username AS TEXT) FROM {QuoteIdentifier(NameToIdentifierTable)}";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Rows whose rowid cannot be read as an integer are dropped silently here, unlike the
            // raw tables, which count them as rejections.
            if (!TryReadInt64(reader, 0, out var id))
            {
                continue;
            }

            var username = ReadText(reader, 1).Trim();
            // Blank usernames are not stored, so a lookup of that id falls through to
            // NameMappingMissing.
            if (username.Length > 0)
            {
                map[id] = username;
            }
        }

        return map;
    }

    /// <summary>
    /// Loads the primary contacts keyed by trimmed username with ordinal comparison. A blank path
    /// or absent file adds one warning and returns an empty map, which later makes every resolved
    /// username report PrimaryContactMissing.
    /// </summary>
    private static Dictionary<string, ContactRecord> ReadPrimaryContacts(
        string? databasePath,
        ContactSearchImportResult result,
        CancellationToken cancellationToken)
    {
        var contacts = new Dictionary<string, ContactRecord>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath))
        {
            result.AddWarning(
                ContactSearchLocalizedStrings.ContactDatabaseUnavailable,
                1);
            return contacts;
        }

        using var connection = OpenReadOnlyConnection(databasePath);
        // The table name comes from UiStrings.JG() and is also used as TargetTable on resolved
        // documents.
        result.MainContactRows = CountTable(connection, UiStrings.JG());
        if (!ValidateTable(
                connection,
                UiStrings.JG(),
                ["id", "username", "alias", "nick_name", "remark", "quan_pin", "pin_yin_initial", "remark_quan_pin", "remark_pin_yin_initial"],
                out var error))
        {
            result.AddWarning(error!, 1);
            return contacts;
        }

        using var command = connection.CreateCommand();
        command.CommandText =
            $"""
            SELECT rowid, CAST(username AS TEXT), CAST(alias AS TEXT), CAST(nick_name AS TEXT), CAST(remark AS TEXT),
                   CAST(quan_pin AS TEXT), CAST(pin_yin_initial AS TEXT), CAST(remark_quan_pin AS TEXT), CAST(remark_pin_yin_initial AS TEXT)
            FROM {QuoteIdentifier(UiStrings.JG())}
            WHERE username IS NOT NULL
            """;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!TryReadInt64(reader, 0, out var localId))
            {
                continue;
            }
            var username = ReadText(reader, 1).Trim();
            // Blank usernames are skipped, and for a duplicate username the first row read wins,
            // so each key maps to exactly one LocalId.
            if (username.Length == 0 || contacts.ContainsKey(username))
            {
                continue;
            }

            // Every text field passes through NormalizeText, but control-character counts are not
            // recorded for this database; the flag is discarded.
            contacts[username] = new ContactRecord
            {
                LocalId = localId,
                Username = username,
                Alias = NormalizeText(ReadText(reader, 2), out _),
                NickName = NormalizeText(ReadText(reader, 3), out _),
                Remark = NormalizeText(ReadText(reader, 4), out _),
                Pinyin = NormalizeText(ReadText(reader, 5), out _),
                PinyinAbbreviation = NormalizeText(ReadText(reader, 6), out _),
                RemarkPinyin = NormalizeText(ReadText(reader, 7), out _),
                RemarkPinyinAbbreviation = NormalizeText(ReadText(reader, 8), out _)
            };
        }

        return contacts;
    }

    /// <summary>
    /// Returns auxiliary rows keyed by rowid, or null when the table or room_id column is missing.
    /// Null is distinct from an empty map: it makes every chatroom member row report
    /// ChatroomAuxMissing.
    /// </summary>
    private static Dictionary<long, ChatroomAuxRow>? ReadChatroomAuxiliary(
        SqliteConnection connection,
        ContactSearchImportResult result,
        CancellationToken cancellationToken)
    {
        result.ChatroomAuxRows = CountTable(connection, ChatroomAuxiliaryTable);
        // Only room_id is validated although user_id is also selected; a missing user_id column
        // would make the query throw, and Parse then turns that into an unavailable result.
        if (!ValidateTable(connection, ChatroomAuxiliaryTable, ["room_id"], out var error))
        {
            result.AddWarning(error!, 1);
            return null;
        }

        var rows = new Dictionary<long, ChatroomAuxRow>();
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT rowid, room_id, user_id FROM {QuoteIdentifier(ChatroomAuxiliaryTable)}";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A row needs all three values as integers; otherwise it is ignored and never counted.
            if (!TryReadInt64(reader, 0, out var rowId)
                || !TryReadInt64(reader, 1, out var roomId)
                || !TryReadInt64(reader, 2, out var memberId))
            {
                continue;
            }
            rows[rowId] = new ChatroomAuxRow(roomId, memberId);
        }

        return rows;
    }

    /// <summary>
    /// Adds one Contact document per raw contact row and returns the set of usernames those rows
    /// resolved to. The row's own rowid is the key looked up in name2id.
    /// </summary>
    private static HashSet<string> ParseRawContacts(
        SqliteConnection connection,
        IReadOnlyDictionary<long, string> nameMap,
        IReadOnlyDictionary<string, ContactRecord> contacts,
        ContactSearchImportResult result,
        CancellationToken cancellationToken)
    {
        var rawContactIdentifiers = new HashSet<string>(StringComparer.Ordinal);
        result.RawContactRows = CountTable(connection, ContactExternalContentTable);
        if (!ValidateTable(
                connection,
                ContactExternalContentTable,
                ["id", "c1keyword", "c3usernamePhoneNumber"],
                out var error))
        {
            // A missing table or column rejects every counted row at once and returns an empty
            // set, so CountContactIndexedRows reports all primary contacts as gaps.
            result.AddRejection(error!, result.RawContactRows);
            return rawContactIdentifiers;
        }

        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT rowid,
                   CAST(c1keyword AS TEXT),
                   CAST(c3usernamePhoneNumber AS TEXT)
            FROM contact_fts_v5_content
            """;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!TryReadInt64(reader, 0, out var rowId))
            {
                result.AddRejection(InvalidNumericReference, 1);
                continue;
            }

            // Control characters in the keyword are counted and warned about once per affected
            // value.
            var keyword = NormalizeAndRecord(ReadText(reader, 1), result);
            var username = ResolveName(rowId, nameMap, result);
            if (username is not null)
            {
                // The username is recorded even when no primary contact exists for it, because
                // only primary contacts are checked against this set later.
                rawContactIdentifiers.Add(username);
            }
            var contact = ResolvePrimaryContact(username, contacts);
            var reasons = new List<string>();
            // Reasons are exclusive here: PrimaryContactMissing is only checked once a username
            // exists.
            if (username is null)
            {
                reasons.Add(NameMappingMissing);
            }
            else if (contact is null)
            {
                reasons.Add(PrimaryContactMissing);
            }

            // Unresolved rows fall back to "raw:<rowid>", so rowid 17 without a mapping gets the
            // canonical key "contact:raw:17".
            var canonicalIdentifier = username ?? $"raw:{rowId}";
            // Title prefers the primary contact's display name, then the keyword, then the
            // canonical identifier. A matched ContactRecord always has a non-empty Username, so
            // its DisplayName is never empty.
            var title = contact?.DisplayName ?? (keyword.Length > 0 ? keyword : canonicalIdentifier);

            var failureReason = CombineReasons(reasons);
            // Only the document key is escaped; Keywords receives the unescaped identifier plus
            // the c3usernamePhoneNumber text and the contact's combined search keywords, each
            // deduplicated as whole values.
            result.AddDocument(
                new UnifiedSearchDocument
                {
                    Domain = UnifiedSearchDomain.Contact,
                    CanonicalKey = $"contact:{EscapeCanonicalValue(canonicalIdentifier)}",
                    SourceDatabaseRole = SourceDatabaseRoles.ContactSearch,
                    SourceDatabasePath = ContactSearchDatabaseRelativePath,
                    SourceTable = ContactExternalContentTable,
                    SourceRowId = rowId,
                    Title = title,
                    Body = keyword,
                    Keywords = JoinDistinctWhiteSpace(
                        keyword,
                        canonicalIdentifier,
                        ReadText(reader, 2),
                        contact?.SearchKeywords),
                    ContactUsername = username,
                    TargetDatabasePath = contact is null ? null : ContactDatabaseRelativePath,
                    TargetTable = contact is null ? null : UiStrings.JG(),
                    TargetLocalId = contact?.LocalId,
                    IsResolved = failureReason is null,
                    FailureReason = failureReason
                },
                failureReason);
        }

        return rawContactIdentifiers;
    }

    /// <summary>
    /// Adds one ChatroomMember document per raw member row. The conversation and member references
    /// are name2id ids, and each row is checked against the auxiliary table that has the same
    /// rowid.
    /// </summary>
    private static void ParseRawChatroomMembers(
        SqliteConnection connection,
        IReadOnlyDictionary<long, string> nameMap,
        IReadOnlyDictionary<string, ContactRecord> contacts,
        IReadOnlyDictionary<long, ChatroomAuxRow>? auxiliary,
        ContactSearchImportResult result,
        CancellationToken cancellationToken)
    {
        result.RawChatroomMemberRows = CountTable(connection, ChatroomExternalContentTable);
        if (!ValidateTable(
                connection,
                ChatroomExternalContentTable,
                ["id", "c3keyword", "c0conUsername", "c1memberUsername"],
                out var error))
        {
            // A schema failure rejects all counted rows and also skips the orphan count, so
            // ChatroomAuxOrphanRows keeps its prior value.
            result.AddRejection(error!, result.RawChatroomMemberRows);
            return;
        }

        var rawRowIds = new HashSet<long>();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT rowid,
                   CAST(c3keyword AS TEXT),
                   CAST(c0conUsername AS TEXT),
                   CAST(c1memberUsername AS TEXT)
            FROM chatroom_member_fts_v3_content
            """;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The rowid and both references must be integers; a row failing any of them is
            // rejected and is not added to rawRowIds.
            if (!TryReadInt64(reader, 0, out var rowId)
                || !TryReadInt64(reader, 2, out var conversationReference)
                || !TryReadInt64(reader, 3, out var contactReference))
            {
                result.AddRejection(InvalidNumericReference, 1);
                continue;
            }

            // Collected for the orphan count after the loop, which finds auxiliary rowids that no
            // accepted content row used.
            rawRowIds.Add(rowId);
            var keyword = NormalizeAndRecord(ReadText(reader, 1), result);
            var conversation = ResolveName(conversationReference, nameMap, result);
            var username = ResolveName(contactReference, nameMap, result);
            var conversationContact = ResolvePrimaryContact(conversation, contacts);
            var contact = ResolvePrimaryContact(username, contacts);
            var reasons = new List<string>();
            // Both reason checks can apply together. For example, an unmapped conversation with a
            // mapped member that has no primary contact yields
            // "name_mapping_missing|primary_contact_missing".
            if (conversation is null || username is null)
            {
                reasons.Add(NameMappingMissing);
            }
            if ((conversation is not null && conversationContact is null)
                || (username is not null && contact is null))
            {
                reasons.Add(PrimaryContactMissing);
            }

            // Exactly one auxiliary outcome per row: table absent, row absent, references differ,
            // or matched. The first three also make the document unresolved.
            if (auxiliary is null)
            {
                result.ChatroomAuxMissingRows++;
                reasons.Add(ChatroomAuxMissing);
            }
            else if (!auxiliary.TryGetValue(rowId, out var auxiliaryRow))
            {
                result.ChatroomAuxMissingRows++;
                reasons.Add(ChatroomAuxUnavailable);
            }
            else if (auxiliaryRow.RoomLocalId != conversationReference
                     || auxiliaryRow.MemberLocalId != contactReference)
            {
                result.ChatroomAuxMismatchedRows++;
                reasons.Add(ChatroomAuxMismatch);
            }
            else
            {
                result.ChatroomAuxMatchedRows++;
            }

            var canonicalConversation = conversation ?? $"raw:{conversationReference}";
            var canonicalUsername = username ?? $"raw:{contactReference}";
            // Unlike contact documents, the member keyword is preferred over the display name, and
            // the title falls back to "raw:<id>" only when both are empty.
            var title = keyword.Length > 0
                ? keyword
                : contact?.DisplayName ?? canonicalUsername;
            var body = JoinDistinctWhiteSpace(
                keyword,
                contact?.DisplayName,
                conversationContact?.DisplayName);
            var failureReason = CombineReasons(reasons);
            result.AddDocument(
                new UnifiedSearchDocument
                {
                    Domain = UnifiedSearchDomain.ChatroomMember,
                    CanonicalKey =
                        $"chatroom_member:{EscapeCanonicalValue(canonicalConversation)}{UiStrings.dA()}{EscapeCanonicalValue(canonicalUsername)}",
                    SourceDatabaseRole = SourceDatabaseRoles.ContactSearch,
                    SourceDatabasePath = ContactSearchDatabaseRelativePath,
                    SourceTable = ChatroomExternalContentTable,
                    SourceRowId = rowId,
                    Title = title,
                    Body = body,
                    Keywords = JoinDistinctWhiteSpace(
                        keyword,
                        canonicalConversation,
                        canonicalUsername,
                        conversationContact?.SearchKeywords,
                        contact?.SearchKeywords),
                    ConversationUsername = conversation,
                    ContactUsername = username,
                    TargetDatabasePath = contact is null ? null : ContactDatabaseRelativePath,
                    TargetTable = contact is null ? null : UiStrings.JG(),
                    TargetLocalId = contact?.LocalId,
                    IsResolved = failureReason is null,
                    FailureReason = failureReason
                },
                failureReason);
        }

        if (auxiliary is not null)
        {
            // Orphans include auxiliary rows whose content row was rejected for invalid
            // references, since those rowids never reach rawRowIds.
            result.ChatroomAuxOrphanRows = auxiliary.Keys.Count(rowId => !rawRowIds.Contains(rowId));
            if (result.ChatroomAuxOrphanRows > 0)
            {
                result.AddWarning(ChatroomAuxOrphan, result.ChatroomAuxOrphanRows);
            }
        }
    }

    /// <summary>
    /// Adds one WaContact document per row of the wa content table, with only the name mapping as a
    /// possible failure reason, since these rows are not checked against the primary contacts.
    /// </summary>
    private static void ParseRawWaContacts(
        SqliteConnection connection,
        IReadOnlyDictionary<long, string> nameMap,
        ContactSearchImportResult result,
        CancellationToken cancellationToken)
    {
        result.RawWaContactRows = CountTable(connection, WaExternalContentTable);
        if (!ValidateTable(
                connection,
                WaExternalContentTable,
                ["id", "c1nickname", "c2sortTime"],
                out var error))
        {
            result.AddRejection(error!, result.RawWaContactRows);
            return;
        }

        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT rowid,
                   CAST(c1nickname AS TEXT),
                   c2sortTime
            FROM wa_contact_fts_v1_content
            """;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!TryReadInt64(reader, 0, out var rowId))
            {
                result.AddRejection(InvalidNumericReference, 1);
                continue;
            }

            var nickName = NormalizeAndRecord(ReadText(reader, 1), result);
            var username = ResolveName(rowId, nameMap, result);
            var reasons = new List<string>();
            if (username is null)
            {
                reasons.Add(NameMappingMissing);
            }

            long sortTime = 0;
            // A NULL sort time quietly becomes 0. A value that cannot be read as an integer also
            // becomes 0 but adds an InvalidSortTime warning.
            if (!reader.IsDBNull(2) && !TryReadInt64(reader, 2, out sortTime))
            {
                result.AddWarning(InvalidSortTime, 1);
                sortTime = 0;
            }

            var canonicalIdentifier = username ?? $"raw:{rowId}";
            var failureReason = CombineReasons(reasons);
            result.AddDocument(
                new UnifiedSearchDocument
                {
                    Domain = UnifiedSearchDomain.WaContact,
                    CanonicalKey = $"official_account:{EscapeCanonicalValue(canonicalIdentifier)}",
                    SourceDatabaseRole = SourceDatabaseRoles.ContactSearch,
                    SourceDatabasePath = ContactSearchDatabaseRelativePath,
                    SourceTable = WaExternalContentTable,
                    SourceRowId = rowId,
                    Title = nickName.Length > 0 ? nickName : canonicalIdentifier,
                    Body = nickName,
                    Keywords = JoinDistinctWhiteSpace(nickName, canonicalIdentifier),
                    SortTime = sortTime,
                    ContactUsername = username,
                    TargetDatabasePath = ContactSearchDatabaseRelativePath,
                    TargetTable = WaExternalContentTable,
                    TargetLocalId = rowId,
                    IsResolved = failureReason is null,
                    FailureReason = failureReason
                },
                failureReason);
        }
    }

    /// <summary>
    /// Compares the ids collected from a content table with the ids in its pinyin docsize table and
    /// fills the given reconciliation. For example, source {1,2,3} against pinyin {2,3,4,5} gives 2
    /// matched, 1 missing and 2 orphan.
    /// </summary>
    private static void ReconcilePinyinRows(
        SqliteConnection connection,
        IReadOnlySet<long> sourceRowIds,
        string docsizeTable,
        string? sourceError,
        ContactSearchPinyinReconciliation reconciliation,
        ContactSearchImportResult result)
    {
        reconciliation.SourceRows = sourceRowIds.Count;
        var pinyinRowIds = ReadPinyinDocidPresence(
            connection,
            docsizeTable,
            out var pinyinError,
            checkSizeColumn: true);
        reconciliation.PinyinRows = pinyinRowIds.Count;
        reconciliation.MatchedRows = sourceRowIds.Count(pinyinRowIds.Contains);
        reconciliation.MissingRows = sourceRowIds.Count - reconciliation.MatchedRows;
        reconciliation.OrphanRows = pinyinRowIds.Count - reconciliation.MatchedRows;
        // Schema errors from either side are merged into one warning; if the source table failed
        // validation, its set is empty, so every pinyin row counts as an orphan.
        reconciliation.ErrorReason = CombineReasons([sourceError, pinyinError]);

        if (reconciliation.ErrorReason is not null)
        {
            result.AddWarning(reconciliation.ErrorReason, 1);
        }
        if (reconciliation.MissingRows > 0)
        {
            result.AddWarning(PinyinRowMissing, reconciliation.MissingRows);
        }
        if (reconciliation.OrphanRows > 0)
        {
            result.AddWarning(PinyinRowOrphan, reconciliation.OrphanRows);
        }
    }

    /// <summary>
    /// Counts primary contacts whose username appeared among the resolved raw contact rows and
    /// passes the rest, sorted ordinally for a stable order, as index gaps.
    /// </summary>
    private static void CountContactIndexedRows(
        IReadOnlyDictionary<string, ContactRecord> contacts,
        IReadOnlySet<string> rawContactIdentifiers,
        ContactSearchImportResult result)
    {
        result.MainContactIndexedRows = contacts.Keys.Count(rawContactIdentifiers.Contains);
        result.SetMainContactIndexGaps(
            contacts.Keys
                .Where(identifier => !rawContactIdentifiers.Contains(identifier))
                .OrderBy(static identifier => identifier, StringComparer.Ordinal));
    }

    /// <summary>
    /// Returns the integer values of the id column. Non-integer ids are skipped, and duplicate
    /// values collapse in the set. With checkSizeColumn set, a missing size column (named by
    /// UiStrings.kB()) is reported through error, but the ids are still read and returned.
    /// </summary>
    private static HashSet<long> ReadPinyinDocidPresence(
        SqliteConnection connection,
        string docsizeTable,
        out string? error,
        bool checkSizeColumn = false)
    {
        if (!ValidateTable(connection, docsizeTable, ["id"], out error))
        {
            // Without an id column, nothing can be read, so an empty set comes back with the
            // validation error.
            return [];
        }
        if (checkSizeColumn
            && !ValidateTable(connection, docsizeTable, ["id", UiStrings.kB()], out var sizeColumnError))
        {
            error = sizeColumnError;
        }

        var rowIds = new HashSet<long>();
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT id FROM {QuoteIdentifier(docsizeTable)}";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (TryReadInt64(reader, 0, out var rowId))
            {
                rowIds.Add(rowId);
            }
        }

        return rowIds;
    }

    /// <summary>
    /// Every call counts one reference, then either a resolved or a missing one, so
    /// NameReferenceRows always equals their sum. Chatroom rows call this twice per row.
    /// </summary>
    private static string? ResolveName(
        long id,
        IReadOnlyDictionary<long, string> nameMap,
        ContactSearchImportResult result)
    {
        result.NameReferenceRows++;
        if (nameMap.TryGetValue(id, out var name)
            && !string.IsNullOrWhiteSpace(name))
        {
            result.ResolvedNameReferences++;
            return name;
        }

        result.MissingNameReferences++;
        return null;
    }

    private static ContactRecord? ResolvePrimaryContact(
        string? identifier,
        IReadOnlyDictionary<string, ContactRecord> contacts)
    {
        return identifier is not null && contacts.TryGetValue(identifier, out var contact)
            ? contact
            : null;
    }

    /// <summary>
    /// Normalizes a raw-table value and, when it contained a control character, counts the row and
    /// adds one warning of count 1.
    /// </summary>
    private static string NormalizeAndRecord(
        string? value,
        ContactSearchImportResult result)
    {
        var normalized = NormalizeText(value, out var changed);
        if (changed)
        {
            result.ControlCharacterNormalizedRows++;
            result.AddWarning(ControlCharacterNormalized, 1);
        }

        return normalized;
    }

    /// <summary>
    /// Collapses each run of whitespace or control characters into one space and drops leading and
    /// trailing ones. For example, "  a\tb\n\nc " becomes "a b c" and sets the flag, since tab and
    /// newline are control characters. A value made only of a non-whitespace control character such
    /// as U+0001 returns empty with the flag set, while "\t\n" returns empty early with the flag
    /// false.
    /// </summary>
    internal static string NormalizeText(string? value, out bool controlCharacterEncountered)
    {
        controlCharacterEncountered = false;
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = new StringBuilder(value.Length);
        // Starting as true suppresses any separator before the first visible character.
        var previousWasSeparator = true;
        foreach (var character in value)
        {
            var isControl = char.IsControl(character);
            var isSeparator = isControl || char.IsWhiteSpace(character);
            controlCharacterEncountered |= isControl;
            if (isSeparator)
            {
                if (!previousWasSeparator)
                {
                    normalized.Append(' ');
                    previousWasSeparator = true;
                }
                continue;
            }

            normalized.Append(character);
            previousWasSeparator = false;
        }

        // At most one trailing space can exist, because runs were already collapsed.
        if (normalized.Length > 0 && normalized[^1] == ' ')
        {
            normalized.Length--;
        }

        return normalized.ToString();
    }

    /// <summary>
    /// Normalizes each value and keeps the first occurrence of each whole normalized value, in
    /// order. Deduplication is by whole value, not by word, and case-sensitive, so ("a b", "b", "A
    /// b") gives "a b b A b".
    /// </summary>
    private static string JoinDistinctWhiteSpace(params string?[] values)
    {
        var unique = new HashSet<string>(StringComparer.Ordinal);
        var tokens = new List<string>();
        foreach (var value in values)
        {
            var normalized = NormalizeText(value, out _);
            if (normalized.Length > 0 && unique.Add(normalized))
            {
                tokens.Add(normalized);
            }
        }

        return string.Join(' ', tokens);
    }

    private static string EscapeCanonicalValue(string value)
    {
        return value.Replace(UiStrings.dA(), UiStrings.JI(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Drops blank entries and duplicates, keeping first-seen order, and joins the rest with '|'.
    /// Returns null when nothing remains, which is what marks a document as resolved.
    /// </summary>
    private static string? CombineReasons(IEnumerable<string?> reasons)
    {
        var distinct = reasons
            .Where(static reason => !string.IsNullOrWhiteSpace(reason))
            .Select(static reason => reason!)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return distinct.Length == 0 ? null : string.Join('|', distinct);
    }

    private static SqliteConnection OpenReadOnlyConnection(string databasePath)
    {
        var connection = SqliteConnectionFactory.OpenConnection(databasePath, SqliteCacheMode.Default);
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Returns false with an error text when the table is absent, or when any required column is
    /// absent. Column names are matched case-insensitively, and only the first missing column is
    /// named.
    /// </summary>
    private static bool ValidateTable(
        SqliteConnection connection,
        string tableName,
        IEnumerable<string> requiredColumns,
        out string? error)
    {
        error = null;
        using var tableCommand = connection.CreateCommand();
        tableCommand.CommandText = UiStrings.kc();
        tableCommand.Parameters.AddWithValue(UiStrings.KG(), tableName);
        // A null scalar means the existence query found no row for this name.
        if (tableCommand.ExecuteScalar() is null)
        {
            error = $"{ContactSearchLocalizedStrings.MissingShadowTable}{tableName}";
            return false;
        }

        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var columnCommand = connection.CreateCommand();
        columnCommand.CommandText = $"PRAGMA table_info({QuoteIdentifier(tableName)})";
        using var reader = columnCommand.ExecuteReader();
        while (reader.Read())
        {
            columns.Add(ReadText(reader, 1));
        }

        var missing = requiredColumns.FirstOrDefault(column => !columns.Contains(column));
        if (missing is not null)
        {
            error = $"{ContactSearchLocalizedStrings.MissingRequiredShadowColumnPrefix}{UiStrings.kF()}{tableName}{UiStrings.DT()}{missing}";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns 0 for an absent table instead of throwing, so counts are recorded even before
    /// validation fails. Convert.ToInt32 throws if the count exceeds int range, which Parse turns
    /// into an unavailable result.
    /// </summary>
    private static int CountTable(SqliteConnection connection, string tableName)
    {
        using var tableCommand = connection.CreateCommand();
        tableCommand.CommandText = UiStrings.kc();
        tableCommand.Parameters.AddWithValue(UiStrings.KG(), tableName);
        if (tableCommand.ExecuteScalar() is null)
        {
            return 0;
        }

        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT COUNT(*) FROM {QuoteIdentifier(tableName)}";
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    private static string QuoteIdentifier(string identifier)
    {
        return $"{UiStrings.kG()}{identifier.Replace(UiStrings.kG(), UiStrings.kg(), StringComparison.Ordinal)}{UiStrings.kG()}";
    }

    /// <summary>
    /// NULL reads as empty, blobs are decoded as UTF-8, and other storage types such as integers or
    /// reals are formatted with the invariant culture.
    /// </summary>
    private static string ReadText(SqliteDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal))
        {
            return string.Empty;
        }

        var value = reader.GetValue(ordinal);
        return value switch
        {
            string text => text,
            byte[] bytes => Encoding.UTF8.GetString(bytes),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
        };
    }

    /// <summary>
    /// Accepts integer storage directly and parses text with invariant digits. Other values go
    /// through Convert.ToInt64, which rounds reals to the nearest integer with halves to even, so
    /// 2.5 gives 2 and 3.7 gives 4. NULL, unparsable text, blobs and out-of-range reals return
    /// false with value 0.
    /// </summary>
    private static bool TryReadInt64(SqliteDataReader reader, int ordinal, out long value)
    {
        value = 0;
        if (reader.IsDBNull(ordinal))
        {
            return false;
        }

        var raw = reader.GetValue(ordinal);
        try
        {
            switch (raw)
            {
                case long integer:
                    value = integer;
                    return true;
                case int integer:
                    value = integer;
                    return true;
                case string text:
                    return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
                default:
                    value = Convert.ToInt64(raw, CultureInfo.InvariantCulture);
                    return true;
            }
        }
        catch (Exception exception)
            when (exception is FormatException or InvalidCastException or OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Room and member ids from the auxiliary table, compared with the numeric references of the
    /// content row that has the same rowid.
    /// </summary>
    private readonly record struct ChatroomAuxRow(long RoomLocalId, long MemberLocalId);

    /// <summary>
    /// A primary contact row with all text fields already normalized.
    /// </summary>
    private sealed class ContactRecord
    {
        public long LocalId { get; init; }

        public string Username { get; init; } = string.Empty;

        public string Alias { get; init; } = string.Empty;

        public string NickName { get; init; } = string.Empty;

        public string Remark { get; init; } = string.Empty;

        public string Pinyin { get; init; } = string.Empty;

        public string PinyinAbbreviation { get; init; } = string.Empty;

        public string RemarkPinyin { get; init; } = string.Empty;

        public string RemarkPinyinAbbreviation { get; init; } = string.Empty;

        /// <summary>
        /// The first non-blank value in this order: remark, nickname, alias, pinyin abbreviation,
        /// full pinyin, then username.
        /// </summary>
        public string DisplayName => FirstPresent(
            Remark,
            NickName,
            Alias,
            PinyinAbbreviation,
            Pinyin,
            Username);

        /// <summary>
        /// All name and pinyin variants in one space-separated string, with whole-value duplicates
        /// removed, appended to document keywords.
        /// </summary>
        public string SearchKeywords => JoinDistinctWhiteSpace(
            Username,
            Alias,
            NickName,
            Remark,
            Pinyin,
            PinyinAbbreviation,
            RemarkPinyin,
            RemarkPinyinAbbreviation);

        private static string FirstPresent(params string?[] values)
        {
            return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
        }
    }
}

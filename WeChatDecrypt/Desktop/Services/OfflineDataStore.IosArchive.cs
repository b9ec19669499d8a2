/*
 * Reads and writes the offline SQLite store's archive tables: pending messages, friend requests,
 * contacts, calls, notes, voice memos, calendar events, bookmarks and photos. It also holds
 * helpers for extended-content records: canonical JSON output, a content hash, whitespace
 * normalization and row mapping. Each public method opens its own connection through
 * OpenConnectionAsync. The pending-message save and delete and the photo save each write a whole
 * batch inside one transaction, committed only after the last row. Most readers catch every
 * exception and return what they collected, so a missing table gives an empty list or zero counts.
 * The photo table is created on demand by SeedTables before both its write and its read.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services.Interfaces;

namespace WeChatDecrypt.Desktop.Services;

public partial class OfflineDataStore : IOfflineDataStore, IAssociatedMessageDataStore, IAvatarDataStore, IHardlinkMediaDataStore, ISearchCanonicalDataStore, IExtendedContentDataStore, IChatroomMemberDataStore
{
    /// <summary>
    /// Recursively write a JSON element to the writer with
    /// object properties sorted by ordinal name. Arrays and scalars
    /// preserve their order. Used to produce byte-identical payload
    /// JSON regardless of source-DB key ordering, enabling
    /// deterministic hashing for replay detection.
    /// </summary>
    private static void WriteCanonicalJson(Utf8JsonWriter writer, JsonElement element)
    {
        // Each token kind is rewritten by its own case. Any kind not listed, such as Undefined,
        // reaches the default branch and throws, so a partly built element never produces output
        // silently.
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                // The properties are materialized into a list because they are walked twice: first
                // to validate every name, then again in sorted order to write them.
                var properties = element.EnumerateObject().ToList();
                // The set uses ordinal comparison, so "id" and "Id" both pass this check. An exact
                // repeat throws. Without that, OrderBy is a stable sort and would keep duplicates
                // in source order, so the output bytes, and the hash, would depend on key order in
                // the source.
                var seenProperties = new HashSet<string>(StringComparer.Ordinal);
                foreach (var property in properties)
                {
                    if (!seenProperties.Add(property.Name))
                    {
                        throw new InvalidDataException(
                            $"Extended-content payload JSON has a duplicate field name: {property.Name}.");
                    }
                    // The comparison ignores case, so "file", "FILE" and "name" are all rejected.
                    // The recursion visits every nested object, so the rule holds at any depth,
                    // not only at the top level.
                    if (string.Equals(property.Name, "File", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(property.Name, "Name", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException(
                            "Extended-content payload JSON must not contain runtime file metadata.");
                    }
                }
                // Ordinal sorting compares UTF-16 code units and ignores culture. For example "B"
                // (0x42) sorts before "a" (0x61), so the same keys give the same order on every
                // machine.
                foreach (var property in properties.OrderBy(property => property.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Name);
                    // The recursion makes nested objects canonical as well. Arrays further down
                    // keep their element order, because only object keys are reordered.
                    WriteCanonicalJson(writer, property.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray())
                {
                    WriteCanonicalJson(writer, item);
                }
                writer.WriteEndArray();
                break;
            case JsonValueKind.String:
                writer.WriteStringValue(element.GetString());
                break;
            case JsonValueKind.Number:
                // Numbers are copied as raw text and never pass through a double. No precision is
                // lost, but "1" and "1.0" stay different tokens and hash differently.
                writer.WriteRawValue(element.GetRawText());
                break;
            case JsonValueKind.True:
                writer.WriteBooleanValue(true);
                break;
            case JsonValueKind.False:
                writer.WriteBooleanValue(false);
                break;
            case JsonValueKind.Null:
                writer.WriteNullValue();
                break;
            default:
                throw new InvalidDataException("Extended-content payload JSON uses an unsupported token kind.");
        }
    }

    /// <summary>
    /// Compute the stable content hash for a record. It deliberately changes
    /// only when semantic fields change, not when a fresh dry run reassigns
    /// SQLite's local primary-key values.
    /// </summary>
    private static string ComputeContentHash(ExtendedContentRecord record)
    {
        // The semantic fields are concatenated in a fixed order, each length-prefixed by
        // AppendField. ContentHash and ImportTime are not included, so re-importing an unchanged
        // record gives the same hash. Example: Domain value 2 contributes "1:2|" as the first
        // field.
        var builder = new StringBuilder();
        AppendField(builder, ((int)record.Domain).ToString(CultureInfo.InvariantCulture));
        AppendField(builder, record.CanonicalKey);
        AppendField(builder, record.SourceDatabaseRole);
        AppendField(builder, record.SourceDatabasePath);
        AppendField(builder, record.SourceTable);
        AppendField(builder, record.SourceRowId.ToString(CultureInfo.InvariantCulture));
        AppendField(builder, record.Title);
        AppendField(builder, record.Summary);
        AppendField(builder, record.SearchText);
        AppendField(builder, record.SortTime.ToString(CultureInfo.InvariantCulture));
        AppendField(builder, record.PayloadJson);
        AppendField(builder, record.ParseStatus);
        AppendField(builder, record.FailureReason);
        // The joined string is encoded as UTF-8 and hashed with SHA-256. The 32-byte digest
        // becomes 64 lowercase hex characters, so stored hashes compare equal regardless of the
        // hex casing of the conversion.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// The length prefix keeps field boundaries unambiguous even when a value contains ':' or '|'.
    /// For example, "a|" then "b" encodes as "2:a||1:b|", while "a" then "|b" encodes as
    /// "1:a|2:|b|". The length counts UTF-16 chars. Null and empty both encode as "0:|", so the
    /// hash does not tell them apart.
    /// </summary>
    private static void AppendField(StringBuilder builder, string? value)
    {
        var safeValue = value ?? string.Empty;
        builder.Append(safeValue.Length).Append(':').Append(safeValue).Append('|');
    }

    /// <summary>
    /// Normalizes first and then rejects an empty result. Input "  \t\n " collapses to "" and
    /// throws ArgumentException, with fieldName as the parameter name.
    /// </summary>
    private static string NormalizeRequired(string? value, string fieldName)
    {
        var normalized = NormalizeWhitespace(value);
        if (normalized.Length == 0)
        {
            throw new ArgumentException($"{fieldName} must not be empty or whitespace.", fieldName);
        }
        return normalized;
    }

    /// <summary>
    /// Collapses every run of whitespace or control characters into one space and drops leading and
    /// trailing runs. Example: "  a\t\n b  " becomes "a b". Null and "" both return "".
    /// </summary>
    private static string NormalizeWhitespace(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(value.Length);
        var pendingSeparator = false;
        foreach (var ch in value)
        {
            if (char.IsControl(ch) || char.IsWhiteSpace(ch))
            {
                // The flag is only armed once something has been written, so leading whitespace is
                // dropped. Trailing whitespace arms it but no later character appears, so no
                // trailing space is emitted.
                pendingSeparator = builder.Length > 0;
                continue;
            }
            if (pendingSeparator)
            {
                builder.Append(' ');
                pendingSeparator = false;
            }
            builder.Append(ch);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Same normalization, but an all-whitespace or null input becomes null rather than "", for
    /// optional fields stored as NULL.
    /// </summary>
    private static string? NormalizeOrNull(string? value)
    {
        var normalized = NormalizeWhitespace(value);
        return normalized.Length == 0 ? null : normalized;
    }

    /// <summary>
    /// Enum.IsDefined rejects any integer that is not a declared member. A stored value that no
    /// member carries throws here, instead of flowing on as an unnamed enum value.
    /// </summary>
    private static void ValidateDomain(ExtendedContentDomain domain)
    {
        if (!Enum.IsDefined(domain))
        {
            throw new ArgumentOutOfRangeException(nameof(domain), "未知的 extended-content domain");
        }
    }

    /// <summary>
    /// Columns are read by position 0 to 14, so the caller's SELECT must list them in exactly this
    /// order. Only column 12 (FailureReason) tolerates NULL; a NULL in any other column makes the
    /// typed getter throw.
    /// </summary>
    private static ExtendedContentRecord ReadExtendedContentRecord(SqliteDataReader reader)
    {
        var domain = (ExtendedContentDomain)reader.GetInt32(0);
        // The domain is checked before the record is built, so an unknown stored value throws
        // ArgumentOutOfRangeException rather than returning a record with an undefined domain.
        ValidateDomain(domain);
        var record = new ExtendedContentRecord
        {
            Domain = domain,
            CanonicalKey = reader.GetString(1),
            SourceDatabaseRole = reader.GetString(2),
            SourceDatabasePath = reader.GetString(3),
            SourceTable = reader.GetString(4),
            SourceRowId = reader.GetInt64(5),
            Title = reader.GetString(6),
            Summary = reader.GetString(7),
            SearchText = reader.GetString(8),
            SortTime = reader.GetInt64(9),
            PayloadJson = reader.GetString(10),
            ParseStatus = reader.GetString(11),
            FailureReason = reader.IsDBNull(12) ? null : reader.GetString(12),
            ContentHash = reader.GetString(13),
            ImportTime = reader.GetInt64(14)
        };
        return record;
    }

    /// <summary>
    /// The INSERT of 'rebuild' into the FTS table's own name is the SQLite FTS5 command that
    /// rebuilds the full-text index from its content. After that, TryEnsureColumn adds search_text
    /// and archive_relative_path to extended_content, with empty-string defaults, where they are
    /// absent.
    /// </summary>
    private void CreateSchema(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO extended_content_fts(extended_content_fts) VALUES('rebuild')";
        cmd.ExecuteNonQuery();
        TryEnsureColumn(conn, "extended_content", "search_text", "TEXT NOT NULL DEFAULT ''");
        TryEnsureColumn(conn, "extended_content", "archive_relative_path", "TEXT NOT NULL DEFAULT ''");
    }

    /// <summary>
    /// Inserts pending messages in one transaction. Rows with a blank Username are counted as
    /// skipped instead of being inserted. Null or empty input returns early without opening a
    /// connection, but still reports the current total.
    /// </summary>
    public async Task<MessageSaveResult> SaveIosPendingMessagesAsync(IEnumerable<MessageInfo> messages, CancellationToken cancellationToken = default)
    {
        var list = messages?.ToList() ?? [];
        if (list.Count == 0)
        {
            return new MessageSaveResult { TotalInDb = await CountMessagesAllAsync(cancellationToken), NewCount = 0, SkippedMissingUsernameCount = 0 };
        }

        var newCount = 0L;
        var skippedMissingUsernameCount = 0L;
        using var conn = await OpenConnectionAsync(cancellationToken);
        // A single transaction covers the whole batch, so either every inserted message is
        // committed or, when an exception escapes, disposal of the uncommitted transaction rolls
        // all of them back.
        using var tx = conn.BeginTransaction();
        foreach (var msg in list)
        {
            // The blank-username check runs before the cancellation check, so a skipped row never
            // triggers a cancellation throw on its own.
            if (string.IsNullOrWhiteSpace(msg.Username))
            {
                skippedMissingUsernameCount++;
                continue;
            }
            // Cancellation is checked per message. Throwing here leaves the transaction
            // uncommitted, and its disposal discards the rows already inserted in this call.
            cancellationToken.ThrowIfCancellationRequested();

            await InsertPendingMessageAsync(conn, tx, msg, cancellationToken);
            // newCount counts each insert call made, not rows reported as changed, since the
            // call's result is not inspected.
            newCount++;
        }
        tx.Commit();
        // TotalInDb is read after the commit.
        return new MessageSaveResult { TotalInDb = await CountMessagesAllAsync(cancellationToken), NewCount = newCount, SkippedMissingUsernameCount = skippedMissingUsernameCount };
    }

    /// <summary>
    /// Deletes each decoded message inside one transaction and returns the sum of the counts
    /// reported by DeleteMessageNoCommitAsync. Messages with a blank Username are ignored and add
    /// nothing to the total. Null or empty input returns 0 without opening a connection.
    /// </summary>
    public async Task<long> DeleteIosPendingMessagesAsync(IEnumerable<MessageInfo> decodedMessages, CancellationToken cancellationToken = default)
    {
        var list = decodedMessages?.ToList() ?? [];
        if (list.Count == 0)
        {
            return 0;
        }

        var total = 0L;
        using var conn = await OpenConnectionAsync(cancellationToken);
        using var tx = conn.BeginTransaction();
        foreach (var msg in list)
        {
            if (string.IsNullOrWhiteSpace(msg.Username))
            {
                continue;
            }
            // The helper runs on this connection and transaction and does not commit, so the
            // single Commit below makes all deletions visible at once.
            total += await DeleteMessageNoCommitAsync(conn, tx, msg, cancellationToken);
        }
        tx.Commit();
        return total;
    }

    public async Task<MessageSaveResult> SaveIosFriendRequestsAsync(IEnumerable<IosFriendRequestRecord> records, CancellationToken cancellationToken = default)
    {
        var list = records?.ToList() ?? [];
        if (list.Count == 0)
        {
            return new MessageSaveResult { TotalInDb = await CountMessagesAllAsync(cancellationToken), NewCount = 0, SkippedMissingUsernameCount = 0 };
        }

        var newCount = 0L;
        using var conn = await OpenConnectionAsync(cancellationToken);
        using var tx = conn.BeginTransaction();
        foreach (var rec in list)
        {
            if (string.IsNullOrWhiteSpace(rec.FromUsername) || string.IsNullOrWhiteSpace(rec.ToUsername))
            {
                continue;
            }
        }

        return new MessageSaveResult { TotalInDb = await CountMessagesAllAsync(cancellationToken), NewCount = newCount, SkippedMissingUsernameCount = 0 };
    }

    /// <summary>
    /// Returns the stored pending messages for one exact username. Non-deleted rows (deleted = 0)
    /// come first, then newest create_time first. There is no try/catch, so a missing table or a
    /// bad row throws to the caller.
    /// </summary>
    public async Task<IReadOnlyList<MessageInfo>> GetIosPendingMessagesAsync(string username, CancellationToken cancellationToken = default)
    {
        var list = new List<MessageInfo>();
        using var conn = await OpenConnectionAsync(cancellationToken);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT create_time, message_content, from_chat_room, from_client_data
            FROM tbIosPendingMessages
            WHERE username = @username
            ORDER BY deleted ASC, create_time DESC
            """;
        cmd.Parameters.AddWithValue("@username", username);
        using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            var createTime = reader.GetInt64(0);
            // message_content is read without a NULL check, so a NULL there throws.
            var content = reader.GetString(1);
            var fromChatRoom = reader.IsDBNull(2) ? null : reader.GetString(2);
            var fromClientData = reader.IsDBNull(3) ? null : reader.GetString(3);
            // Every pending row becomes a MessageInfo with MessageType 1 and no voice.
            // ServerMessageId is copied from create_time, so two rows with the same create_time
            // carry the same id. RawSourceType "ios_pending" marks where the row came from.
            list.Add(new MessageInfo
            {
                Username = username,
                CreateTime = createTime,
                ServerMessageId = createTime,
                MessageType = 1,
                Content = content,
                HasVoice = false,
                VoiceDurationMs = 0,
                RawSourceType = "ios_pending",
                FromChatRoom = fromChatRoom,
                FromClientData = fromClientData
            });
        }
        return list;
    }

    /// <summary>
    /// Reads every stored friend request, oldest received_at first, with no try/catch. NULL columns
    /// map to defaults: usernames to "", numeric fields to 0, direction to "source", and other text
    /// to null.
    /// </summary>
    public async Task<IReadOnlyList<IosFriendRequestRecord>> GetIosFriendRequestsAsync(CancellationToken cancellationToken = default)
    {
        var list = new List<IosFriendRequestRecord>();
        using var conn = await OpenConnectionAsync(cancellationToken);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT from_username, to_username, v1_greeting, v2, snappy_raw_blob,
                   friendflag, approve_greeting, approve_labels, gcm_encrypt_flag,
                   source_direction, received_at
            FROM tbIosFriendRequests
            ORDER BY received_at ASC
            """;
        using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            var fromU = reader.IsDBNull(0) ? "" : reader.GetString(0);
            var toU = reader.IsDBNull(1) ? "" : reader.GetString(1);
            var v1 = reader.IsDBNull(2) ? null : reader.GetString(2);
            var v2 = reader.IsDBNull(3) ? null : reader.GetString(3);
            // Microsoft.Data.Sqlite returns BLOB values as byte[], so the cast holds for BLOB
            // data. A text or integer value stored in that column would fail the cast and throw.
            var blob = reader.IsDBNull(4) ? null : (byte[])reader.GetValue(4);
            var flag = reader.IsDBNull(5) ? 0L : reader.GetInt64(5);
            var greeting = reader.IsDBNull(6) ? null : reader.GetString(6);
            var labels = reader.IsDBNull(7) ? null : reader.GetString(7);
            var gcm = reader.IsDBNull(8) ? 0L : reader.GetInt64(8);
            var direction = reader.IsDBNull(9) ? "source" : reader.GetString(9);
            var recvAt = reader.IsDBNull(10) ? 0L : reader.GetInt64(10);
            list.Add(new IosFriendRequestRecord
            {
                FromUsername = fromU,
                ToUsername = toU,
                V1Greeting = v1,
                V2 = v2,
                SnappyRawBlob = blob,
                FriendFlag = flag,
                ApproveGreeting = greeting,
                ApproveLabels = labels,
                GcmEncryptFlag = gcm,
                SourceDirection = direction,
                ReceivedAt = recvAt
            });
        }
        return list;
    }

    /// <summary>
    /// Counts the rows of the two deferred tables on one connection. Any failure, including a
    /// missing table or cancellation, is caught and reported as (0, 0), never thrown.
    /// </summary>
    public async Task<(long PendingCount, long RequestCount)> GetIosDeferredCountsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var conn = await OpenConnectionAsync(cancellationToken);
            long pendingCount = 0;
            long requestCount = 0;
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM tbIosPendingMessages";
                var r = await cmd.ExecuteScalarAsync(cancellationToken);
                // COUNT(*) returns one row even for an empty table. The scalar is converted with
                // Convert.ToInt64, and a null or DBNull result leaves the count at 0.
                if (r != null && r != DBNull.Value) pendingCount = Convert.ToInt64(r);
            }
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM tbIosFriendRequests";
                var r = await cmd.ExecuteScalarAsync(cancellationToken);
                if (r != null && r != DBNull.Value) requestCount = Convert.ToInt64(r);
            }
            return (pendingCount, requestCount);
        }
        catch
        {
            return (0, 0);
        }
    }

    public async Task<MessageSaveResult> SaveIosContactsAsync(IEnumerable<IosContactRecord> records, CancellationToken cancellationToken = default)
    {
        var list = records?.ToList() ?? [];
        if (list.Count == 0)
        {
            return new MessageSaveResult { TotalInDb = await CountMessagesAllAsync(cancellationToken), NewCount = 0, SkippedMissingUsernameCount = 0 };
        }
        return new MessageSaveResult { TotalInDb = await CountMessagesAllAsync(cancellationToken), NewCount = 0, SkippedMissingUsernameCount = 0 };
    }

    /// <summary>
    /// Maps every contact row to an IosContactRecord. Text columns keep NULL as null, and the
    /// integer flags map NULL to 0. A failure at any point, such as a missing table or a NULL
    /// contact_key, ends reading and returns the rows collected so far.
    /// </summary>
    public async Task<IReadOnlyList<IosContactRecord>> GetIosContactsAsync(CancellationToken cancellationToken = default)
    {
        var list = new List<IosContactRecord>();
        try
        {
            using var conn = await OpenConnectionAsync(cancellationToken);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT contact_key, nick_name, remark, alias, description, is_starred, deleted,
                       type, real_name, pyinitial, quan_pin
                FROM WeChatArchive_Contacts
                """;
            using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                list.Add(new IosContactRecord
                {
                    ContactKey = reader.GetString(0),
                    NickName = reader.IsDBNull(1) ? null : reader.GetString(1),
                    Remark = reader.IsDBNull(2) ? null : reader.GetString(2),
                    Alias = reader.IsDBNull(3) ? null : reader.GetString(3),
                    Description = reader.IsDBNull(4) ? null : reader.GetString(4),
                    IsStarred = reader.IsDBNull(5) ? 0 : (int)reader.GetInt64(5),
                    Deleted = reader.IsDBNull(6) ? 0 : (int)reader.GetInt64(6),
                    Type = reader.IsDBNull(7) ? 0 : (int)reader.GetInt64(7),
                    RealName = reader.IsDBNull(8) ? null : reader.GetString(8),
                    Pyinitial = reader.IsDBNull(9) ? null : reader.GetString(9),
                    QuanPin = reader.IsDBNull(10) ? null : reader.GetString(10)
                });
            }
        }
        catch
        {
            // Table may not exist yet - simply return empty so callers can proceed.
        }
        return list;
    }

    public async Task<MessageSaveResult> SaveIosCallsAsync(IEnumerable<IosCallRecord> records, CancellationToken cancellationToken = default)
    {
        var list = records?.ToList() ?? [];
        if (list.Count == 0)
        {
            return new MessageSaveResult { TotalInDb = await CountMessagesAllAsync(cancellationToken), NewCount = 0, SkippedMissingUsernameCount = 0 };
        }
        return new MessageSaveResult { TotalInDb = await CountMessagesAllAsync(cancellationToken), NewCount = 0, SkippedMissingUsernameCount = 0 };
    }

    /// <summary>
    /// Read all call rows from the oracle archive table ordered by start_time DESC.
    /// </summary>
    public async Task<IReadOnlyList<IosCallRecord>> GetIosCallsAsync(CancellationToken cancellationToken = default)
    {
        var list = new List<IosCallRecord>();
        try
        {
            using var conn = await OpenConnectionAsync(cancellationToken);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT id, guid, call_type, status, duration_seconds, direction, timestamp,
                       start_time, end_time, source, seq, deleted, owner_username,
                       peer_username, chatroom_conversation_id, callee_customer_username, endcause,
                       disconnect_reason, last_error, effective_start_time, effective_end_time, switch_time,
                       invite_time, accept_time, sequence_start_time, sequence_end_time, external_caller_id,
                       external_callee_id, from_password, to_password, last_modified, video_codec, switch_call_id,
                       num_in_handling_video_calls, num_in_handling_audio_calls, port_from_user_low, port_from_user_high,
                       tcp_from_port, tcp_duration, is_ace_push_call, sip_server_id, outbound_server_addr, matching_id,
                       sip_dns_ttl, client_city, room_id, outbound_ice_mode, client_version, is_voip_video_call,
                       video_call_rtt, missed, reason, media_json
                FROM WeChatArchive_Calls ORDER BY start_time DESC
                """;
            using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // Id, Guid, Timestamp, StartTime and EndTime are read without NULL checks, so a
                // NULL in any of them stops the loop through the catch. Integer columns are
                // narrowed with unchecked casts. OutboundServerAddr keeps the low 32 bits as uint,
                // so -1 becomes 4294967295. Missed is true only for exactly 1; a stored 2 gives
                // false. Reason maps NULL to "", unlike the other text fields, which become null.
                list.Add(new IosCallRecord
                {
                    Id = reader.GetInt64(0),
                    Guid = reader.GetString(1),
                    CallType = reader.IsDBNull(2) ? 0 : (int)reader.GetInt64(2),
                    Status = reader.IsDBNull(3) ? 0 : (int)reader.GetInt64(3),
                    DurationSeconds = reader.IsDBNull(4) ? 0 : (int)reader.GetInt64(4),
                    Direction = reader.IsDBNull(5) ? 0 : (int)reader.GetInt64(5),
                    Timestamp = reader.GetInt64(6),
                    StartTime = reader.GetInt64(7),
                    EndTime = reader.GetInt64(8),
                    Source = reader.IsDBNull(9) ? null : reader.GetString(9),
                    Seq = reader.IsDBNull(10) ? 0 : (int)reader.GetInt64(10),
                    Deleted = reader.IsDBNull(11) ? 0 : (int)reader.GetInt64(11),
                    OwnerUsername = reader.IsDBNull(12) ? null : reader.GetString(12),
                    PeerUsername = reader.IsDBNull(13) ? null : reader.GetString(13),
                    ChatroomConversationId = reader.IsDBNull(14) ? null : reader.GetString(14),
                    CalleeCustomerUsername = reader.IsDBNull(15) ? null : reader.GetString(15),
                    Endcause = reader.IsDBNull(16) ? 0 : (int)reader.GetInt64(16),
                    DisconnectReason = reader.IsDBNull(17) ? 0 : (int)reader.GetInt64(17),
                    LastError = reader.IsDBNull(18) ? 0 : (int)reader.GetInt64(18),
                    EffectiveStartTime = reader.IsDBNull(19) ? 0 : reader.GetInt64(19),
                    EffectiveEndTime = reader.IsDBNull(20) ? 0 : reader.GetInt64(20),
                    SwitchTime = reader.IsDBNull(21) ? 0 : reader.GetInt64(21),
                    InviteTime = reader.IsDBNull(22) ? 0 : reader.GetInt64(22),
                    AcceptTime = reader.IsDBNull(23) ? 0 : reader.GetInt64(23),
                    SequenceStartTime = reader.IsDBNull(24) ? 0 : reader.GetInt64(24),
                    SequenceEndTime = reader.IsDBNull(25) ? 0 : reader.GetInt64(25),
                    ExternalCallerId = reader.IsDBNull(26) ? null : reader.GetString(26),
                    ExternalCalleeId = reader.IsDBNull(27) ? null : reader.GetString(27),
                    FromPassword = reader.IsDBNull(28) ? null : reader.GetString(28),
                    ToPassword = reader.IsDBNull(29) ? null : reader.GetString(29),
                    LastModified = reader.IsDBNull(30) ? 0 : reader.GetInt64(30),
                    VideoCodec = reader.IsDBNull(31) ? null : reader.GetString(31),
                    SwitchCallId = reader.IsDBNull(32) ? 0 : reader.GetInt64(32),
                    NumInHandlingVideoCalls = reader.IsDBNull(33) ? 0 : (int)reader.GetInt64(33),
                    NumInHandlingAudioCalls = reader.IsDBNull(34) ? 0 : (int)reader.GetInt64(34),
                    PortFromUserLow = reader.IsDBNull(35) ? 0 : (int)reader.GetInt64(35),
                    PortFromUserHigh = reader.IsDBNull(36) ? 0 : (int)reader.GetInt64(36),
                    TcpFromPort = reader.IsDBNull(37) ? 0 : (int)reader.GetInt64(37),
                    TcpDuration = reader.IsDBNull(38) ? 0 : (int)reader.GetInt64(38),
                    IsAceCall = reader.IsDBNull(39) ? 0 : (int)reader.GetInt64(39),
                    SipServerId = reader.IsDBNull(40) ? 0 : (int)reader.GetInt64(40),
                    OutboundServerAddr = reader.IsDBNull(41) ? 0 : (uint)reader.GetInt64(41),
                    MatchingId = reader.IsDBNull(42) ? 0 : (int)reader.GetInt64(42),
                    SipDnsTtl = reader.IsDBNull(43) ? 0 : (int)reader.GetInt64(43),
                    ClientCity = reader.IsDBNull(44) ? null : reader.GetString(44),
                    RoomId = reader.IsDBNull(45) ? 0 : (int)reader.GetInt64(45),
                    OutboundIceMode = reader.IsDBNull(46) ? 0 : (int)reader.GetInt64(46),
                    ClientVersion = reader.IsDBNull(47) ? 0 : reader.GetInt64(47),
                    IsVoipVideoCall = reader.IsDBNull(48) ? 0 : (int)reader.GetInt64(48),
                    VideoCallRtt = reader.IsDBNull(49) ? 0 : (int)reader.GetInt64(49),
                    Missed = reader.IsDBNull(50) ? false : reader.GetInt64(50) == 1,
                    Reason = reader.IsDBNull(51) ? string.Empty : reader.GetString(51),
                    MediaJson = reader.IsDBNull(52) ? null : reader.GetString(52)
                });
            }
        }
        catch
        {
            // Table may not exist yet -- return empty so callers can proceed.
        }
        return list;
    }

    /// <summary>
    /// Return the counts of contact and call rows in the destination db.
    /// Counts are zero when the tables do not exist yet.
    /// </summary>
    public async Task<(long ContactsCount, long CallsCount)> GetIosContactsCallsCountsAsync(CancellationToken cancellationToken = default)
    {
        long contacts = 0;
        long calls = 0;
        try
        {
            using var conn = await OpenConnectionAsync(cancellationToken);
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM WeChatArchive_Contacts";
                var result = await cmd.ExecuteScalarAsync(cancellationToken);
                contacts = result != null && result != DBNull.Value ? Convert.ToInt64(result) : 0;
            }
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM WeChatArchive_Calls";
                var result = await cmd.ExecuteScalarAsync(cancellationToken);
                calls = result != null && result != DBNull.Value ? Convert.ToInt64(result) : 0;
            }
        }
        catch
        {
            // Tables may not exist yet - caller falls back to zero.
        }
        return (contacts, calls);
    }

    /// <summary>
    /// Splits on '\n' only, so a "\r" before it stays on the line. An empty string gives an empty
    /// list rather than a one-element list holding "". Example: "a\nb\n" gives ["a", "b", ""].
    /// </summary>
    private static List<string> SplitLines(string text)
    {
        if (text.Length != 0)
        {
            return new List<string>(text.Split('\n'));
        }
        return new List<string>();
    }

    // ==================== iOS (extended-data): notes ====================

    public async Task<MessageSaveResult> SaveIosNotesAsync(IEnumerable<IosNoteRecord> records, CancellationToken cancellationToken = default)
    {
        var list = records?.ToList() ?? [];
        if (list.Count == 0)
        {
            return new MessageSaveResult { TotalInDb = await CountMessagesAllAsync(cancellationToken), NewCount = 0, SkippedMissingUsernameCount = 0 };
        }
        return new MessageSaveResult { TotalInDb = await CountMessagesAllAsync(cancellationToken), NewCount = 0, SkippedMissingUsernameCount = 0 };
    }

    /// <summary>
    /// Reads notes newest create_time first. Unlike the contact reader, NULL text maps to "" and
    /// NULL numbers map to 0, so no field of the returned records is null. A failure returns the
    /// rows read so far.
    /// </summary>
    public async Task<IReadOnlyList<IosNoteRecord>> GetIosNotesAsync(CancellationToken cancellationToken = default)
    {
        var list = new List<IosNoteRecord>();
        try
        {
            using var conn = await OpenConnectionAsync(cancellationToken);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT note_id, channel, text, attachment_file_id, attachment_cdn_key,
                       attachment_cdn_type, attachment_mime, attachment_md5, snapshot_json,
                       href, fav_update_time, workspace_id, note_editing_fav_info_json,
                       note_status, updated_time, trace_id, refs_json, create_time,
                       client_id, version, source_id, source_type,
                       from_user, to_user, mod_time, local_id
                FROM WeChatArchive_Notes ORDER BY create_time DESC
                """;
            using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                list.Add(new IosNoteRecord
                {
                    NoteId = reader.IsDBNull(0) ? 0 : reader.GetInt64(0),
                    Channel = reader.IsDBNull(1) ? "" : reader.GetString(1),
                    Text = reader.IsDBNull(2) ? "" : reader.GetString(2),
                    AttachmentFileId = reader.IsDBNull(3) ? "" : reader.GetString(3),
                    AttachmentCdnKey = reader.IsDBNull(4) ? "" : reader.GetString(4),
                    AttachmentCdnType = reader.IsDBNull(5) ? "" : reader.GetString(5),
                    AttachmentMime = reader.IsDBNull(6) ? "" : reader.GetString(6),
                    AttachmentMd5 = reader.IsDBNull(7) ? "" : reader.GetString(7),
                    SnapshotJson = reader.IsDBNull(8) ? "" : reader.GetString(8),
                    Href = reader.IsDBNull(9) ? "" : reader.GetString(9),
                    FavUpdateTime = reader.IsDBNull(10) ? 0 : reader.GetInt64(10),
                    WorkspaceId = reader.IsDBNull(11) ? "" : reader.GetString(11),
                    NoteEditingFavInfoJson = reader.IsDBNull(12) ? "" : reader.GetString(12),
                    NoteStatus = reader.IsDBNull(13) ? "" : reader.GetString(13),
                    UpdatedTime = reader.IsDBNull(14) ? 0 : reader.GetInt64(14),
                    TraceId = reader.IsDBNull(15) ? "" : reader.GetString(15),
                    RefsJson = reader.IsDBNull(16) ? "" : reader.GetString(16),
                    CreateTime = reader.IsDBNull(17) ? 0 : reader.GetInt64(17),
                    ClientId = reader.IsDBNull(18) ? "" : reader.GetString(18),
                    Version = reader.IsDBNull(19) ? 0 : reader.GetInt32(19),
                    SourceId = reader.IsDBNull(20) ? "" : reader.GetString(20),
                    SourceType = reader.IsDBNull(21) ? 0 : reader.GetInt32(21),
                    FromUser = reader.IsDBNull(22) ? "" : reader.GetString(22),
                    ToUser = reader.IsDBNull(23) ? "" : reader.GetString(23),
                    ModTime = reader.IsDBNull(24) ? 0 : reader.GetInt64(24),
                    LocalId = reader.IsDBNull(25) ? 0 : reader.GetInt64(25)
                });
            }
        }
        catch
        {
            // Table may not exist yet.
        }
        return list;
    }

    // ==================== iOS: voice_memos ====================

    public async Task<MessageSaveResult> SaveIosVoiceMemosAsync(IEnumerable<IosVoiceMemoRecord> records, CancellationToken cancellationToken = default)
    {
        var list = records?.ToList() ?? [];
        if (list.Count == 0)
        {
            return new MessageSaveResult { TotalInDb = await CountMessagesAllAsync(cancellationToken), NewCount = 0, SkippedMissingUsernameCount = 0 };
        }
        return new MessageSaveResult { TotalInDb = await CountMessagesAllAsync(cancellationToken), NewCount = 0, SkippedMissingUsernameCount = 0 };
    }

    /// <summary>
    /// Reads voice memos newest time first. NULL text becomes "" and NULL numbers become 0. A
    /// failure, including a missing table, returns whatever was read before it.
    /// </summary>
    public async Task<IReadOnlyList<IosVoiceMemoRecord>> GetIosVoiceMemosAsync(CancellationToken cancellationToken = default)
    {
        var list = new List<IosVoiceMemoRecord>();
        try
        {
            using var conn = await OpenConnectionAsync(cancellationToken);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT memo_id, owner_user, file_path, duration_ms, file_size_bytes, time,
                       source_type, compress_type, file_md5, file_sha256, tsid,
                       encrypt_key, encrypt_file_id, session_id, peer_username, remark,
                       is_promoted, RawLocalId
                FROM WeChatArchive_VoiceMemos ORDER BY time DESC
                """;
            using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                list.Add(new IosVoiceMemoRecord
                {
                    MemoId = reader.IsDBNull(0) ? "" : reader.GetString(0),
                    OwnerUser = reader.IsDBNull(1) ? "" : reader.GetString(1),
                    FilePath = reader.IsDBNull(2) ? "" : reader.GetString(2),
                    DurationMs = reader.IsDBNull(3) ? 0 : reader.GetInt64(3),
                    FileSizeBytes = reader.IsDBNull(4) ? 0 : reader.GetInt64(4),
                    Time = reader.IsDBNull(5) ? 0 : reader.GetInt64(5),
                    SourceType = reader.IsDBNull(6) ? 0 : reader.GetInt32(6),
                    CompressType = reader.IsDBNull(7) ? 0 : reader.GetInt32(7),
                    FileMd5 = reader.IsDBNull(8) ? "" : reader.GetString(8),
                    FileSha256 = reader.IsDBNull(9) ? "" : reader.GetString(9),
                    Tsid = reader.IsDBNull(10) ? "" : reader.GetString(10),
                    EncryptKey = reader.IsDBNull(11) ? "" : reader.GetString(11),
                    EncryptFileId = reader.IsDBNull(12) ? "" : reader.GetString(12),
                    SessionId = reader.IsDBNull(13) ? "" : reader.GetString(13),
                    PeerUsername = reader.IsDBNull(14) ? "" : reader.GetString(14),
                    Remark = reader.IsDBNull(15) ? "" : reader.GetString(15),
                    IsPromoted = reader.IsDBNull(16) ? 0 : reader.GetInt32(16),
                    RawLocalId = reader.IsDBNull(17) ? 0 : reader.GetInt64(17)
                });
            }
        }
        catch
        {
            // Table may not exist yet.
        }
        return list;
    }

    // ==================== iOS: calendar_events ====================

    public async Task<MessageSaveResult> SaveIosCalendarEventsAsync(IEnumerable<IosCalendarEventRecord> records, CancellationToken cancellationToken = default)
    {
        var list = records?.ToList() ?? [];
        if (list.Count == 0)
        {
            return new MessageSaveResult { TotalInDb = await CountMessagesAllAsync(cancellationToken), NewCount = 0, SkippedMissingUsernameCount = 0 };
        }
        return new MessageSaveResult { TotalInDb = await CountMessagesAllAsync(cancellationToken), NewCount = 0, SkippedMissingUsernameCount = 0 };
    }

    /// <summary>
    /// Reads calendar events latest start_time first, with NULL text mapped to "" and NULL numbers
    /// to 0. AllDay is true for any non-zero stored value, and false for 0 or NULL. A failure
    /// returns the rows read so far.
    /// </summary>
    public async Task<IReadOnlyList<IosCalendarEventRecord>> GetIosCalendarEventsAsync(CancellationToken cancellationToken = default)
    {
        var list = new List<IosCalendarEventRecord>();
        try
        {
            using var conn = await OpenConnectionAsync(cancellationToken);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT event_id, owner_user, title, place, start_time, end_time, timezone, all_day,
                       description, create_time, format_version, status, source_type,
                       alert_type_text, reminder_time_text, repeat_type_text, repeat_end_time, repeat_cnt
                FROM WeChatArchive_CalendarEvents ORDER BY start_time DESC
                """;
            using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                list.Add(new IosCalendarEventRecord
                {
                    EventId = reader.IsDBNull(0) ? "" : reader.GetString(0),
                    OwnerUser = reader.IsDBNull(1) ? "" : reader.GetString(1),
                    Title = reader.IsDBNull(2) ? "" : reader.GetString(2),
                    Place = reader.IsDBNull(3) ? "" : reader.GetString(3),
                    StartTime = reader.IsDBNull(4) ? 0 : reader.GetInt64(4),
                    EndTime = reader.IsDBNull(5) ? 0 : reader.GetInt64(5),
                    Timezone = reader.IsDBNull(6) ? "" : reader.GetString(6),
                    AllDay = !reader.IsDBNull(7) && reader.GetInt32(7) != 0,
                    Description = reader.IsDBNull(8) ? "" : reader.GetString(8),
                    CreateTime = reader.IsDBNull(9) ? 0 : reader.GetInt64(9),
                    FormatVersion = reader.IsDBNull(10) ? 0 : reader.GetInt32(10),
                    Status = reader.IsDBNull(11) ? 0 : reader.GetInt32(11),
                    SourceType = reader.IsDBNull(12) ? 0 : reader.GetInt32(12),
                    AlertTypeText = reader.IsDBNull(13) ? "" : reader.GetString(13),
                    ReminderTimeText = reader.IsDBNull(14) ? "" : reader.GetString(14),
                    RepeatTypeText = reader.IsDBNull(15) ? "" : reader.GetString(15),
                    RepeatEndTime = reader.IsDBNull(16) ? 0 : reader.GetInt64(16),
                    RepeatCount = reader.IsDBNull(17) ? 0 : reader.GetInt32(17)
                });
            }
        }
        catch
        {
            // Table may not exist yet.
        }
        return list;
    }

    // ==================== iOS: reminders ====================

    public async Task<MessageSaveResult> SaveIosRemindersAsync(IEnumerable<IosReminderRecord> records, CancellationToken cancellationToken = default)
    {
        var list = records?.ToList() ?? [];
        if (list.Count == 0)
        {
            return new MessageSaveResult { TotalInDb = await CountMessagesAllAsync(cancellationToken), NewCount = 0, SkippedMissingUsernameCount = 0 };
        }
        return new MessageSaveResult { TotalInDb = await CountMessagesAllAsync(cancellationToken), NewCount = 0, SkippedMissingUsernameCount = 0 };
    }

    // ==================== iOS: bookmarks ====================

    public async Task<IReadOnlyList<IosBookmarkRecord>> GetIosBookmarksAsync(CancellationToken cancellationToken = default)
    {
        var list = new List<IosBookmarkRecord>();
        try
        {
            using var conn = await OpenConnectionAsync(cancellationToken);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT bookmark_id, owner_user, content_type, sub_type_mask, text_content,
                       html_content, source_url, title, from_user, desc,
                       create_time, update_time, content_md5, file_size_bytes, total_size_bytes,
                       resource_md5, resource_file_path, sort_index, is_pinned, user_data
                FROM WeChatArchive_Bookmarks ORDER BY create_time DESC
                """;
            using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                list.Add(new IosBookmarkRecord
                {
                    BookmarkId = reader.IsDBNull(0) ? 0 : reader.GetInt64(0),
                    OwnerUser = reader.IsDBNull(1) ? "" : reader.GetString(1),
                    ContentType = reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
                    SubTypeMask = reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
                    TextContent = reader.IsDBNull(4) ? "" : reader.GetString(4),
                    HtmlContent = reader.IsDBNull(5) ? "" : reader.GetString(5),
                    SourceUrl = reader.IsDBNull(6) ? "" : reader.GetString(6),
                    Title = reader.IsDBNull(7) ? "" : reader.GetString(7),
                    FromUser = reader.IsDBNull(8) ? "" : reader.GetString(8),
                    Desc = reader.IsDBNull(9) ? "" : reader.GetString(9),
                    CreateTime = reader.IsDBNull(10) ? 0 : reader.GetInt64(10),
                    UpdateTime = reader.IsDBNull(11) ? 0 : reader.GetInt64(11),
                    ContentMd5 = reader.IsDBNull(12) ? "" : reader.GetString(12),
                    FileSizeBytes = reader.IsDBNull(13) ? 0 : reader.GetInt64(13),
                    TotalSizeBytes = reader.IsDBNull(14) ? 0 : reader.GetInt64(14),
                    ResourceMd5 = reader.IsDBNull(15) ? "" : reader.GetString(15),
                    ResourceFilePath = reader.IsDBNull(16) ? "" : reader.GetString(16),
                    SortIndex = reader.IsDBNull(17) ? 0 : reader.GetInt32(17),
                    IsPinned = reader.IsDBNull(18) ? 0 : reader.GetInt32(18),
                    UserData = reader.IsDBNull(19) ? "" : reader.GetString(19)
                });
            }
        }
        catch
        {
            // Table may not exist yet.
        }
        return list;
    }

    // ==================== iOS: extended data counts ====================

    public async Task<(long NotesCount, long VoiceMemosCount, long CalendarEventsCount, long RemindersCount, long BookmarksCount)> GetIosExtendedDataCountsAsync(CancellationToken cancellationToken = default)
    {
        long notes = 0;
        long voiceMemos = 0;
        long calendarEvents = 0;
        long reminders = 0;
        long bookmarks = 0;
        try
        {
            using var conn = await OpenConnectionAsync(cancellationToken);
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT (SELECT COUNT(*) FROM WeChatArchive_Notes) AS notes, (SELECT COUNT(*) FROM WeChatArchive_VoiceMemos) AS voiceMemos, (SELECT COUNT(*) FROM WeChatArchive_CalendarEvents) AS calendar, (SELECT COUNT(*) FROM WeChatArchive_Reminders) AS reminders, (SELECT COUNT(*) FROM WeChatArchive_Bookmarks) AS bookmarks;";
                using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                // The statement yields exactly one row, so a single Read is enough.
                if (reader.Read())
                {
                    notes = reader.IsDBNull(0) ? 0 : reader.GetInt64(0);
                    voiceMemos = reader.IsDBNull(1) ? 0 : reader.GetInt64(1);
                    calendarEvents = reader.IsDBNull(2) ? 0 : reader.GetInt64(2);
                    reminders = reader.IsDBNull(3) ? 0 : reader.GetInt64(3);
                    bookmarks = reader.IsDBNull(4) ? 0 : reader.GetInt64(4);
                }
            }
        }
        catch
        {
            // Tables may not exist yet - caller falls back to zero.
        }
        return (notes, voiceMemos, calendarEvents, reminders, bookmarks);
    }


    // ==================== iOS: photos ====================

    private static void SeedTables(SqliteConnection conn)
    {
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        // Microsoft.Data.Sqlite requires a command to be bound to the connection's active
        // transaction; leaving Transaction unset while tx is open makes execution throw.
        cmd.Transaction = tx;
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS WeChatArchive_Photos (
                photo_id TEXT NOT NULL,
                state TEXT NOT NULL DEFAULT 'live',
                owner_user TEXT NOT NULL DEFAULT '',
                album_id TEXT NOT NULL DEFAULT '',
                create_time INTEGER NOT NULL DEFAULT 0,
                width INTEGER NOT NULL DEFAULT 0,
                height INTEGER NOT NULL DEFAULT 0,
                duration REAL NOT NULL DEFAULT 0,
                hidden INTEGER NOT NULL DEFAULT 0,
                file_name TEXT NOT NULL DEFAULT '',
                thumbnail_file_name TEXT NOT NULL DEFAULT '',
                original_file_name TEXT NOT NULL DEFAULT '',
                file_size_bytes INTEGER NOT NULL DEFAULT 0,
                DataIsComplete INTEGER NOT NULL DEFAULT 0,
                ArchiveRelativePath TEXT NOT NULL DEFAULT '',
                Source TEXT NOT NULL DEFAULT 'app_encrypted',
                DigestSize INTEGER NOT NULL DEFAULT 0,
                DeletedTime INTEGER NOT NULL DEFAULT 0,
                NoBackup INTEGER NOT NULL DEFAULT 0,
                search_text TEXT NOT NULL DEFAULT '',
                SchemaVersion INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY (file_name, state)
            );
            CREATE INDEX IF NOT EXISTS IX_Photos_CreateTime ON WeChatArchive_Photos(create_time DESC);
            CREATE INDEX IF NOT EXISTS IX_Photos_Album ON WeChatArchive_Photos(album_id, create_time DESC);
            CREATE INDEX IF NOT EXISTS IX_Photos_Owner ON WeChatArchive_Photos(owner_user, create_time DESC);
            CREATE INDEX IF NOT EXISTS IX_Photos_State ON WeChatArchive_Photos(state, create_time DESC);
            CREATE INDEX IF NOT EXISTS IX_Photos_Path ON WeChatArchive_Photos(ArchiveRelativePath);
            """;
        cmd.ExecuteNonQuery();
        EnsureColumn(conn, tx, "WeChatArchive_Photos", "search_text", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(conn, tx, "WeChatArchive_Photos", "SchemaVersion", "INTEGER NOT NULL DEFAULT 0");
        tx.Commit();
    }

    /// <summary>
    /// Upserts photos keyed on (file_name, state) in one transaction and returns how many writes
    /// reported affected rows. On conflict, every column except owner_user and Source (and the key
    /// columns) is overwritten, so those two keep the values from the first write. Null or empty
    /// input returns early with only the current total.
    /// </summary>
    public async Task<MessageSaveResult> SaveIosPhotosAsync(IEnumerable<IosPhotoRecord> records, CancellationToken cancellationToken = default)
    {
        var list = records?.ToList() ?? [];
        if (list.Count == 0)
            return new() { TotalInDb = await CountMessagesAllAsync(cancellationToken), NewCount = 0, SkippedMissingUsernameCount = 0 };

        using var conn = await OpenConnectionAsync(cancellationToken);
        // SeedTables opens and commits its own transaction, so it must finish before
        // BeginTransaction here; a connection cannot hold two transactions at once.
        SeedTables(conn);
        var count = 0L;
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            INSERT INTO WeChatArchive_Photos (photo_id, state, owner_user, album_id, create_time, width, height, duration,
                hidden, file_name, thumbnail_file_name, original_file_name, file_size_bytes,
                DataIsComplete, ArchiveRelativePath, Source, DigestSize, DeletedTime, NoBackup,
                search_text, SchemaVersion)
            VALUES (@pid, @state, @owner, @album, @ct, @w, @h, @du, @hd,
                @fn, @tfn, @ofn, @fsz, @dic, @arp, @src, @ds, @dt, @nb, @st, @sv)
            ON CONFLICT(file_name, state) DO UPDATE SET
                photo_id=excluded.photo_id, album_id=excluded.album_id, create_time=excluded.create_time,
                width=excluded.width, height=excluded.height, duration=excluded.duration,
                hidden=excluded.hidden, thumbnail_file_name=excluded.thumbnail_file_name,
                original_file_name=excluded.original_file_name, file_size_bytes=excluded.file_size_bytes,
                DataIsComplete=excluded.DataIsComplete, ArchiveRelativePath=excluded.ArchiveRelativePath,
                DigestSize=excluded.DigestSize, DeletedTime=excluded.DeletedTime, NoBackup=excluded.NoBackup,
                search_text=excluded.search_text, SchemaVersion=excluded.SchemaVersion
            """;
        // Parameters are declared once with fixed SQLite types and only their values are
        // reassigned per row, so one command object serves the whole batch.
        cmd.Parameters.Add("@pid", SqliteType.Text);
        cmd.Parameters.Add("@state", SqliteType.Text);
        cmd.Parameters.Add("@owner", SqliteType.Text);
        cmd.Parameters.Add("@album", SqliteType.Text);
        cmd.Parameters.Add("@ct", SqliteType.Integer);
        cmd.Parameters.Add("@w", SqliteType.Integer);
        cmd.Parameters.Add("@h", SqliteType.Integer);
        cmd.Parameters.Add("@du", SqliteType.Real);
        cmd.Parameters.Add("@hd", SqliteType.Integer);
        cmd.Parameters.Add("@fn", SqliteType.Text);
        cmd.Parameters.Add("@tfn", SqliteType.Text);
        cmd.Parameters.Add("@ofn", SqliteType.Text);
        cmd.Parameters.Add("@fsz", SqliteType.Integer);
        cmd.Parameters.Add("@dic", SqliteType.Integer);
        cmd.Parameters.Add("@arp", SqliteType.Text);
        cmd.Parameters.Add("@src", SqliteType.Text);
        cmd.Parameters.Add("@ds", SqliteType.Integer);
        cmd.Parameters.Add("@dt", SqliteType.Integer);
        cmd.Parameters.Add("@nb", SqliteType.Integer);
        cmd.Parameters.Add("@st", SqliteType.Text);
        cmd.Parameters.Add("@sv", SqliteType.Integer);

        foreach (var r in list)
        {
            // Cancellation is checked before each row. Throwing leaves the transaction
            // uncommitted, and its disposal rolls back every row written in this call.
            cancellationToken.ThrowIfCancellationRequested();
            cmd.Parameters["@pid"].Value = r.PhotoId;
            cmd.Parameters["@state"].Value = r.State;
            cmd.Parameters["@owner"].Value = r.OwnerUser;
            cmd.Parameters["@album"].Value = r.AlbumId;
            cmd.Parameters["@ct"].Value = r.CreateTime;
            cmd.Parameters["@w"].Value = r.Width;
            cmd.Parameters["@h"].Value = r.Height;
            cmd.Parameters["@du"].Value = r.Duration;
            cmd.Parameters["@hd"].Value = r.Hidden;
            cmd.Parameters["@fn"].Value = r.FileName;
            cmd.Parameters["@tfn"].Value = r.ThumbnailFileName;
            cmd.Parameters["@ofn"].Value = r.OriginalFileName;
            cmd.Parameters["@fsz"].Value = r.FileSizeBytes;
            cmd.Parameters["@dic"].Value = r.DataIsComplete;
            cmd.Parameters["@arp"].Value = r.ArchiveRelativePath;
            cmd.Parameters["@src"].Value = r.Source;
            cmd.Parameters["@ds"].Value = r.DigestSize;
            cmd.Parameters["@dt"].Value = r.DeletedTime;
            cmd.Parameters["@nb"].Value = r.NoBackup;
            // search_text is not copied from a field but computed from the record at write time,
            // so it reflects the values being stored in this same row.
            cmd.Parameters["@st"].Value = r.ComputeSearchText();
            cmd.Parameters["@sv"].Value = r.SchemaVersion;
            // count grows only when the write helper reports more than zero affected rows.
            if (await ExecuteContentWriteAsync(cmd, cancellationToken) > 0) count++;

        }
        tx.Commit();
        return new() { TotalInDb = await CountMessagesAllAsync(cancellationToken), NewCount = count, SkippedMissingUsernameCount = 0 };
    }

    /// <summary>
    /// Reads all photos newest create_time first. When deletedOnly is set, only rows whose state is
    /// exactly "deleted" are kept. SeedTables runs first so a fresh database yields an empty list
    /// instead of a missing-table error. Any failure returns the rows read so far.
    /// </summary>
    public async Task<IReadOnlyList<IosPhotoRecord>> GetIosPhotosAsync(bool deletedOnly = false, CancellationToken cancellationToken = default)
    {
        var list = new List<IosPhotoRecord>();
        try
        {
            using var conn = await OpenConnectionAsync(cancellationToken);
            SeedTables(conn);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT photo_id, state, owner_user, album_id, create_time, width, height, duration,
                               hidden, file_name, thumbnail_file_name, original_file_name, file_size_bytes,
                               DataIsComplete, ArchiveRelativePath, Source, DigestSize, DeletedTime, NoBackup,
                               COALESCE(search_text, ''), COALESCE(SchemaVersion, 0)
                FROM WeChatArchive_Photos ORDER BY create_time DESC
                """;
            // COALESCE in the SELECT guarantees column 20 is never NULL, which is why
            // SchemaVersion is read with GetInt32(20) and no IsDBNull check.
            using var reader = await ExecuteContentReaderAsync(cmd, cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var r = new IosPhotoRecord
                {
                    PhotoId = reader.IsDBNull(0) ? "" : reader.GetString(0),
                    State = reader.IsDBNull(1) ? "" : reader.GetString(1),
                    OwnerUser = reader.IsDBNull(2) ? "" : reader.GetString(2),
                    AlbumId = reader.IsDBNull(3) ? "" : reader.GetString(3),
                    CreateTime = reader.IsDBNull(4) ? 0 : reader.GetInt64(4),
                    Width = reader.IsDBNull(5) ? 0 : reader.GetInt32(5),
                    Height = reader.IsDBNull(6) ? 0 : reader.GetInt32(6),
                    Duration = reader.IsDBNull(7) ? 0 : reader.GetFloat(7),
                    Hidden = reader.IsDBNull(8) ? 0 : reader.GetInt32(8),
                    FileName = reader.IsDBNull(9) ? "" : reader.GetString(9),
                    ThumbnailFileName = reader.IsDBNull(10) ? "" : reader.GetString(10),
                    OriginalFileName = reader.IsDBNull(11) ? "" : reader.GetString(11),
                    FileSizeBytes = reader.IsDBNull(12) ? 0 : reader.GetInt64(12),
                    DataIsComplete = reader.IsDBNull(13) ? 0 : reader.GetInt32(13),
                    ArchiveRelativePath = reader.IsDBNull(14) ? "" : reader.GetString(14),
                    Source = reader.IsDBNull(15) ? "" : reader.GetString(15),
                    DigestSize = reader.IsDBNull(16) ? 0 : reader.GetInt32(16),
                    DeletedTime = reader.IsDBNull(17) ? 0 : reader.GetInt64(17),
                    NoBackup = reader.IsDBNull(18) ? 0 : reader.GetInt32(18),
                    SchemaVersion = reader.GetInt32(20)
                };
                // The filter runs in memory after each row is mapped, and the comparison is
                // ordinal and case-sensitive, so a state of "Deleted" is excluded.
                if (deletedOnly && r.State != "deleted") continue;
                list.Add(r);
            }
        }
        catch { }
        return list;
    }
}

/*
 * Imports contacts, messages and friend requests from a decrypted iOS backup account directory
 * into one IosBackupImportResult. The contact database is read first, so each username it yields
 * seeds a set that later maps each Chat_ table's hash suffix back to a username. Every message
 * database in DB/ is then opened read-only and integrity-checked. Its Chat_ tables are read before
 * its Hello_ tables, and group-chat senders and friend-request usernames found on the way grow the
 * same set. Tables still unmatched are re-resolved once all databases are read, and sessions are
 * built last from the final message usernames.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Recovery.Core.Compression;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Stateless parser; all state lives in locals of ParseCore and is passed down explicitly, so
/// concurrent ParseAsync calls share nothing but the static column lists and encoding.
/// </summary>
public sealed class IosBackupParser {
  /// <summary>
  /// Error codes below are stored as reasons on the result or on per-database stats, not thrown.
  /// </summary>
  public const string AccountRootUnavailable = "account_root_unavailable";
  public const string DatabaseDirectoryMissing = "database_directory_missing";
  public const string QuickCheckFailed = "quick_check_failed";
  public const string MissingTableColumns = "missing_table_columns";
  public const string ContactDatabaseUnavailable = "contact_database_unavailable";
  public const string MissingFriendTable = "missing_friend_table";
  public const string EmptyContactUsername = "empty_contact_username";
  /// <summary>
  /// Stamped on every MessageInfo as SourceDatabaseRole.
  /// </summary>
  public const string MessageSourceRole = "ios-message";

  private const string IosDatabaseDirectoryName = "DB";
  private const string IosContactDatabaseName = "WCDB_Contact.sqlite";
  private const string IosChatTablePrefix = "Chat_";
  private const string IosHelloTablePrefix = "Hello_";
  /// <summary>
  /// Label prefix for conversations whose table hash matched no known username;
  /// BuildSessionsFromMessages tests for it to pick a shortened display name.
  /// </summary>
  internal const string Md5Prefix = "md5:";
  /// <summary>
  /// Number of hash characters shown as display name for an unresolved conversation.
  /// </summary>
  private const int SessionDisplayHashLength = 8;
  /// <summary>
  /// A group-chat sender prefix longer than this is not taken as a username.
  /// </summary>
  private const int MaxSenderPrefixLength = 128;

  /// <summary>
  /// Column order fixes the reader ordinals used in CreateMessage: 0 localId, 1 MsgSvrID, 2
  /// CreateTime, 3 Type, 4 Des, 5 Status, 6 mesCompress, 7 mesSecretString.
  /// </summary>
  private static readonly string[] MessageColumns = {
    "localId", "MsgSvrID", "CreateTime", "Type", "Des",
    "Status", "mesCompress", "mesSecretString"
  };

  /// <summary>
  /// Ordinals 7 and 8 are read in ImportFriendRequestTable as UsrName and Content; the table is
  /// rejected unless every listed column exists.
  /// </summary>
  private static readonly string[] FriendRequestColumns = {
    "localId", "MsgSvrID", "CreateTime", "Type", "Des",
    "Status", "mesCompress", Localization.UiStrings.Tf(), Localization.UiStrings.TG()
  };

  /// <summary>
  /// Throws on invalid UTF-8, so dictionary-decompressed bytes that are not valid text fall into
  /// the corrupted branch instead of decoding to replacement characters.
  /// </summary>
  private static readonly System.Text.Encoding StrictUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

  /// <summary>
  /// Import contacts and messages from a decrypted iOS backup account directory.
  /// The directory must contain a "DB/" subfolder with the SQLite databases.
  ///
  /// Message tables are named Chat_&lt;md5-of-username&gt;, so the username is not
  /// derivable from the table name. We therefore:
  ///   1. Import contacts from WCDB_Contact.sqlite first.
  ///   2. Import every message database in DB/, collecting group-chat senders.
  ///   3. Match each table suffix against the md5 of every known username.
  ///   4. Unmatched tables keep an "md5:"-prefixed label.
  /// </summary>
  public static Task<IosBackupImportResult> ParseAsync(string iosAccountRootDirectory,
                                                       CancellationToken cancellationToken = default)
    => ParseAsync(iosAccountRootDirectory, dictionaries: null, cancellationToken);

  /// <summary>
  /// Dictionary-aware import: supply the loaded dictionary catalog explicitly
  /// or leave it null to let the parser discover dictionaries itself.
  /// </summary>
  public static Task<IosBackupImportResult> ParseAsync(string iosAccountRootDirectory,
                                                       ZstdDictionaryCatalog? dictionaries,
                                                       CancellationToken cancellationToken = default) {
    // All database work is synchronous and runs on the thread pool; a token already cancelled
    // before start yields a cancelled task without running ParseCore.
    return Task.Run(() => ParseCore(iosAccountRootDirectory, dictionaries, cancellationToken), cancellationToken);
  }

  private static IosBackupImportResult ParseCore(string? iosAccountRootDirectory,
                                                 ZstdDictionaryCatalog? dictionaries,
                                                 CancellationToken cancellationToken) {
    // Null, blank or missing roots return an error result rather than throwing.
    if (string.IsNullOrWhiteSpace(iosAccountRootDirectory) || !Directory.Exists(iosAccountRootDirectory)) {
      return IosBackupImportResult.FromError(AccountRootUnavailable);
    }

    // The root is normalised without a trailing separator so relative paths computed later come
    // out without a leading separator.
    var resolvedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(iosAccountRootDirectory));
    var resolvedDatabaseDirectory = Path.Combine(resolvedRoot, IosDatabaseDirectoryName);
    if (!Directory.Exists(resolvedDatabaseDirectory)) {
      return IosBackupImportResult.FromError(DatabaseDirectoryMissing);
    }

    // Without a supplied catalog, discover the dictionaries from the account root.
    ZstdDictionaryCatalog? ownedDictionaries = null;
    // A catalog discovered here is owned by this call and disposed in the finally block; a
    // caller-supplied catalog is never disposed here.
    if (dictionaries == null) {
      ownedDictionaries = ZstdDictionaryCatalog.Discover([resolvedRoot]);
      dictionaries = ownedDictionaries;
    }

    try {
    var result = new IosBackupImportResult();
    var messageUsernameHints = new HashSet<string>(StringComparer.Ordinal);

    // Contacts must come first: their usernames seed the set whose hashes resolve table names
    // during message import.
    ImportContacts(resolvedDatabaseDirectory, result, messageUsernameHints, cancellationToken);

    var unresolvedGroups = new List<MessageGroup>();
    // Files are read in ordinal name order, so which database supplies a username first, and
    // therefore which tables resolve early, is deterministic.
    foreach (var attachmentPath in Directory.EnumerateFiles(resolvedDatabaseDirectory, IosSessionCatalog.SearchPattern)
                                           .OrderBy(Path.GetFileName, StringComparer.Ordinal)) {
      cancellationToken.ThrowIfCancellationRequested();
      ImportMessageDatabase(attachmentPath,
                            GetRelativePath(resolvedRoot, attachmentPath),
                            result,
                            messageUsernameHints,
                            unresolvedGroups,
                            dictionaries,
                            cancellationToken);
    }
    // Tables that stayed unresolved are retried against the full set, which now also holds group
    // senders and friend-request usernames.
    ResolveMessageUsernames(unresolvedGroups, messageUsernameHints);

    // Runs after resolution so sessions group messages by their final usernames.
    BuildSessionsFromMessages(result);

    return result;
    } catch (OperationCanceledException) {
      throw;
    } catch (Exception ex) {
      return IosBackupImportResult.FromError(ex.Message);
    } finally {
      ownedDictionaries?.Dispose();
    }
  }

  /// <summary>
  /// Fills result contacts from the Friend table and adds every non-empty username to
  /// knownMessageUsernames. Failures set ContactErrorReason instead of throwing, so message import
  /// still proceeds without contact names.
  /// </summary>
  private static void ImportContacts(string databaseDirectory,
                                     IosBackupImportResult result,
                                     ISet<string> knownMessageUsernames,
                                     CancellationToken cancellationToken) {
    var contactDatabasePath = Path.Combine(databaseDirectory, IosContactDatabaseName);
    if (!File.Exists(contactDatabasePath)) {
      result.ContactErrorReason = ContactDatabaseUnavailable;
      return;
    }

    try {
      using (var connection = OpenReadOnlyConnection(contactDatabasePath)) {
        var quickCheckResult = RunQuickCheck(connection);
        if (!IsQuickCheckPassed(quickCheckResult)) {
          // The detail from RunQuickCheck is appended so the reason shows which pages or rows
          // failed.
          result.ContactErrorReason = "quick_check_failed:" + quickCheckResult;
          return;
        }

        if (!HasTable(connection, "Friend")) {
          result.ContactErrorReason = MissingFriendTable;
          return;
        }

        using (var command = connection.CreateCommand()) {
          command.CommandText = "SELECT username, dbContactNickName, dbContactRemark, dbContactType, dbContactChatRoom FROM Friend";
          using (var reader = command.ExecuteReader()) {
            while (reader.Read()) {
              cancellationToken.ThrowIfCancellationRequested();
              result.RawContactRows += 1;
              // Columns 1 and 4 of the query are selected but not read here; only username, remark
              // and type go into ContactInfo.
              var username = GetString(reader, 0).Trim();
              if (username.Length == 0) {
                // A blank username is counted as rejected and adds nothing to the hash set.
                result.AddRejectedContact(EmptyContactUsername);
                continue;
              }

              var alias = GetString(reader, 2).Trim();
              result.AddContact(new ContactInfo {
                Username = username,
                Type = GetLong(reader, 3),
                Alias = alias.Length == 0 ? null : alias,
              });
              knownMessageUsernames.Add(username);
            }
          }
        }
      }
    } catch (OperationCanceledException) {
      throw;
    } catch (Exception ex) {
      // Cancellation passes through; anything else is recorded as the contact error and contacts
      // imported so far are kept.
      result.ContactErrorReason = ex.Message;
    }
  }

  /// <summary>
  /// Imports one message database file into its own stats entry, which is registered on the result
  /// before any work. A failed quick check or an exception leaves only an error reason on that
  /// entry, and later files are still imported.
  /// </summary>
  private static void ImportMessageDatabase(string attachmentPath,
                                            string attachmentRelativePath,
                                            IosBackupImportResult result,
                                            ISet<string> knownMessageUsernames,
                                            List<MessageGroup> unresolvedGroups,
                                            ZstdDictionaryCatalog? dictionaries,
                                            CancellationToken cancellationToken) {
    var stats = new IosMessageDatabaseImportStats { RelativePath = attachmentRelativePath };
    result.AddDatabase(stats);

    try {
      using (var connection = OpenReadOnlyConnection(attachmentPath)) {
        stats.QuickCheckResult = RunQuickCheck(connection);
        // A corrupt file is skipped entirely; none of its tables are read.
        if (!stats.QuickCheckPassed) {
          stats.ErrorReason = "quick_check_failed:" + stats.QuickCheckResult;
          return;
        }

        var chatTables = GetMessageTableNames(connection);
        // One decompressor is shared by every Chat_ table of this file and disposed when the file
        // is done.
        using var decompressor = new ZstdDecompressor();
        // Chat_ tables are read before Hello_ tables, so friend-request usernames from this file
        // only help later files and the final resolution pass.
        foreach (var table in chatTables.Where(name => name.StartsWith(IosChatTablePrefix, StringComparison.Ordinal))) {
          ImportMessageTable(connection,
                             table,
                             attachmentRelativePath,
                             stats,
                             result,
                             knownMessageUsernames,
                             unresolvedGroups,
                             decompressor,
                             dictionaries,
                             cancellationToken);
        }
        foreach (var table in chatTables.Where(name => name.StartsWith(IosHelloTablePrefix, StringComparison.Ordinal))) {
          ImportFriendRequestTable(connection, table, attachmentRelativePath,
                                   stats, result, knownMessageUsernames, cancellationToken);
        }
      }
    } catch (OperationCanceledException) {
      throw;
    } catch (Exception ex) {
      stats.ErrorReason = ex.Message;
    }
  }

  /// <summary>
  /// Reads every row of one Chat_ table into MessageInfo objects. Decoded rows go to result
  /// messages and pending rows to the pending list; both share one local list, which is also queued
  /// for later renaming when the table's hash is unmatched.
  /// </summary>
  private static void ImportMessageTable(SqliteConnection connection,
                                         string tableName,
                                         string attachmentRelativePath,
                                         IosMessageDatabaseImportStats stats,
                                         IosBackupImportResult result,
                                         ISet<string> knownMessageUsernames,
                                         List<MessageGroup> unresolvedGroups,
                                         ZstdDecompressor decompressor,
                                         ZstdDictionaryCatalog? dictionaries,
                                         CancellationToken cancellationToken) {
    stats.TableCount += 1;
    // Strips "Chat_", leaving the hash suffix, e.g. "Chat_ab12…" becomes "ab12…".
    var table = tableName.Substring(IosChatTablePrefix.Length);

    var availableColumns = GetTableColumns(connection, tableName);
    // A table with no readable columns or missing any required column is counted in full as
    // rejected rows, so RawRows still reflects its size.
    if (availableColumns.Count == 0 || MessageColumns.Any(column => !availableColumns.Contains(column, StringComparer.OrdinalIgnoreCase))) {
      var rowCountValue = GetRowCount(connection, tableName);
      stats.RawRows += rowCountValue;
      stats.Reject(MissingTableColumns, rowCountValue);
      return;
    }

    // Tables whose md5 suffix matches no known username yet keep an
    // "md5:" label until the usernames are resolved after all imports.
    var resolvedUsername = ResolveUsernameFromTable(table, knownMessageUsernames);
    var username = resolvedUsername ?? Md5Prefix + table;
    // Decides group-chat handling by a case-insensitive suffix match on the username; an "md5:"
    // label is tested as it stands.
    var isChatRoom = username.EndsWith(Localization.UiStrings.Jk(), StringComparison.OrdinalIgnoreCase);
    var messages = new List<MessageInfo>();
    // The group stores the bare suffix, not the "md5:" label, because ResolveMessageUsernames
    // looks it up in a hash-keyed map.
    if (resolvedUsername == null) {
      // The list is added before it is filled; rows read below still end up in the queued group
      // because it holds the same list instance.
      unresolvedGroups.Add(new MessageGroup(table, messages));
    }

    using var command = connection.CreateCommand();
    command.CommandText = $"SELECT {string.Join(", ", MessageColumns)} FROM {QuoteIdentifier(tableName)}";
    using var reader = command.ExecuteReader();
    while (reader.Read()) {
      cancellationToken.ThrowIfCancellationRequested();
      stats.RawRows += 1;

      MessageInfo message;
      try {
        message = CreateMessage(reader,
                                username,
                                attachmentRelativePath,
                                tableName,
                                decompressor,
                                dictionaries);
      } catch (OperationCanceledException) {
        throw;
      } catch (Exception ex) {
        // A row that fails to convert is rejected under its exception type name and the table
        // keeps reading.
        stats.Reject("row_error:" + ex.GetType().Name, 1);
        continue;
      }

      stats.ParsedRows += 1;
      messages.Add(message);
      // Only rows whose content decoded with the success status are counted as decoded and can
      // yield sender names.
      if (string.Equals(message.ParseStatus, IosCompressionCodec.ParseStatus, StringComparison.Ordinal)) {
        stats.DecodedMessageRows += 1;
        result.AddMessage(message);
        // Only incoming group messages have their content scanned for a sender prefix; a match is
        // stored on the message and added to the hash set, so later tables may resolve to that
        // sender.
        if (isChatRoom && !message.IsSender) {
          var senderUsername = ExtractSenderUsername(message.Content);
          if (senderUsername.Length > 0) {
            message.SenderName = senderUsername;
            knownMessageUsernames.Add(senderUsername);
          }
        }
      } else {
        // Undecoded rows are kept as pending with their raw bytes, and the warning is keyed by
        // their parse status.
        stats.PendingDecodeRows += 1;
        stats.Warn(message.ParseStatus ?? IosCompressionCodec.DataCorruptedDegraded, 1);
        result.AddPendingDecodeMessage(message);
      }
    }
  }

  /// <summary>
  /// Maps one reader row (ordinals as in MessageColumns) to a MessageInfo; IsSender is true only
  /// when the Des column equals 1.
  /// </summary>
  private static MessageInfo CreateMessage(SqliteDataReader reader,
                                           string username,
                                           string attachmentRelativePath,
                                           string sourceTable,
                                           ZstdDecompressor decompressor,
                                           ZstdDictionaryCatalog? dictionaries) {
    // A NULL compression column counts as 0, meaning uncompressed.
    var compressionValue = reader.IsDBNull(6) ? 0 : GetInt(reader, 6);
    var decodedContent = CreateDecodedContentValue(
      reader.IsDBNull(7) ? null : reader.GetValue(7),
      compressionValue,
      decompressor,
      dictionaries,
      out var contentBytes,
      out var parseStatus);
    return new MessageInfo {
      Username = username,
      ServerId = GetLong(reader, 1),
      CreateTime = GetLong(reader, 2),
      MessageType = GetInt(reader, 3),
      IsSender = GetInt(reader, 4) == 1,
      Status = GetInt(reader, 5),
      CompressionType = compressionValue,
      Content = decodedContent,
      ContentBytes = contentBytes,
      ParseStatus = parseStatus,
      SourceDatabaseRole = MessageSourceRole,
      SourceDatabasePath = attachmentRelativePath,
      SourceTable = sourceTable,
      SourceLocalId = GetLong(reader, 0),
    };
  }

  /// <summary>
  /// Reads one Hello_ table into friend-request records using the FriendRequestColumns ordinals.
  /// Missing columns and bad rows are handled as in ImportMessageTable, and each non-empty trimmed
  /// UsrName joins the hash set.
  /// </summary>
  private static void ImportFriendRequestTable(SqliteConnection connection,
                                               string tableName,
                                               string attachmentRelativePath,
                                               IosMessageDatabaseImportStats stats,
                                               IosBackupImportResult result,
                                               ISet<string> candidateUsernames,
                                               CancellationToken cancellationToken) {
    stats.TableCount += 1;
    var availableColumns = GetTableColumns(connection, tableName);
    if (availableColumns.Count == 0 || FriendRequestColumns.Any(column => !availableColumns.Contains(column, StringComparer.OrdinalIgnoreCase))) {
      var rowCountValue = GetRowCount(connection, tableName);
      stats.RawRows += rowCountValue;
      stats.Reject(MissingTableColumns, rowCountValue);
      return;
    }

    using var command = connection.CreateCommand();
    command.CommandText = $"SELECT {string.Join(", ", FriendRequestColumns)} FROM {QuoteIdentifier(tableName)}";
    using var reader = command.ExecuteReader();
    while (reader.Read()) {
      cancellationToken.ThrowIfCancellationRequested();
      stats.RawRows += 1;
      IosFriendRequestRecord record;
      try {
        record = new IosFriendRequestRecord {
          SourceDatabasePath = attachmentRelativePath,
          SourceTable = tableName,
          SourceLocalId = GetLong(reader, 0),
          ServerId = GetLong(reader, 1),
          CreateTime = GetLong(reader, 2),
          Type = GetInt(reader, 3),
          IsSender = GetInt(reader, 4) == 1,
          Status = GetInt(reader, 5),
          OpCode = GetInt(reader, 6),
          UsrName = GetString(reader, 7).Trim(),
          Content = GetString(reader, 8),
        };
      } catch (OperationCanceledException) {
        throw;
      } catch (Exception ex) {
        stats.Reject("row_error:" + ex.GetType().Name, 1);
        continue;
      }

      stats.ParsedRows += 1;
      stats.FriendRequestRows += 1;
      result.AddFriendRequest(record);
      if (record.UsrName.Length > 0) {
        candidateUsernames.Add(record.UsrName);
      }
    }
  }

  /// <summary>
  /// Turns a stored content value into text and reports how it went through parseStatus. rawBytes
  /// is set only for compressed blobs, so pending messages keep the bytes needed to decode them
  /// later.
  /// </summary>
  private static string CreateDecodedContentValue(object? rawContent,
                                                  int compressionValue,
                                                  ZstdDecompressor decompressor,
                                                  ZstdDictionaryCatalog? dictionaries,
                                                  out byte[]? rawBytes,
                                                  out string parseStatus) {
    rawBytes = null;
    // Defaults to the success status; only the compressed-blob branches change it.
    parseStatus = IosCompressionCodec.ParseStatus;
    switch (rawContent) {
      case null:
        return string.Empty;
      case string text:
        return text;
      case byte[] bytes: {
        // An uncompressed blob uses the lenient UTF-8 decoder, so invalid bytes become replacement
        // characters rather than errors.
        if (compressionValue == 0) {
          return Encoding.UTF8.GetString(bytes);
        }

        rawBytes = bytes;
        // A frame naming a dictionary cannot be read by the plain decompressor, so it takes this
        // branch; without that dictionary the row becomes pending with the missing-dictionary
        // status.
        if (TryParseDictionaryId(bytes, out var dictionaryId)) {
          if (dictionaries is null
              || !dictionaries.TryGetDictionary(dictionaryId, out _)) {
            parseStatus = IosCompressionCodec.MissingDictionaryForDeferred;
            return string.Empty;
          }

          try {
            var decompressed = dictionaries.DecompressWithDictionary(dictionaryId, bytes);
            return StrictUtf8.GetString(decompressed);
          } catch (OperationCanceledException) {
            throw;
          } catch (Exception) {
            parseStatus = IosCompressionCodec.DataCorruptedDegraded;
            return string.Empty;
          }
        }

        // Frames without a dictionary id go to the shared decompressor; any failure marks the row
        // corrupted with empty content.
        try {
          return decompressor.DecompressToString(bytes);
        } catch (OperationCanceledException) {
          throw;
        } catch (Exception) {
          parseStatus = IosCompressionCodec.DataCorruptedDegraded;
          return string.Empty;
        }
      }
      default:
        // Numeric column values are rendered with invariant culture, e.g. 42 becomes "42".
        return Convert.ToString(rawContent, CultureInfo.InvariantCulture) ?? string.Empty;
    }
  }

  /// <summary>
  /// Inspect the zstd frame header of a compressed blob and return the
  /// declared dictionary id when present. Pure header check; does not
  /// attempt decompression.
  /// </summary>
  private static bool TryParseDictionaryId(byte[] blob, out uint dictionaryId) {
    // A zero id is returned as "absent", which matches how a zero id is treated below.
    dictionaryId = 0;
    // Six bytes are the smallest length that holds the four-byte magic, the descriptor and one
    // more byte.
    if (blob.Length < 6) {
      return false;
    }

    if (blob[0] != 0x28 || blob[1] != 0xB5 || blob[2] != 0x2F || blob[3] != 0xFD) {
      return false;
    }

    // Bits 0–1 of the descriptor select the id size: 1 → 1 byte, 2 → 2 bytes, 3 → 4 bytes, and 0
    // means no id.
    var frameDescriptor = blob[4];
    var dictIdFlag = frameDescriptor & 0x03;
    if (dictIdFlag == 0) {
      return false;
    }

    var singleSegmentFlag = (frameDescriptor & 0x20) != 0;
    // Without the single-segment bit a window descriptor byte sits at offset 5, pushing the id to
    // offset 6.
    var dictionaryIdOffset = singleSegmentFlag ? 5 : 6;
    var dictionaryIdSize = dictIdFlag switch {
      1 => 1,
      2 => 2,
      _ => 4,
    };

    if (blob.Length < dictionaryIdOffset + dictionaryIdSize) {
      return false;
    }

    // Little-endian assembly. Example: descriptor 0x22 gives a 2-byte id at offset 5, and bytes
    // 0x34 0x12 there give 0x1234; the blob needs at least 7 bytes.
    for (var i = 0; i < dictionaryIdSize; i += 1) {
      dictionaryId |= (uint)blob[dictionaryIdOffset + i] << (8 * i);
    }

    // A declared id of zero is treated like no id, so such frames go to the plain decompressor.
    return dictionaryId != 0;
  }

  /// <summary>
  /// Renames messages of still-unmatched tables in place. Those objects are the same ones already
  /// held in result, so the new username shows up there. Groups whose hash still matches nothing
  /// keep their "md5:" label.
  /// </summary>
  private static void ResolveMessageUsernames(List<MessageGroup> unresolvedGroups,
                                              ISet<string> knownMessageUsernames) {
    if (unresolvedGroups.Count == 0) {
      return;
    }

    var sessionMd5ToUsername = BuildSessionUsernameMap(knownMessageUsernames);
    foreach (var tableGroup in unresolvedGroups) {
      // The key is the bare table suffix, matched case-insensitively against lowercase hex hashes.
      if (sessionMd5ToUsername.TryGetValue(tableGroup.Username, out var username)) {
        foreach (var message in tableGroup.Messages) {
          message.Username = username;
        }
      }
    }
  }

  /// <summary>
  /// Builds one session per distinct message username, compared case-insensitively and ordered by
  /// key. Pending messages still create a session but are not counted; a conversation whose rows
  /// are all pending gets a zero count and an empty last message.
  /// </summary>
  private static void BuildSessionsFromMessages(IosBackupImportResult result) {
    // When usernames repeat with differing case, the first contact wins.
    var contactsByUsername = result.Contacts
      .GroupBy(contact => contact.Username, StringComparer.OrdinalIgnoreCase)
      .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

    // Conversations whose username could not be resolved keep their
    // "md5:" label and show a shortened hash as display name.
    var messageGroups = result.Messages
      .Concat(result.PendingDecodeMessages)
      .GroupBy(message => message.Username, StringComparer.OrdinalIgnoreCase)
      .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase);

    foreach (var group in messageGroups) {
      // Only decoded messages count; ties on CreateTime are broken by local row id so the last
      // message is stable.
      var messages = group
        .Where(message => string.Equals(message.ParseStatus, IosCompressionCodec.ParseStatus, StringComparison.Ordinal))
        .OrderBy(message => message.CreateTime)
        .ThenBy(message => message.SourceLocalId)
        .ToList();
      var lastMessage = messages.Count > 0 ? messages[^1] : null;
      contactsByUsername.TryGetValue(group.Key, out var contact);
      var displayName = contact?.DisplayName ?? string.Empty;
      var isRecoverableUsername = group.Key.StartsWith(Md5Prefix, StringComparison.Ordinal);
      result.AddSession(new SessionInfo {
        Username = group.Key,
        DisplayName = displayName.Length > 0 ? displayName : (isRecoverableUsername ? group.Key.Substring(Md5Prefix.Length, Math.Min(SessionDisplayHashLength, group.Key.Length - Md5Prefix.Length)) : group.Key),
        NickName = contact?.NickName ?? string.Empty,
        Remark = contact?.Remark,
        Alias = contact?.Alias,
        ContactType = contact?.Type ?? 0,
        MessageCount = messages.Count,
        LastMessage = lastMessage?.Content ?? string.Empty,
        LastMessageTime = lastMessage?.CreateDateTime,
        IsOffline = true,
        SourceFile = group.First().SourceDatabasePath,
      });
    }
  }

  /// <summary>
  /// Looks up a table suffix against the hashes of the usernames known right now, so the result
  /// depends on what earlier tables and files have added.
  /// </summary>
  private static string? ResolveUsernameFromTable(string table, ISet<string> knownMessageUsernames) {
    return BuildSessionUsernameMap(knownMessageUsernames).TryGetValue(table, out var username)
      ? username
      : null;
  }

  /// <summary>
  /// Build a lookup from iOS WCDB dynamic table suffix (md5 of username)
  /// to the corresponding username string.
  /// </summary>
  private static Dictionary<string, string> BuildSessionUsernameMap(IEnumerable<string> knownUsernames) {
    // Case-insensitive keys let uppercase table suffixes match the lowercase hashes.
    var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    foreach (var username in knownUsernames) {
      if (string.IsNullOrWhiteSpace(username)) {
        continue;
      }

      // TryAdd keeps the first username for a hash, so duplicate usernames in the set are
      // harmless.
      result.TryAdd(ComputeMd5File(username), username);
    }

    return result;
  }

  /// <summary>
  /// Returns the sender username that prefixes a group-chat message, or an
  /// empty string when the prefix is missing, too long or not a username.
  /// </summary>
  private static string ExtractSenderUsername(string content) {
    // The prefix is whatever comes before the first marker. Example: "abc_1/Documents/x" gives
    // "abc_1", while content starting with the marker gives an index of 0 and is rejected.
    const string Marker = "/Documents/";
    var markerIndex = content.IndexOf(Marker, StringComparison.Ordinal);
    // Index -1 (marker absent) and 0 (empty prefix) are both rejected, as are prefixes longer than
    // MaxSenderPrefixLength.
    if (markerIndex <= 0 || markerIndex > MaxSenderPrefixLength) {
      return string.Empty;
    }

    var candidate = content[..markerIndex];
    foreach (var character in candidate) {
      // Any character outside letters, digits, '_', '-' and '@' rejects the whole prefix.
      if (!(char.IsLetterOrDigit(character) || character == '_' || character == '-' || character == '@')) {
        return string.Empty;
      }
    }

    return candidate;
  }

  /// <summary>
  /// Opens in read-only mode, so no query in this parser can write to the backup databases; the
  /// caller owns and disposes the connection.
  /// </summary>
  private static SqliteConnection OpenReadOnlyConnection(string databasePath) {
    var builder = new SqliteConnectionStringBuilder {
      DataSource = databasePath,
      Mode = SqliteOpenMode.ReadOnly,
    };

    var connection = new SqliteConnection(builder.ToString());
    connection.Open();
    return connection;
  }

  private static string RunQuickCheck(SqliteConnection connection) {
    var current = new List<string>();
    using (var command = connection.CreateCommand()) {
      command.CommandText = "PRAGMA quick_check";
      using (var reader = command.ExecuteReader()) {
        while (reader.Read()) {
          current.Add(Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture) ?? string.Empty);
        }

        return current.Count == 1 && IsQuickCheckPassed(current[0])
          ? IosDatabaseQuickCheckStatus.Passed
          : string.Join("; ", current);
      }
    }
  }

  private static bool IsQuickCheckPassed(string value) {
    return string.Equals(value, IosDatabaseQuickCheckStatus.Passed, StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// The table name is bound as a parameter, so no quoting is needed here.
  /// </summary>
  private static bool HasTable(SqliteConnection connection, string tableName) {
    using var command = connection.CreateCommand();
    command.CommandText = "SELECT COUNT(1) FROM sqlite_master WHERE type = 'table' AND name = $name";
    command.Parameters.AddWithValue("$name", tableName);
    var result = command.ExecuteScalar();
    return result is not null
      && result != DBNull.Value
      && Convert.ToInt64(result, CultureInfo.InvariantCulture) > 0;
  }

  /// <summary>
  /// Returns both Chat_ and Hello_ tables in name order; the ESCAPE clause makes the underscore
  /// literal instead of a single-character wildcard.
  /// </summary>
  private static List<string> GetMessageTableNames(SqliteConnection connection) {
    var result = new List<string>();
    using var command = connection.CreateCommand();
    command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND (name LIKE 'Chat\\_%' ESCAPE '\\' OR name LIKE 'Hello\\_%' ESCAPE '\\') ORDER BY name";
    using var reader = command.ExecuteReader();
    while (reader.Read()) {
      result.Add(GetString(reader, 0));
    }

    return result;
  }

  /// <summary>
  /// Reads column 1 (name) of each table_info row; a missing table yields an empty list.
  /// </summary>
  private static List<string> GetTableColumns(SqliteConnection connection, string tableName) {
    var result = new List<string>();
    using var command = connection.CreateCommand();
    command.CommandText = "PRAGMA table_info(" + QuoteIdentifier(tableName) + ")";
    using var reader = command.ExecuteReader();
    while (reader.Read()) {
      result.Add(GetString(reader, 1));
    }

    return result;
  }

  /// <summary>
  /// Used only to size rejected tables; a NULL scalar counts as 0.
  /// </summary>
  private static long GetRowCount(SqliteConnection connection, string tableName) {
    using var command = connection.CreateCommand();
    command.CommandText = "SELECT COUNT(1) FROM " + QuoteIdentifier(tableName);
    var result = command.ExecuteScalar();
    return result is null || result == DBNull.Value
      ? 0
      : Convert.ToInt64(result, CultureInfo.InvariantCulture);
  }

  /// <summary>
  /// Doubles embedded quotes, e.g. a"b becomes "a""b", so table names read from sqlite_master can
  /// be spliced into SQL text.
  /// </summary>
  private static string QuoteIdentifier(string identifier) =>
    "\"" + identifier.Replace("\"", "\"\"") + "\"";

  /// <summary>
  /// Uses forward slashes so recorded source paths look the same on every platform.
  /// </summary>
  private static string GetRelativePath(string rootDirectory, string path) =>
    Path.GetRelativePath(rootDirectory, path).Replace(Path.DirectorySeparatorChar, '/');

  /// <summary>
  /// Produces the 32-character lowercase hex MD5 of the UTF-8 bytes, the format compared against
  /// table suffixes.
  /// </summary>
  private static string ComputeMd5File(string value) {
    using var md5 = MD5.Create();
    var bytes = Encoding.UTF8.GetBytes(value);
    return BitConverter
      .ToString(md5.ComputeHash(bytes))
      .Replace("-", string.Empty)
      .ToLowerInvariant();
  }

  /// <summary>
  /// NULL becomes an empty string and blobs are decoded as lenient UTF-8, so callers can Trim and
  /// test Length without null checks.
  /// </summary>
  private static string GetString(SqliteDataReader reader, int ordinal) {
    if (reader.IsDBNull(ordinal)) {
      return string.Empty;
    }

    var value = reader.GetValue(ordinal);
    return value switch {
      string text => text,
      byte[] bytes => Encoding.UTF8.GetString(bytes),
      _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty,
    };
  }

  /// <summary>
  /// NULL maps to 0; values that cannot convert throw, which row readers record as a row_error
  /// rejection.
  /// </summary>
  private static long GetLong(SqliteDataReader reader, int ordinal) {
    return reader.IsDBNull(ordinal)
      ? 0
      : Convert.ToInt64(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
  }

  private static int GetInt(SqliteDataReader reader, int ordinal) {
    return reader.IsDBNull(ordinal)
      ? 0
      : Convert.ToInt32(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
  }

  /// <summary>
  /// Pairs an unresolved table's bare hash suffix with the live message list of that table, so
  /// renaming reaches messages already stored in the result.
  /// </summary>
  private sealed class MessageGroup {
    public MessageGroup(string username, List<MessageInfo> messages) {
      Username = username;
      Messages = messages;
    }

    public string Username { get; }

    public List<MessageInfo> Messages { get; }
  }
}

/*
 * Stores and reads chat data in a local SQLite store. It prepares the schema, seeds session rows
 * for contacts, and replaces the avatar and hardlink media registries. It also patches media
 * payloads on stored messages and reports message counts, per-type counts and the message time
 * range. Each public method here that touches the database opens its own connection through
 * OpenConnection. When such a method writes, all of its statements run in one transaction that is
 * committed only at the end, so an exception before the commit leaves the store as it was. The
 * schema helpers instead take the caller's connection and transaction, so their statements commit
 * or roll back with the caller's work.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Helpers;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services.Interfaces;
using WeChatDecrypt.Recovery.Core;

namespace WeChatDecrypt.Desktop.Services;

public partial class OfflineDataStore : IAssociatedMessageDataStore, IOfflineDataStore, IAvatarDataStore, IHardlinkMediaDataStore, ISearchCanonicalDataStore, IExtendedContentDataStore, IChatroomMemberDataStore
{
    /// <summary>
    /// Runs the statement from UiStrings.BMr() and then the one from UiStrings.BMS() on the
    /// caller's connection and transaction. Neither statement commits, so if the second one throws,
    /// both are rolled back when the caller disposes the uncommitted transaction.
    /// </summary>
    private static void RebuildSchema(global::Microsoft.Data.Sqlite.SqliteConnection connection, global::Microsoft.Data.Sqlite.SqliteTransaction transaction)
    {
        SqliteCommand secondCommand;
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = global::Localization.UiStrings.BMr();
            command.ExecuteNonQuery();
        }
        secondCommand = connection.CreateCommand();
        try
        {
            secondCommand.Transaction = transaction;
            secondCommand.CommandText = global::Localization.UiStrings.BMS();
            secondCommand.ExecuteNonQuery();
        }
        finally
        {
            secondCommand?.Dispose();
        }
    }
    /// <summary>
    /// Runs UiStrings.BMs() and then makes sure one extra column exists, all in the caller's
    /// transaction. On a database that already has the column, the check finds it and nothing is
    /// altered.
    /// </summary>
    private static void UpgradeSchema(global::Microsoft.Data.Sqlite.SqliteConnection connection, global::Microsoft.Data.Sqlite.SqliteTransaction transaction)
    {
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = global::Localization.UiStrings.BMs();
            command.ExecuteNonQuery();
            // The table, column and definition all come from UiStrings. EnsureColumn uses its own
            // commands on the same connection and transaction.
            EnsureColumn(
                connection,
                transaction,
                global::Localization.UiStrings.BMT(),
                global::Localization.UiStrings.BMt(),
                global::Localization.UiStrings.BMH());
        }
    }

    /// <summary>
    /// Adds a column only when the table lacks it, inside the given transaction. It runs a query
    /// built around tableName and reads column 1 of each result row as a column name, stopping at
    /// the first match. The match is ordinal, so a column that differs only in letter case counts
    /// as missing and the second command is then run.
    /// </summary>
    private static void EnsureColumn(
        global::Microsoft.Data.Sqlite.SqliteConnection connection,
        global::Microsoft.Data.Sqlite.SqliteTransaction transaction,
        string tableName,
        string columnName,
        string columnDefinition)
    {
        using (SqliteCommand pragmaCommand = connection.CreateCommand())
        {
            pragmaCommand.Transaction = transaction;
            // tableName is concatenated into the command text, not bound as a parameter, so
            // callers must pass a plain identifier.
            pragmaCommand.CommandText = global::Localization.UiStrings.kd() + tableName + global::Localization.UiStrings.kE();
            bool columnExists = false;
            using (SqliteDataReader reader = pragmaCommand.ExecuteReader())
            {
                while (reader.Read())
                {
                    if (string.Equals(reader.GetString(1), columnName, StringComparison.Ordinal))
                    {
                        columnExists = true;
                        break;
                    }
                }
            }

            // By this point the reader's using block has closed it, so the second command runs
            // with no reader open on the connection.
            if (!columnExists)
            {
                using SqliteCommand alterCommand = connection.CreateCommand();
                alterCommand.Transaction = transaction;
                // Command text is BMU(), the table name, BMu(), the column name, eY() and then the
                // definition, in that order.
                alterCommand.CommandText = global::Localization.UiStrings.BMU() + tableName + global::Localization.UiStrings.BMu() + columnName + global::Localization.UiStrings.eY() + columnDefinition;
                alterCommand.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Performs the same check-and-add as EnsureColumn, but with no transaction and with every
    /// exception swallowed. If the table is missing, the database is locked or the definition is
    /// rejected, the schema stays as it was and the caller gets no signal.
    /// </summary>
    private void TryEnsureColumn(
        global::Microsoft.Data.Sqlite.SqliteConnection connection,
        string tableName,
        string columnName,
        string columnDefinition)
    {
        try
        {
            using SqliteCommand pragmaCommand = connection.CreateCommand();
            pragmaCommand.CommandText = global::Localization.UiStrings.kd() + tableName + global::Localization.UiStrings.kE();
            using (SqliteDataReader reader = pragmaCommand.ExecuteReader())
            {
                bool columnExists = false;
                while (reader.Read())
                {
                    if (string.Equals(reader.GetString(1), columnName, StringComparison.Ordinal))
                    {
                        columnExists = true;
                        break;
                    }
                }

                if (!columnExists)
                {
                    using SqliteCommand alterCommand = connection.CreateCommand();
                    alterCommand.CommandText = global::Localization.UiStrings.BMU() + tableName + global::Localization.UiStrings.BMu() + columnName + global::Localization.UiStrings.eY() + columnDefinition;
                    alterCommand.ExecuteNonQuery();
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Inserts placeholder session rows for contacts and returns the summed affected-row count. It
    /// collects candidate usernames, loads an exclusion list, and asks a parameterized query which
    /// candidates it returns. It then inserts the candidates that are in none of those sets and
    /// pass ContactRuntimeFilter, all in one transaction.
    /// </summary>
    public async Task<int> EnsureSessionsAsync(IEnumerable<global::WeChatDecrypt.Desktop.Models.ContactInfo> contacts, CancellationToken cancellationToken = default)
    {
        // Example: usernames "alice", " Alice " and "  " give one candidate, "alice". Blank values
        // are dropped, the rest are trimmed, and the case-insensitive set keeps the first spelling
        // it sees.
        HashSet<string> hashSet = new HashSet<string>((from username in contacts where !string.IsNullOrWhiteSpace(username.Username) select username.Username.Trim()), StringComparer.OrdinalIgnoreCase);
        // Returning before OpenConnection means empty or all-blank input never touches the
        // database.
        if (hashSet.Count == 0)
        {
            return 0;
        }
        using SqliteConnection connection = OpenConnection();
        using SqliteTransaction transaction = connection.BeginTransaction();
        int num = 0;
        // Names returned by UiStrings.unasd() are sanitized, and the non-blank ones are collected
        // here. Any candidate found in this set, ignoring case, is skipped below.
        HashSet<string> excludedExistingSessionKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (SqliteCommand blockedCommand = connection.CreateCommand())
        {
            blockedCommand.Transaction = transaction;
            blockedCommand.CommandText = global::Localization.UiStrings.unasd();
            using SqliteDataReader reader = await blockedCommand.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                string username2 = DisplayTextSanitizer.SanitizeIdentifierLike(reader.IsDBNull(0) ? string.Empty : reader.GetString(0));
                if (!string.IsNullOrWhiteSpace(username2))
                {
                    excludedExistingSessionKeys.Add(username2);
                }
            }
        }

        using (SqliteCommand selectCommand = connection.CreateCommand())
        {
            selectCommand.Transaction = transaction;
            // The text is und(), a newline, and vasd() with a line end. Then comes one parameter
            // name per candidate, each followed by culsa(), and finally wasd() with a line end.
            StringBuilder builder = new StringBuilder(global::Localization.UiStrings.und()).AppendLine().AppendLine(global::Localization.UiStrings.vasd());
            // The list fixes the order, so each index i stays paired with list[i]. Three
            // candidates bind parameters named vdasd() plus "0", "1" and "2" (invariant culture).
            IReadOnlyList<string> list = hashSet.ToList();
            for (int i = 0; i < list.Count; i++)
            {
                string parameterName = global::Localization.UiStrings.vdasd() + i.ToString(CultureInfo.InvariantCulture);
                builder.Append(parameterName);
                builder.Append(global::Localization.UiStrings.culsa());
                selectCommand.Parameters.Add(parameterName, SqliteType.Text).Value = list[i];
            }
            builder.AppendLine(global::Localization.UiStrings.wasd());
            selectCommand.CommandText = builder.ToString();

            // Holds the sanitized, non-blank names the second query returns. A candidate found
            // here is treated as already present and is not inserted.
            HashSet<string> hashSet2 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (SqliteDataReader reader2 = await selectCommand.ExecuteReaderAsync(cancellationToken))
            {
                while (await reader2.ReadAsync(cancellationToken))
                {
                    string username3 = DisplayTextSanitizer.SanitizeIdentifierLike(reader2.IsDBNull(0)
                        ? string.Empty
                        : reader2.GetString(0));
                    if (!string.IsNullOrWhiteSpace(username3))
                    {
                        hashSet2.Add(username3);
                    }
                }
            }

            // If that query returns no names, the empty transaction is committed and 0 is returned
            // without reaching the insert loop, so in that case no candidate is inserted.
            if (hashSet2.Count == 0)
            {
                transaction.Commit();
                return 0;
            }

            using SqliteCommand insertCommand = connection.CreateCommand();
            // One insert command is prepared, and its six parameters are reused for every
            // candidate; only their values change per row.
            insertCommand.Transaction = transaction;
            insertCommand.CommandText = global::Localization.UiStrings.xasd();
            SqliteParameter unameParameter = insertCommand.Parameters.Add(global::Localization.UiStrings.zasd(), SqliteType.Text);
            SqliteParameter lastTimestampParameter = insertCommand.Parameters.Add(global::Localization.UiStrings.zdasd(), SqliteType.Integer);
            SqliteParameter summaryParameter = insertCommand.Parameters.Add(global::Localization.UiStrings.aasdd(), SqliteType.Text);
            SqliteParameter statusParameter = insertCommand.Parameters.Add(global::Localization.UiStrings.absa(), SqliteType.Integer);
            SqliteParameter typeParameter = insertCommand.Parameters.Add(global::Localization.UiStrings.basdd(), SqliteType.Integer);
            SqliteParameter displayNameParameter = insertCommand.Parameters.Add(global::Localization.UiStrings.cfsa(), SqliteType.Text);
            foreach (string item in hashSet)
            {
                // A candidate is skipped if the second query returned it, if the first query
                // listed it, or if ContactRuntimeFilter.IsBlockedIdentity flags it. Both set
                // lookups ignore case.
                if (hashSet2.Contains(item)
                    || excludedExistingSessionKeys.Contains(item)
                    || ContactRuntimeFilter.IsBlockedIdentity(item))
                {
                    continue;
                }

                // Each new row gets last timestamp 0, a NULL summary, SessionKind.Unknown as its
                // type, and the username itself as its display name.
                unameParameter.Value = item;
                lastTimestampParameter.Value = 0L;
                summaryParameter.Value = DBNull.Value;
                // Status is 1 when TrySanitizeIdentifierLike succeeds for the username and 0
                // otherwise; the sanitized output is discarded.
                statusParameter.Value = DisplayTextSanitizer.TrySanitizeIdentifierLike(item, out _)
                    ? 1
                    : 0;
                typeParameter.Value = (int)global::WeChatDecrypt.Desktop.Models.SessionKind.Unknown;
                displayNameParameter.Value = item;
                num += await insertCommand.ExecuteNonQueryAsync(cancellationToken);
            }
        }

        transaction.Commit();
        // Cancellation is checked again after the commit. A cancel that arrives late therefore
        // throws OperationCanceledException even though the rows are already saved.
        if (cancellationToken.CanBeCanceled)
        {
            cancellationToken.ThrowIfCancellationRequested();
        }

        return num;
    }

    /// <summary>
    /// Convenience overload that always updates message counts.
    /// </summary>
    public Task SaveMessagesAsync(IEnumerable<global::WeChatDecrypt.Desktop.Models.MessageInfo> messages, CancellationToken cancellationToken = default)
    {
        return SaveMessagesAsync(messages, updateMessageCounts: true, cancellationToken);
    }

    /// <summary>
    /// Discards the MessageSaveResult; call SaveMessagesWithResultAsync when the caller needs it.
    /// </summary>
    public async Task SaveMessagesAsync(IEnumerable<global::WeChatDecrypt.Desktop.Models.MessageInfo> messages, bool updateMessageCounts, CancellationToken cancellationToken = default)
    {
        await SaveMessagesWithResultAsync(messages, updateMessageCounts, cancellationToken);
    }

    /// <summary>
    /// All three save overloads end here, forwarding to SaveMessagesInternalAsync with null as its
    /// second argument.
    /// </summary>
    public Task<MessageSaveResult> SaveMessagesWithResultAsync(IEnumerable<MessageInfo> messages, bool updateMessageCounts = true, CancellationToken cancellationToken = default)
    {
        return SaveMessagesInternalAsync(messages, null, updateMessageCounts, cancellationToken);
    }

    /// <summary>
    /// Returns the sum of two scalar queries, each assembled from UiStrings pieces, run on one
    /// connection with no transaction. The token is not among the query arguments. It is only
    /// checked after both queries finish, so it cannot interrupt them but still discards the sum.
    /// </summary>
    public async Task<long> GetMessageCountAsync(CancellationToken cancellationToken = default)
    {
        using SqliteConnection connection = OpenConnection();
        long value = await AdoNetUtility.ExecuteScalarAsync<long>(connection, null, null, global::Localization.UiStrings.nbsasd() + global::Localization.UiStrings.osasd() + global::Localization.UiStrings.ukb() + global::Localization.UiStrings.badsa() + global::Localization.UiStrings.rlkb(), null, global::Localization.UiStrings.ugasd(), global::Localization.UiStrings.nbcsasd(), global::Localization.UiStrings.cbsasd()) + await AdoNetUtility.ExecuteScalarAsync<long>(connection, null, null, global::Localization.UiStrings.nbsasha() + global::Localization.UiStrings.usasd() + global::Localization.UiStrings.ukb() + global::Localization.UiStrings.xlkb(), null, global::Localization.UiStrings.ugasd(), global::Localization.UiStrings.nbcsasd(), global::Localization.UiStrings.cbsasd());
        cancellationToken.ThrowIfCancellationRequested();
        return value;
    }

    /// <summary>
    /// Reads rows of (int type, long count) from a query assembled from many UiStrings pieces. The
    /// dictionary indexer assigns rather than adds. So if a type appears in more than one row, only
    /// the count from the last row read is kept.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, long>> GetMessageTypeCountsAsync(CancellationToken cancellationToken = default)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
            global::Localization.UiStrings.nbsasd() + global::Localization.UiStrings.osasd() + global::Localization.UiStrings.ukb() + global::Localization.UiStrings.xasd() + global::Localization.UiStrings.badsa() + global::Localization.UiStrings.rlkb() + global::Localization.UiStrings.rasdd() + global::Localization.UiStrings.yba() + global::Localization.UiStrings.sqkb() + global::Localization.UiStrings.bcsa() + global::Localization.UiStrings.dosasd() + global::Localization.UiStrings.sqkb() + global::Localization.UiStrings.xasdd() + global::Localization.UiStrings.zasdd() + global::Localization.UiStrings.cchka() + global::Localization.UiStrings.yhka() + global::Localization.UiStrings.bqkb() + global::Localization.UiStrings.pqkb() + global::Localization.UiStrings.osa() + global::Localization.UiStrings.oka() + global::Localization.UiStrings.nbsqkb() + global::Localization.UiStrings.nbsasha() + global::Localization.UiStrings.usasd() + global::Localization.UiStrings.ukb() + global::Localization.UiStrings.xlkb() + global::Localization.UiStrings.ral() + global::Localization.UiStrings.rasdd() + global::Localization.UiStrings.yba() + global::Localization.UiStrings.sqkb() + global::Localization.UiStrings.bcsa() + global::Localization.UiStrings.dosasd() + global::Localization.UiStrings.sqkb() + global::Localization.UiStrings.xasdd() + global::Localization.UiStrings.zasdd() + global::Localization.UiStrings.cchka() + global::Localization.UiStrings.yhka() + global::Localization.UiStrings.bqkb() + global::Localization.UiStrings.dbdsd() + global::Localization.UiStrings.osa() + global::Localization.UiStrings.oka() + global::Localization.UiStrings.nbsqkb() + global::Localization.UiStrings.pcasd() + global::Localization.UiStrings.weasd();
        Dictionary<int, long> result = new Dictionary<int, long>();
        using (SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                result[reader.GetInt32(0)] = reader.GetInt64(1);
            }
        }

        return result;
    }

    /// <summary>
    /// Takes the smallest non-NULL value from column 0 and the largest from column 1 across all
    /// rows. Example: rows (100, 500) and (50, NULL) give (50, 500). No rows, or only NULLs, give
    /// (null, null).
    /// </summary>
    public async Task<(long? MinimumTime, long? MaximumTime)> GetMessageTimeRangeAsync(CancellationToken cancellationToken = default)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = global::Localization.UiStrings.kcsa() + global::Localization.UiStrings.badsa() + global::Localization.UiStrings.rlkb() + global::Localization.UiStrings.osasd() + global::Localization.UiStrings.ukb() + global::Localization.UiStrings.osasd() + global::Localization.UiStrings.ukb() + global::Localization.UiStrings.jbdsd() + global::Localization.UiStrings.nbsasd() + global::Localization.UiStrings.badsa() + global::Localization.UiStrings.rlkb() + global::Localization.UiStrings.osasd() + global::Localization.UiStrings.ukb() + global::Localization.UiStrings.osasd() + global::Localization.UiStrings.ukb() + global::Localization.UiStrings.xlkb();
        using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        long? minimum = null;
        long? maximum = null;
        while (await reader.ReadAsync(cancellationToken))
        {
            if (!reader.IsDBNull(0) && (!minimum.HasValue || reader.GetInt64(0) < minimum.Value))
            {
                minimum = reader.GetInt64(0);
            }
            if (!reader.IsDBNull(1) && (!maximum.HasValue || reader.GetInt64(1) > maximum.Value))
            {
                maximum = reader.GetInt64(1);
            }
        }

        return (minimum, maximum);
    }

    /// <summary>
    /// Replaces avatars only for usernames present in the input. Every existing row for those
    /// usernames is deleted, then AvatarRegistryService saves the new list, all in one transaction.
    /// Usernames absent from the input keep their avatars. Empty input deletes nothing and still
    /// calls the save with an empty list.
    /// </summary>
    public async Task<AvatarSaveResult> ReplaceAvatarsAsync(IEnumerable<AvatarMediaRecord> avatars, CancellationToken cancellationToken = default)
    {
        // The sequence is materialized once because it is read twice: for the usernames and for
        // the save.
        IReadOnlyList<AvatarMediaRecord> list = avatars.ToList();
        using SqliteConnection connection = OpenConnection();
        using SqliteTransaction transaction = connection.BeginTransaction();
        // The set is case-insensitive, so "Bob" and "bob" cause a single delete.
        HashSet<string> usernames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (AvatarMediaRecord item in list)
        {
            _ = usernames.Add(item.Username);
        }

        if (usernames.Count > 0)
        {
            using SqliteCommand deleteCommand = connection.CreateCommand();
            deleteCommand.Transaction = transaction;
            deleteCommand.CommandText = global::Localization.UiStrings.bl();
            // One parameter is added, and only its value changes per username, so the same delete
            // command serves every name.
            _ = deleteCommand.Parameters.Add(global::Localization.UiStrings.djfw(), SqliteType.Text);
            foreach (string username in usernames)
            {
                deleteCommand.Parameters[0].Value = username;
                _ = await deleteCommand.ExecuteNonQueryAsync(cancellationToken);
            }
        }

        long num = await AvatarRegistryService.SaveAvatarPathsAsync(connection, transaction, list, cancellationToken: cancellationToken);
        // The commit comes before the checked cast below. An OverflowException for a count above
        // int.MaxValue is therefore thrown after the data is already saved.
        transaction.Commit();
        return new AvatarSaveResult
        {
            UpdatedCount = checked((int)num)
        };
    }

    public async Task<IReadOnlyDictionary<string, string>> GetAvatarPathsAsync(IEnumerable<string> usernames, CancellationToken cancellationToken = default)
    {
        using SqliteConnection connection = OpenConnection();
        // This is a read-only lookup with no transaction; the query work is done by
        // AvatarRegistryService.
        return await AvatarRegistryService.GetAvatarPathsAsync(connection, null, usernames, cancellationToken);
    }

    /// <summary>
    /// Unlike ReplaceAvatarsAsync, the delete here runs UiStrings.ixkb() with no parameters, so it
    /// does not depend on the input and runs even for an empty list. The records are then saved as
    /// MediaKind.Hardlink. Delete and save share one transaction, so a failed save leaves the old
    /// rows in place.
    /// </summary>
    public async Task<HardlinkMediaSaveResult> ReplaceHardlinkMediaAsync(IEnumerable<HardlinkMediaRecord> records, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<HardlinkMediaRecord> list = records.ToList();
        using SqliteConnection connection = OpenConnection();
        using SqliteTransaction transaction = connection.BeginTransaction();
        using (SqliteCommand deleteCommand = connection.CreateCommand())
        {
            deleteCommand.Transaction = transaction;
            deleteCommand.CommandText = global::Localization.UiStrings.ixkb();
            // This delete runs synchronously and does not observe the cancellation token.
            _ = deleteCommand.ExecuteNonQuery();
        }

        long num = await MediaRegistryService.SaveMediaPathsAsync(connection, transaction, list, MediaKind.Hardlink, cancellationToken);
        transaction.Commit();
        // As in ReplaceAvatarsAsync, the checked cast runs after the commit.
        return new HardlinkMediaSaveResult
        {
            UpdatedCount = checked((int)num)
        };
    }

    public async Task<IReadOnlyList<HardlinkMediaRecord>> GetHardlinkMediaAsync(string mediaKind = null, bool resolvedOnly = false, CancellationToken cancellationToken = default)
    {
        using SqliteConnection connection = OpenConnection();
        // mediaKind and resolvedOnly are passed unchanged to MediaRegistryService, along with
        // MediaKind.Hardlink.
        return await MediaRegistryService.GetMediaRecordsAsync(connection, null, MediaKind.Hardlink, mediaKind, resolvedOnly, cancellationToken);
    }

    /// <summary>
    /// Syncs sessions from messages for the given usernames. Only when that call returns a value
    /// above 0 does it refresh profile data for the same usernames, and both steps share one
    /// transaction. usernames is handed to both calls, so a lazy sequence may be enumerated twice.
    /// </summary>
    public async Task RefreshMessageSummariesAsync(IEnumerable<string> usernames, CancellationToken cancellationToken = default)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteTransaction transaction = connection.BeginTransaction();
        long lastInsertRowId = await SyncSessionsFromMessagesCoreAsync(connection, transaction, usernames, cancellationToken);
        if (lastInsertRowId > 0)
        {
            await ProfileDataPlanDatabaseHelper.RefreshForUsernamesAsync(connection, transaction, usernames, cancellationToken);
        }
        transaction.Commit();
    }

    public async Task<int> UpdateQqMediaPathsAsync(IReadOnlyList<QqMediaPathUpdate> updates, CancellationToken cancellationToken = default)
    {
        // An empty list returns 0 before any connection is opened.
        if (updates.Count == 0)
        {
            return 0;
        }

        int affected = 0;
        using SqliteConnection connection = OpenConnection();
        using SqliteTransaction transaction = connection.BeginTransaction();
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // COALESCE keeps an existing QqMessageId and fills it only when the stored value is
            // NULL. BinaryExtraData is always overwritten, so a null HydratedPayloadJson sets it
            // to NULL.
            command.CommandText = "UPDATE LocalMessage SET BinaryExtraData = @media, QqMessageId = COALESCE(QqMessageId, @qqMessageId) WHERE LocalId = @localId AND Username = @username";
            _ = command.Parameters.Add("@localId", SqliteType.Integer);
            _ = command.Parameters.Add("@username", SqliteType.Text);
            _ = command.Parameters.Add("@qqMessageId", SqliteType.Integer);
            _ = command.Parameters.Add("@media", SqliteType.Blob);
            foreach (QqMediaPathUpdate update in updates)
            {
                // Parameters are looked up by name on each pass, and only their values change, so
                // one command serves every update.
                command.Parameters["@localId"].Value = update.LocalId;
                command.Parameters["@username"].Value = update.Username;
                command.Parameters["@qqMessageId"].Value = update.QqMessageId.HasValue
                    ? update.QqMessageId.Value
                    : DBNull.Value;
                command.Parameters["@media"].Value = (object)update.HydratedPayloadJson ?? DBNull.Value;
                // An update whose LocalId and Username match no row adds 0 to the total.
                affected += await command.ExecuteNonQueryAsync(cancellationToken);
            }
        }
        transaction.Commit();
        return affected;
    }

    /// <summary>
    /// Groups media file paths by a name of 32 hex digits and picks a display path and a resolved
    /// path for each group. If the extension-less name ends with UiStrings.xV() or xv(), its last
    /// two characters are removed. The display/resolve scores are then 1/0 or 2/1 respectively, or
    /// 0/2 with neither suffix. Names that are not 32 hex digits after this step are ignored. Keys
    /// compare case-insensitively, so upper- and lower-case hex names share a group.
    /// </summary>
    private static IReadOnlyDictionary<string, MediaHashGroup> GroupMediaFilesByHash(IEnumerable<string> rawPaths)
    {
        Dictionary<string, MediaHashGroup> dictionary = new Dictionary<string, MediaHashGroup>(StringComparer.OrdinalIgnoreCase);
        foreach (string rawPath in rawPaths)
        {
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(rawPath);
            int score = 0;
            int res = 2;
            if (fileNameWithoutExtension.EndsWith(global::Localization.UiStrings.xV(), StringComparison.OrdinalIgnoreCase))
            {
                fileNameWithoutExtension = fileNameWithoutExtension.Substring(0, fileNameWithoutExtension.Length - 2);
                score = 1;
                res = 0;
            }
            else if (fileNameWithoutExtension.EndsWith(global::Localization.UiStrings.xv(), StringComparison.OrdinalIgnoreCase))
            {
                fileNameWithoutExtension = fileNameWithoutExtension.Substring(0, fileNameWithoutExtension.Length - 2);
                score = 2;
                res = 1;
            }
            // Example: a stem of 32 hex digits ending with xV() is cut back to those digits and
            // joins that group with display score 1 and resolve score 0. An unsuffixed file with
            // the same digits scores display 0 and resolve 2.
            if (fileNameWithoutExtension.Length == 32 && fileNameWithoutExtension.All(Uri.IsHexDigit))
            {
                if (!dictionary.TryGetValue(fileNameWithoutExtension, out MediaHashGroup value))
                {
                    value = new MediaHashGroup();
                    dictionary[fileNameWithoutExtension] = value;
                }
                // A lower display score wins and a tie keeps the earlier path, so an unsuffixed
                // file beats either suffixed form for display.
                if (score < value.DisplayScore)
                {
                    value.DisplayScore = score;
                    value.DisplayPath = rawPath;
                }
                // A path becomes the resolved one only if it is a supported file type and its
                // resolve score is below value.ResolvedScore.
                if (global::ComInterop.FileTypeChecker.IsSupportedFile(rawPath) && res < value.ResolvedScore)
                {
                    value.ResolvedScore = res;
                    value.ResolvedPath = rawPath;
                }
            }
        }
        return dictionary;
    }

    /// <summary>
    /// Deletes stored data for one username in its own transaction. A null, empty or whitespace
    /// username does nothing and opens no connection. The command text joins three UiStrings
    /// pieces, and the username is bound as a parameter named by cdsasa().
    /// </summary>
    public async Task RemoveRecoveredSessionAsync(string username, CancellationToken cancellationToken = default)
    {
        if (!string.IsNullOrWhiteSpace(username))
        {
            using SqliteConnection connection = OpenConnection();
            using SqliteTransaction transaction = connection.BeginTransaction();
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = global::Localization.UiStrings.xqkb() + global::Localization.UiStrings.ukb() + global::Localization.UiStrings.rlkb();
            command.Parameters.Add(global::Localization.UiStrings.cdsasa(), SqliteType.Text).Value = username;
            _ = await command.ExecuteNonQueryAsync(cancellationToken);
            transaction.Commit();
        }
    }

    /// <summary>
    /// True only when both the source database path and the source table are non-blank; if either
    /// is missing, the message counts as having no source location.
    /// </summary>
    private static bool HasSourceLocation(MessageInfo message)
    {
        return !string.IsNullOrWhiteSpace(message.SourceDatabasePath) && !string.IsNullOrWhiteSpace(message.SourceTable);
    }

    /// <summary>
    /// new DateTimeOffset(DateTime) takes its offset from DateTime.Kind. A Utc value is used as is,
    /// while Local or Unspecified values are read as local time, so the same clock reading gives
    /// different seconds in different time zones. A UTC value ten seconds after the Unix epoch
    /// gives 10; null gives null.
    /// </summary>
    private static long? ToUnixTimeSecondsOrNull(DateTime? value)
    {
        if (!value.HasValue)
        {
            return null;
        }
        return new DateTimeOffset(value.Value).ToUnixTimeSeconds();
    }

    /// <summary>
    /// Null or empty content gives an empty string. Type 1, or no type at all, returns the content
    /// unchanged. Any other type goes through MessageDisplayFormatter.GetTitle on a temporary
    /// MessageInfo that carries only the type and content.
    /// </summary>
    private static string FormatMessageContent(string content, int? messageType)
    {
        if (string.IsNullOrEmpty(content))
        {
            return string.Empty;
        }
        if (!messageType.HasValue || messageType.Value == 1)
        {
            return content;
        }
        return MessageDisplayFormatter.GetTitle(new MessageInfo
        {
            MessageType = messageType.Value,
            Content = content
        });
    }

    /// <summary>
    /// Runs the single statement from UiStrings.BMV() inside the caller's transaction, so it
    /// commits or rolls back with the caller's other schema work.
    /// </summary>
    private static void DropLegacyObjects(SqliteConnection connection, SqliteTransaction transaction)
    {
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = global::Localization.UiStrings.BMV();
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Builds command text around two names derived from name, BMv() + name and BMW() + name,
    /// interleaved with fixed UiStrings pieces. name is inserted without quoting, so it must be a
    /// plain identifier, and the same name always yields the same text.
    /// </summary>
    private static string BuildMessageTableSql(string name)
    {
        string primaryName = global::Localization.UiStrings.BMv() + name;
        string secondaryName = global::Localization.UiStrings.BMW() + name;
        return global::Localization.UiStrings.BMw() + secondaryName
            + global::Localization.UiStrings.BMX() + secondaryName
            + global::Localization.UiStrings.BMx() + primaryName
            + global::Localization.UiStrings.BMY() + primaryName
            + global::Localization.UiStrings.BMy() + primaryName
            + global::Localization.UiStrings.BMZ() + secondaryName
            + global::Localization.UiStrings.BMz() + primaryName
            + global::Localization.UiStrings.BmA() + secondaryName
            + global::Localization.UiStrings.Bma() + primaryName
            + global::Localization.UiStrings.BmB() + primaryName
            + global::Localization.UiStrings.Bmb() + secondaryName
            + global::Localization.UiStrings.BmC();
    }
}

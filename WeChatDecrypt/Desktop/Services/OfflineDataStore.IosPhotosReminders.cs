/*
 * Reads photo-library and reminder rows out of the offline SQLite database into in-memory record
 * lists. Each method opens its own connection, runs a single query, and maps each row to a record
 * by column position. The reader, command and connection are released in nested finally blocks, so
 * they are closed on success, failure or cancellation. The cancellation token is passed to every
 * asynchronous step, so a cancelled call throws and the rows read so far are lost.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services.Interfaces;

namespace WeChatDecrypt.Desktop.Services;

public partial class OfflineDataStore : IChatroomMemberDataStore, ISearchCanonicalDataStore, IAvatarDataStore, IHardlinkMediaDataStore, IExtendedContentDataStore, IAssociatedMessageDataStore, IOfflineDataStore
{
    /// <summary>
    /// Returns every photo row that the query selects. When includeResiduals is true, an extra SQL
    /// fragment is added to the query. An empty table gives an empty list, not null.
    /// </summary>
    public async Task<IReadOnlyList<IosPhotoRecord>> GetIosPhotoRecordsAsync(bool includeResiduals, CancellationToken cancellationToken)
    {
        List<IosPhotoRecord> list = new List<IosPhotoRecord>();
        // The connection string is a fixed prefix followed by databasePath, so this method does
        // not use the shared OpenConnectionAsync helper.
        SqliteConnection sqliteConnection = new SqliteConnection(string.Concat(Localization.UiStrings.Gr(), databasePath));
        try
        {
            await sqliteConnection.OpenAsync(cancellationToken);
            // SeedTables runs on the open connection before the query, so the tables it sets up
            // exist when the query reads them.
            SeedTables(sqliteConnection);
            SqliteCommand cmd = sqliteConnection.CreateCommand();
            try
            {
                // The query is built from three fragments. The middle one is present only for
                // residual rows, and an empty string leaves the outer two joined directly.
                cmd.CommandText = string.Concat(Localization.UiStrings.bgt(), includeResiduals ? Localization.UiStrings.bgU() : string.Empty, Localization.UiStrings.bgu());
                SqliteDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken);
                try
                {
                    while (await reader.ReadAsync(cancellationToken))
                    {
                        // Columns are read by position, so the query must return these 25 columns
                        // in this order with non-null values. Integer flags count as true for any
                        // nonzero value, so 2 maps to true.
                        list.Add(new IosPhotoRecord
                        {
                            FileId = reader.GetString(0),
                            FileName = reader.GetString(1),
                            AssetDirectory = reader.GetString(2),
                            RelativePath = reader.GetString(3),
                            MediaType = reader.GetString(4),
                            AssetId = reader.GetInt64(5),
                            AssetSubtype = reader.GetInt32(6),
                            DateCreatedTime = reader.GetInt64(7),
                            TrashedTime = reader.GetInt64(8),
                            Width = reader.GetInt32(9),
                            Height = reader.GetInt32(10),
                            DurationSeconds = reader.GetDouble(11),
                            IsFavorite = reader.GetInt64(12) != 0,
                            IsHidden = reader.GetInt64(13) != 0,
                            IsDeleted = reader.GetInt64(14) != 0,
                            IsFilePresent = reader.GetInt64(15) != 0,
                            IsCloudPlaceholder = reader.GetInt64(16) != 0,
                            IsOrphanedFile = reader.GetInt64(17) != 0,
                            IsLivePhotoComplement = reader.GetInt64(18) != 0,
                            FileSize = reader.GetInt64(19),
                            Sha256 = reader.GetString(20),
                            UniformTypeIdentifier = reader.GetString(21),
                            SourceBackupPath = reader.GetString(22),
                            IsPhotoDataResidual = reader.GetInt64(23) != 0,
                            ResidualKind = reader.GetString(24)
                        });
                    }
                }
                finally
                {
                    // Disposal runs from the inside out: reader, then command, then connection, so
                    // nothing is closed while an inner object still uses it.
                    await reader.DisposeAsync();
                }
            }
            finally
            {
                await cmd.DisposeAsync();
            }
        }
        finally
        {
            await sqliteConnection.DisposeAsync();
        }
        return list;
    }

    /// <summary>
    /// Maps every row from the reminder query into records. It gets its open connection from
    /// OpenConnectionAsync instead of building one itself.
    /// </summary>
    public async Task<IReadOnlyList<IosReminderRecord>> GetIosRemindersAsync(CancellationToken cancellationToken)
    {
        List<IosReminderRecord> list = new List<IosReminderRecord>();
        SqliteConnection sqliteConnection = await OpenConnectionAsync(cancellationToken);
        try
        {
            SqliteCommand cmd = sqliteConnection.CreateCommand();
            try
            {
                cmd.CommandText = Localization.UiStrings.bgV();
                SqliteDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken);
                try
                {
                    while (await reader.ReadAsync(cancellationToken))
                    {
                        // Due and completion times are the only columns checked for NULL. A NULL
                        // in either becomes a null property, while the other columns must hold
                        // values. For example, a reminder with no due date gets DueTime null, and
                        // a Completed value of 1 maps to true.
                        list.Add(new IosReminderRecord
                        {
                            ReminderId = reader.GetInt64(0),
                            Title = reader.GetString(1),
                            Notes = reader.GetString(2),
                            CreatedTime = reader.GetInt64(3),
                            ModifiedTime = reader.GetInt64(4),
                            DueTime = (reader.IsDBNull(5) ? null : reader.GetInt64(5)),
                            CompletedTime = (reader.IsDBNull(6) ? null : reader.GetInt64(6)),
                            Completed = (reader.GetInt64(7) != 0),
                            Flagged = (reader.GetInt64(8) != 0),
                            MarkedForDeletion = (reader.GetInt64(9) != 0),
                            SourceDatabasePath = reader.GetString(10)
                        });
                    }
                }
                finally
                {
                    await reader.DisposeAsync();
                }
            }
            finally
            {
                await cmd.DisposeAsync();
            }
        }
        finally
        {
            await sqliteConnection.DisposeAsync();
        }
        // The list is returned only after all three disposals have finished.
        return list;
    }
}

/*
 * Clears cached data and returns row counts from the SQLite database at databasePath. Most methods
 * open their own connection from UiStrings.Gr() plus that path. CreateBaseTablesAsync and
 * CountExtendedContentRecordsAsync run on a connection the caller supplies, and the latter also on
 * the caller's transaction. Null or DBNull scalar results become zero.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services;

public partial class OfflineDataStore
{
	public async Task ClearCacheAsync(CancellationToken cancellationToken)
	{
		await using SqliteConnection connection = new SqliteConnection(Localization.UiStrings.Gr() + databasePath);
		await connection.OpenAsync(cancellationToken);
		// Table creation runs before the transaction begins, so a failed clear does not roll it
		// back.
		await CreateBaseTablesAsync(connection, cancellationToken);
		using SqliteTransaction transaction = connection.BeginTransaction();
		await using SqliteCommand command = connection.CreateCommand();
		command.Transaction = transaction;
		command.CommandText = Localization.UiStrings.bGN();
		await command.ExecuteNonQueryAsync(cancellationToken);
		// If this commit is not reached, disposing the transaction discards the clear.
		await transaction.CommitAsync(cancellationToken);
	}

	private static async Task CreateBaseTablesAsync(SqliteConnection connection, CancellationToken cancellationToken)
	{
		await using SqliteCommand command = connection.CreateCommand();
		command.CommandText = Localization.UiStrings.BMl();
		await command.ExecuteNonQueryAsync(cancellationToken);
	}

	private static async Task<long> CountExtendedContentRecordsAsync(SqliteConnection connection, SqliteTransaction transaction, ExtendedContentDomain domain, CancellationToken cancellationToken)
	{
		await using SqliteCommand command = connection.CreateCommand();
		command.Transaction = transaction;
		command.CommandText = Localization.UiStrings.bGn();
		// The domain enum is bound as its integer value.
		command.Parameters.AddWithValue(Localization.UiStrings.td(), (int)domain);
		object obj = await command.ExecuteScalarAsync(cancellationToken);
		// Converts with InvariantCulture; an empty result, such as null or DBNull, yields 0.
		return (obj == null || obj == DBNull.Value) ? 0L : Convert.ToInt64(obj, CultureInfo.InvariantCulture);
	}

	private async Task<long> CountRowsAsync(int? limit, CancellationToken cancellationToken)
	{
		await using SqliteConnection connection = new SqliteConnection(Localization.UiStrings.Gr() + databasePath);
		await connection.OpenAsync(cancellationToken);
		// SeedTables runs synchronously on this connection before the count query.
		SeedTables(connection);
		await using SqliteCommand command = connection.CreateCommand();
		string text;
		if (!limit.HasValue)
		{
			text = string.Empty;
		}
		else
		{
			// For limit 50 the suffix is bGo() followed by "50"; a null limit adds nothing.
			text = Localization.UiStrings.bGo() + limit.Value;
		}
		command.CommandText = Localization.UiStrings.bGO() + text;
		object obj = await command.ExecuteScalarAsync(cancellationToken);
		return (obj != null && obj != DBNull.Value) ? Convert.ToInt64(obj) : 0;
	}

	private async Task<long> CountPendingMessagesAsync(string key, CancellationToken cancellationToken)
	{
		// Unlike the other counters, this opens a fresh connection without creating or seeding
		// tables first.
		await using SqliteConnection connection = new SqliteConnection(Localization.UiStrings.Gr() + databasePath);
		await connection.OpenAsync(cancellationToken);
		await using SqliteCommand command = connection.CreateCommand();
		command.CommandText = Localization.UiStrings.kf() + key;
		object obj = await command.ExecuteScalarAsync(cancellationToken);
		return (obj == null || obj == DBNull.Value) ? 0 : Convert.ToInt64(obj);
	}
}

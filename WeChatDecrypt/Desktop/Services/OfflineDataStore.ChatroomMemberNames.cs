/*
 * Opens a SQLite connection to the store's database path and makes sure the base tables exist. It
 * then runs, inside one transaction, a first command followed by one parameterized command for
 * each usable chatroom member record. Because all commands share that transaction, the changes
 * either commit together or, on any exception, roll back together before the exception is
 * rethrown. It returns the summed affected-row counts of the per-record commands.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services.Interfaces;

namespace WeChatDecrypt.Desktop.Services;

public partial class OfflineDataStore : IAssociatedMessageDataStore, IOfflineDataStore, IAvatarDataStore, IHardlinkMediaDataStore, ISearchCanonicalDataStore, IExtendedContentDataStore, IChatroomMemberDataStore
{
	public async Task<long> ReplaceChatroomMemberNameRecordsAsync(IEnumerable<ChatroomMemberNameRecord> records, CancellationToken cancellationToken)
	{

		await using var connection =
			new SqliteConnection(
				$"{Localization.UiStrings.Gr()}{databasePath}");
		await connection.OpenAsync(cancellationToken);
		// Table creation runs before the transaction begins, so the later commands find their
		// tables.
		await CreateBaseTablesAsync(connection, cancellationToken);

		// One Unix-seconds timestamp is bound once and shared by every row written in this call.
		long now = DateTimeOffset.Now.ToUnixTimeSeconds();
		await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
		try
		{
			await using (var delete = connection.CreateCommand())
			{
				// Microsoft.Data.Sqlite requires a command on a connection with an open
				// transaction to have that transaction set explicitly.
				delete.Transaction = (SqliteTransaction)transaction;
				delete.CommandText = Localization.UiStrings.bhR();
				await delete.ExecuteNonQueryAsync(cancellationToken);
			}

			long inserted = 0;
			await using var command = connection.CreateCommand();
			command.Transaction = (SqliteTransaction)transaction;
			command.CommandText = Localization.UiStrings.bhr();
			// Parameters are created once and only their values change per record, so a single
			// command serves every row.
			var roomParameter = command.Parameters.Add(Localization.UiStrings.bgf(), SqliteType.Text);
			var memberParameter = command.Parameters.Add(Localization.UiStrings.bhS(), SqliteType.Text);
			var aliasParameter = command.Parameters.Add(Localization.UiStrings.bhs(), SqliteType.Text);
			var remarkParameter = command.Parameters.Add(Localization.UiStrings.bGU(), SqliteType.Text);
			var nickNameParameter = command.Parameters.Add(Localization.UiStrings.bGt(), SqliteType.Text);
			command.Parameters.Add(Localization.UiStrings.BPy(), SqliteType.Integer).Value = now;

			foreach (var record in records)
			{
				cancellationToken.ThrowIfCancellationRequested();
				// Records without a room or member username are skipped and add nothing to the
				// returned count.
				if (string.IsNullOrWhiteSpace(record.RoomUsername) || string.IsNullOrWhiteSpace(record.MemberUsername))
				{
					continue;
				}

				roomParameter.Value = record.RoomUsername;
				memberParameter.Value = record.MemberUsername;
				// Blank or whitespace-only optional names are stored as database NULL rather than
				// as text, so "  " becomes NULL.
				aliasParameter.Value = string.IsNullOrWhiteSpace(record.GroupAlias) ? DBNull.Value : record.GroupAlias;
				remarkParameter.Value = string.IsNullOrWhiteSpace(record.Remark) ? DBNull.Value : record.Remark;
				nickNameParameter.Value = string.IsNullOrWhiteSpace(record.NickName) ? DBNull.Value : record.NickName;
				// The rows this record's command affected are added to the returned total.
				inserted += await command.ExecuteNonQueryAsync(cancellationToken);
			}

			await transaction.CommitAsync(cancellationToken);
			return inserted;
		}
		catch
		{
			// Any failure, including cancellation partway through the loop, lands here, so no
			// partial set is committed.
			await transaction.RollbackAsync(cancellationToken);
			throw;
		}
	}
}

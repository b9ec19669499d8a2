/*
 * Reads lookup values for search and content views from the SQLite database at databasePath, with
 * each call opening and disposing its own connection. The emoticon lookup checks that a hash is 32
 * hex characters and consults ordinalStringCache before scanning query rows with FindCdnUrlInJson,
 * then caches the outcome. The search-message loader asks QueryMessagesAroundAsync for one message
 * tied to a search result's target local id, with an optional second attempt. The media-count
 * method gathers string-to-count pairs from one query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services.Interfaces;

namespace WeChatDecrypt.Desktop.Services;

public partial class OfflineDataStore : IAssociatedMessageDataStore,
                                IOfflineDataStore,
                                IAvatarDataStore,
                                IHardlinkMediaDataStore,
                                ISearchCanonicalDataStore,
                                IExtendedContentDataStore,
                                IChatroomMemberDataStore
{
    public async Task<string?> GetEmoticonCdnUrlAsync(string? hash, CancellationToken cancellationToken = default)
    {
        // Null, blank, wrong-length or non-hex input returns null before the cache or database is
        // touched; a 31-character hash ends here.
        if (string.IsNullOrWhiteSpace(hash) || hash!.Length != 32 || !hash.All(Uri.IsHexDigit))
            return null;

        // Lowercasing lets "AB12…" and "ab12…" share one cache entry and the same match in
        // FindCdnUrlInJson.
        var normalizedHash = hash.ToLowerInvariant();
        // The key combines databasePath with the hash, so entries for different databases stay
        // apart.
        var cacheKey = string.Concat(databasePath, Localization.UiStrings.dA(), normalizedHash);
        // A cached null is returned here too, so a hash already found to have no URL is not
        // queried again.
        if (ordinalStringCache.TryGetValue(cacheKey, out var cachedValue))
            return cachedValue;

        string? result = null;
        await using var connection = new SqliteConnection(string.Concat(Localization.UiStrings.Gr(), databasePath));
        await connection.OpenAsync(cancellationToken);
        await CreateBaseTablesAsync(connection, cancellationToken);
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = Localization.UiStrings.bGY();
            command.Parameters.AddWithValue(Localization.UiStrings.td(), 2);
            command.Parameters.AddWithValue(Localization.UiStrings.Bmc(), Localization.UiStrings.MY());
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // Checked per row, so a long scan stops promptly once cancelled.
                cancellationToken.ThrowIfCancellationRequested();
                if (reader.IsDBNull(0)) continue;
                result = FindCdnUrlInJson(reader.GetString(0), normalizedHash);
                // The first non-null match ends the scan, and later rows are never parsed.
                if (result is not null) break;
            }
            // A miss is stored as null; if cancellation throws mid-scan, nothing is cached.
            ordinalStringCache[cacheKey] = result;
        }
        return result;
    }

    internal async Task<MessageInfo?> LoadSearchMessageAsync(string chatName, UnifiedSearchResult request, bool retryOnEmpty, CancellationToken cancellationToken)
    {
        // With no target local id there is nothing to locate, so no query runs.
        if (request.TargetLocalId is null)
            return null;

        // Requests a single message for the request, with the eighth argument false on this first
        // attempt.
        var messages = await QueryMessagesAroundAsync(chatName,
                                                      1,
                                                      null,
                                                      null,
                                                      null,
                                                      false,
                                                      null,
                                                      false,
                                                      request,
                                                      cancellationToken)
                                   .ConfigureAwait(false);

        if (messages.Count == 0 && retryOnEmpty)
        {
            // The retry differs only in that eighth argument being true, and runs only when the
            // first attempt returned nothing.
            messages = await QueryMessagesAroundAsync(chatName,
                                                      1,
                                                      null,
                                                      null,
                                                      null,
                                                      false,
                                                      null,
                                                      true,
                                                      request,
                                                      cancellationToken)
                                   .ConfigureAwait(false);
        }

        return messages.Count == 0 ? null : messages[0];
    }

    public async Task<IReadOnlyDictionary<string, long>> GetAndroidMediaCategoryCountsAsync(CancellationToken cancellationToken = default)
    {
        // Ordinal comparison makes keys case-sensitive.
        var counts = new Dictionary<string, long>(StringComparer.Ordinal);
        await using var connection = new SqliteConnection(string.Concat(Localization.UiStrings.Gr(), databasePath));
        await connection.OpenAsync(cancellationToken);
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = Localization.UiStrings.bGy();
            command.Parameters.AddWithValue(Localization.UiStrings.BNG(), Localization.UiStrings.BEC());
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
                counts[reader.GetString(0)] = reader.GetInt64(1);
        }
        // With no rows, an empty dictionary is returned.
        return counts;
    }
}

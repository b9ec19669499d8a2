/*
 * Matches rows from a decrypted favorite full-text search database against favorite records that
 * were already imported, and turns each matching row into a unified search document. ParseAsync
 * fills in optional inputs and runs Parse on a worker thread. Parse indexes favorites, parts and
 * tag names in memory, checks the shadow table and its columns, then reads rows in id order and
 * files each one on the result as rejected, unresolved or resolved. Resolved rows pass through
 * BuildDocument, which uses the whitespace helpers to pick a title and to build body and keyword
 * text. A missing database, duplicate favorite ids, schema gaps and SQLite errors are reported
 * through ErrorReason rather than thrown, while cancellation is rethrown.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Records;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services;

public sealed class FavoriteSearchParser
{
    /// <summary>
    /// Reason codes stored on the result: the first four set ErrorReason for the whole run, the
    /// next five label rejected rows, and the last three label unresolved rows.
    /// </summary>
    public const string DatabaseUnavailable = "favorite_search_database_unavailable";
    public const string ShadowTableMissing = "favorite_fts_shadow_missing";
    public const string ShadowColumnsMissing = "favorite_fts_shadow_columns_missing";
    public const string DuplicateCanonicalFavoriteId = "duplicate_canonical_favorite_id";
    public const string InvalidShadowRowId = "invalid_shadow_row_id";
    public const string InvalidFavoriteLocalId = "invalid_favorite_local_id";
    public const string InvalidFavoriteType = "invalid_favorite_type";
    public const string InvalidFavoriteUpdateTime = "invalid_favorite_update_time";
    public const string DuplicateShadowFavoriteId = "duplicate_shadow_favorite_id";
    public const string OrphanFavorite = "orphan_favorite";
    public const string FavoriteTypeMismatch = "favorite_type_mismatch";
    public const string FavoriteUpdateTimeMismatch = "favorite_update_time_mismatch";

    /// <summary>
    /// Written into every document as SourceDatabasePath; it is a fixed relative path, not the path
    /// that was actually opened.
    /// </summary>
    private const string FavoriteSearchDatabaseRelativePath = "favorite/favorite_fts.db";
    private const string FavoriteSearchTable = "fav_fts_v1_content";
    private static readonly string[] RequiredSchemaColumns =
    {
        FavoriteSearchSchemaAnalyzer.IdColumn,
        FavoriteSearchSchemaAnalyzer.FavoriteIdColumn,
        FavoriteSearchSchemaAnalyzer.FavoriteTypeColumn,
        FavoriteSearchSchemaAnalyzer.UpdateTimeColumn,
        FavoriteSearchSchemaAnalyzer.FacetContentColumn
    };

    /// <summary>
    /// Throws only when favorites is null; null parts, tags or bindings become empty arrays, so
    /// Parse never receives null. The token goes to Task.Run, so an already cancelled token yields
    /// a cancelled task without running Parse, and it also goes to Parse, which checks it on every
    /// row.
    /// </summary>
    public static Task<FavoriteSearchImportResult> ParseAsync(
        string? decryptedFavoriteSearchDatabasePath,
        IReadOnlyList<FavoriteRecord> favorites,
        IReadOnlyList<FavoritePartRecord>? parts = null,
        IReadOnlyList<FavoriteTagRecord>? tags = null,
        IReadOnlyList<FavoriteTagBindingRecord>? tagBindings = null,
        CancellationToken cancellationToken = default)
    {
        if (favorites is null)
        {
            throw new ArgumentNullException(nameof(favorites));
        }

        return Task.Run(
            () => Parse(
                decryptedFavoriteSearchDatabasePath,
                favorites,
                parts ?? Array.Empty<FavoritePartRecord>(),
                tags ?? Array.Empty<FavoriteTagRecord>(),
                tagBindings ?? Array.Empty<FavoriteTagBindingRecord>(),
                cancellationToken),
            cancellationToken);
    }

    /// <summary>
    /// Unpacks an existing favorite import into the main overload, which then applies the same null
    /// handling to its lists.
    /// </summary>
    public static Task<FavoriteSearchImportResult> ParseAsync(
        string? decryptedFavoriteSearchDatabasePath,
        FavoriteImportResult favoriteImport,
        CancellationToken cancellationToken = default)
    {
        if (favoriteImport is null)
        {
            throw new ArgumentNullException(nameof(favoriteImport));
        }

        return ParseAsync(
            decryptedFavoriteSearchDatabasePath,
            favoriteImport.Favorites,
            favoriteImport.Parts,
            favoriteImport.Tags,
            favoriteImport.TagBindings,
            cancellationToken);
    }

    private static FavoriteSearchImportResult Parse(
        string? databasePath,
        IReadOnlyList<FavoriteRecord> favorites,
        IReadOnlyList<FavoritePartRecord> parts,
        IReadOnlyList<FavoriteTagRecord> tags,
        IReadOnlyList<FavoriteTagBindingRecord> tagBindings,
        CancellationToken cancellationToken)
    {
        // CanonicalFavoriteRows is set first, so early-exit results still report how many
        // favorites were supplied.
        var result = new FavoriteSearchImportResult
        {
            CanonicalFavoriteRows = favorites.Count
        };

        // A null, blank or nonexistent path returns before any favorite is indexed.
        if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath))
        {
            result.ErrorReason = DatabaseUnavailable;
            return result;
        }

        // Favorites are keyed by LocalId so that each shadow row maps to exactly one favorite; a
        // second favorite with the same LocalId fails the whole run.
        var favoriteByLocalId = new Dictionary<long, FavoriteRecord>();
        foreach (var favorite in favorites)
        {
            if (!favoriteByLocalId.TryAdd(favorite.LocalId, favorite))
            {
                result.ErrorReason = DuplicateCanonicalFavoriteId;
                return result;
            }
        }

        // Parts are sorted by Ordinal, so the first non-blank part title or description in
        // BuildDocument follows ordinal order; a favorite without parts has no entry here.
        var partsByFavorite = parts
            .GroupBy(part => part.FavoriteLocalId)
            .ToDictionary(
                group => group.Key,
                group => group.OrderBy(part => part.Ordinal).ToArray());

        // When several tags share a LocalId, the first one in input order wins.
        var tagsByLocalId = tags
            .GroupBy(tag => tag.LocalId)
            .ToDictionary(group => group.Key, group => group.First());
        // Only bindings with OperationCode 1 count. Unknown tag ids and blank names are dropped
        // and repeats removed, e.g. bindings to tags 5, 5 and an unknown 9 give one name.
        var tagNamesByFavorite = tagBindings
            .Where(binding => binding.OperationCode == 1)
            .GroupBy(binding => binding.FavoriteLocalId)
            .ToDictionary(
                group => group.Key,
                group => group
                    .Select(binding => tagsByLocalId.TryGetValue(binding.TagLocalId, out var tag) ? tag.Name : string.Empty)
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Distinct(StringComparer.Ordinal)
                    .ToArray());

        try
        {
            using var connection = SqliteConnectionFactory.OpenConnection(databasePath, SqliteCacheMode.Default);
            connection.Open();
            // The table is checked before the columns because table_info on a missing table
            // returns no rows and would report every column missing.
            if (!TableExists(connection, FavoriteSearchTable))
            {
                result.ErrorReason = ShadowTableMissing;
                return result;
            }

            var missingColumns = GetMissingColumns(connection, FavoriteSearchTable, RequiredSchemaColumns);
            if (missingColumns.Length > 0)
            {
                result.ErrorReason = ShadowColumnsMissing;
                result.SetMissingShadowColumns(missingColumns);
                return result;
            }

            using var command = connection.CreateCommand();
            // The column order here fixes the reader ordinals used below: 0 row id, 1 facet
            // content, 2 favorite id, 3 update time, 4 type. Ordering by row id means that, among
            // duplicate favorite ids, the lowest row id is kept.
            command.CommandText = $"""
                SELECT
                    {FavoriteSearchSchemaAnalyzer.IdColumn},
                    {FavoriteSearchSchemaAnalyzer.FacetContentColumn},
                    {FavoriteSearchSchemaAnalyzer.FavoriteIdColumn},
                    {FavoriteSearchSchemaAnalyzer.UpdateTimeColumn},
                    {FavoriteSearchSchemaAnalyzer.FavoriteTypeColumn}
                FROM {FavoriteSearchTable}
                ORDER BY {FavoriteSearchSchemaAnalyzer.IdColumn};
                """;

            using var reader = command.ExecuteReader();
            // An id enters this set only after all four numeric fields parse, so a malformed row
            // does not claim a favorite id.
            var seenFavoriteIds = new HashSet<long>();
            while (reader.Read())
            {
                // Checked per row; the catch below rethrows the exception instead of turning it
                // into ErrorReason.
                cancellationToken.ThrowIfCancellationRequested();

                // The row is built up field by field with `with`, so each rejection carries
                // whatever was read before the failing field, e.g. a row with a null favorite id
                // keeps its text and SourceRowId while FavoriteLocalId stays at its default.
                var supplemental = new FavoriteSearchRow
                {
                    SupplementalText = ReadText(reader, 1)
                };

                if (!TryReadInt64(reader, 0, out var sourceRowId))
                {
                    result.AddRejected(supplemental, InvalidShadowRowId);
                    continue;
                }

                supplemental = supplemental with { SourceRowId = sourceRowId };
                if (!TryReadInt64(reader, 2, out var favoriteId))
                {
                    result.AddRejected(supplemental, InvalidFavoriteLocalId);
                    continue;
                }

                supplemental = supplemental with { FavoriteLocalId = favoriteId };
                if (!TryReadInt64(reader, 3, out var sourceUpdateTime))
                {
                    result.AddRejected(supplemental, InvalidFavoriteUpdateTime);
                    continue;
                }

                supplemental = supplemental with { UpdateTime = sourceUpdateTime };
                if (!TryReadInt32(reader, 4, out var sourceType))
                {
                    result.AddRejected(supplemental, InvalidFavoriteType);
                    continue;
                }

                supplemental = supplemental with { FavoriteType = sourceType };
                // The second and later rows for the same favorite id are rejected even when they
                // would otherwise match.
                if (!seenFavoriteIds.Add(favoriteId))
                {
                    result.AddRejected(supplemental, DuplicateShadowFavoriteId);
                    continue;
                }

                // Well-formed rows that fail to match go to unresolved rather than rejected; type
                // and update time must equal the favorite's values exactly, so a shadow row with
                // an older update time is unresolved.
                if (!favoriteByLocalId.TryGetValue(favoriteId, out var favorite))
                {
                    result.AddUnresolved(supplemental, OrphanFavorite);
                    continue;
                }

                if (favorite.Type != sourceType)
                {
                    result.AddUnresolved(supplemental, FavoriteTypeMismatch);
                    continue;
                }

                if (favorite.UpdateTime != sourceUpdateTime)
                {
                    result.AddUnresolved(supplemental, FavoriteUpdateTimeMismatch);
                    continue;
                }

                // Favorites without parts or tag bindings get empty arrays.
                partsByFavorite.TryGetValue(favoriteId, out var favoriteParts);
                tagNamesByFavorite.TryGetValue(favoriteId, out var favoriteTags);
                var document = BuildDocument(
                    sourceRowId,
                    supplemental.SupplementalText,
                    favorite,
                    favoriteParts ?? Array.Empty<FavoritePartRecord>(),
                    favoriteTags ?? Array.Empty<string>());

                result.AddResolved(
                    supplemental with
                    {
                        Status = FavoriteSearchRowStatuses.Resolved,
                        FailureReason = null
                    },
                    document);
            }

            return result;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (SqliteException exception)
        {
            // Rows already added to the result stay there; only ErrorReason is set, to the SQLite
            // message.
            result.ErrorReason = exception.Message;
            return result;
        }
    }

    /// <summary>
    /// Tags merge the favorite's XML tag names with the bound names, in that order, without blanks
    /// or repeats. The title is the first of these that is non-empty after collapsing: favorite
    /// title, favorite description, first non-blank part title, first non-blank part description,
    /// supplemental text. Body and keywords are collapsed, deduplicated and space-joined:
    /// description, part descriptions, part titles and text for the body; tags, part formats and
    /// data ids for the keywords.
    /// </summary>
    private static UnifiedSearchDocument BuildDocument(
        long sourceRowId,
        string supplementalText,
        FavoriteRecord favorite,
        IReadOnlyList<FavoritePartRecord> parts,
        IReadOnlyList<string> tagNames)
    {
        var tags = favorite.XmlTagNames
            .Concat(tagNames)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        var title = FirstNonEmpty(
            favorite.Title,
            favorite.Description,
            parts.Select(part => part.Title).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)),
            parts.Select(part => part.Description).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)),
            supplementalText);
        var body = CollapseWhitespace(new[] { favorite.Description }
            .Concat(parts.Select(part => part.Description))
            .Concat(parts.Select(part => part.Title))
            .Append(supplementalText));
        var keywords = CollapseWhitespace(tags
            .Concat(parts.Select(part => part.Format))
            .Concat(parts.Select(part => part.DataId)));

        return new UnifiedSearchDocument
        {
            Domain = UnifiedSearchDomain.Favorite,
            CanonicalKey = "favorite:" + favorite.LocalId.ToString(CultureInfo.InvariantCulture),
            SourceDatabaseRole = DecryptedDatabaseRole.FavoriteSearch,
            SourceDatabasePath = FavoriteSearchDatabaseRelativePath,
            SourceTable = FavoriteSearchTable,
            SourceRowId = sourceRowId,
            Title = title,
            Body = body,
            Keywords = keywords,
            SortTime = favorite.UpdateTime,
            FavoriteLocalId = favorite.LocalId,
            TargetDatabasePath = favorite.SourceDatabasePath,
            TargetTable = favorite.SourceTable,
            TargetLocalId = favorite.SourceRowId,
            IsResolved = true
        };
    }

    /// <summary>
    /// Returns the first value that is still non-empty after whitespace collapsing, so a title made
    /// only of control characters falls through to the next candidate; if none qualifies, returns
    /// an empty string.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            var normalized = CollapseWhitespace(value);
            if (normalized.Length > 0)
            {
                return normalized;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Collapses each value, drops empties, removes exact duplicates while keeping first-seen
    /// order, and joins the rest with single spaces, e.g. "a  b", null, "a b", "c" gives "a b c".
    /// </summary>
    private static string CollapseWhitespace(IEnumerable<string?> values)
    {
        return string.Join(
            " ",
            values
                .Select(CollapseWhitespace)
                .Where(value => value.Length > 0)
                .Distinct(StringComparer.Ordinal));
    }

    /// <summary>
    /// Runs of whitespace or control characters become one space. Because lastWasSpace starts true,
    /// leading runs are dropped, and Trim removes a trailing space, e.g. "\t foo\n\nbar " gives
    /// "foo bar".
    /// </summary>
    private static string CollapseWhitespace(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(value.Length);
        var lastWasSpace = true;
        foreach (var character in value)
        {
            if (char.IsWhiteSpace(character) || char.IsControl(character))
            {
                if (!lastWasSpace)
                {
                    builder.Append(' ');
                    lastWasSpace = true;
                }
                continue;
            }

            builder.Append(character);
            lastWasSpace = false;
        }

        return builder.ToString().Trim();
    }

    private static bool TableExists(SqliteConnection connection, string tableName)
    {
        using var command = connection.CreateCommand();
        // A parameterized lookup in sqlite_master that matches only objects of type 'table'; a
        // view with the same name does not count.
        command.CommandText = "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = $name LIMIT 1;";
        command.Parameters.AddWithValue("$name", tableName);
        return command.ExecuteScalar() is not null;
    }

    private static string[] GetMissingColumns(
        SqliteConnection connection,
        string tableName,
        IEnumerable<string> expectedColumns)
    {
        var existingColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA table_info(\"" + tableName.Replace("\"", "\"\"") + "\");";
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                if (!reader.IsDBNull(1))
                {
                    existingColumns.Add(reader.GetString(1));
                }
            }
        }

        return expectedColumns.Where(name => !existingColumns.Contains(name)).ToArray();
    }

    /// <summary>
    /// Null gives an empty string, text is returned as is, blobs are decoded as UTF-8, and any
    /// other value goes through invariant-culture Convert.ToString.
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
    /// Accepts integral CLR values, plus strings parsed as invariant integers (surrounding
    /// whitespace and a sign allowed). Nulls, reals and blobs fail, so 3.0 stored as REAL is
    /// rejected. On failure, value is 0.
    /// </summary>
    private static bool TryReadInt64(SqliteDataReader reader, int ordinal, out long value)
    {
        value = 0;
        if (reader.IsDBNull(ordinal))
        {
            return false;
        }

        var raw = reader.GetValue(ordinal);
        return raw switch
        {
            long integer => TryInteger(integer, out value),
            int integer => TryInteger(integer, out value),
            short integer => TryInteger(integer, out value),
            byte integer => TryInteger(integer, out value),
            string text => long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value),
            _ => false
        };
    }

    /// <summary>
    /// The assignment sits inside the expression, so value stays 0 unless the long fits in int;
    /// e.g. 3000000000 fails the range check.
    /// </summary>
    private static bool TryReadInt32(SqliteDataReader reader, int ordinal, out int value)
    {
        value = 0;
        return TryReadInt64(reader, ordinal, out var longValue) &&
               longValue is >= int.MinValue and <= int.MaxValue &&
               (value = (int)longValue) == longValue;
    }

    /// <summary>
    /// Lets each integer case in the switch widen to long and report success in one expression.
    /// </summary>
    private static bool TryInteger(long rawValue, out long value)
    {
        value = rawValue;
        return true;
    }
}

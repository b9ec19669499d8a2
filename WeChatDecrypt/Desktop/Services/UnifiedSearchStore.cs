/*
 * Keeps a per-account full-text search index in a SQLite file. Documents handed in are normalized,
 * fingerprinted and written to unified_search_documents, and triggers mirror each row into the
 * FTS5 table documents_fts under the same rowid. RebuildAsync makes the stored set for an account
 * equal to the given set, while AddDocumentsAsync only inserts or updates, and both skip rows
 * whose fingerprint is unchanged. SearchAsync turns a query into an OR of quoted FTS5 tokens,
 * pages through bm25-ranked candidates and keeps only rows containing every CJK run of the query.
 * Each public method opens fresh unpooled connections, and the constructor creates the schema and
 * runs an integrity check before any of them can be called.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services.Interfaces;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Holds no open connection between calls; its only state is the resolved database path, so
/// concurrent calls each get their own connection.
/// </summary>
public sealed class UnifiedSearchStore : IUnifiedSearchStore
{
    /// <summary>
    /// Upper bound for one page of search results; larger limits are clamped down to it and values
    /// below 1 are raised to 1.
    /// </summary>
    private const int MaxLimit = 200;
    /// <summary>
    /// Largest offset SearchAsync accepts; with MaxLimit, the widest window collected in memory is
    /// 10,200 results.
    /// </summary>
    private const int MaxOffset = 10_000;
    /// <summary>
    /// Query length cap counted in Unicode scalar values, so a character made of a surrogate pair
    /// counts once.
    /// </summary>
    private const int MaxQueryRunes = 256;
    /// <summary>
    /// Cap on FTS rows scanned per search across all pages; matches ranked after this many
    /// candidates are never returned, even when the requested window is not yet full.
    /// </summary>
    private const int MaxFtsCandidates = 20_000;
    /// <summary>
    /// Rows fetched per paged query; the last page shrinks so the scan never passes
    /// MaxFtsCandidates.
    /// </summary>
    private const int MaxCandidatesPerPage = 512;
    /// <summary>
    /// Absolute path resolved once in the constructor, so a relative path does not follow later
    /// changes to the working directory.
    /// </summary>
    private readonly string databasePath;

    /// <summary>
    /// Resolves the path, creates its parent directory and runs Initialize synchronously, so the
    /// schema, the snippet column, the triggers and the quick_check are all in place before the
    /// object exists; any failure there propagates out of the constructor.
    /// </summary>
    public UnifiedSearchStore(string databasePath)
    {
        if (string.IsNullOrWhiteSpace(databasePath))
            throw new ArgumentException("Database path cannot be empty.", nameof(databasePath));

        this.databasePath = Path.GetFullPath(databasePath);
        // GetDirectoryName returns null for a root path such as a drive root, which is refused
        // here because the database file needs a containing directory.
        Directory.CreateDirectory(Path.GetDirectoryName(this.databasePath)
            ?? throw new InvalidOperationException("Unified search database path has no directory."));
        Initialize();
    }

    /// <summary>
    /// Makes the account's stored documents match exactly the given set in one transaction: new
    /// keys are inserted, changed ones updated, unchanged ones skipped, and every stored key absent
    /// from the input is deleted. An empty input therefore deletes all of the account's documents.
    /// The counts in the result are read after commit on fresh connections.
    /// </summary>
    public async Task<UnifiedSearchRebuildResult> RebuildAsync(
        string accountKey,
        IEnumerable<UnifiedSearchDocument> documents,
        CancellationToken cancellationToken = default)
    {
        var normalizedAccountKey = NormalizeRequired(accountKey, nameof(accountKey));
        if (documents == null)
            throw new ArgumentNullException(nameof(documents));

        // Keyed by domain and canonical key; when the input repeats a key, the later document
        // replaces the earlier one, so it is written once and counted once.
        var desired = new Dictionary<DocumentKey, DocumentRow>();
        foreach (var document in documents)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // PrepareDocument throws on a null entry, an undefined domain or a blank canonical
            // key; this loop runs before any connection opens, so such input leaves the database
            // untouched.
            var prepared = PrepareDocument(document);
            desired[new DocumentKey(prepared.Domain, prepared.CanonicalKey)] = prepared;
        }

        var result = new UnifiedSearchRebuildResult();

        // The read, the writes and the deletes below share this connection and transaction, so
        // they commit or roll back together.
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var committed = false;
        UnifiedSearchRebuildResult? committedResult = null;
        try
        {
            // Read on the same transaction so the comparison and the writes it drives form one
            // unit.
            var existing = await ReadExistingAsync(connection, transaction, normalizedAccountKey, cancellationToken)
                .ConfigureAwait(false);
            // One Unix-seconds timestamp is used for every insert and update in this run, so all
            // rows changed together share the same updated_at.
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            foreach (var item in desired)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A key already stored for this account is compared by fingerprint; a key not
                // found is new and falls through to InsertAsync.
                if (existing.TryGetValue(item.Key, out var existingValue))
                {
                    // DocumentFingerprint on a prepared row holds its SHA-256 fingerprint, and
                    // ContentHash holds the stored document_fingerprint. Equal hex strings mean
                    // every fingerprinted field matches, so the row is left untouched and
                    // updated_at keeps its old value.
                    if (string.Equals(existingValue.ContentHash, item.Value.DocumentFingerprint,
                        StringComparison.Ordinal))
                    {
                        result.UnchangedCount++;
                        continue;
                    }

                    // UpdateAsync keeps the row id, so the update trigger rewrites the paired
                    // documents_fts row in place.
                    await UpdateAsync(connection, transaction, normalizedAccountKey,
                        existingValue.DocumentId, item.Value, now, cancellationToken).ConfigureAwait(false);
                    result.UpdatedCount++;
                    continue;
                }

                await InsertAsync(connection, transaction, normalizedAccountKey, item.Value, now, cancellationToken)
                    .ConfigureAwait(false);
                result.AddedCount++;
            }

            // Second pass over the stored rows removes keys the input no longer contains; the
            // delete trigger drops their FTS rows.
            foreach (var item in existing)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (desired.ContainsKey(item.Key))
                    continue;
                await DeleteAsync(connection, transaction, normalizedAccountKey, item.Value.DocumentId, cancellationToken)
                    .ConfigureAwait(false);
                result.DeletedCount++;
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // Set right after the commit, so the catch below never attempts a rollback once the
            // changes are committed.
            committed = true;
            // Counts run on new connections after the commit, so they see the committed state; a
            // mismatch between documents and their FTS partners throws InvalidDataException while
            // the changes stay committed.
            result.DocumentCount = await CountDocumentsAsync(normalizedAccountKey, cancellationToken).ConfigureAwait(false);
            result.FtsRowCount = await CountFtsRowsAsync(normalizedAccountKey, cancellationToken).ConfigureAwait(false);
            if (result.DocumentCount != result.FtsRowCount)
                throw new InvalidDataException(
                    $"Unified search index is inconsistent after rebuild: documents={result.DocumentCount}, fts={result.FtsRowCount}.");
            committedResult = result;
        }
        catch
        {
            // Rolls back only if the commit was not reached and the transaction still has its
            // connection; CancellationToken.None is passed so a cancelled token cannot stop the
            // undo.
            if (!committed && transaction.Connection != null)
            {
                try { await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false); }
                catch (InvalidOperationException) { /* The original cancellation or I/O error is the useful error. */ }
            }
            // Rethrows the original exception with its stack intact.
            throw;
        }

        // Non-null here: the only path out of the try without an exception sets committedResult.
        return committedResult!;
    }

    /// <summary>
    /// Applies the same per-key insert, update or skip as RebuildAsync, but stored documents
    /// missing from the input are kept, so repeated calls accumulate documents for the account.
    /// </summary>
    public async Task<UnifiedSearchRebuildResult> AddDocumentsAsync(
        string accountKey,
        IEnumerable<UnifiedSearchDocument> documents,
        CancellationToken cancellationToken = default)
    {
        var normalizedAccountKey = NormalizeRequired(accountKey, nameof(accountKey));
        if (documents == null)
            throw new ArgumentNullException(nameof(documents));

        var desired = new Dictionary<DocumentKey, DocumentRow>();
        foreach (var document in documents)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var prepared = PrepareDocument(document);
            desired[new DocumentKey(prepared.Domain, prepared.CanonicalKey)] = prepared;
        }

        var result = new UnifiedSearchRebuildResult();
        // With no documents nothing is opened for writing; the result reports the current document
        // and FTS counts, with every change counter at zero.
        if (desired.Count == 0)
        {
            result.DocumentCount = await CountDocumentsAsync(normalizedAccountKey, cancellationToken).ConfigureAwait(false);
            result.FtsRowCount = await CountFtsRowsAsync(normalizedAccountKey, cancellationToken).ConfigureAwait(false);
            return result;
        }

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var committed = false;
        UnifiedSearchRebuildResult? committedResult = null;
        try
        {
            var existing = await ReadExistingAsync(connection, transaction, normalizedAccountKey, cancellationToken)
                .ConfigureAwait(false);
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            foreach (var item in desired)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (existing.TryGetValue(item.Key, out var existingValue))
                {
                    if (string.Equals(existingValue.ContentHash, item.Value.DocumentFingerprint,
                        StringComparison.Ordinal))
                    {
                        result.UnchangedCount++;
                        continue;
                    }

                    await UpdateAsync(connection, transaction, normalizedAccountKey,
                        existingValue.DocumentId, item.Value, now, cancellationToken).ConfigureAwait(false);
                    result.UpdatedCount++;
                    continue;
                }

                await InsertAsync(connection, transaction, normalizedAccountKey, item.Value, now, cancellationToken)
                    .ConfigureAwait(false);
                result.AddedCount++;
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            committed = true;
            // As in RebuildAsync, a mismatch throws after the commit, so the added and updated
            // rows remain.
            result.DocumentCount = await CountDocumentsAsync(normalizedAccountKey, cancellationToken).ConfigureAwait(false);
            result.FtsRowCount = await CountFtsRowsAsync(normalizedAccountKey, cancellationToken).ConfigureAwait(false);
            if (result.DocumentCount != result.FtsRowCount)
                throw new InvalidDataException(
                    $"Unified search index is inconsistent after rebuild: documents={result.DocumentCount}, fts={result.FtsRowCount}.");
            committedResult = result;
        }
        catch
        {
            if (!committed && transaction.Connection != null)
            {
                try { await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false); }
                catch (InvalidOperationException) { /* The original cancellation or I/O error is the useful error. */ }
            }
            throw;
        }

        return committedResult!;
    }

    /// <summary>
    /// Returns one page of ranked matches for the account, optionally limited to one domain. FTS5
    /// finds candidates where any query token matches; each candidate must then contain every CJK
    /// run of the query as a literal substring of its title, body or keywords. Candidates are read
    /// in pages until offset plus limit results are collected, so deeper pages cost more scanning.
    /// </summary>
    public async Task<IReadOnlyList<UnifiedSearchResult>> SearchAsync(
        string accountKey,
        string query,
        UnifiedSearchDomain? domain = null,
        int limit = 100,
        int offset = 0,
        CancellationToken cancellationToken = default)
    {
        var normalizedAccountKey = NormalizeRequired(accountKey, nameof(accountKey));
        // Counts runes but stops after MaxQueryRunes + 1, so a very long query is rejected without
        // enumerating all of it; a null query counts as empty and later yields no results.
        if ((query ?? string.Empty).EnumerateRunes().Take(MaxQueryRunes + 1).Count() > MaxQueryRunes)
            throw new ArgumentOutOfRangeException(nameof(query),
                $"Query must contain {MaxQueryRunes} Unicode scalar values or fewer.");
        // Offset must lie in 0 through MaxOffset; unlike limit, an out-of-range offset throws
        // rather than being clamped.
        if (offset is < 0 or > MaxOffset)
            throw new ArgumentOutOfRangeException(nameof(offset),
                $"Search result offset cannot exceed {MaxOffset}.");

        // The query goes through the same whitespace and control-character collapsing as stored
        // text, so the substring checks below compare like with like.
        var normalizedQuery = NormalizeDocumentText(query);
        var ftsQuery = BuildFtsQuery(normalizedQuery);
        // A blank query, or one with no letters, digits or CJK characters, produces no FTS
        // expression and returns an empty list without opening the database.
        if (ftsQuery == null)
            return [];

        // Each distinct CJK run of the query becomes a required term; a query without CJK
        // characters gives an empty array, which lets every candidate through the filter.
        var terms = CjkRuns(normalizedQuery).Distinct(StringComparer.Ordinal).ToArray();
        var boundedLimit = Math.Clamp(limit, 1, MaxLimit);
        // Example: offset 20 and limit 10 give a window of 30; the first 30 filtered matches are
        // collected and the last 10 of them returned. checked turns an overflow into an exception,
        // though the bounds above keep the sum at most 10,200.
        var requestedWindow = checked(offset + boundedLimit);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Joins FTS rows to documents by rowid. FTS5's bm25 is lower for better matches, so
        // ascending order puts the best first; ties fall back to newer sort_time and then higher
        // id, giving a fixed order for paging over the same query.
        command.CommandText = """
            SELECT d.id, d.domain, d.canonical_key, d.title, d.snippet,
                   d.body, d.keywords,
                   d.sort_time, bm25(documents_fts),
                   d.conversation_username, d.contact_username, d.favorite_local_id,
                   d.resolved_target_database_path, d.resolved_target_table,
                   d.resolved_target_local_id, d.is_resolved, d.resolution_reason
            FROM documents_fts
            JOIN unified_search_documents AS d ON d.id = documents_fts.rowid
            WHERE d.account_key = $accountKey
              AND documents_fts MATCH $ftsQuery
              AND ($domain IS NULL OR d.domain = $domain)
            ORDER BY bm25(documents_fts), d.sort_time DESC, d.id DESC
            LIMIT $limit OFFSET $offset;
            """;
        command.Parameters.AddWithValue("$accountKey", normalizedAccountKey);
        command.Parameters.AddWithValue("$ftsQuery", ftsQuery);
        // A null domain binds SQL NULL, which makes the $domain IS NULL test true and searches all
        // domains.
        command.Parameters.AddWithValue("$domain", domain.HasValue ? DomainToStorage(domain.Value) : DBNull.Value);
        // Limit and offset are bound once and only their values change per page, so the same
        // command is re-executed.
        var sqliteLimit = command.Parameters.Add("$limit", SqliteType.Integer);
        var sqliteOffset = command.Parameters.Add("$offset", SqliteType.Integer);

        var results = new List<UnifiedSearchResult>();
        var ftsProgress = 0;
        // Keeps fetching pages while the scan cap is not reached and the window is not full.
        while (ftsProgress < MaxFtsCandidates && results.Count < requestedWindow)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Example: after 19,968 rows only 32 remain under the cap, so the final page asks for
            // 32 rows instead of 512.
            var pageLimit = Math.Min(MaxCandidatesPerPage, MaxFtsCandidates - ftsProgress);
            sqliteLimit.Value = pageLimit;
            // The SQL offset is the number of FTS rows already read, not of accepted results,
            // because rejected rows still occupy positions in the ranked list.
            sqliteOffset.Value = ftsProgress;
            var retrievedRows = 0;
            await using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Counted before the filter, so rejected candidates advance the scan too.
                    ftsProgress++;
                    retrievedRows++;
                    var title = reader.GetString(3);
                    var body = reader.GetString(5);
                    var keywords = reader.GetString(6);
                    // Rejected when some CJK run of the query appears in none of the three stored
                    // text fields.
                    if (!ContainsNormalizedTerms(title, body, keywords, terms))
                        continue;

                    // Snippet falls back to the title when the stored snippet is null; Rank
                    // carries the raw bm25 score.
                    results.Add(new UnifiedSearchResult
                    {
                        DocumentId = reader.GetInt64(0),
                        Domain = DomainFromStorage(reader.GetString(1)),
                        CanonicalKey = reader.GetString(2),
                        Title = title,
                        Snippet = reader.IsDBNull(4) ? title : reader.GetString(4),
                        SortTime = reader.GetInt64(7),
                        Rank = reader.GetDouble(8),
                        ConversationUsername = ReadNullableText(reader, 9),
                        ContactUsername = ReadNullableText(reader, 10),
                        FavoriteLocalId = reader.IsDBNull(11) ? null : reader.GetInt64(11),
                        TargetDatabasePath = ReadNullableText(reader, 12),
                        TargetTable = ReadNullableText(reader, 13),
                        TargetLocalId = reader.IsDBNull(14) ? null : reader.GetInt64(14),
                        IsResolved = reader.GetInt64(15) != 0,
                        ResolutionReason = ReadNullableText(reader, 16)
                    });
                    // Stops reading mid-page once the window is full; the outer loop condition
                    // then ends the scan.
                    if (results.Count >= requestedWindow)
                        break;
                }
            }

            // A page shorter than requested means the FTS result set is exhausted.
            if (retrievedRows < pageLimit)
                break;
        }

        // Skips the first offset collected results; if fewer than offset rows matched, the
        // returned page is empty.
        return results.Skip(offset).Take(boundedLimit).ToArray();
    }

    /// <summary>
    /// Counts the account's stored documents on its own connection, outside any transaction.
    /// </summary>
    public async Task<long> CountDocumentsAsync(string accountKey, CancellationToken cancellationToken = default)
    {
        var normalizedAccountKey = NormalizeRequired(accountKey, nameof(accountKey));
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT count(*) FROM unified_search_documents WHERE account_key = $accountKey;";
        command.Parameters.AddWithValue("$accountKey", normalizedAccountKey);
        var raw = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt64(raw, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Counts the account's documents that have an FTS row with the same rowid; the rebuild methods
    /// compare it with CountDocumentsAsync to detect a document without its FTS partner.
    /// </summary>
    public async Task<long> CountFtsRowsAsync(string accountKey, CancellationToken cancellationToken = default)
    {
        var normalizedAccountKey = NormalizeRequired(accountKey, nameof(accountKey));
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT count(*) FROM documents_fts;";
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // The join filters by the document's account_key, so FTS rows whose rowid matches no
        // document of this account are not counted.
        await using var shadow = connection.CreateCommand();
        shadow.CommandText = """
            SELECT count(*)
            FROM unified_search_documents AS d
            JOIN documents_fts ON documents_fts.rowid = d.id
            WHERE d.account_key = $accountKey;
            """;
        shadow.Parameters.AddWithValue("$accountKey", normalizedAccountKey);
        var raw = await shadow.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt64(raw, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Creates or upgrades the schema on a fresh connection, then verifies the file. Each statement
    /// uses IF NOT EXISTS or checks first, so running it against an existing database leaves its
    /// data in place.
    /// </summary>
    private void Initialize()
    {
        using var connection = new SqliteConnection(BuildConnectionString());
        connection.Open();
        using (var command = connection.CreateCommand())
        {
            // journal_mode WAL is stored in the database file, whereas foreign_keys and
            // synchronous apply only to this connection, which is why OpenAsync sets them again.
            // The TRUNCATE checkpoint moves any leftover WAL content into the main file and
            // empties the WAL.
            command.CommandText = """
                PRAGMA journal_mode = WAL;
                PRAGMA foreign_keys = ON;
                PRAGMA synchronous = FULL;
                PRAGMA wal_checkpoint(TRUNCATE);

                CREATE TABLE IF NOT EXISTS unified_search_documents(
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    account_key TEXT NOT NULL,
                    domain TEXT NOT NULL CHECK (domain IN ('chats', 'contacts', 'favorites')),
                    canonical_key TEXT NOT NULL,
                    source_database_role TEXT,
                    source_database_path TEXT,
                    source_table TEXT,
                    source_rowid INTEGER,
                    title TEXT NOT NULL,
                    body TEXT NOT NULL,
                    keywords TEXT NOT NULL,
                    normalized_text TEXT NOT NULL,
                    document_fingerprint TEXT NOT NULL,
                    sort_time INTEGER NOT NULL DEFAULT 0,
                    conversation_username TEXT,
                    contact_username TEXT,
                    favorite_local_id INTEGER,
                    resolved_target_database_path TEXT,
                    resolved_target_table TEXT,
                    resolved_target_local_id INTEGER,
                    is_resolved INTEGER NOT NULL DEFAULT 0 CHECK (is_resolved IN (0, 1)),
                    resolution_reason TEXT,
                    updated_at INTEGER NOT NULL,
                    UNIQUE(account_key, domain, canonical_key)
                );
                CREATE INDEX IF NOT EXISTS idx_us_account_domain
                    ON unified_search_documents(account_key, domain, sort_time DESC, id DESC);
                CREATE INDEX IF NOT EXISTS idx_us_account_domain_sort
                    ON unified_search_documents(account_key, domain, sort_time DESC, id DESC);
                CREATE INDEX IF NOT EXISTS idx_us_conversation
                    ON unified_search_documents(account_key, conversation_username, sort_time DESC, id DESC)
                    WHERE conversation_username IS NOT NULL;
                CREATE INDEX IF NOT EXISTS idx_us_favorite_resolution
                    ON unified_search_documents(account_key, domain, is_resolved, resolved_target_database_path,
                        resolved_target_table, resolved_target_local_id, sort_time DESC, id DESC);
                CREATE VIRTUAL TABLE IF NOT EXISTS documents_fts USING fts5(
                    account_key UNINDEXED, domain UNINDEXED, canonical_key UNINDEXED, sort_time UNINDEXED,
                    conversation_username UNINDEXED, favorite_local_id UNINDEXED,
                    resolved_target_database_path UNINDEXED, resolved_target_table UNINDEXED,
                    title, body, keywords, normalized_text,
                    tokenize = 'unicode61'
                );
                """;
            // Only title, body, keywords and normalized_text are full-text indexed; the UNINDEXED
            // columns are stored in documents_fts but cannot match a query. The UNIQUE constraint
            // on account, domain and canonical key makes a DocumentKey identify at most one row
            // per account.
            command.ExecuteNonQuery();
        }

        // The search reads d.snippet, which the table above lacks: the column is added and left
        // null, so a result's snippet falls back to its title. The triggers write, update and delete
        // the documents_fts row paired with each document by rowid.
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT count(*) FROM pragma_table_info('unified_search_documents') WHERE name = 'snippet';";
            if (Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) == 0)
            {
                command.CommandText = "ALTER TABLE unified_search_documents ADD COLUMN snippet TEXT;";
                command.ExecuteNonQuery();
            }

            // The update trigger does not copy account_key, domain or canonical_key, which
            // UpdateAsync never changes either.
            command.CommandText = """
                CREATE TRIGGER IF NOT EXISTS unified_search_documents_ai AFTER INSERT ON unified_search_documents
                BEGIN
                    INSERT INTO documents_fts(rowid, account_key, domain, canonical_key, sort_time,
                        conversation_username, favorite_local_id, resolved_target_database_path,
                        resolved_target_table, title, body, keywords, normalized_text)
                    VALUES(new.id, new.account_key, new.domain, new.canonical_key, new.sort_time,
                        new.conversation_username, new.favorite_local_id, new.resolved_target_database_path,
                        new.resolved_target_table, new.title, new.body, new.keywords, new.normalized_text);
                END;
                CREATE TRIGGER IF NOT EXISTS unified_search_documents_au AFTER UPDATE ON unified_search_documents
                BEGIN
                    UPDATE documents_fts
                    SET sort_time = new.sort_time, conversation_username = new.conversation_username,
                        favorite_local_id = new.favorite_local_id,
                        resolved_target_database_path = new.resolved_target_database_path,
                        resolved_target_table = new.resolved_target_table, title = new.title, body = new.body,
                        keywords = new.keywords, normalized_text = new.normalized_text
                    WHERE rowid = old.id;
                END;
                CREATE TRIGGER IF NOT EXISTS unified_search_documents_ad AFTER DELETE ON unified_search_documents
                BEGIN
                    DELETE FROM documents_fts WHERE rowid = old.id;
                END;
                """;
            command.ExecuteNonQuery();
        }

        using var check = connection.CreateCommand();
        // quick_check returns the single row ok on success; otherwise its first message row goes
        // into the exception and the constructor fails.
        check.CommandText = "PRAGMA quick_check;";
        var checkResult = Convert.ToString(check.ExecuteScalar(), CultureInfo.InvariantCulture);
        if (!string.Equals(checkResult, "ok", StringComparison.Ordinal))
            throw new InvalidDataException("Unified search database failed integrity check: " + checkResult);
    }

    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(BuildConnectionString());
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA foreign_keys = ON; PRAGMA synchronous = FULL;";
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private string BuildConnectionString()
    {
        // Pooling is off, so disposing a connection closes the file instead of returning it to a
        // pool; ReadWriteCreate lets the first open create the file.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        };
        return builder.ToString();
    }

    /// <summary>
    /// Maps each stored key of the account to its row id and stored fingerprint. It runs on the
    /// caller's transaction so its reads belong to the same unit as the writes; an unknown stored
    /// domain makes DomainFromStorage throw, which aborts the whole operation.
    /// </summary>
    private static async Task<Dictionary<DocumentKey, ExistingRow>> ReadExistingAsync(
        SqliteConnection connection, SqliteTransaction transaction, string accountKey, CancellationToken cancellationToken)
    {
        var existing = new Dictionary<DocumentKey, ExistingRow>();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT id, domain, canonical_key, document_fingerprint
            FROM unified_search_documents
            WHERE account_key = $accountKey;
            """;
        command.Parameters.AddWithValue("$accountKey", accountKey);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var key = new DocumentKey(DomainFromStorage(reader.GetString(1)), reader.GetString(2));
            existing[key] = new ExistingRow(reader.GetInt64(0), reader.GetString(3));
        }

        return existing;
    }

    /// <summary>
    /// Inserts one row; the insert trigger then writes its FTS partner with rowid equal to the new
    /// id. A second row with the same account, domain and canonical key violates the UNIQUE
    /// constraint and throws, which the caller turns into a rollback.
    /// </summary>
    private static async Task InsertAsync(SqliteConnection connection, SqliteTransaction transaction,
        string accountKey, DocumentRow document, long updatedAt, CancellationToken cancellationToken)
    {
        await using (var command = CreateWriteCommand(connection, transaction))
        {
            command.CommandText = """
                INSERT INTO unified_search_documents(account_key, domain, canonical_key, source_database_role,
                    source_database_path, source_table, source_rowid, title, body, keywords, normalized_text,
                    document_fingerprint, sort_time, conversation_username, contact_username, favorite_local_id,
                    resolved_target_database_path, resolved_target_table, resolved_target_local_id, is_resolved,
                    resolution_reason, updated_at)
                VALUES($accountKey, $domain, $canonicalKey, $sourceDatabaseRole, $sourceDatabasePath, $sourceTable,
                    $sourceRowId, $title, $body, $keywords, $normalizedText, $documentFingerprint, $sortTime,
                    $conversationUsername, $contactUsername, $favoriteLocalId, $targetDatabasePath, $targetTable,
                    $targetLocalId, $isResolved, $resolutionReason, $updatedAt);
                """;
            BindDocument(command, accountKey, document, updatedAt);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Rewrites every content column of an existing row by id, scoped to the account, leaving the
    /// key columns unchanged. Exactly one row must change; otherwise InvalidDataException
    /// propagates and the caller's catch rolls the transaction back.
    /// </summary>
    private static async Task UpdateAsync(SqliteConnection connection, SqliteTransaction transaction,
        string accountKey, long documentId, DocumentRow document, long updatedAt,
        CancellationToken cancellationToken)
    {
        await using (var command = CreateWriteCommand(connection, transaction))
        {
            command.CommandText = """
                UPDATE unified_search_documents
                SET source_database_role = $sourceDatabaseRole, source_database_path = $sourceDatabasePath,
                    source_table = $sourceTable, source_rowid = $sourceRowId, title = $title, body = $body,
                    keywords = $keywords, normalized_text = $normalizedText,
                    document_fingerprint = $documentFingerprint, sort_time = $sortTime,
                    conversation_username = $conversationUsername, contact_username = $contactUsername,
                    favorite_local_id = $favoriteLocalId, resolved_target_database_path = $targetDatabasePath,
                    resolved_target_table = $targetTable, resolved_target_local_id = $targetLocalId,
                    is_resolved = $isResolved, resolution_reason = $resolutionReason,
                    updated_at = $updatedAt
                WHERE id = $documentId AND account_key = $accountKey;
                """;
            BindDocument(command, accountKey, document, updatedAt);
            // Added after BindDocument because $documentId is the one parameter this statement
            // needs that BindDocument does not add.
            command.Parameters.AddWithValue("$documentId", documentId);
            var updated = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            if (updated != 1)
                throw new InvalidDataException("Unified search update affected an unexpected number of rows.");
        }
    }

    /// <summary>
    /// Deletes one row by id within the account; the delete trigger removes the matching FTS row.
    /// Any row count other than one throws and rolls back the rebuild.
    /// </summary>
    private static async Task DeleteAsync(SqliteConnection connection, SqliteTransaction transaction,
        string accountKey, long documentId, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            DELETE FROM unified_search_documents
            WHERE id = $documentId AND account_key = $accountKey;
            """;
        command.Parameters.AddWithValue("$accountKey", accountKey);
        command.Parameters.AddWithValue("$documentId", documentId);
        var deleted = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        if (deleted != 1)
            throw new InvalidDataException("Unified search delete affected an unexpected number of rows.");
    }

    /// <summary>
    /// Microsoft.Data.Sqlite requires a command on a connection with a pending transaction to have
    /// that transaction set, so every write command is created through here.
    /// </summary>
    private static SqliteCommand CreateWriteCommand(SqliteConnection connection, SqliteTransaction transaction)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        return command;
    }

    /// <summary>
    /// Binds by name every parameter used by the insert and update statements. Source fields are
    /// non-null strings after PrepareDocument, so they bind directly; nullable fields go through
    /// DbOrNull so a C# null becomes SQL NULL. normalized_text receives SearchText, the CJK
    /// fragment list.
    /// </summary>
    private static void BindDocument(SqliteCommand command, string accountKey, DocumentRow document, long updatedAt)
    {
        command.Parameters.AddWithValue("$accountKey", accountKey);
        command.Parameters.AddWithValue("$domain", DomainToStorage(document.Domain));
        command.Parameters.AddWithValue("$canonicalKey", document.CanonicalKey);
        command.Parameters.AddWithValue("$sourceDatabaseRole", document.SourceDatabaseRole);
        command.Parameters.AddWithValue("$sourceDatabasePath", document.SourceDatabasePath);
        command.Parameters.AddWithValue("$sourceTable", document.SourceTable);
        command.Parameters.AddWithValue("$sourceRowId", document.SourceRowId);
        command.Parameters.AddWithValue("$conversationUsername", DbOrNull(document.ConversationUsername));
        command.Parameters.AddWithValue("$contactUsername", DbOrNull(document.ContactUsername));
        command.Parameters.AddWithValue("$favoriteLocalId", DbOrNull(document.FavoriteLocalId));
        command.Parameters.AddWithValue("$targetDatabasePath", DbOrNull(document.TargetDatabasePath));
        command.Parameters.AddWithValue("$targetTable", DbOrNull(document.TargetTable));
        command.Parameters.AddWithValue("$targetLocalId", DbOrNull(document.TargetLocalId));
        command.Parameters.AddWithValue("$title", document.Title);
        command.Parameters.AddWithValue("$body", document.Body);
        command.Parameters.AddWithValue("$keywords", document.Keywords);
        command.Parameters.AddWithValue("$normalizedText", document.SearchText);
        command.Parameters.AddWithValue("$sortTime", document.SortTime);
        // Stored as 0 or 1 to satisfy the is_resolved CHECK constraint.
        command.Parameters.AddWithValue("$isResolved", document.IsResolved ? 1 : 0);
        command.Parameters.AddWithValue("$resolutionReason", DbOrNull(document.ResolutionReason));
        command.Parameters.AddWithValue("$documentFingerprint", document.DocumentFingerprint);
        command.Parameters.AddWithValue("$updatedAt", updatedAt);
    }

    /// <summary>
    /// Turns an input document into a normalized row: the canonical key is trimmed, text fields
    /// have whitespace and control characters collapsed, optional strings left empty become null,
    /// and the fingerprint is computed last from the finished fields. FailureReason is the source
    /// of ResolutionReason.
    /// </summary>
    private static DocumentRow PrepareDocument(UnifiedSearchDocument? source)
    {
        // A null entry throws ArgumentException whose parameter name is "Domain", since nameof
        // yields only the member name.
        if (source == null)
            throw new ArgumentException("Unified search document entries cannot be null.", nameof(source.Domain));
        // IsDefined also rejects integers cast to the enum that match no member.
        if (!Enum.IsDefined(source.Domain))
            throw new ArgumentOutOfRangeException(nameof(source.Domain), "Unified search domain is invalid.");

        var canonicalKey = NormalizeRequired(source.CanonicalKey, "Unified search canonical key");
        var normalizedTitle = NormalizeDocumentText(source.Title);
        var normalizedBody = NormalizeDocumentText(source.Body);
        var normalizedKeywords = NormalizeDocumentText(source.Keywords);
        // Built from the normalized title, body and keywords, so it holds only CJK fragments of
        // those three fields.
        var normalizedText = BuildIndexableText(normalizedTitle, normalizedBody, normalizedKeywords);
        var prepared = new DocumentRow();
        prepared.Domain = source.Domain;
        prepared.CanonicalKey = canonicalKey;
        prepared.SourceDatabaseRole = NormalizeDocumentText(source.SourceDatabaseRole);
        prepared.SourceDatabasePath = NormalizeDocumentText(source.SourceDatabasePath);
        prepared.SourceTable = NormalizeDocumentText(source.SourceTable);
        prepared.SourceRowId = source.SourceRowId;
        prepared.Title = normalizedTitle;
        prepared.Body = normalizedBody;
        prepared.Keywords = normalizedKeywords;
        prepared.SearchText = normalizedText;
        prepared.SortTime = source.SortTime;
        prepared.ConversationUsername = Nullable(source.ConversationUsername);
        prepared.ContactUsername = Nullable(source.ContactUsername);
        prepared.FavoriteLocalId = source.FavoriteLocalId;
        prepared.TargetDatabasePath = Nullable(source.TargetDatabasePath);
        prepared.TargetTable = Nullable(source.TargetTable);
        prepared.TargetLocalId = source.TargetLocalId;
        prepared.IsResolved = source.IsResolved;
        prepared.ResolutionReason = Nullable(source.FailureReason);
        // Must stay after every field assignment because the fingerprint hashes the prepared
        // values; computed earlier, it would hash defaults and changed rows would compare equal.
        prepared.DocumentFingerprint = ComputeFingerprint(prepared);
        return prepared;
    }

    /// <summary>
    /// Hashes the prepared fields in a fixed order into a 64-character lowercase hex SHA-256
    /// string. Neither the account key nor updated_at is part of it, so identical content compares
    /// equal across runs. A field added to DocumentRow but not appended here would have changes to
    /// it alone skipped.
    /// </summary>
    private static string ComputeFingerprint(DocumentRow document)
    {
        var builder = new StringBuilder();
        AppendValue(builder, DomainToStorage(document.Domain));
        AppendValue(builder, document.CanonicalKey);
        AppendValue(builder, document.SourceDatabaseRole);
        AppendValue(builder, document.SourceDatabasePath);
        AppendValue(builder, document.SourceTable);
        AppendValue(builder, document.SourceRowId.ToString(CultureInfo.InvariantCulture));
        AppendValue(builder, document.Title);
        AppendValue(builder, document.Body);
        AppendValue(builder, document.Keywords);
        AppendValue(builder, document.SearchText);
        AppendValue(builder, document.SortTime.ToString(CultureInfo.InvariantCulture));
        AppendValue(builder, document.ConversationUsername);
        AppendValue(builder, document.ContactUsername);
        AppendValue(builder, document.FavoriteLocalId?.ToString(CultureInfo.InvariantCulture));
        AppendValue(builder, document.TargetDatabasePath);
        AppendValue(builder, document.TargetTable);
        AppendValue(builder, document.TargetLocalId?.ToString(CultureInfo.InvariantCulture));
        AppendValue(builder, document.IsResolved ? "1" : "0");
        AppendValue(builder, document.ResolutionReason);
        // Hashing the UTF-8 bytes of a string built with invariant-culture numbers keeps the
        // result independent of the current culture.
        var data = Encoding.UTF8.GetBytes(builder.ToString());
        return Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
    }

    /// <summary>
    /// Writes length, colon, value and a bar, so field boundaries cannot shift: "ab" then "c" gives
    /// 2:ab|1:c| while "a" then "bc" gives 1:a|2:bc|. Null and empty both encode as 0:|, so the
    /// fingerprint does not tell them apart.
    /// </summary>
    private static void AppendValue(StringBuilder builder, string? value)
    {
        var normalized = value ?? string.Empty;
        builder.Append(normalized.Length).Append(':').Append(normalized).Append('|');
    }

    /// <summary>
    /// Collects every CJK substring of length one to three from each CJK run and joins the distinct
    /// ones with spaces. A four-character run yields four single, three two-character and two
    /// three-character fragments, nine in all. Non-CJK text adds nothing here, since the title,
    /// body and keywords columns are indexed directly.
    /// </summary>
    private static string BuildIndexableText(params string[] values)
    {
        var fragments = new HashSet<string>(StringComparer.Ordinal);
        foreach (var value in values)
            foreach (var run in CjkRuns(value))
                for (var length = 1; length <= Math.Min(3, run.Length); length++)
                    for (var start = 0; start + length <= run.Length; start++)
                        fragments.Add(run.Substring(start, length));

        // Ordinal sorting makes the same inputs always produce the same string, which keeps the
        // fingerprint stable.
        return string.Join(' ', fragments.OrderBy(value => value, StringComparer.Ordinal));
    }

    /// <summary>
    /// Splits the query into word tokens of letters and digits and into CJK tokens, then ORs them
    /// as quoted FTS5 strings. CJK runs of up to three characters stay whole; longer runs become
    /// overlapping three-character pieces, the longest size stored in normalized_text. Example: a
    /// word, a space and a five-character CJK run yield the word plus three CJK pieces, four OR'd
    /// strings.
    /// </summary>
    private static string? BuildFtsQuery(string normalizedQuery)
    {
        if (string.IsNullOrWhiteSpace(normalizedQuery))
            return null;

        var tokens = new List<string>();
        var wordBuffer = new StringBuilder();
        var cjkBuffer = new StringBuilder();
        // Walks UTF-16 chars, so a character stored as a surrogate pair is neither CJK here nor a
        // letter or digit, and ends the current word.
        foreach (var value in normalizedQuery.Trim())
        {
            if (IsCjk(value))
            {
                // A CJK char ends any pending word, so a word and a CJK run never merge into one
                // token.
                FlushRun();
                cjkBuffer.Append(value);
            }
            else
            {
                FlushCjkRun();
                if (char.IsLetterOrDigit(value))
                    wordBuffer.Append(value);
                else
                    FlushRun();
            }
        }
        FlushRun();
        FlushCjkRun();

        // Duplicates are removed ignoring case, keeping the first spelling seen.
        var unique = tokens.Where(value => value.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (unique.Length == 0)
            return null;
        return string.Join(" OR ", unique.Select(QuoteFtsFragment));

        void FlushRun()
        {
            if (wordBuffer.Length == 0)
                return;
            tokens.Add(wordBuffer.ToString());
            wordBuffer.Clear();
        }

        void FlushCjkRun()
        {
            if (cjkBuffer.Length == 0)
                return;
            var text = cjkBuffer.ToString();
            // Example: a five-character run gives pieces starting at 0, 1 and 2, while a
            // two-character run is kept as one token.
            if (text.Length <= 3)
            {
                tokens.Add(text);
            }
            else
            {
                for (var start = 0; start + 3 <= text.Length; start++)
                    tokens.Add(text.Substring(start, 3));
            }
            cjkBuffer.Clear();
        }
    }

    /// <summary>
    /// True only if each term appears, by ordinal comparison, in at least one of the three fields;
    /// an empty term list returns true. A term split across two fields does not count.
    /// </summary>
    private static bool ContainsNormalizedTerms(string? title, string? body, string? keywords, IReadOnlyList<string> terms)
    {
        foreach (var term in terms)
        {
            if (!(title?.Contains(term, StringComparison.Ordinal) == true ||
                body?.Contains(term, StringComparison.Ordinal) == true ||
                keywords?.Contains(term, StringComparison.Ordinal) == true))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Yields each maximal run of consecutive CJK chars in order, dropping everything between runs;
    /// null or empty input yields nothing.
    /// </summary>
    private static IEnumerable<string> CjkRuns(string? value)
    {
        var current = new StringBuilder();
        foreach (var character in value ?? string.Empty)
        {
            if (IsCjk(character))
                current.Append(character);
            else if (current.Length > 0)
            {
                yield return current.ToString();
                current.Clear();
            }
        }

        if (current.Length > 0)
            yield return current.ToString();
    }

    /// <summary>
    /// Covers the CJK Unified Ideographs block, Extension A and the Compatibility Ideographs block,
    /// all single UTF-16 units; ideographs outside the Basic Multilingual Plane are not treated as
    /// CJK.
    /// </summary>
    private static bool IsCjk(char value) =>
        value is >= '\u4E00' and <= '\u9FFF' or >= '\u3400' and <= '\u4DBF' or >= '\uF900' and <= '\uFAFF';

    /// <summary>
    /// Wraps the token in double quotes as an FTS5 string, doubling any inner quote, so a word such
    /// as OR is matched as text rather than read as an operator.
    /// </summary>
    private static string QuoteFtsFragment(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Returns the normalized text, or null when normalization leaves nothing, so whitespace-only
    /// input is stored as SQL NULL.
    /// </summary>
    private static string? Nullable(string? value) => NormalizeDocumentText(value).Length == 0
        ? null
        : NormalizeDocumentText(value);

    /// <summary>
    /// Drops leading and trailing whitespace and control characters up to U+001F, and collapses
    /// each inner run of them to one space. Example: space, "a", tab, newline, "b", space becomes
    /// "a b". Null and empty input returns an empty string.
    /// </summary>
    private static string NormalizeDocumentText(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        var builder = new StringBuilder(value.Length);
        var whitespacePending = false;
        foreach (var current in value)
        {
            if (current <= '\u001F' || char.IsWhiteSpace(current))
            {
                // Marks a pending space only after text has been written, which is how leading
                // separators vanish; a trailing run is never flushed.
                whitespacePending = builder.Length > 0;
                continue;
            }

            if (whitespacePending)
            {
                builder.Append(' ');
                whitespacePending = false;
            }

            builder.Append(current);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Rejects null, empty or whitespace-only values and trims only the ends; inner whitespace is
    /// kept, so keys differing only in inner spacing stay distinct.
    /// </summary>
    private static string NormalizeRequired(string? value, string paramName)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException($"{paramName} cannot be empty.", paramName);
        return value.Trim();
    }

    /// <summary>
    /// Turns a C# null into DBNull.Value, which the provider binds as SQL NULL.
    /// </summary>
    private static object DbOrNull(object? value) => value ?? DBNull.Value;

    private static string? ReadNullableText(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

    /// <summary>
    /// Message, Contact and Favorite are stored as 'chats', 'contacts' and 'favorites', the values
    /// allowed by the domain CHECK constraint. Any other domain is stored as its lowercased member
    /// name, which the constraint refuses, so its inserts fail.
    /// </summary>
    private static string DomainToStorage(UnifiedSearchDomain domain) => domain switch
    {
        UnifiedSearchDomain.Message => "chats",
        UnifiedSearchDomain.Contact => "contacts",
        UnifiedSearchDomain.Favorite => "favorites",
        _ => domain.ToString().ToLowerInvariant()
    };

    /// <summary>
    /// The three stored names map back to their domains. Other values parse ignoring case;
    /// IsDefined rejects numeric strings that parse to no member, so any unknown stored value throws.
    /// </summary>
    private static UnifiedSearchDomain DomainFromStorage(string value)
    {
        switch (value)
        {
            case "chats": return UnifiedSearchDomain.Message;
            case "contacts": return UnifiedSearchDomain.Contact;
            case "favorites": return UnifiedSearchDomain.Favorite;
        }
        if (Enum.TryParse<UnifiedSearchDomain>(value, ignoreCase: true, out var domain)
            && Enum.IsDefined(domain))
            return domain;
        throw new InvalidDataException("Unknown unified search domain: " + value);
    }

    /// <summary>
    /// Value equality over domain and canonical key; the account is left out because each operation
    /// works on a single account. The key compares ordinally, matching SQLite's default BINARY
    /// collation on the UNIQUE constraint.
    /// </summary>
    private readonly record struct DocumentKey(UnifiedSearchDomain Domain, string CanonicalKey);

    /// <summary>
    /// DocumentId is the rowid used by UpdateAsync and DeleteAsync, and the same rowid identifies
    /// the paired FTS row.
    /// </summary>
    private readonly record struct ExistingRow(long DocumentId, string ContentHash);

    /// <summary>
    /// Holds a fully normalized document ready to bind. DocumentFingerprint carries the SHA-256
    /// fingerprint of the other fields.
    /// </summary>
    private sealed class DocumentRow
    {
        public UnifiedSearchDomain Domain { get; set; }
        public string CanonicalKey { get; set; } = string.Empty;
        public string SourceDatabaseRole { get; set; } = string.Empty;
        public string SourceDatabasePath { get; set; } = string.Empty;
        public string SourceTable { get; set; } = string.Empty;
        public long SourceRowId { get; set; }
        public string Title { get; set; } = string.Empty;
        public string Body { get; set; } = string.Empty;
        public string Keywords { get; set; } = string.Empty;
        /// <summary>
        /// Holds the space-separated CJK fragments from BuildIndexableText, written to
        /// normalized_text, not the full normalized text.
        /// </summary>
        public string SearchText { get; set; } = string.Empty;
        public long SortTime { get; set; }
        public string? ConversationUsername { get; set; }
        public string? ContactUsername { get; set; }
        public long? FavoriteLocalId { get; set; }
        public string? TargetDatabasePath { get; set; }
        public string? TargetTable { get; set; }
        public long? TargetLocalId { get; set; }
        public bool IsResolved { get; set; }
        public string? ResolutionReason { get; set; }
        public string DocumentFingerprint { get; set; } = string.Empty;
    }
}

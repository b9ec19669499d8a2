/*
 * Builds an in-memory index, keyed by message id, of the Msg table's attachment rows of type 6
 * whose two recorded file sizes agree and whose stored media path maps into the given message
 * store, and then answers per-message location lookups from it. LoadAsync must run first; it fills
 * the dictionary that FindLocation only reads. Each stored path is vetted and cut down by
 * TryCreateStrictRelativePath. A lookup returns a location only when every candidate that agrees
 * with the message points to that same location.
 */
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Helpers;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services;

namespace AdbBackup;

/// <summary>
/// Resolves attachment messages to exactly one file location inside a message store.
/// </summary>
internal sealed class AttachmentResolver
{
    private sealed record MediaEntry(string Username, string? MediaServerId, VersionedKey Location);

    /// <summary>
    /// One message id can own several rows, so each id maps to a list that FindLocation narrows
    /// down.
    /// </summary>
    private readonly Dictionary<long, List<MediaEntry>> records = new();

    /// <summary>
    /// Indexes only attachment type 6 rows whose recorded sizes agree and whose
    /// media path lies inside the given message store.
    /// </summary>
    internal static async Task<AttachmentResolver> LoadAsync(SqliteConnection connection, string messageStoreRoot, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentException.ThrowIfNullOrWhiteSpace(messageStoreRoot);
        ct.ThrowIfCancellationRequested();

        var index = new AttachmentResolver();
        // Only the last folder name of the store root is kept, e.g. "/data/store/" gives "store",
        // and it must be the first component of each accepted media path.
        var storeName = Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(messageStoreRoot)));
        var columnNames = await WeChatAndroidImportReader.LoadColumnNamesAsync(connection, "Msg", ct);
        // If any required column is absent, the empty index is returned, so every later lookup
        // yields null instead of the query failing.
        if (new[] { "Attach", "AttachTable", "MediaTable", "ImageTable", "VoiceTable", "FileTable", "Media_Service_Resource_File_Size" }
            .Any(column => !columnNames.Contains(column)))
        {
            return index;
        }

        // Without a Media_Service_Resource column, the literal NULL makes column 6 DBNull, so every
        // entry gets a null MediaServerId.
        var mediaServiceColumn = columnNames.Contains("Media_Service_Resource") ? "Media_Service_Resource" : "NULL";
        await using var command = connection.CreateCommand();
        command.CommandText = $"""
            SELECT Teng_MessageID, Session_Resource, Session_Resource_Type, Session_Resource_Size,
                   Session_Resource_File_Size, Session_Resource_Path, {mediaServiceColumn}
            FROM Msg
            WHERE Teng_MessageID IS NOT NULL AND Session_Resource IS NOT NULL
              AND Session_Resource_Type IS NOT NULL AND Teng_MessageID > 0
              AND Session_Resource_File_Size IS NOT NULL AND Session_Resource_File_Size > 0
              AND Session_Resource_File_Size = Media_Service_Resource_File_Size
            """;

        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // Rows with a null in columns 0 to 5 are skipped before the typed getters below read
            // them.
            if (reader.IsDBNull(0) || reader.IsDBNull(1) || reader.IsDBNull(2) || reader.IsDBNull(3) || reader.IsDBNull(4) || reader.IsDBNull(5))
            {
                continue;
            }

            var messageId = reader.GetInt64(0);
            var resource = reader.GetString(1);
            var fileSize = reader.GetInt64(3);
            // The query does not filter on type, so rows of types other than 6, blank resources
            // and mismatched sizes are dropped here.
            if (messageId <= 0 || string.IsNullOrWhiteSpace(resource) || reader.GetInt64(2) != 6 ||
                fileSize <= 0 || reader.GetInt64(4) != fileSize)
            {
                continue;
            }

            var relativePath = TryCreateStrictRelativePath(reader.GetString(5), storeName);
            if (relativePath == null)
            {
                continue;
            }

            var entry = new MediaEntry(resource, reader.IsDBNull(6) ? null : reader.GetString(6), new VersionedKey(relativePath, fileSize));
            // The first row seen for an id creates its list, and later rows with that id append to
            // it.
            if (!index.records.TryGetValue(messageId, out var existing))
            {
                index.records.Add(messageId, existing = new List<MediaEntry>());
            }

            existing.Add(entry);
        }

        return index;
    }

    internal VersionedKey? FindLocation(MessageInfo message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // Only messages tagged with the import reader's source role and a positive id can match an
        // entry.
        if (!string.Equals(message.SourceDatabaseRole, WeChatAndroidImportReader.SourceRole, StringComparison.Ordinal) ||
            message.Id <= 0 || !records.TryGetValue(message.Id, out var candidates))
        {
            return null;
        }

        var attachment = MessageDisplayFormatter.GetFileAttachment(message);
        if (attachment == null)
        {
            return null;
        }

        VersionedKey? matched = null;
        foreach (var candidate in candidates)
        {
            // Username must always match, but the length and id tests apply only when both sides
            // supply a value, e.g. TotalLength 0 or a blank AttachmentId skips that test.
            if (!string.Equals(candidate.Username, message.Username, StringComparison.Ordinal) ||
                (attachment.TotalLength > 0 && attachment.TotalLength != candidate.Location.Version) ||
                !string.IsNullOrWhiteSpace(attachment.AttachmentId) &&
                !string.IsNullOrWhiteSpace(candidate.MediaServerId) &&
                !string.Equals(attachment.AttachmentId, candidate.MediaServerId, StringComparison.Ordinal))
            {
                continue;
            }

            // Two agreeing candidates with different locations make the result ambiguous, so null
            // is returned; duplicates of one location are tolerated.
            if (matched != null && matched != candidate.Location)
            {
                return null;
            }

            matched = candidate.Location;
        }

        return matched;
    }

    private static string? TryCreateStrictRelativePath(string mediaPath, string storeName)
    {
        string? zeroPrefixedRelativePath = null;
        string? binaryRelativePath;
        // Only paths with one of these two prefixes are accepted, and the prefix is stripped; if
        // neither prefix matches, the method returns null.
        if (mediaPath.StartsWith("0/0/", StringComparison.Ordinal))
        {
            zeroPrefixedRelativePath = mediaPath[4..];
        }
        binaryRelativePath = mediaPath.StartsWith(".../", StringComparison.Ordinal)
            ? mediaPath[4..]
            : null;

        var relativePath = zeroPrefixedRelativePath ?? binaryRelativePath;
        if (relativePath == null)
        {
            return null;
        }

        var components = relativePath.Split('/');
        // At least three components are needed: the store name, the image folder type, and a file
        // part.
        if (components.Length < 3 || string.IsNullOrEmpty(storeName) || !string.Equals(components[0], storeName, StringComparison.Ordinal) ||
            components[1] != MessageMediaResolver.ImagePathType)
        {
            return null;
        }

        // Any empty, "." or "..", backslash-bearing, invalid-character, or dot- or space-ending
        // component rejects the path; otherwise the store name is dropped, e.g. "0/0/store/T/x"
        // with T the image type gives "T/x".
        return components.Any(component => component.Length == 0 || component is "." or ".." ||
            component.Contains('\\') || component.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            component.EndsWith('.') || component.EndsWith(' '))
            ? null
            : string.Join('/', components[1..]);
    }
}

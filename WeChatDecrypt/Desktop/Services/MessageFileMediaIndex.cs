/*
 * Builds an in-memory index of an account's local video and attachment files and of video resource
 * rows from a decrypted SQLite database, then uses it to fill path fields on single messages.
 * CreateAsync runs LoadMediaIndex on a thread-pool task: it scans the video and file folders under
 * the account directory, reads rows keyed by session name and creation time into resource hashes,
 * and counts how many hashes have a local video file. After construction the dictionaries are only
 * read; Enrich is then called per message, looking up videos by key and then hash, and attachments
 * by file name and size. Database failures become statistics rather than exceptions, while
 * cancellation propagates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using System.Threading;
using System.Threading.Tasks;
using Records;
using WeChatDecrypt.Desktop.Helpers;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Recovery.Core;
using UiStrings = Localization.UiStrings;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Indexes local media files used to enrich chat message preview metadata.
/// </summary>
public sealed class MessageFileMediaIndex
{
    /// <summary>
    /// Keyed by session name and creation time, with names compared case-insensitively through
    /// MessageKeyComparer; the value is the hash taken from the row's packed info. Keys that were
    /// seen with conflicting hashes are removed during load.
    /// </summary>
    private readonly Dictionary<MessageResourceKey, string> _videoResourceIds;

    /// <summary>
    /// Keyed by video file name without extension, compared case-insensitively; when several files
    /// share a name, the first one enumerated wins.
    /// </summary>
    private readonly Dictionary<string, MediaFilePaths> _videoFiles;

    /// <summary>
    /// Maps a full file name, extension included and compared case-insensitively, to every file of
    /// that name found anywhere under the file directory, each with its size.
    /// </summary>
    private readonly Dictionary<string, List<SizedFile>> _filesByName;

    private readonly MediaIndexStatistics _statistics;

    /// <summary>
    /// Holds the count of resource entries whose hash has a local video file, and is exposed as
    /// VideoMappedCount.
    /// </summary>
    private readonly int _videoScannedCount;

    private readonly int _fileScannedCount;

    private MessageFileMediaIndex(Dictionary<MessageResourceKey, string> videoResourceIds, Dictionary<string, MediaFilePaths> videoFiles, Dictionary<string, List<SizedFile>> filesByName, int videoScannedCount, int fileScannedCount, MediaIndexStatistics statistics)
    {
        _videoResourceIds = videoResourceIds;
        _videoFiles = videoFiles;
        _filesByName = filesByName;
        _videoScannedCount = videoScannedCount;
        _fileScannedCount = fileScannedCount;
        _statistics = statistics;
    }

    /// <summary>
    /// Gets diagnostic statistics for the current index instance.
    /// </summary>
    public MediaIndexStatistics Statistics => _statistics;

    /// <summary>
    /// Gets the number of video resource rows found in the decrypted resource database.
    /// </summary>
    public int VideoResourceCount => _videoResourceIds.Count;

    /// <summary>
    /// Gets the number of video resources that map to a local video file.
    /// </summary>
    public int VideoMappedCount => _videoScannedCount;

    /// <summary>
    /// Gets the number of local video files found.
    /// </summary>
    public int VideoFileScannedCount => _videoFiles.Count;

    /// <summary>
    /// Gets the number of local files scanned for file attachment matching.
    /// </summary>
    public int FileScannedCount => _fileScannedCount;

    /// <summary>
    /// Creates a media index asynchronously on a background thread.
    /// </summary>
    public static Task<MessageFileMediaIndex> CreateAsync(string decryptedResourceDatabase, string accountDirectory, CancellationToken cancellationToken = default)
    {
        // Because the token is passed to Task.Run, an already cancelled token keeps the load from
        // starting; the loader also checks it for each file and each row.
        return Task.Run(() => LoadMediaIndex(decryptedResourceDatabase, accountDirectory, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Fills video and file paths for one message when matching local files are available.
    /// </summary>
    public void Enrich(MessageInfo message)
    {
        // Messages of any type other than 43 or 49 are left unchanged.
        if (message.MessageType == 43)
        {
            EnrichVideoMessage(message);
            return;
        }

        if (message.MessageType == 49)
        {
            EnrichFileMessage(message);
        }
    }

    private void EnrichVideoMessage(MessageInfo message)
    {
        // The lookup has two steps, key to resource id and then id to files. ResourceId is set
        // even when no local file exists, so a message can carry an id without a path.
        if (!_videoResourceIds.TryGetValue(new MessageResourceKey(message.Username, message.CreateTime), out string? resourceId))
        {
            return;
        }

        message.ResourceId = resourceId;
        if (!_videoFiles.TryGetValue(resourceId, out MediaFilePaths entry))
        {
            return;
        }

        message.FilePath = entry.FilePath;
        // When no thumbnail was found, any ThumbnailPath already on the message is kept.
        if (entry.ThumbnailPath != null)
        {
            message.ThumbnailPath = entry.ThumbnailPath;
        }
    }

    private void EnrichFileMessage(MessageInfo message)
    {
        MessageDisplayFormatter.FileAttachmentInfo? attachment = MessageDisplayFormatter.GetFileAttachment(message);
        // The title must equal a whole file name, extension included, ignoring case.
        if (attachment == null || string.IsNullOrWhiteSpace(attachment.Title) || !_filesByName.TryGetValue(attachment.Title, out List<SizedFile>? candidates))
        {
            return;
        }

        SizedFile? match = null;
        // With a positive length, exactly one candidate of that size is required. Example:
        // candidates of 100, 200 and 200 bytes with TotalLength 200 give no path, while
        // TotalLength 100 picks the first. Without a length, the name alone must be unique.
        if (attachment.TotalLength > 0)
        {
            foreach (SizedFile candidate in candidates)
            {
                if (candidate.Length != attachment.TotalLength)
                {
                    continue;
                }

                // A second candidate of the same size makes the choice ambiguous, so FilePath is
                // left unset.
                if (match != null)
                {
                    return;
                }

                match = candidate;
            }
        }
        else if (candidates.Count == 1)
        {
            match = candidates[0];
        }

        // When a length was given and no candidate has that size, match stays null and the message
        // is not changed.
        if (match != null)
        {
            message.FilePath = match.Value.Path;
        }
    }

    /// <summary>
    /// The file scans depend only on accountDirectory and run before the database is touched, so
    /// attachments can still be matched when the database is missing or unreadable.
    /// </summary>
    [SuppressMessage("Reliability", "CA1031:Do not catch general exception types", Justification = "Cancellation is rethrown; SQLite failures are represented in diagnostics.")]
    private static MessageFileMediaIndex LoadMediaIndex(string decryptedResourceDatabase, string accountDirectory, CancellationToken cancellationToken)
    {
        Dictionary<string, MediaFilePaths> videoFiles = new Dictionary<string, MediaFilePaths>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, List<SizedFile>> filesByName = new Dictionary<string, List<SizedFile>>(StringComparer.OrdinalIgnoreCase);
        int fileScannedCount = 0;

        if (!string.IsNullOrWhiteSpace(accountDirectory))
        {
            ScanVideoFiles(accountDirectory, videoFiles, cancellationToken);
            fileScannedCount = ScanFiles(accountDirectory, filesByName, cancellationToken);
        }

        Dictionary<MessageResourceKey, string> videoResourceIds = new Dictionary<MessageResourceKey, string>(MessageKeyComparer.Instance);
        MediaIndexStatistics statistics;
        int videoMappedCount = 0;
        // In this branch videoResourceIds stays empty, so every video lookup in Enrich finds
        // nothing.
        if (string.IsNullOrWhiteSpace(decryptedResourceDatabase) || !File.Exists(decryptedResourceDatabase))
        {
            statistics = MediaIndexStatistics.WithError(UiStrings.ChatMediaIndexUnavailable);
        }
        else
        {
            ResourceScanResult resourceLoad = LoadVideoResources(decryptedResourceDatabase, videoResourceIds, cancellationToken);
            if (resourceLoad.ErrorMessage != null)
            {
                statistics = MediaIndexStatistics.WithError(resourceLoad.ErrorMessage);
            }
            else
            {
                // This counts keys rather than distinct hashes: two keys that share one hash with
                // a local file both add to the count.
                foreach (KeyValuePair<MessageResourceKey, string> entry in videoResourceIds)
                {
                    if (videoFiles.ContainsKey(entry.Value))
                    {
                        videoMappedCount++;
                    }
                }

                statistics = new MediaIndexStatistics(
                    resourceLoad.TotalRecords,
                    resourceLoad.ImportedRecords,
                    videoMappedCount,
                    0,
                    resourceLoad.RejectionReasons,
                    true,
                    null);
            }
        }

        return new MessageFileMediaIndex(videoResourceIds, videoFiles, filesByName, videoMappedCount, fileScannedCount, statistics);
    }

    private static void ScanVideoFiles(string accountDirectory, Dictionary<string, MediaFilePaths> videoFiles, CancellationToken cancellationToken)
    {
        // Videos are searched recursively under accountDirectory, then the resource directory,
        // then the video subdirectory.
        string videoDirectory = Path.Combine(accountDirectory, WeChatDatabaseCatalog.MessageResourceDefinition.DirectoryName, WeChatMessageResources.VideoDirectoryName);
        if (!Directory.Exists(videoDirectory))
        {
            return;
        }

        IEnumerable<string> mp4Files = Directory.EnumerateFiles(
            videoDirectory,
            "*" + WeChatMessageResources.Mp4Extension,
            SearchOption.AllDirectories);
        foreach (string videoPath in mp4Files)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string fileName = Path.GetFileNameWithoutExtension(videoPath);
            // Which duplicate is kept depends on file-system enumeration order. Thumbnail files
            // ending in the mp4 extension are themselves enumerated and indexed under their own
            // names.
            if (fileName.Length == 0 || videoFiles.ContainsKey(fileName))
            {
                continue;
            }

            // Lookup order for abc.mp4 in folder X is X/abc_thum.mp4, then X/abc_thum.jpg; when
            // neither exists the entry gets a null thumbnail.
            string thumbnailPath = Path.Combine(Path.GetDirectoryName(videoPath)!, fileName + "_thum" + WeChatMessageResources.Mp4Extension);
            if (!File.Exists(thumbnailPath))
            {
                string fallbackThumbnailPath = Path.Combine(Path.GetDirectoryName(videoPath)!, fileName + "_thum.jpg");
                thumbnailPath = File.Exists(fallbackThumbnailPath) ? fallbackThumbnailPath : string.Empty;
            }

            videoFiles[fileName] = new MediaFilePaths(videoPath, thumbnailPath.Length > 0 ? thumbnailPath : null);
        }
    }

    private static int ScanFiles(string accountDirectory, Dictionary<string, List<SizedFile>> filesByName, CancellationToken cancellationToken)
    {
        string fileDirectory = Path.Combine(accountDirectory, WeChatDatabaseCatalog.MessageResourceDefinition.DirectoryName, WeChatMessageResources.FileDirectoryName);
        if (!Directory.Exists(fileDirectory))
        {
            return 0;
        }

        int scanned = 0;
        // Every file, whatever its extension, is a candidate.
        foreach (string filePath in Directory.EnumerateFiles(fileDirectory, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();

            long size;
            try
            {
                // Reading the size can fail, for example when the file vanishes or access is
                // denied; such files are skipped and not counted.
                size = new FileInfo(filePath).Length;
            }
            catch (Exception)
            {
                continue;
            }

            string fileName = Path.GetFileName(filePath);
            if (!filesByName.TryGetValue(fileName, out List<SizedFile>? candidates))
            {
                candidates = new List<SizedFile>();
                filesByName[fileName] = candidates;
            }

            candidates.Add(new SizedFile(filePath, size));
            scanned++;
        }

        return scanned;
    }

    [SuppressMessage("Reliability", "CA1031:Do not catch general exception types", Justification = "Catch-all converts SQLite failures to diagnostics.")]
    private static ResourceScanResult LoadVideoResources(string decryptedResourceDatabase, Dictionary<MessageResourceKey, string> videoResourceIds, CancellationToken cancellationToken)
    {
        // Rejection reasons are counted per localized reason string, compared ordinally.
        Dictionary<string, int> rejectionReasons = new Dictionary<string, int>(StringComparer.Ordinal);
        int rowsScanned = 0;
        int resolvedCount = 0;

        try
        {
            using SqliteConnection connection = SqliteConnectionFactory.OpenConnection(decryptedResourceDatabase, SqliteCacheMode.Default);
            connection.Open();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = WeChatMessageResources.VideoResourceRowsSql;
            using SqliteDataReader reader = command.ExecuteReader();
            // Remembers keys already found ambiguous so that later rows with the same key stay
            // rejected; without it a third row would be added again after the removal.
            HashSet<MessageResourceKey> duplicateKeys = new HashSet<MessageResourceKey>(MessageKeyComparer.Instance);
            while (reader.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();
                rowsScanned++;
                // Column 0 holds the session name, column 1 the creation time and column 2 the
                // packed info, in the order the query returns them. Creation times of zero or less
                // count as invalid keys.
                if (!TryReadVideoRowKey(reader, out string sessionName, out long createTime) || createTime <= 0)
                {
                    CountHelper.Increment(rejectionReasons, UiStrings.ChatMediaRejectionInvalidKey);
                    continue;
                }

                // The packed info must be a non-null BLOB; any other stored type is rejected.
                if (reader.IsDBNull(2) || reader.GetValue(2) is not byte[] packedInfo)
                {
                    CountHelper.Increment(rejectionReasons, UiStrings.ChatMediaRejectionMissingPackedInfo);
                    continue;
                }

                // A null result means no hash could be taken from the blob, and the row is
                // rejected.
                string? hash = RestrictedByteReader.FindFixedMd5Hex(packedInfo);
                if (hash == null)
                {
                    CountHelper.Increment(rejectionReasons, UiStrings.ChatMediaRejectionNoStrictResourceId);
                    continue;
                }

                MessageResourceKey key = new MessageResourceKey(sessionName, createTime);
                if (duplicateKeys.Contains(key))
                {
                    CountHelper.Increment(rejectionReasons, UiStrings.ChatMediaRejectionAmbiguousKey);
                    continue;
                }

                // A repeated key with the same hash is ignored, counted neither as resolved nor as
                // rejected. Example: rows (alice,100,h1), (alice,100,h1), (ALICE,100,h2),
                // (alice,100,h1) add the key, ignore the repeat, remove it as ambiguous, then
                // reject the last.
                if (videoResourceIds.TryGetValue(key, out string? existingHash))
                {
                    if (!string.Equals(existingHash, hash, StringComparison.Ordinal))
                    {
                        videoResourceIds.Remove(key);
                        duplicateKeys.Add(key);
                        CountHelper.Increment(rejectionReasons, UiStrings.ChatMediaRejectionAmbiguousKey);
                    }
                }
                else
                {
                    videoResourceIds[key] = hash;
                    resolvedCount++;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so it reaches the caller's task instead of becoming an
            // error message.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure yields zero counts and the exception message, which LoadMediaIndex
            // turns into error statistics.
            return new ResourceScanResult(0, 0, null, ex.Message);
        }

        return new ResourceScanResult(rowsScanned, resolvedCount, rejectionReasons, null);
    }

    private static bool TryReadVideoRowKey(SqliteDataReader reader, out string sessionName, out long createTime)
    {
        sessionName = string.Empty;
        createTime = 0;
        if (reader.IsDBNull(0) || reader.IsDBNull(1))
        {
            return false;
        }

        // Values that are not strings are turned into invariant-culture text, so an integer column
        // becomes its digits.
        sessionName = Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture) ?? string.Empty;
        if (string.IsNullOrWhiteSpace(sessionName))
        {
            return false;
        }

        try
        {
            // Integer and real values convert, reals being rounded; text must parse as an integer,
            // so "12.5" fails with FormatException and the row is rejected.
            createTime = Convert.ToInt64(reader.GetValue(1), CultureInfo.InvariantCulture);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
        catch (InvalidCastException)
        {
            return false;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Record equality would compare Username case-sensitively, so the dictionaries and sets use
    /// MessageKeyComparer instead.
    /// </summary>
    private readonly record struct MessageResourceKey(string Username, long CreateTime);

    private readonly record struct MediaFilePaths(string FilePath, string? ThumbnailPath);

    private readonly record struct SizedFile(string Path, long Length);

    private sealed record ResourceScanResult(int TotalRecords, int ImportedRecords, Dictionary<string, int>? RejectionReasons, string? ErrorMessage);

    /// <summary>
    /// Treats keys as equal when the times match exactly and the usernames match ignoring case; the
    /// hash uses the same case-insensitive comparer so equal keys hash alike.
    /// </summary>
    private sealed class MessageKeyComparer : IEqualityComparer<MessageResourceKey>
    {
        public static readonly MessageKeyComparer Instance = new MessageKeyComparer();

        public bool Equals(MessageResourceKey x, MessageResourceKey y)
        {
            return x.CreateTime == y.CreateTime
                && StringComparer.OrdinalIgnoreCase.Equals(x.Username, y.Username);
        }

        public int GetHashCode(MessageResourceKey obj)
        {
            return HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Username), obj.CreateTime);
        }
    }
}

/*
 * Links recovered Android media evidence to message records in PC account caches by matching file
 * identities. LinkAsync loads every usable PC cache into three shared in-memory indexes: SHA-256
 * of image files, 32-hex MD5 identities, and (size, kind) pairs. It then tries each evidence
 * record against them in falling order of strength: SHA-256 first, MD5 of the source file next,
 * and a unique size-and-kind match last. It keeps at most eight links per record, writes them back
 * to the store as JSON keyed by evidence key, and tallies counts. DeserializeLinks and
 * FormatLinkLine read that JSON back and render one display line per link.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services;

public static class MediaMessageLinkService
{
    public static class Methods
    {
        public const string Sha256 = "sha256";
        public const string Md5 = "md5";
        public const string SizeMagic = "size-magic";
    }

    public static class Confidences
    {
        public const string High = nameof(High);
        public const string Low = nameof(Low);
    }

    /// <summary>
    /// Caps the sorted link list per record. For example, if 11 PC entries share one SHA-256, only
    /// the first 8 after ordering are stored.
    /// </summary>
    private const int MaxLinksPerEvidence = 8;

    public static async Task<MediaMessageLinkResult> LinkAsync(
        string acquisitionRoot,
        OfflineDataStore androidStore,
        IReadOnlyList<PcAccountCacheRef> pcCaches,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(androidStore);
        ArgumentNullException.ThrowIfNull(pcCaches);

        var result = new MediaMessageLinkResult();
        try
        {
            // A null acquisitionRoot makes GetFullPath throw inside the try, so it ends up in
            // ErrorReason instead of escaping. Trimming the trailing separator gives one
            // consistent base for Path.Combine in Link.
            var normalizedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(acquisitionRoot));
            var evidence = await androidStore.GetAndroidMediaEvidenceAsync(null, int.MaxValue, 0, cancellationToken);
            result.TotalEvidence = evidence.Count;
            // The hash indexes ignore case, so a hash stored upper-case in a cache still matches
            // the lower-case hex that TryComputeFileHash produces.
            var bySha256 = new Dictionary<string, List<MediaLinkCandidate>>(StringComparer.OrdinalIgnoreCase);
            var byMd5 = new Dictionary<string, List<MediaLinkCandidate>>(StringComparer.OrdinalIgnoreCase);
            var bySizeKind = new Dictionary<(long Size, string Kind), List<MediaLinkCandidate>>();

            foreach (var cache in pcCaches)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A cache with a blank or missing path is skipped with a note and does not count
                // toward PcCacheCount.
                if (string.IsNullOrWhiteSpace(cache.CachePath) || !File.Exists(cache.CachePath))
                {
                    result.Notes.Add(Localization.UiStrings.BlN() + cache.AccountId + Localization.UiStrings.Bln());
                    continue;
                }
                try
                {
                    await LoadPcCacheAsync(cache, bySha256, byMd5, bySizeKind, cancellationToken);
                    result.PcCacheCount++;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    result.Notes.Add(Localization.UiStrings.BlN() + cache.AccountId + Localization.UiStrings.BlO() + ex.Message + Localization.UiStrings.Blo());
                }
            }

            var details = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var record in evidence)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var links = Link(record, normalizedRoot, bySha256, byMd5, bySizeKind);
                // A record with no links gets no entry in details, so its stored link detail is
                // not touched by the update.
                if (links.Count == 0)
                {
                    continue;
                }
                // A record counts as linked when at least one link has the confidence that the
                // SHA-256 and MD5 paths assign. If it has links but none with that confidence, it
                // counts only as weakly linked.
                if (links.Any(link => link.Confidence == Localization.UiStrings.hA()))
                {
                    result.LinkedEvidence++;
                    var category = record.RejectReason ?? Localization.UiStrings.EJ();
                    // TryGetValue leaves the count at 0 for a new key, so the first hit stores 1.
                    // The same pattern is used for the method and account tallies.
                    result.LinkedByCategory.TryGetValue(category, out var categoryCount);
                    result.LinkedByCategory[category] = categoryCount + 1;
                }
                else
                {
                    result.WeakLinkedEvidence++;
                }
                foreach (var link in links)
                {
                    // Every link is counted by method, but only links with the hash-based
                    // confidence add to the record, account and gap-filled totals.
                    result.LinkMethodCounts.TryGetValue(link.Method, out var currentMethodCount);
                    result.LinkMethodCounts[link.Method] = currentMethodCount + 1;
                    if (link.Confidence != Localization.UiStrings.hA())
                    {
                        continue;
                    }
                    result.LinkRecordCount++;
                    result.LinkedByPcAccount.TryGetValue(link.PcAccount, out var accountCount);
                    result.LinkedByPcAccount[link.PcAccount] = accountCount + 1;
                    if (link.FillsPcGap)
                    {
                        result.PcGapFilledCount++;
                    }
                }
                details[record.EvidenceKey] = JsonSerializer.Serialize(links);
            }

            // Results are written in one batch after all records are processed. A failure here
            // leaves Success false and sets ErrorReason.
            await androidStore.UpdateAndroidMediaLinkDetailsAsync(details, cancellationToken);
            result.Success = true;
            return result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            result.ErrorReason = ex.Message;
            return result;
        }
    }

    private static async Task LoadPcCacheAsync(
        PcAccountCacheRef cache,
        Dictionary<string, List<MediaLinkCandidate>> bySha256,
        Dictionary<string, List<MediaLinkCandidate>> byMd5,
        Dictionary<(long Size, string Kind), List<MediaLinkCandidate>> bySizeKind,
        CancellationToken cancellationToken)
    {
        // The cache is opened read-only and without pooling, so the file handle closes when the
        // connection is disposed.
        var connectionBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = cache.CachePath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        };
        await using var connection = new SqliteConnection(connectionBuilder.ConnectionString);
        await connection.OpenAsync(cancellationToken);

        await using (var names = connection.CreateCommand())
        {
            names.CommandText = Localization.UiStrings.Blk();
            await using var reader = await names.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var talker = reader.GetString(0);
                var createTime = reader.GetInt64(1);
                var type = reader.GetInt64(2);
                var realName = reader.IsDBNull(3) ? null : reader.GetString(3);
                var imgPath = reader.IsDBNull(4) ? null : reader.GetString(4);
                var kind = FormatPcMediaType(type);
                var imageOnDisk = !string.IsNullOrWhiteSpace(imgPath) && File.Exists(imgPath);
                // A realName indexes the message under MD5 only when it is exactly 32 hex
                // characters. The entry marks a PC gap when no image file exists on disk for the
                // message.
                if (!string.IsNullOrWhiteSpace(realName)
                    && IsHex32(realName))
                {
                    AddIndex(byMd5, realName, new MediaLinkCandidate
                    {
                        AccountId = cache.AccountId,
                        Session = talker,
                        Time = createTime,
                        Detail = kind,
                        FillsPcGap = !imageOnDisk
                    });
                }
                if (imageOnDisk)
                {
                    // An image that cannot be read gives a null hash and is simply left out of the
                    // SHA-256 index.
                    var imageSha256 = TryComputeFileHash(imgPath!, false);
                    if (imageSha256 != null)
                    {
                        AddIndex(bySha256, imageSha256, new MediaLinkCandidate
                        {
                            AccountId = cache.AccountId,
                            Session = talker,
                            Time = createTime,
                            Detail = kind,
                            FillsPcGap = false
                        });
                    }
                }
            }
        }

        await using (var media = connection.CreateCommand())
        {
            media.CommandText = Localization.UiStrings.BlL();
            await using var reader = await media.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var md5 = reader.GetString(0);
                var talker = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                var kind = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
                var size = reader.GetInt64(3);
                var lastWrite = reader.GetInt64(4);
                // The image counts as valid only when this column equals the PD() string and the
                // image path exists. Otherwise the entry is flagged as filling a PC gap.
                var reserved1 = reader.IsDBNull(5) ? null : reader.GetString(5);
                var imagePath = reader.IsDBNull(6) ? null : reader.GetString(6);
                var imageValid = string.Equals(reserved1, Localization.UiStrings.PD(), StringComparison.Ordinal)
                    && !string.IsNullOrWhiteSpace(imagePath)
                    && File.Exists(imagePath);
                var entry = new MediaLinkCandidate
                {
                    AccountId = cache.AccountId,
                    Session = null,
                    Time = lastWrite > 0 ? lastWrite : null,
                    Detail = Localization.UiStrings.Bll() + kind + Localization.UiStrings.lL() + talker,
                    FillsPcGap = !imageValid,
                    FileSize = size,
                    Md5Hash = md5
                };
                AddIndex(byMd5, md5, entry);
                // Entries enter the size index only with a positive size and a non-empty kind. The
                // kind must equal one of the strings ClassifyReason returns, or no size lookup can
                // ever find it.
                if (size > 0 && kind.Length > 0)
                {
                    var key = (size, kind);
                    if (!bySizeKind.TryGetValue(key, out var entries))
                    {
                        entries = new List<MediaLinkCandidate>();
                        bySizeKind[key] = entries;
                    }
                    entries.Add(entry);
                }
            }
        }
    }

    /// <summary>
    /// One indexed PC-side match target. The same instance may sit in both the MD5 and size lists.
    /// Session is null for rows from the second query.
    /// </summary>
    private sealed class MediaLinkCandidate
    {
        public required string AccountId { get; init; }
        public string? Session { get; init; }
        public long? Time { get; init; }
        public required string Detail { get; init; }
        public bool FillsPcGap { get; init; }
        public long? FileSize { get; init; }
        public string? Md5Hash { get; init; }
    }

    private static List<MediaMessageLink> Link(
        RecoveredEvidenceRecord record,
        string rootPath,
        Dictionary<string, List<MediaLinkCandidate>> bySha256,
        Dictionary<string, List<MediaLinkCandidate>> byMd5,
        Dictionary<(long Size, string Kind), List<MediaLinkCandidate>> bySizeKind)
    {
        var links = new List<MediaMessageLink>();
        // Each step below runs only while no links have been found yet. A hash hit therefore stops
        // weaker methods from adding links.
        if (!string.IsNullOrWhiteSpace(record.SourceFileSha256)
            && bySha256.TryGetValue(record.SourceFileSha256, out var shaEntries))
        {
            foreach (var entry in shaEntries)
            {
                links.Add(CreateLink(entry, Localization.UiStrings.DY(), Localization.UiStrings.hA(), record.SourceFileSha256));
            }
        }

        // Path.Combine returns SourceFile unchanged when it is already an absolute path, so the
        // root only applies to relative paths.
        var sourcePath = Path.Combine(rootPath, record.SourceFile);
        var sourceExists = File.Exists(sourcePath);
        if (links.Count == 0 && sourceExists)
        {
            var streamMd5 = TryComputeFileHash(sourcePath, true);
            if (streamMd5 != null && byMd5.TryGetValue(streamMd5, out var md5Entries))
            {
                foreach (var entry in md5Entries)
                {
                    links.Add(CreateLink(entry, Localization.UiStrings.MZ(), Localization.UiStrings.hA(), streamMd5));
                }
            }
        }

        if (links.Count == 0 && sourceExists)
        {
            var kind = ClassifyReason(record.RejectReason);
            if (kind != null)
            {
                var size = new FileInfo(sourcePath).Length;
                // A size match is accepted only when exactly one PC entry has that size and kind.
                // Two same-sized files of the same kind give no link at all. Such a link gets the
                // xL() confidence, with the size as its identity.
                if (bySizeKind.TryGetValue((size, kind), out var candidates) && candidates.Count == 1)
                {
                    links.Add(CreateLink(candidates[0], Localization.UiStrings.xk(), Localization.UiStrings.xL(), Localization.UiStrings.xl() + size));
                }
            }
        }

        // Ordering is ordinal by account, then by session (null sorts as empty), then by time
        // (null sorts as 0). This makes the eight kept links stable from run to run.
        return links
            .OrderBy(link => link.PcAccount, StringComparer.Ordinal)
            .ThenBy(link => link.Session ?? string.Empty, StringComparer.Ordinal)
            .ThenBy(link => link.Time ?? 0)
            .Take(MaxLinksPerEvidence)
            .ToList();
    }

    private static MediaMessageLink CreateLink(
        MediaLinkCandidate entry,
        string method,
        string confidence,
        string identity)
    {
        return new MediaMessageLink
        {
            PcAccount = entry.AccountId,
            Method = method,
            Confidence = confidence,
            Identity = identity,
            Session = entry.Session,
            Time = entry.Time,
            Detail = entry.Detail,
            FillsPcGap = entry.FillsPcGap
        };
    }

    /// <summary>
    /// Maps an evidence reject reason to the kind string used in the size index. The dt() reason
    /// maps to rG() rather than to itself. Any other reason, including null, turns off size
    /// matching for the record.
    /// </summary>
    private static string? ClassifyReason(string? reason)
    {
        if (reason == Localization.UiStrings.dD())
        {
            return Localization.UiStrings.dD();
        }
        if (reason == Localization.UiStrings.dm())
        {
            return Localization.UiStrings.dm();
        }
        if (reason == Localization.UiStrings.dt())
        {
            return Localization.UiStrings.rG();
        }
        return null;
    }

    /// <summary>
    /// Creates the bucket on the first sight of an identity. Duplicate entries are appended, not
    /// merged, so one identity can yield several links.
    /// </summary>
    private static void AddIndex(
        Dictionary<string, List<MediaLinkCandidate>> index,
        string identity,
        MediaLinkCandidate entry)
    {
        if (!index.TryGetValue(identity, out var entries))
        {
            entries = new List<MediaLinkCandidate>();
            index[identity] = entries;
        }
        entries.Add(entry);
    }

    /// <summary>
    /// Accepts only 32 ASCII hex digits of either case. For example, a 31-character string fails on
    /// length, and a 32-character string containing 'g' fails in the loop.
    /// </summary>
    private static bool IsHex32(string value)
    {
        if (value.Length != 32)
        {
            return false;
        }
        foreach (var ch in value)
        {
            var hex = ch is >= '0' and <= '9'
                || ch is >= 'a' and <= 'f'
                || ch is >= 'A' and <= 'F';
            if (!hex)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Only the four listed type codes get their own label. Any other code, such as 10000, gets the
    /// number wrapped between the xO() and kE() texts.
    /// </summary>
    private static string FormatPcMediaType(long type)
    {
        return type switch
        {
            3 => Localization.UiStrings.xM(),
            34 => Localization.UiStrings.xm(),
            43 => Localization.UiStrings.xN(),
            49 => Localization.UiStrings.xn(),
            _ => Localization.UiStrings.xO() + type + Localization.UiStrings.kE()
        };
    }

    /// <summary>
    /// Returns lower-case hex: 64 characters for SHA-256, 32 for MD5. Any I/O or access error
    /// yields null, so callers treat it as no match. FileShare.ReadWrite lets the file be read
    /// while another process holds it open for writing.
    /// </summary>
    private static string? TryComputeFileHash(string path, bool useMd5)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var bytes = useMd5 ? MD5.HashData(stream) : SHA256.HashData(stream);
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Blank input, malformed JSON, or a JSON null all return an empty list, so callers never get
    /// null.
    /// </summary>
    public static IReadOnlyList<MediaMessageLink> DeserializeLinks(string? linkDetail)
    {
        if (string.IsNullOrWhiteSpace(linkDetail))
        {
            return [];
        }
        try
        {
            return JsonSerializer.Deserialize<List<MediaMessageLink>>(linkDetail) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    public static string FormatLinkLine(MediaMessageLink link)
    {
        // Time is read as Unix seconds and shown in local time. A missing time uses the hw() text.
        var timeText = link.Time is { } seconds
            ? DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime.ToString(Localization.UiStrings.Er())
            : Localization.UiStrings.hw();
        // Size-index entries have no session, so their Detail (kind plus talker) takes its place
        // in the line.
        var session = string.IsNullOrWhiteSpace(link.Session) ? link.Detail : link.Session;
        var line = Localization.UiStrings.xo() + link.PcAccount + Localization.UiStrings.dC() + session
            + Localization.UiStrings.dC() + timeText + Localization.UiStrings.FI() + link.Method + Localization.UiStrings.ab();
        // Extra markers are appended for the size-based confidence and for links that fill a PC
        // gap. A link can carry both.
        if (link.Confidence == Localization.UiStrings.xL())
        {
            line += Localization.UiStrings.xP();
        }
        if (link.FillsPcGap)
        {
            line += Localization.UiStrings.xp();
        }
        return line;
    }
}

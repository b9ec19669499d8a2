using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AdbBackup;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Recovery.Core.Models;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Imports READ-ONLY Android acquisition DATA into the offline evidence cache.
///
/// Nothing from the acquisition is executed or opened as a database. Files are classified
/// by magic header bytes first; when no known header matches, the file extension decides,
/// and an unknown extension is reported as `unverified`.
/// </summary>
public static class AndroidAcquisitionImportService
{
    /// <summary>
    /// Only lines with this exact date-time layout followed by an epoch of digits match. Other log
    /// lines are ignored.
    /// </summary>
    private static readonly Regex ReportMtimeLine = new(
        @"(?<path>/\S.*?)\s*\|\s*mtime=\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2} \| epoch=(?<epoch>\d+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>The recovery method tag stored on imported evidence rows.</summary>
    public const string EvidenceRecoveryMethod = "MediaCache";

    /// <summary>
    /// The deepest check reads bytes 8 to 11, so 16 bytes cover every signature.
    /// </summary>
    private const int HeaderLength = 16;

    /// <summary>
    /// Classification categories. Stable persisted strings.
    /// </summary>
    public static class Categories
    {
        public const string Image    = "image";
        public const string Video    = "video";
        public const string Voice    = "voice";
        public const string Document = "document";
        public const string Other    = "other";
    }

    /// <summary>
    /// Parses the acquisition `files.jsonl` manifest. Pure: touches no filesystem state
    /// beyond reading the given file. Malformed lines are counted and skipped, never
    /// fabricated into records.
    /// </summary>
    public static List<AndroidAcquisitionManifestEntry> ParseManifest(
        string manifestPath, out int lineCount, out int malformedCount)
    {
        var entries = new List<AndroidAcquisitionManifestEntry>();
        lineCount = 0;
        malformedCount = 0;

        foreach (var rawLine in File.ReadLines(manifestPath))
        {
            var line = rawLine.Trim();
            // Blank lines are not counted in lineCount or malformedCount.
            if (line.Length == 0)
            {
                continue;
            }

            lineCount++;
            try
            {
                using var document = JsonDocument.Parse(line);
                var root = document.RootElement;

                var relativePath = root.TryGetProperty("path", out var pathEl) ? pathEl.GetString() : null;
                var sha256 = root.TryGetProperty("sha256", out var shaEl) ? shaEl.GetString() : null;
                // A missing or non-integer size becomes -1, which marks the line malformed. A size
                // of 0 is accepted. Duplicate paths are all kept.
                var size = root.TryGetProperty("size", out var sizeEl) && sizeEl.TryGetInt64(out var sizeValue)
                    ? sizeValue
                    : -1L;

                if (string.IsNullOrWhiteSpace(relativePath) || string.IsNullOrWhiteSpace(sha256) || size < 0)
                {
                    malformedCount++;
                    continue;
                }

                entries.Add(new AndroidAcquisitionManifestEntry
                {
                    // Normalize Android POSIX separators to Windows backslashes.
                    RelativePath = relativePath.Replace('/', '\\'),
                    Size = size,
                    Sha256 = sha256.ToLowerInvariant()
                });
            }
            catch (System.Exception ex) when (ex is JsonException or System.InvalidOperationException)
            {
                malformedCount++;
            }
        }

        return entries;
    }

    /// <summary>
    /// Parses `extraction_report.txt` and returns a map from relative FILE path to its
    /// device mtime (epoch seconds), taken from the adb-pull log section.
    ///
    /// Table rows map an Android directory to a local relative parent; rows whose
    /// destination carries a failure marker are ignored. Longer directory entries match
    /// first (longest prefix wins).
    /// Pure: reads only the given file; returns an empty map if it does not exist.
    /// </summary>
    public static IReadOnlyDictionary<string, long> ParseReportMtimes(string reportPath)
    {
        var result = new Dictionary<string, long>(System.StringComparer.Ordinal);
        if (!File.Exists(reportPath))
        {
            return result;
        }

        var directoryMap = new List<(string AndroidDir, string RelativeParent)>();
        var blockMtimes = new Dictionary<string, long>(System.StringComparer.Ordinal);
        var inLogSection = false;

        foreach (var rawLine in File.ReadLines(reportPath))
        {
            var line = rawLine.TrimEnd().Trim();

            if (line.StartsWith("## ", System.StringComparison.Ordinal))
            {
                // Each "## " heading resets the flag. Only lines under an adb-pull log heading are
                // scanned for mtimes.
                inLogSection = line.Contains("adb-pull log", System.StringComparison.Ordinal);
                continue;
            }

            if (line.StartsWith("|", System.StringComparison.Ordinal))
            {
                var parts = line.Trim('|').Split('|').Select(p => p.Trim()).ToArray();
                if (parts.Length >= 2
                    && parts[0].StartsWith("/storage/", System.StringComparison.Ordinal)
                    && parts[1].Length > 0
                    && !parts[1].Contains("__fail"))
                {
                    // The trailing slash is trimmed so that the prefix test adds exactly one
                    // separator.
                    directoryMap.Add((parts[0].TrimEnd('/'), parts[1]));
                }
            }
            else if (inLogSection)
            {
                var mtimeMatch = ReportMtimeLine.Match(line);
                if (mtimeMatch.Success && long.TryParse(mtimeMatch.Groups["epoch"].Value, out var epoch))
                {
                    // The epoch is stored under the path group's text. An Android path that
                    // appears twice keeps the epoch from its last matching line.
                    blockMtimes[mtimeMatch.Groups["path"].Value] = epoch;
                }
            }
        }

        foreach (var (androidPath, epoch) in blockMtimes)
        {
            var relative = MapToRelative(androidPath, directoryMap);
            if (relative is not null)
            {
                result[relative] = epoch;
            }
        }

        return result;
    }

    /// <summary>
    /// Longest-prefix match of an absolute Android path against the directory map.
    /// Returns the local relative path with backslash separators (matching files.jsonl),
    /// or null when no directory entry contains the path.
    /// </summary>
    private static string? MapToRelative(string androidPath, List<(string AndroidDir, string RelativeParent)> directoryMap)
    {
        // Stable ordering: longer (more specific) directory entries win.
        foreach (var (androidDir, relativeParent) in directoryMap.OrderByDescending(item => item.AndroidDir.Length))
        {
            // The slash is appended so that a directory matches only whole segments. With it,
            // /storage/a/b never claims /storage/a/bc/x.jpg.
            if (!androidPath.StartsWith(androidDir + "/", System.StringComparison.Ordinal))
            {
                continue;
            }

            // The local destination is <relativeParent>\<LastSegmentOfAndroidDir>\...
            var segment = androidDir[(androidDir.LastIndexOf('/') + 1)..];
            var rest = androidPath[(androidDir.Length + 1)..].Replace('/', '\\');
            return rest.Length == 0 ? $"{relativeParent}\\{segment}" : $"{relativeParent}\\{segment}\\{rest}";
        }

        return null;
    }

    /// <summary>
    /// Classifies a single file by REAL CONTENT, reading only its first 16 bytes.
    /// When the header matches no known magic, the extension decides; an unknown
    /// extension is returned as unverified. No file is ever executed or opened as a database.
    /// </summary>
    public static (string Category, string Detail) ClassifyFile(string absolutePath, string relativePath)
    {
        var header = new byte[HeaderLength];
        int read = 0;

        try
        {
            if (File.Exists(absolutePath))
            {
                using var stream = new FileStream(absolutePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                int total = 0;
                // A single Read may return fewer bytes than asked for, so the loop keeps reading
                // until the header is full or the stream ends.
                while (total < header.Length)
                {
                    int n = stream.Read(header, total, header.Length - total);
                    if (n <= 0) break;
                    total += n;
                }
                read = total;
            }
        }
        catch (System.Exception)
        {
            // Unreadable file falls through to extension-only classification below.
        }

        // Only the bytes actually read are passed on. A missing, empty or unreadable file yields
        // an empty slice, so every signature check fails and the extension decides.
        var signature = DetectSignature(header[..read]);
        if (signature.HasValue)
        {
            return signature.Value;
        }

        return ClassifyByExtension(Path.GetExtension(relativePath));
    }

    /// <summary>Magic-byte detection over a header prefix. Pure function, no IO.</summary>
    private static (string Category, string Detail)? DetectSignature(byte[] header)
    {
        // Raster images
        if (MatchesSignature(header, new byte[] { 0xFF, 0xD8, 0xFF })) return (Categories.Image, "jpg");
        if (MatchesSignature(header, new byte[] { 0x89, 0x50, 0x4E, 0x47 })) return (Categories.Image, "png");
        if (ReadAscii(header, 0, 4) == "GIF8") return (Categories.Image, "gif");
        if (ReadAscii(header, 0, 4) == "RIFF" && ReadAscii(header, 8, 4) == "WEBP") return (Categories.Image, "webp");
        // WEBP and WAVE share the RIFF header and differ only at bytes 8 to 11, so both offsets
        // must be checked.
        if (ReadAscii(header, 0, 4) == "RIFF" && ReadAscii(header, 8, 4) == "WAVE") return (Categories.Voice, "wav");

        // ISO BMFF family
        if (ReadAscii(header, 4, 4) == "ftyp")
        {
            var brand = ReadAscii(header, 8, 4);
            if (brand is "heic" or "heix" or "heif" or "mif1" or "msf1")
            {
                return (Categories.Image, "heic");
            }
            if (brand.StartsWith("3gp", System.StringComparison.Ordinal) || brand.StartsWith("MSNV", System.StringComparison.Ordinal))
            {
                return (Categories.Video, "3gp");
            }
            if (brand == "qt  ")
            {
                return (Categories.Video, "mov");
            }
            if (brand is "M4A " or "M4B ")
            {
                return (Categories.Voice, "m4a");
            }
            return (Categories.Video, "mp4");
        }

        // SILK voice, optionally preceded by a single 0x02 byte
        if (ReadAscii(header, 0, 6) == "#!SILK"
            || (header.Length > 7 && header[0] == 0x02 && ReadAscii(header, 1, 6) == "#!SILK"))
        {
            return (Categories.Voice, "silk");
        }

        if (ReadAscii(header, 0, 5) == "#!AMR") return (Categories.Voice, "amr");
        // ID3 covers a tagged file. The FF FB, FF F3 and FF F2 pairs catch an untagged file
        // starting on a frame sync. JPEG's FF D8 never collides with these.
        if (ReadAscii(header, 0, 3) == "ID3" || MatchesSignature(header, new byte[] { 0xFF, 0xFB })
            || MatchesSignature(header, new byte[] { 0xFF, 0xF3 }) || MatchesSignature(header, new byte[] { 0xFF, 0xF2 }))
        {
            return (Categories.Voice, "mp3");
        }

        if (ReadAscii(header, 0, 4) == "%PDF") return (Categories.Document, "pdf");

        // ZIP container -- Office Open XML (.docx/.xlsx/.pptx) or .apk
        if (MatchesSignature(header, new byte[] { 0x50, 0x4B, 0x03, 0x04 }))
        {
            return (Categories.Document, "zip");
        }

        // OLE Compound Document -- legacy Office (.doc/.xls/.ppt)
        if (MatchesSignature(header, new byte[] { 0xD0, 0xCF, 0x11, 0xE0 }))
        {
            return (Categories.Document, "ole-compound");
        }

        return null;
    }

    /// <summary>Extension fallback. Returns unverified for any unknown extension.</summary>
    private static (string Category, string Detail) ClassifyByExtension(string? extension)
    {
        // The extension is compared in lowercase without its dot, so ".JPG" and "jpg" both map to
        // (image, jpg).
        var ext = (extension ?? string.Empty).TrimStart('.').ToLowerInvariant();
        return ext switch
        {
            "jpg" or "jpeg" or "png" or "gif" or "webp"        => (Categories.Image, ext),
            "bmp" or "tif" or "tiff" or "heic" or "heif"       => (Categories.Image, ext),
            "mp4" or "mov" or "mkv" or "3gp" or "avi" or "flv" => (Categories.Video, ext),
            "mp3" or "m4a" or "wav" or "ogg"                   => (Categories.Voice, ext),
            "amr" or "aac" or "silk"                           => (Categories.Voice, ext),
            "pdf" or "doc" or "docx"                           => (Categories.Document, ext),
            "xls" or "xlsx"                                    => (Categories.Document, ext),
            "ppt" or "pptx"                                    => (Categories.Document, ext),
            "txt" or "csv" or "json" or "xml" or "log" or "md" => (Categories.Document, ext),
            "htm" or "html"                                    => (Categories.Document, ext),
            "zip" or "rar" or "7z" or "gz" or "apk"            => (Categories.Document, ext),
            _                                                  => ("unverified", ext.Length == 0 ? "noext" : ext)
        };
    }

    /// <summary>
    /// Maps a relative path to the WeChat UserStorage subdirectory it was extracted from.
    /// Unrecognized trees are described by their first path segment.
    /// </summary>
    public static string DescribeSource(string relativePath)
    {
        var first = relativePath
            .Split('\\', System.StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault();

        // An empty path, or one made only of separators, has no first segment.
        if (first is null)
        {
            return "other";
        }

        if (first.Equals("media_0", System.StringComparison.OrdinalIgnoreCase))
        {
            // MediaCache/.../mm/... sits under a hashed chat directory (40-hex-digit path segments).
            var segments = relativePath.Split('\\', System.StringSplitOptions.RemoveEmptyEntries);
            // A hashed chat directory is exactly 40 hex digits. Without one, a media_0 path falls
            // back to the Candidates label even if it has an mm or 2 segment.
            var hasHexDir = segments.Any(s => s.Length == 40 && s.All(System.Uri.IsHexDigit));
            if (hasHexDir)
            {
                // mm is tested before 2, so a path with both segments is labelled mm.
                if (segments.Any(s => s.Equals("mm", System.StringComparison.OrdinalIgnoreCase)))
                    return "MediaCache/mm/ (原图缓存)";
                if (segments.Any(s => s.Equals("2", System.StringComparison.OrdinalIgnoreCase)))
                    return "MediaCache/2/ (缩略图)";
            }
            return "Candidates/ (头像/撤回缓存)";
        }

        if (first.Equals("file_0", System.StringComparison.OrdinalIgnoreCase))
        {
            return "File/ (文件接收)";
        }

        if (first.StartsWith("avatar", System.StringComparison.OrdinalIgnoreCase))
        {
            // Only the "avatar" prefix is removed. For example, avatar_big gives _big.
            return first["avatar".Length..];
        }

        return first;
    }

    /// <summary>
    /// Lowercase-hex SHA-256 content key. Deterministic over (path, sha256, category) so
    /// re-importing the same acquisition produces the same keys (idempotent).
    /// </summary>
    public static string ComputeEvidenceKey(string relativePath, string sha256, string category)
    {
        // The path is normalised to backslashes, so either separator form gives the same key. The
        // category is part of the material, so reclassifying a file changes its key. The result is
        // always 64 lowercase hex characters.
        var material = string.Join("[", relativePath.Replace('/', '\\'), sha256, category);
        var bytes = System.Text.Encoding.UTF8.GetBytes(material);
        var digest = System.Security.Cryptography.SHA256.HashData(bytes);
        return System.Convert.ToHexString(digest).ToLowerInvariant();
    }

    /// <summary>
    /// Imports an acquisition directory. <paramref name="acquisitionRoot"/> is the
    /// directory that directly contains `files.jsonl` and `extraction_report.txt`.
    /// </summary>
    public static async Task<AndroidAcquisitionImportResult> ImportAsync(
        string acquisitionRoot,
        OfflineDataStore store,
        CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(store);

        var result = new AndroidAcquisitionImportResult();

        try
        {
            // The root is made absolute and stripped of a trailing separator before the manifest
            // and report paths are built from it.
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(acquisitionRoot));
            var manifestPath = Path.Combine(root, "files.jsonl");
            if (!File.Exists(manifestPath))
            {
                result.ErrorReason = "该目录中没有 files.jsonl -- 不是可识别的 Android 取证解密输出。";
                return result;
            }

            var entries = ParseManifest(manifestPath, out var lineCount, out var malformedCount);
            result.ManifestLineCount = lineCount;
            result.MalformedLineCount = malformedCount;

            var mtimeByRelative = ParseReportMtimes(Path.Combine(root, "extraction_report.txt"));

            var records = new List<RecoveredEvidenceRecord>(entries.Count);
            foreach (var entry in entries)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var (category, detail) = ClassifyFile(
                    Path.Combine(root, entry.RelativePath), entry.RelativePath);
                var source = DescribeSource(entry.RelativePath);

                // Report keys and manifest paths both use backslashes and are matched ordinally,
                // so a file resolves only when the case matches exactly.
                var mtime = mtimeByRelative.TryGetValue(entry.RelativePath, out var epoch) ? (long?)epoch : null;
                if (mtime.HasValue)
                {
                    result.MtimeResolvedCount++;
                    // Earliest and latest are taken only over files that resolved a mtime. They
                    // stay null when none did.
                    result.EarliestMtime = result.EarliestMtime.HasValue
                        ? System.Math.Min(result.EarliestMtime.Value, mtime.Value)
                        : mtime;
                    result.LatestMtime = result.LatestMtime.HasValue
                        ? System.Math.Max(result.LatestMtime.Value, mtime.Value)
                        : mtime;
                }

                // TryGetValue leaves countSoFar at 0 for a category not seen yet.
                result.CategoryCounts.TryGetValue(category, out var countSoFar);
                result.CategoryCounts[category] = countSoFar + 1;
                result.ImportedBytes += entry.Size;

                records.Add(new RecoveredEvidenceRecord
                {
                    EvidenceKey = ComputeEvidenceKey(entry.RelativePath, entry.Sha256, category),
                    SourceFile = entry.RelativePath,
                    SourceFileSha256 = entry.Sha256,
                    RecoveryMethod = EvidenceRecoveryMethod,
                    CreateTime = mtime,
                    SenderName = source,
                    Content = $"{category} · {AdbClient.FormatSize(entry.Size)} · {detail}",
                    Classification = "EvidenceCandidate",
                    RejectReason = category,
                    DecodeStatus = DecodeStatus.Unknown.ToString(),
                    ConfidenceLevel = ConfidenceLevel.Low.ToString()
                });
            }

            result.ImportedFileCount = records.Count;
            // Every record is built before this one store call. An exception or cancellation in
            // the loop therefore stops the import before anything is written.
            result.Replace = await store.ReplaceAndroidMediaEvidenceAsync(records, cancellationToken);
            result.Success = true;
        }
        catch (System.Exception ex) when (ex is not System.OperationCanceledException)
        {
            result.ErrorReason = ex.Message;
        }

        return result;
    }

    internal static bool MatchesSignature(byte[] data, byte[] prefix)
    {
        // A shorter header cannot match, so truncated files simply return false.
        if (data.Length < prefix.Length)
        {
            return false;
        }

        for (var i = 0; i < prefix.Length; i++)
        {
            if (data[i] != prefix[i])
            {
                return false;
            }
        }

        return true;
    }

    internal static string ReadAscii(byte[] data, int offset, int length)
    {
        // Reading past the end returns an empty string instead of throwing. This lets short
        // headers fail each comparison quietly.
        if (data.Length < offset + length)
        {
            return string.Empty;
        }

        return System.Text.Encoding.ASCII.GetString(data, offset, length);
    }
}

/*
 * Links QQ media messages to files on disk by scanning the media directory once into in-memory
 * lookup tables, then resolving each message's MD5 or file name against them. BuildMd5Index fills
 * a MediaIndexMaps from the original-image, thumbnail and voice subdirectories, and TryLinkOne
 * consults those maps in a fixed priority order, writing FilePath and ThumbnailPath onto a
 * MessageInfo. LinkMessages applies this to caller-supplied pairs. LinkStoreAsync loads unlinked
 * QQ media messages from the store, takes an MD5 from the message or a Msg.db lookup, and writes
 * all successful matches back in one batch. Each public entry point builds a fresh index per call;
 * nothing is cached between calls.
 */
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Recovery.Core.Qq;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// QQ 图片/语音/视频/文件的链接器：在 nt_data 目录下按 MD5 / 文件名索引实际文件，
/// 然后把 <see cref="MessageInfo.FilePath"/> 与 <see cref="MessageInfo.ThumbnailPath"/> 写回。
///
/// 设计要点：
///   - 零依赖 QQ 进程；直接读 nt_data 目录下的磁盘文件；
///   - 索引一次离线内存中完成（MD5 → path），后续查询 O(1)；
///   - 任何未匹配都不报错，只记 NotFound 计数。
/// </summary>
public sealed class QqMediaIndex
{
    /// <summary>
    /// 给定 QQ 数据库目录（maindb 或 nt_db），向上定位到 nt_data 目录。
    /// </summary>
    public static string? ResolveNtDataDirectory(string dbDirectory)
    {
        // Blank or whitespace input returns null before any path normalisation.
        if (string.IsNullOrWhiteSpace(dbDirectory)) return null;
        // Trimming the trailing separator first makes GetDirectoryName return the real parent
        // rather than the same folder. For example, "D:\q\nt_db\" becomes "D:\q\nt_db", whose
        // parent is "D:\q".
        var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(dbDirectory)));
        if (parent is null) return null;
        var ntData = Path.Combine(parent, QqImageMediaImportEligibilityText.NtDataDirectoryName);
        // The sibling directory is returned only if it exists, so callers can treat null as "no
        // media folder found".
        return Directory.Exists(ntData) ? ntData : null;
    }

    /// <summary>从 nt_data 索引一次文件。</summary>
    private static MediaIndexMaps BuildMd5Index(string ntDataDir)
    {
        // The maps are built per call and are never shared, so nothing locks them.
        var index = new MediaIndexMaps();

        // 1) Ori（原图）+ Thumb（缩略图）按 MD5 索引
        AddMd5Files(index, Path.Combine(ntDataDir, QqMediaPathText.OriginalImageDirectoryName), skipThumb: true);
        // Both scans use TryAdd, so when an MD5 appears more than once, the first path enumerated
        // is kept.
        AddMd5Files(index, Path.Combine(ntDataDir, QqMediaPathText.ThumbImageDirectoryName), skipThumb: false);

        // 2) 按文件名索引：Ptt（语音）
        AddFilesByName(index, Path.Combine(ntDataDir, QqMediaPathText.VoiceDirectoryName));

        return index;
    }

    private static void AddMd5Files(MediaIndexMaps index, string dir, bool skipThumb)
    {
        if (!Directory.Exists(dir)) return;
        // The scan is recursive, so date or hash subfolders under each media directory are
        // covered.
        foreach (var path in Directory.EnumerateFiles(dir, QqMediaPathText.AnyFileWildcard, SearchOption.AllDirectories))
        {
            var name = Path.GetFileName(path);
            var dotIndex = name.LastIndexOf('.');
            // Names with no dot or only a leading dot are skipped, so a bare hash file without an
            // extension is never indexed.
            if (dotIndex <= 0) continue;
            var basePart = name[..dotIndex];

            var isThumb = false;
            string md5;
            // If the thumbnail suffix matches, the last two characters are dropped to recover the
            // hash part. The length check that follows then discards anything that is not exactly
            // 32 characters.
            if (basePart.EndsWith(QqMediaPathText.ThumbnailSuffixWithHyphen, StringComparison.Ordinal))
            {
                isThumb = true;
                md5 = basePart[..^2];
            }
            else
            {
                md5 = basePart;
            }

            // 只处理 32 位的 QQ NT MD5，统一转小写
            if (md5.Length != 32) continue;
            md5 = md5.ToLowerInvariant();

            if (isThumb)
            {
                // Thumbnails and originals go into separate maps, so one MD5 can resolve to both a
                // full file and a preview.
                index.ThumbnailsByMd5.TryAdd(md5, path);
            }
            else
            {
                index.FilesByMd5.TryAdd(md5, path);
            }
        }
    }

    private static void AddFilesByName(MediaIndexMaps index, string dir)
    {
        if (!Directory.Exists(dir)) return;
        foreach (var path in Directory.EnumerateFiles(dir, QqMediaPathText.AnyFileWildcard, SearchOption.AllDirectories))
        {
            // The key is the lowercased file name without its folder. Files with the same name in
            // different subfolders share one candidate list, in enumeration order.
            var name = Path.GetFileName(path).ToLowerInvariant();
            if (!index.FilesByName.TryGetValue(name, out var list))
            {
                list = new List<string>();
                index.FilesByName[name] = list;
            }
            // Every voice file is recorded by name, even when it has no extension. The dot check
            // below applies only to the extra thumbnail registration.
            list.Add(path);

            // 文件名带 QL 后缀时，去掉后缀按 MD5 记为缩略图
            var dotIndex = name.LastIndexOf('.');
            if (dotIndex <= 0) continue;
            var basePart = name[..dotIndex];
            if (!basePart.EndsWith(QqMediaPathText.QuickLookSuffix, StringComparison.Ordinal)) continue;
            string md5;
            {
                // Four characters are cut from the end before the 32-character check. Only then is
                // the name also registered as a thumbnail keyed by that prefix.
                var trimmed = basePart[..^4];
                md5 = trimmed;
            }
            if (md5.Length == 32) index.ThumbnailsByMd5.TryAdd(md5, path);
        }
    }

    /// <summary>
    /// Sources are tried in order: the explicit folder plus name, the MD5 map, then the name map.
    /// The thumbnail lookup runs independently afterwards. The result is true if the target ends up
    /// with either path, including a path it already held.
    /// </summary>
    private bool TryLinkOne(MessageInfo target, QqMediaInfo? media, MediaIndexMaps index)
    {
        if (media is null) return false;

        // 1) DirHint + FileName 是最精确的
        string? chosen = null;
        // The direct path is taken only if the file actually exists, so a stale folder hint falls
        // through to the index lookups.
        if (media.DirHint is not null && media.FileName is not null)
        {
            var full = Path.Combine(media.DirHint, media.FileName);
            if (File.Exists(full)) chosen = full;
        }

        // 2) MD5 → 索引命中
        if (chosen is null && media.Md5 is not null && index.FilesByMd5.TryGetValue(media.Md5, out var byMd5))
        {
            chosen = byMd5;
        }

        // 3) 文件名精确匹配（Ptt/File）
        if (chosen is null && media.FileName is not null
            && index.FilesByName.TryGetValue(media.FileName.ToLowerInvariant(), out var byName))
        {
            // 同名候选多个时取第一个大小一致的；大小未知时直接取第一个
            foreach (var candidate in byName)
            {
                // A candidate is accepted if the expected size is zero or negative, or if its
                // length on disk equals it. When no same-named candidate matches the size, chosen
                // stays null.
                if (media.FileSize <= 0 || new FileInfo(candidate).Length == media.FileSize) { chosen = candidate; break; }
            }
        }

        // 4) 缩略图单独匹配（图片消息支持看到小图即便原图缺失）
        if (media.Md5 is not null && index.ThumbnailsByMd5.TryGetValue(media.Md5, out var thumb))
        {
            // The thumbnail is set even when no main file was found, which lets an image with a
            // missing original still show a preview.
            target.ThumbnailPath = thumb;
        }

        // An existing FilePath is overwritten only when a new match was found.
        if (chosen is not null) target.FilePath = chosen;
        return target.FilePath is not null || target.ThumbnailPath is not null;
    }

    public sealed record LinkResult(int ImagesLinked, int VideosLinked, int FilesLinked, int NotFound, int SkippedNoMd5)
    {
        public static LinkResult Empty { get; } = new(0, 0, 0, 0, 0);

        /// <summary>
        /// Adds the counts field by field, so several link passes can be combined into one total
        /// starting from Empty.
        /// </summary>
        public LinkResult Add(LinkResult other) => new(
            ImagesLinked + other.ImagesLinked,
            VideosLinked + other.VideosLinked,
            FilesLinked + other.FilesLinked,
            NotFound + other.NotFound,
            SkippedNoMd5 + other.SkippedNoMd5);
    }

    /// <summary>
    /// 在内存中已经构造好 MessageInfo 的情况下做回填。调用方传入对应 (message, mediaInfo) 列表。
    /// 返回值表示成功匹配并写回的条数。
    /// </summary>
    public LinkResult LinkMessages(IReadOnlyList<(MessageInfo Message, QqMediaInfo? MediaInfo)> items, string ntDataDir)
    {
        // If the directory is missing, every item, including those with null media, is counted as
        // NotFound.
        if (!Directory.Exists(ntDataDir)) return new LinkResult(0, 0, 0, items.Count, 0);
        var index = BuildMd5Index(ntDataDir);

        var matched = 0;
        var miss = 0;
        foreach (var (message, media) in items)
        {
            // Items without media info are skipped without counting as either matched or missed.
            if (media is null) continue;
            if (TryLinkOne(message, media, index)) matched++;
            else miss++;
        }
        // All successful links are reported as ImagesLinked; the other categories stay zero.
        return new LinkResult(matched, 0, 0, miss, 0);
    }

    /// <summary>
    /// 离线路径的入口：扫描 OfflineDataStore 中所有 QQ 媒体消息 → 读 Msg.db 真实 MD5 → 回填 nt_data 路径。
    /// </summary>
    public async Task<LinkResult> LinkStoreAsync(OfflineDataStore store, string ntDataDir, string? plainDbPath, CancellationToken cancellationToken = default)
    {
        // A missing media directory returns all-zero counts here, unlike LinkMessages.
        if (!Directory.Exists(ntDataDir)) return new LinkResult(0, 0, 0, 0, 0);

        var index = BuildMd5Index(ntDataDir);

        // Msg.db 中真实 MD5 与 ResourceInfo 元数据
        var msgMedia = plainDbPath is null ? null : QqMsgMediaReader.ReadMediaByRowId(plainDbPath);

        // Only QQ messages that still have neither path are loaded, so rerunning this does not
        // rewrite rows that are already linked.
        var canonical = await LoadLinkableMessagesAsync(store, cancellationToken).ConfigureAwait(false);

        var updates = new List<OfflineDataStore.QqMediaPathUpdate>();
        var unmatched = 0;
        var skippedNoMd5 = 0;

        foreach (var message in canonical)
        {
            cancellationToken.ThrowIfCancellationRequested();

            QqMediaInfo? media = null;

            // 优先级 1：消息自带 MD5（图/视频/文件接收）
            if (!string.IsNullOrWhiteSpace(message.ResourceId) && message.ResourceId.Length == 32)
            {
                // A 32-character ResourceId is treated as the MD5 and lowercased to match the
                // lowercased index keys. Name, size and folder are left empty, so only the MD5 and
                // thumbnail maps can match.
                media = new QqMediaInfo(message.ResourceId.ToLowerInvariant(), FileName: null, FileSize: 0, DirHint: null);
            }
            // 优先级 2：Msg.db 反查（PTT / pic）
            else if (msgMedia is not null
                && msgMedia.TryGetValue(QqMsgMediaReader.NormalizeKey(message.SourceTable, message.SourceLocalId), out var fromDb))
            {
                media = fromDb;
            }

            if (media is null)
            {
                // Messages that have no usable ResourceId and no Msg.db row are counted separately
                // from lookups that failed.
                skippedNoMd5++;
                continue;
            }

            // A fresh MessageInfo receives the match, so the canonical message is not modified.
            // Only the resulting paths are queued for the store.
            var probe = new MessageInfo();
            if (!TryLinkOne(probe, media, index))
            {
                unmatched++;
                continue;
            }

            updates.Add(new OfflineDataStore.QqMediaPathUpdate(
                message.SourceTable ?? string.Empty,
                message.SourceLocalId,
                probe.FilePath,
                probe.ThumbnailPath,
                Md5: media.Md5));
        }

        // The store is written once, after the whole loop. A cancellation during the loop
        // therefore leaves it unchanged.
        if (updates.Count > 0)
        {
            await store.UpdateQqMediaPathsAsync(updates, cancellationToken).ConfigureAwait(false);
        }

        // Every queued update came from a successful TryLinkOne, which guarantees at least one
        // path. This count therefore equals the number of updates.
        return new LinkResult(
            ImagesLinked: updates.Count(u => u.FilePath is not null || u.ThumbnailPath is not null),
            VideosLinked: 0,
            FilesLinked: 0,
            NotFound: unmatched,
            SkippedNoMd5: skippedNoMd5);
    }

    /// <summary>
    /// 取出尚未回填文件路径与缩略图路径的 QQ 媒体消息。
    /// </summary>
    private static async Task<IReadOnlyList<MessageInfo>> LoadLinkableMessagesAsync(OfflineDataStore store, CancellationToken ct)
    {
        var all = await store.GetCanonicalMessagesForSearchAsync(ct).ConfigureAwait(false);
        // Keeps messages from the QQ media database role whose type is one of five fixed codes and
        // whose file and thumbnail paths are both blank.
        return all
            .Where(m => string.Equals(m.SourceDatabaseRole, QqMediaIndexText.QqMediaDatabaseRole, StringComparison.Ordinal)
                && m.MessageType is 3 or 34 or 43 or 47 or 49
                && string.IsNullOrWhiteSpace(m.FilePath) && string.IsNullOrWhiteSpace(m.ThumbnailPath))
            .ToList();
    }

    /// <summary>
    /// All three maps use ordinal keys, so callers must lowercase MD5s and names to get a match.
    /// </summary>
    private sealed class MediaIndexMaps
    {
        public Dictionary<string, string> FilesByMd5 { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, string> ThumbnailsByMd5 { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, List<string>> FilesByName { get; } = new(StringComparer.Ordinal);
    }
}

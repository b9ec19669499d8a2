/*
 * Decides whether a folder looks like a HarmonyOS-style chat backup by walking its directory tree
 * twice. Detect first checks the root for manage.json, then walks up to three levels deep,
 * collecting manage.json hits, folder names starting with com.tencent.mm, and shard files whose
 * names match the configured prefix and extension. It then runs ScanAlitaSubtree, a deeper walk
 * that finds alita folders and the account, contact, message and image paths inside them, and asks
 * HarmonyNextBackupExtractor about a backupInfo file. All evidence strings go into one list in the
 * order found, and any one strong signal makes IsHarmonyBackup true.
 */
namespace WeChatDecrypt.Recovery.Core.HarmonyWechat;

using WeChatDecrypt.Recovery.Core.HuaweiBackup;

/// <summary>识别鸿蒙/HarmonyNext 类微信 iTunes 式备份布局。</summary>
public static class HarmonyWechatBackupLayoutDetector
{
    /// <summary>
    /// Matched as a name prefix, so a folder such as com.tencent.mm_1 also counts as evidence.
    /// </summary>
    private const string MmAppDirName = "com.tencent.mm";

    /// <summary>鸿蒙/华为备份应用主目录下的清单元文件（与应用 ID 无关的固定文件名）。</summary>
    private const string ManageJsonName = "manage.json";

    private const string AlitaDirName = "alita";
    /// <summary>
    /// Depth limit for the alita walk; the root is depth 0, so folders up to 16 levels below it are
    /// visited.
    /// </summary>
    private const int AlitaMaxTreeDepth = 16;
    /// <summary>
    /// Cap on directories visited by the alita walk; once it is passed, the walk stops and returns
    /// whatever it has found so far.
    /// </summary>
    private const int AlitaMaxEnumeratedDirectories = 200_000;

    /// <summary>自 <paramref name="root"/> 起限制深度扫描，结合根目录 <c>manage.json</c>、微信分片与华为 backupInfo 给出布局判定。</summary>
    public static HarmonyBackupLayout Detect(string root)
    {
        // Null throws ArgumentNullException and empty throws ArgumentException, before any disk
        // access.
        ArgumentException.ThrowIfNullOrEmpty(root);
        // Normalising to an absolute path makes Root, the shard paths and the alita paths all
        // absolute.
        var full = Path.GetFullPath(root);

        var evidence = new List<string>();
        var shards = new List<string>();
        bool hasManageJson = false;

        // The root's manage.json is seen again at depth 0 inside the walk, so the evidence then
        // holds both manage.json and manage.json@depth0.
        if (File.Exists(Path.Combine(full, ManageJsonName)))
        {
            hasManageJson = true;
            evidence.Add(ManageJsonName);
        }

        // A missing root returns an empty, negative layout without scanning anything further.
        if (!Directory.Exists(full))
        {
            return new HarmonyBackupLayout
            {
                Root = full,
                Evidence = Array.Empty<string>(),
                WechatShards = Array.Empty<string>(),
                HasManageJson = false,
                IsHarmonyBackup = false,
                HasAlitaLayout = false,
            };
        }

        var stack = new Stack<(string Path, int Depth)>();
        stack.Push((full, 0));
        // Case-insensitive, so the same folder reached under two spellings is visited once.
        var seenDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        while (stack.Count > 0)
        {
            var (dir, depth) = stack.Pop();
            // Folders at depth 3 still have their files read, but their children are never pushed
            // (see below), so this guard only catches deeper entries.
            if (depth > 3)
                continue;

            if (!seenDirs.Add(dir))
                continue;

            var name = Path.GetFileName(dir);
            if (depth > 0
                && name.StartsWith(MmAppDirName, StringComparison.OrdinalIgnoreCase))
            {
                evidence.Add($"mm_root:{name}");
            }

            string[] files;
            try
            {
                files = Directory.GetFiles(dir);
            }
            catch (UnauthorizedAccessException)
            {
                // An unreadable folder is recorded and skipped, along with all of its sub-folders.
                evidence.Add($"access_denied:{name}");
                continue;
            }
            catch (IOException)
            {
                evidence.Add($"access_denied:{name}");
                continue;
            }

            foreach (var file in files)
            {
                var fileName = Path.GetFileName(file);
                if (fileName.Equals(ManageJsonName, StringComparison.OrdinalIgnoreCase))
                {
                    hasManageJson = true;
                    evidence.Add($"manage.json@depth{depth}");
                    continue;
                }

                // Only files matching both the shard prefix and the shard extension are kept,
                // compared case-insensitively.
                if (fileName.StartsWith(WeChatBackupRestoreConstants.DbStorageShardPrefix, StringComparison.OrdinalIgnoreCase)
                    && fileName.EndsWith(WeChatBackupRestoreConstants.ShardFileExt, StringComparison.OrdinalIgnoreCase))
                {
                    shards.Add(file);
                }
            }

            if (depth >= 3)
                continue;

            string[] subDirs;
            try
            {
                subDirs = Directory.GetDirectories(dir);
            }
            catch (UnauthorizedAccessException)
            {
                // If sub-folders cannot be listed, the files already read from this folder still
                // count; only its children are lost.
                continue;
            }
            catch (IOException)
            {
                continue;
            }

            foreach (var sub in subDirs)
                stack.Push((sub, depth + 1));
        }

        // The stack visits folders in last-pushed-first order, so sorting gives callers a stable
        // order.
        shards.Sort(StringComparer.Ordinal);

        var harmonyWeChat = evidence.Any(static p => p.StartsWith("/data/storage/el2/base/haps/", StringComparison.Ordinal));

        var alita = ScanAlitaSubtree(full);
        evidence.AddRange(alita.Evidence);

        bool hasHarmonyNextInfoJson = HarmonyNextBackupExtractor.IsHarmonyNextBackupDirectory(full);
        if (hasHarmonyNextInfoJson)
            evidence.Add(WeChatBackupRestoreConstants.HarmonyBackupInfoJsonName);

        // Any single signal is enough: manage.json anywhere in the first four levels, the
        // HarmonyNext info file, or an alita layout; shards count only together with
        // harmonyWeChat.
        bool IsHarmonyBackup = hasManageJson
                                || hasHarmonyNextInfoJson
                                || (harmonyWeChat && shards.Count > 0)
                                || alita.HasLayout;

        return new HarmonyBackupLayout
        {
            Root = full,
            Evidence = evidence,
            WechatShards = shards,
            HasManageJson = hasManageJson,
            HasHarmonyNextInfoJson = hasHarmonyNextInfoJson,
            IsHarmonyBackup = IsHarmonyBackup,
            HasAlitaLayout = alita.HasLayout,
            AlitaCommonAccountDb = alita.CommonAccountDb,
            AlitaContactDatabases = alita.ContactDatabases,
            AlitaMessageRoots = alita.MessageRoots,
            AlitaHeadImageRoots = alita.HeadImageRoots,
        };
    }

    /// <summary>
    /// Carries the alita findings back to Detect, which copies them into the layout and appends
    /// Evidence to its own list.
    /// </summary>
    private sealed record AlitaScanResult(
        bool HasLayout,
        string? CommonAccountDb,
        IReadOnlyList<string> ContactDatabases,
        IReadOnlyList<string> MessageRoots,
        IReadOnlyList<string> HeadImageRoots,
        IReadOnlyList<string> Evidence);

    /// <summary>
    /// Walks from the app root up to AlitaMaxTreeDepth levels looking for folders named alita;
    /// inside each one it probes fixed child paths rather than scanning their files, and each
    /// evidence label is added once, however many alita folders match.
    /// </summary>
    private static AlitaScanResult ScanAlitaSubtree(string appRoot)
    {
        var evidence = new List<string>();
        var contactDbs = new List<string>();
        var messageRoots = new List<string>();
        var headRoots = new List<string>();
        var seenContactDbs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? commonDb = null;

        var stack = new Stack<(string Path, int Depth)>();
        stack.Push((appRoot, 0));
        var seenDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int dirVisits = 0;

        while (stack.Count > 0)
        {
            var (dir, depth) = stack.Pop();
            if (depth > AlitaMaxTreeDepth)
                continue;
            if (!seenDirs.Add(dir))
                continue;
            // Counted after the duplicate check, so only distinct folders use up the budget.
            if (++dirVisits > AlitaMaxEnumeratedDirectories)
                break;

            // Checked on every visited folder, not only on those named alita; see
            // LooksLikeUnderAlitaAccountLayout.
            if (!evidence.Contains("alita/wechat_account/usertag/0") && LooksLikeUnderAlitaAccountLayout(dir))
                evidence.Add("alita/wechat_account/usertag/0");

            var leaf = Path.GetFileName(dir);
            if (string.Equals(leaf, AlitaDirName, StringComparison.OrdinalIgnoreCase))
            {
                var cadb = Path.Combine(dir, "wechat_core", "common_account.db");
                if (File.Exists(cadb))
                {
                    // Only the first common_account.db found is kept; with several alita folders,
                    // which one wins depends on stack order.
                    commonDb ??= cadb;
                    if (!evidence.Contains("alita/wechat_core/common_account.db"))
                        evidence.Add("alita/wechat_core/common_account.db");
                }

                var accountDb = Path.Combine(dir, "wechat_account", "wechat_account_relationship.db");
                // The set keeps the same database from entering the list twice, even when it is
                // reached through differently cased paths.
                if (File.Exists(accountDb) && seenContactDbs.Add(accountDb))
                {
                    contactDbs.Add(accountDb);
                    if (!evidence.Contains("alita/wechat_account"))
                        evidence.Add("alita/wechat_account");
                }

                var msg = Path.Combine(dir, "wechat_message");
                if (Directory.Exists(msg))
                {
                    messageRoots.Add(msg);
                    if (!evidence.Contains("alita/wechat_message"))
                        evidence.Add("alita/wechat_message");
                }

                var img = Path.Combine(dir, "wechat_image");
                if (Directory.Exists(img))
                {
                    headRoots.Add(img);
                    if (!evidence.Contains("alita/wechat_image"))
                        evidence.Add("alita/wechat_image");
                }
            }

            if (depth >= AlitaMaxTreeDepth)
                continue;

            string[] subDirs;
            try
            {
                subDirs = Directory.GetDirectories(dir);
            }
            catch (UnauthorizedAccessException)
            {
                continue;
            }
            catch (IOException)
            {
                continue;
            }

            foreach (var sub in subDirs)
                stack.Push((sub, depth + 1));
        }

        messageRoots.Sort(StringComparer.Ordinal);
        headRoots.Sort(StringComparer.Ordinal);
        contactDbs.Sort(StringComparer.Ordinal);

        // A folder named alita with none of the four expected children does not count as a layout.
        var has = commonDb is not null
                  || messageRoots.Count > 0
                  || headRoots.Count > 0
                  || contactDbs.Count > 0;

        return new AlitaScanResult(
            HasLayout: has,
            CommonAccountDb: commonDb,
            ContactDatabases: contactDbs.AsReadOnly(),
            MessageRoots: messageRoots.AsReadOnly(),
            HeadImageRoots: headRoots.AsReadOnly(),
            Evidence: evidence);
    }

    /// <summary>路径形如 <c>.../apps/alita/wechat_account/usertag/0</c>（末尾三段固定特征）。</summary>
    private static bool LooksLikeUnderAlitaAccountLayout(string dir)
    {
        var parts = dir.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3)
            return false;

        return parts[^1].Equals("0", StringComparison.OrdinalIgnoreCase)
               && parts[^2].Equals("usertag", StringComparison.OrdinalIgnoreCase)
               && parts[^3].Equals("wechat_account", StringComparison.OrdinalIgnoreCase);
    }
}

/*
 * Scans the junk categories (old temp files, chat-app caches, crash dumps, the update download
 * cache), deletes the chosen items or counts them in a dry run, offers the deep-release system
 * commands, finds duplicate files by size then SHA-256, lists the largest files and moves one to
 * another drive. Protected system paths and links are never deleted or moved.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace WeChatDecrypt.Recovery.Core.SystemToolbox;

public sealed class SystemCleanupEngine
{
    private static readonly EnumerationOptions Recursive = new() { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };

    public Task<IReadOnlyList<CleanupCategoryReport>> ScanCleanupCategoriesAsync(CleanupScanOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        return Task.Run<IReadOnlyList<CleanupCategoryReport>>(() =>
        {
            var reports = new List<CleanupCategoryReport>();
            DateTimeOffset cutoff = DateTimeOffset.UtcNow.AddHours(-options.MinTempAgeHours);
            reports.Add(Category(CleanupRiskTier.Safe, "temp", "临时文件", "超过保留时间的临时文件。", true, false,
                Files(options.TempDirectories, cancellationToken).Where(file => file.LastWriteTimeUtc < cutoff.UtcDateTime), "temp"));
            reports.Add(Category(CleanupRiskTier.Attention, "chat-cache", "聊天软件缓存", "可再次下载的图片、视频缓存。", false, false,
                Files(options.ChatCacheRootDirectories, cancellationToken), "chat-cache"));
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (options.IncludeCrashDumps)
                reports.Add(Category(CleanupRiskTier.Safe, "crash-dumps", "崩溃转储", "程序崩溃时留下的转储文件。", true, false,
                    Files([Path.Combine(localAppData, "CrashDumps")], cancellationToken), "crash-dump"));
            if (options.IncludeWindowsUpdateCache && Environment.GetFolderPath(Environment.SpecialFolder.Windows) is { Length: > 0 } windows)
                reports.Add(Category(CleanupRiskTier.Attention, "windows-update", "系统更新缓存", "已下载的系统更新安装包。", false, true,
                    Files([Path.Combine(windows, "SoftwareDistribution", "Download")], cancellationToken), "update-cache"));
            return reports;
        }, cancellationToken);
    }

    public Task<CleanupExecutionResult> ExecuteCleanupAsync(IReadOnlyList<CleanupTargetItem> items, bool dryRun, IProgress<(int percent, string message)>? progress, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(items);
        return Task.Run(() =>
        {
            int deleted = 0, would = 0;
            long reclaimed = 0, wouldBytes = 0;
            var skipped = new List<string>();
            var blocked = new List<string>();
            var failed = new List<string>();
            for (int index = 0; index < items.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var item = items[index];
                progress?.Report((index * 100 / items.Count, Path.GetFileName(item.FullPath)));
                if (ToolboxPathGuard.IsProtectedSystemPath(item.FullPath) || new FileInfo(item.FullPath).LinkTarget is not null) { blocked.Add(item.FullPath); continue; }
                if (!File.Exists(item.FullPath) && !Directory.Exists(item.FullPath)) { skipped.Add(item.FullPath); continue; }
                if (dryRun) { would++; wouldBytes += item.SizeBytes; continue; }
                try
                {
                    if (item.IsDirectory) Directory.Delete(item.FullPath, true); else File.Delete(item.FullPath);
                    deleted++;
                    reclaimed += item.SizeBytes;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    failed.Add(item.FullPath);
                }
            }

            progress?.Report((100, string.Empty));
            return new CleanupExecutionResult(dryRun, deleted, reclaimed, would, wouldBytes, skipped, blocked, failed);
        }, cancellationToken);
    }

    public static IReadOnlyList<DeepReleaseCommandSpec> BuildDeepReleaseCommandSpec(bool includeComponentStore, bool includeHibernation)
    {
        var specs = new List<DeepReleaseCommandSpec>();
        if (includeComponentStore)
            specs.Add(new DeepReleaseCommandSpec("component-store", "清理系统组件存储", "Dism.exe", ["/Online", "/Cleanup-Image", "/StartComponentCleanup"], "删除已被替换的系统组件旧版本。", true));
        if (includeHibernation)
            specs.Add(new DeepReleaseCommandSpec("hibernation-off", "关闭休眠文件", "powercfg.exe", ["/hibernate", "off"], "关闭休眠并删除 hiberfil.sys。", true));
        return specs;
    }

    public async Task<DeepReleaseCommandResult> ExecuteDeepReleaseAsync(DeepReleaseCommandSpec spec, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(spec);
        var start = new ProcessStartInfo(spec.Executable) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        foreach (string argument in spec.Arguments) start.ArgumentList.Add(argument);
        try
        {
            using var process = Process.Start(start)!;
            Task<string> error = process.StandardError.ReadToEndAsync(cancellationToken);
            string output = await process.StandardOutput.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            string errorText = await error.ConfigureAwait(false);
            return new DeepReleaseCommandResult(spec.CommandId, process.ExitCode == 0, process.ExitCode, output, process.ExitCode == 0 ? null : errorText);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            return new DeepReleaseCommandResult(spec.CommandId, false, -1, string.Empty, ex.Message);
        }
    }

    public Task<IReadOnlyList<DuplicateFileGroup>> FindDuplicateFilesAsync(IReadOnlyList<string> roots, long minFileBytes, CancellationToken cancellationToken = default)
    {
        return Task.Run<IReadOnlyList<DuplicateFileGroup>>(() =>
        {
            var groups = new List<DuplicateFileGroup>();
            foreach (var sameSize in Files(roots, cancellationToken).Where(file => file.Length >= minFileBytes).GroupBy(file => file.Length).Where(group => group.Count() > 1))
            {
                foreach (var sameHash in sameSize.GroupBy(file => Hash(file.FullName)).Where(group => group.Key is not null && group.Count() > 1))
                {
                    var ordered = sameHash.Select(file => file.FullName).Order(StringComparer.Ordinal).ToArray();
                    groups.Add(new DuplicateFileGroup(sameHash.Key!, sameSize.Key, ordered[0], ordered[1..], sameSize.Key * (ordered.Length - 1)));
                }
            }
            return groups.OrderByDescending(group => group.ReclaimableBytes).ToList();
        }, cancellationToken);
    }

    public Task<IReadOnlyList<LargeFileEntry>> ScanLargeFilesAsync(string root, long minBytes, int topCount, CancellationToken cancellationToken = default)
    {
        return Task.Run<IReadOnlyList<LargeFileEntry>>(() => Files([root], cancellationToken)
            .Where(file => file.Length >= minBytes)
            .OrderByDescending(file => file.Length)
            .Take(topCount)
            .Select(file => new LargeFileEntry(file.FullName, file.Name, file.Extension, file.Extension.TrimStart('.').ToUpperInvariant(), file.Length, file.LastWriteTimeUtc))
            .ToList(), cancellationToken);
    }

    public Task<string> RelocateLargeFileAsync(string path, string targetRoot, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            var file = new FileInfo(path);
            if (!file.Exists || file.LinkTarget is not null || ToolboxPathGuard.IsProtectedSystemPath(file.FullName) || ToolboxPathGuard.IsProtectedSystemPath(targetRoot))
                throw new InvalidOperationException("该文件不能移动：" + path);
            Directory.CreateDirectory(targetRoot);
            string target = Path.Combine(targetRoot, file.Name);
            for (int suffix = 1; File.Exists(target); suffix++)
                target = Path.Combine(targetRoot, $"{Path.GetFileNameWithoutExtension(file.Name)} ({suffix}){file.Extension}");
            file.MoveTo(target);
            return target;
        }, cancellationToken);
    }

    private static IEnumerable<FileInfo> Files(IEnumerable<string> roots, CancellationToken cancellationToken)
    {
        foreach (string root in roots.Where(root => Directory.Exists(root) && !ToolboxPathGuard.IsProtectedSystemPath(root)))
        {
            foreach (var file in new DirectoryInfo(root).EnumerateFiles("*", Recursive))
            {
                cancellationToken.ThrowIfCancellationRequested();
                yield return file;
            }
        }
    }

    private static CleanupCategoryReport Category(CleanupRiskTier tier, string id, string title, string description, bool defaultChecked, bool requiresAdmin, IEnumerable<FileInfo> files, string reason)
    {
        var items = files.Select(file => new CleanupTargetItem(file.FullName, file.Length, file.LastWriteTimeUtc, reason)).ToList();
        return new CleanupCategoryReport(tier, id, title, description, defaultChecked, requiresAdmin, items.Sum(item => item.SizeBytes), items.Count, items);
    }

    private static string? Hash(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}

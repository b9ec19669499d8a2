/*
 * Moves a chat app's data folder to another drive and leaves a link behind: it finds the data
 * footprint, plans the move (refused while the app runs, when the target lies inside the source or
 * a protected system path, or lacks space), copies the tree, renames the source to a backup beside
 * it and puts a directory link in its place. The backup is removed once confirmed, or the move is
 * rolled back: the link goes and the backup takes its name again.
 */
using System.Diagnostics;

namespace WeChatDecrypt.Recovery.Core.SystemToolbox;

public sealed class AppDataMigrationEngine
{
    private const string BackupSuffix = ".migration-backup";
    private static readonly string[] ProcessNames = ["Weixin", "WeChat"];
    private static readonly string[] DataFolderNames = ["xwechat_files", "WeChat Files"];

    public Task<IReadOnlyList<AppDataFootprint>> DetectInstalledAppFootprintsAsync(IReadOnlyList<string>? candidateRoots = null, CancellationToken cancellationToken = default)
    {
        return Task.Run<IReadOnlyList<AppDataFootprint>>(() =>
        {
            var roots = candidateRoots ?? DataFolderNames.Select(name => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), name)).ToArray();
            bool running = ProcessNames.Any(name => Process.GetProcessesByName(name).Length > 0);
            var found = new List<AppDataFootprint>();
            foreach (string root in roots.Where(Directory.Exists))
            {
                cancellationToken.ThrowIfCancellationRequested();
                long total = 0, core = 0, cache = 0, received = 0;
                int count = 0;
                foreach (var file in new DirectoryInfo(root).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
                {
                    count++;
                    total += file.Length;
                    string relative = Path.GetRelativePath(root, file.FullName).Replace('\\', '/');
                    if (relative.Contains("/cache/", StringComparison.OrdinalIgnoreCase)) cache += file.Length;
                    else if (relative.Contains("/msg/file/", StringComparison.OrdinalIgnoreCase) || relative.Contains("/FileStorage/File/", StringComparison.OrdinalIgnoreCase)) received += file.Length;
                    else if (file.Extension.Equals(".db", StringComparison.OrdinalIgnoreCase)) core += file.Length;
                }
                found.Add(new AppDataFootprint(MigrationAppKind.WeChat, Path.GetFileName(root), root, total, core, cache, received, count, running));
            }
            return found;
        }, cancellationToken);
    }

    public MigrationPlan BuildMigrationPlan(AppDataFootprint footprint, string targetPath, Func<string, long>? availableBytes)
    {
        ArgumentNullException.ThrowIfNull(footprint);
        string target = Path.GetFullPath(targetPath);
        long required = footprint.TotalBytes + footprint.TotalBytes / 10;
        long available = 0;
        string reason = string.Empty;
        try
        {
            available = availableBytes?.Invoke(target) ?? new DriveInfo(Path.GetPathRoot(target)!).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            reason = "无法读取目标盘的可用空间。";
        }

        if (footprint.IsProcessRunning) reason = "请先退出微信。";
        else if (ToolboxPathGuard.IsProtectedSystemPath(target)) reason = "目标目录属于受保护的系统路径。";
        else if (ToolboxPathGuard.IsSameOrNestedPath(footprint.SourcePath, target)) reason = "目标目录不能与数据目录相同或互相嵌套。";
        else if (IsReparseOrLink(footprint.SourcePath)) reason = "数据目录已经是链接。";
        else if (reason.Length == 0 && available < required) reason = "目标盘空间不足。";
        return new MigrationPlan(footprint.Kind, footprint.SourcePath, target, footprint.TotalBytes, required, available, footprint.IsProcessRunning, reason.Length == 0, reason);
    }

    public Task<MigrationExecutionResult> ExecuteMigrationAsync(MigrationPlan plan, Func<bool>? isProcessRunning, IProgress<(int percent, string message)>? progress, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        return Task.Run(() =>
        {
            string source = Path.GetFullPath(plan.SourcePath);
            string target = Path.Combine(plan.TargetPath, Path.GetFileName(source));
            string backup = source + BackupSuffix;
            if (!plan.IsReady || (isProcessRunning?.Invoke() ?? false))
                return new MigrationExecutionResult(false, source, target, string.Empty, 0, 0, plan.BlockingReason.Length > 0 ? plan.BlockingReason : "请先退出微信。");
            if (Directory.Exists(target) || Directory.Exists(backup))
                return new MigrationExecutionResult(false, source, target, string.Empty, 0, 0, "目标目录或备份目录已存在。");

            int files = 0;
            long bytes = 0;
            try
            {
                var all = new DirectoryInfo(source).EnumerateFiles("*", SearchOption.AllDirectories).ToArray();
                foreach (var file in all)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string destination = Path.Combine(target, Path.GetRelativePath(source, file.FullName));
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    file.CopyTo(destination);
                    files++;
                    bytes += file.Length;
                    progress?.Report((files * 90 / Math.Max(1, all.Length), file.Name));
                }

                Directory.Move(source, backup);
                Directory.CreateSymbolicLink(source, target);
                progress?.Report((100, string.Empty));
                return new MigrationExecutionResult(true, source, target, backup, files, bytes);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
            {
                if (!Directory.Exists(source) && Directory.Exists(backup)) Directory.Move(backup, source);
                if (Directory.Exists(target)) Directory.Delete(target, true);
                return new MigrationExecutionResult(false, source, target, string.Empty, files, bytes, ex.Message);
            }
        }, CancellationToken.None);
    }

    public Task ConfirmAndCleanupBackupAsync(string sourcePath, string backupPath, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            if (!IsReparseOrLink(sourcePath) || !backupPath.EndsWith(BackupSuffix, StringComparison.Ordinal) || !ToolboxPathGuard.AreSamePath(sourcePath + BackupSuffix, backupPath))
                throw new InvalidOperationException("备份目录与迁移记录不符，未删除。");
            Directory.Delete(backupPath, true);
        }, cancellationToken);
    }

    public Task RollbackMigrationAsync(string sourcePath, string targetPath, string backupPath, IProgress<(int percent, string message)>? progress, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            if (!Directory.Exists(backupPath)) throw new DirectoryNotFoundException(backupPath);
            if (IsReparseOrLink(sourcePath)) Directory.Delete(sourcePath);
            Directory.Move(backupPath, sourcePath);
            progress?.Report((50, sourcePath));
            if (Directory.Exists(targetPath) && !ToolboxPathGuard.IsSameOrNestedPath(sourcePath, targetPath)) Directory.Delete(targetPath, true);
            progress?.Report((100, string.Empty));
        }, cancellationToken);
    }

    public bool IsReparseOrLink(string path)
    {
        try
        {
            var info = new DirectoryInfo(path);
            return info.Exists && (info.LinkTarget is not null || info.Attributes.HasFlag(FileAttributes.ReparsePoint));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }
}

using WeChatDecrypt.Recovery.Core.SystemToolbox;
using Xunit;

namespace Desktop.Tests.CoreServices;

/// <summary>
/// The data folder moves to another drive behind a link, rolls back or drops its
/// backup; junk, duplicates and large files are found, cleaned or moved; deep release reports a
/// command that cannot start; the shredder overwrites and removes the queued files, and refuses
/// what it must not touch.
/// </summary>
public sealed class ToolboxTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "p3-" + Guid.NewGuid().ToString("N"));

    public ToolboxTests() => Directory.CreateDirectory(Path.Combine(root, "inside"));

    public void Dispose()
    {
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    [Fact]
    public async Task ShredderRemovesAllowedFilesAndRefusesTheRest()
    {
        string inside = Path.Combine(root, "inside", "secret.bin");
        string outside = Path.Combine(root, "outside.bin");
        File.WriteAllBytes(inside, new byte[3000]);
        File.WriteAllBytes(outside, new byte[10]);

        ShredResult result = await new FileShredderEngine().ShredFilesAsync(
            [inside, outside, Path.Combine(root, "inside", "missing.bin")], 3, null, [Path.Combine(root, "inside")]);

        Assert.Equal(1, result.ShreddedFiles);
        Assert.Equal(3000, result.ShreddedBytes);
        Assert.False(File.Exists(inside));
        Assert.Empty(Directory.GetFiles(Path.Combine(root, "inside")));
        Assert.True(File.Exists(outside));
        Assert.Equal(2, result.FailedPaths.Count);
    }

    [Fact]
    public async Task DataFolderMovesBehindALinkAndRollsBack()
    {
        string source = Path.Combine(root, "xwechat_files");
        string drive = Path.Combine(root, "drive");
        Directory.CreateDirectory(Path.Combine(source, "account", "db_storage"));
        Directory.CreateDirectory(drive);
        File.WriteAllBytes(Path.Combine(source, "account", "db_storage", "message_0.db"), new byte[1234]);
        var engine = new AppDataMigrationEngine();
        AppDataFootprint footprint = (await engine.DetectInstalledAppFootprintsAsync([source])).Single() with { IsProcessRunning = false };
        Assert.Equal(1234, footprint.TotalBytes);

        Assert.False(engine.BuildMigrationPlan(footprint, Path.Combine(source, "inner"), _ => long.MaxValue).IsReady);
        Assert.False(engine.BuildMigrationPlan(footprint, drive, _ => 10).IsReady);
        MigrationPlan plan = engine.BuildMigrationPlan(footprint, drive, _ => long.MaxValue);
        Assert.True(plan.IsReady, plan.BlockingReason);

        MigrationExecutionResult result = await engine.ExecuteMigrationAsync(plan, null, null);
        Assert.True(result.Success, result.ErrorMessage);
        Assert.True(engine.IsReparseOrLink(source));
        Assert.True(File.Exists(Path.Combine(source, "account", "db_storage", "message_0.db")));

        await engine.RollbackMigrationAsync(result.SourcePath, result.TargetPath, result.BackupPath, null);
        Assert.False(engine.IsReparseOrLink(source));
        Assert.True(File.Exists(Path.Combine(source, "account", "db_storage", "message_0.db")));
        Assert.False(Directory.Exists(result.TargetPath));
    }

    [Fact]
    public async Task DuplicatesAreFoundAndCleanedButProtectedPathsAreBlocked()
    {
        string folder = Path.Combine(root, "inside");
        byte[] content = Enumerable.Range(0, 5000).Select(value => (byte)value).ToArray();
        File.WriteAllBytes(Path.Combine(folder, "a.jpg"), content);
        File.WriteAllBytes(Path.Combine(folder, "b.jpg"), content);
        File.WriteAllBytes(Path.Combine(folder, "c.jpg"), content.Reverse().ToArray());
        var engine = new SystemCleanupEngine();

        DuplicateFileGroup group = (await engine.FindDuplicateFilesAsync([folder], 1000)).Single();
        Assert.Equal(Path.Combine(folder, "a.jpg"), group.KeepPath);
        Assert.Equal([Path.Combine(folder, "b.jpg")], group.DuplicatePaths);
        Assert.Equal("c.jpg", (await engine.ScanLargeFilesAsync(folder, 1000, 3)).Select(entry => entry.Name).Order().Last());

        CleanupTargetItem[] items = [new(group.DuplicatePaths[0], 5000, DateTimeOffset.UtcNow, "duplicate"), new("/", 0, DateTimeOffset.UtcNow, "root")];
        CleanupExecutionResult dry = await engine.ExecuteCleanupAsync(items, true, null);
        Assert.Equal((0, 1, 5000L), (dry.DeletedItems, dry.WouldDeleteItems, dry.WouldReclaimBytes));
        CleanupExecutionResult run = await engine.ExecuteCleanupAsync(items, false, null);
        Assert.Equal(1, run.DeletedItems);
        Assert.Equal(["/"], run.BlockedPaths);
        Assert.Equal([@"C:\Windows"], (await engine.ExecuteCleanupAsync([new(@"C:\Windows", 0, DateTimeOffset.UtcNow, "system")], true, null)).BlockedPaths);
        Assert.False(File.Exists(group.DuplicatePaths[0]));
    }
    [Fact]
    public async Task MigrationBackupIsRemovedOnlyWhenItIsTheOneTheMoveLeft()
    {
        string source = Path.Combine(root, "xwechat_files");
        Directory.CreateDirectory(Path.Combine(source, "account"));
        File.WriteAllBytes(Path.Combine(source, "account", "msg.db"), new byte[100]);
        Directory.CreateDirectory(Path.Combine(root, "drive"));
        var engine = new AppDataMigrationEngine();
        AppDataFootprint footprint = (await engine.DetectInstalledAppFootprintsAsync([source])).Single() with { IsProcessRunning = false };
        MigrationExecutionResult moved = await engine.ExecuteMigrationAsync(engine.BuildMigrationPlan(footprint, Path.Combine(root, "drive"), _ => long.MaxValue), null, null);

        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.ConfirmAndCleanupBackupAsync(source, Path.Combine(root, "inside")));
        await engine.ConfirmAndCleanupBackupAsync(source, moved.BackupPath);

        Assert.False(Directory.Exists(moved.BackupPath));
        Assert.True(Directory.Exists(Path.Combine(root, "inside")));
        Assert.True(File.Exists(Path.Combine(source, "account", "msg.db")));
    }

    [Fact]
    public async Task OldTempFilesAreListedAndALargeFileMovesBesideANameItMustNotOverwrite()
    {
        string temp = Path.Combine(root, "inside");
        File.WriteAllBytes(Path.Combine(temp, "old.tmp"), new byte[10]);
        File.SetLastWriteTimeUtc(Path.Combine(temp, "old.tmp"), DateTime.UtcNow.AddDays(-3));
        File.WriteAllBytes(Path.Combine(temp, "new.tmp"), new byte[10]);
        string target = Path.Combine(root, "drive");
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, "old.tmp"), "kept");
        var engine = new SystemCleanupEngine();

        var reports = await engine.ScanCleanupCategoriesAsync(new CleanupScanOptions
        {
            UserProfileRoot = root, TempDirectories = [temp], ChatCacheRootDirectories = [], DedupRootDirectories = [], LargeFileRootDirectories = [],
            IncludeCrashDumps = false, IncludeWindowsUpdateCache = false,
        });
        string moved = await engine.RelocateLargeFileAsync(Path.Combine(temp, "old.tmp"), target);

        Assert.Equal([Path.Combine(temp, "old.tmp")], reports.Single(report => report.CategoryId == "temp").Items.Select(item => item.FullPath));
        Assert.Equal(Path.Combine(target, "old (1).tmp"), moved);
        Assert.Equal("kept", File.ReadAllText(Path.Combine(target, "old.tmp")));
        Assert.False(File.Exists(Path.Combine(temp, "old.tmp")));
    }
    [Fact]
    public async Task DeepReleaseOffersTheChosenCommandsAndReportsOneThatCannotStart()
    {
        var specs = SystemCleanupEngine.BuildDeepReleaseCommandSpec(includeComponentStore: false, includeHibernation: true);
        var missing = specs.Single() with { Executable = Path.Combine(root, "missing-tool") };

        DeepReleaseCommandResult result = await new SystemCleanupEngine().ExecuteDeepReleaseAsync(missing);

        Assert.Equal("hibernation-off", specs.Single().CommandId);
        Assert.False(result.Executed);
        Assert.NotNull(result.ErrorMessage);
    }
}

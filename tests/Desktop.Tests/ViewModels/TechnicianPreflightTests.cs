using WeChatDecrypt.Desktop.Services;
using WeChatDecrypt.Desktop.ViewModels;
using WeChatDecrypt.Recovery.Core.Acquisition.Preflight;
using WeChatDecrypt.Recovery.Core.Diagnostics;
using Xunit;

namespace Desktop.Tests.ViewModels;

/// <summary>
/// The technician pre-check page, through its view-model over the real engine. The
/// commands themselves raise WPF's CommandManager, so the refresh is started the way the window
/// starts it, by InitializeAsync; the export and clipboard commands are left to the engine's own
/// test in CoreServices.
/// </summary>
public sealed class TechnicianPreflightTests
{
    /// <summary>Supplies the machine's facts; the first collection fails when asked to.</summary>
    private sealed class ScriptedProbe(TechnicianPreflightFacts facts, bool failFirst) : ITechnicianPreflightProbe
    {
        private int calls;

        public TechnicianPreflightFacts Collect()
            => calls++ == 0 && failFirst ? throw new IOException("volume gone") : facts;
    }

    private static TechnicianPreflightFacts Facts() => new(
        new DataDirectoryFacts(1, 3L << 30, null, false, 0, 0, 0),
        [new DiskVolumeFact("C:", 4L << 30, true), new DiskVolumeFact("E:", 90L << 30, false)],
        new PhoneEnvironmentFacts(),
        new SystemEnvironmentFacts { OsVersion = "Windows 10", WeChatProcessRunning = false });

    [Fact]
    public async Task Refresh_FillsTheReportAndRecoversFromAFailedRun()
    {
        var engine = new TechnicianPreflightEngine(new ScriptedProbe(Facts(), failFirst: true));
        var page = new TechnicianPreflightViewModel(engine.Run, _ => { }, _ => null);
        var changed = new List<string?>();
        page.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        // The failing run leaves the placeholders and clears IsRunning, so a second run is not blocked.
        await page.InitializeAsync();
        Assert.False(page.HasReport);
        Assert.False(page.IsRunning);
        Assert.Equal("检测未能完成", page.StatusMessage);
        Assert.Equal("未生成", page.DiagnosticCode);

        await page.InitializeAsync();
        Assert.True(page.HasReport);
        Assert.False(page.IsRunning);
        Assert.Equal("检测已更新", page.StatusMessage);
        Assert.Contains(string.Empty, changed);
        Assert.Equal(page.FeasibilityTitle + " " + page.FeasibilityDescription, page.SummaryLine);
        Assert.NotEqual("请接入并解锁设备后再次检测", page.SummaryLine);
        Assert.True(page.DiskIsAttention);
        Assert.Equal(2, page.DiskVolumes.Count);
        Assert.StartsWith("WCD-", page.DiagnosticCode);
    }

    [Fact]
    public void Report_ShowsTheLegacyDataOnItsOwnLineAndExportsTheSixFieldText()
    {
        var facts = Facts() with { DataDirectories = new DataDirectoryFacts(0, 0, null, true, 2L << 30, 0, 0) };
        var report = new TechnicianPreflightEngine(new ScriptedProbe(facts, failFirst: false)).Run();

        Assert.Contains("微信 3.9:".PadRight(10) + " 2.0 GB", report.Diagnostic.SixFieldText);
        using var json = System.Text.Json.JsonDocument.Parse(TechnicianPreflightEngine.BuildDiagnosticJson(report));
        Assert.Equal(report.Diagnostic.SixFieldText, json.RootElement.GetProperty("sixField").GetString());
    }

    [Fact]
    public void SystemProbe_CountsTheBackupsTheLocatorsFindAndTellsWhetherAdbRuns()
    {
        string root = Path.Combine(Path.GetTempPath(), "p6-" + Guid.NewGuid().ToString("N"));
        string backup = Directory.CreateDirectory(Path.Combine(root, "Backup", "00008030-000A")).FullName;
        File.WriteAllBytes(Path.Combine(backup, "Manifest.db"), new byte[1000]);
        File.WriteAllBytes(Path.Combine(backup, "Status.plist"), new byte[24]);
        string registry = Path.Combine(root, "ios-backup-accounts.json");
        string account = Path.Combine(root, "account");
        IosBackupAccountRegistry.Register(registry, account, "account");
        Assert.True(IosBackupAccountRegistry.SetBackupRoot(registry, account, backup));
        try
        {
            var report = new TechnicianPreflightEngine(new SystemTechnicianPreflightProbe(() => TechnicianPreflightViewModel.LocalBackupFolders(registry))).Run();

            Assert.Equal(1, report.SystemAndBackup.LocalBackupCount);
            Assert.Equal(1024, report.SystemAndBackup.LocalBackupTotalBytes);
            Assert.EndsWith(" 1 个文件 1.0 KB", report.Diagnostic.SixFieldText);

            // Without adb the device check is blocked, which the adb line reports as needing action.
            var adb = report.Phone.Lines[2];
            bool adbFound = new DevicePreflightProbe().ProbeTool("adb").Found;
            Assert.Equal(!adbFound, adb.Detail.Contains("ADB 不可用"));
            if (!adbFound)
            {
                Assert.Equal(PreflightProbeState.Attention, adb.State);
                Assert.Equal("需处理", report.Phone.AdbCode);
            }
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}

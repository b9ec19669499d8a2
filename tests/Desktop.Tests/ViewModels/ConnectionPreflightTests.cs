using System.Net;
using App.DiskPhotos;
using WeChatDecrypt.Recovery.Core.Acquisition.Preflight;
using Xunit;

namespace Desktop.Tests.ViewModels;

/// <summary>
/// The connection preflight page and the LAN receive with its folder change, through
/// their view-models.
/// </summary>
public sealed class ConnectionPreflightTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("p6-preflight-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public async Task PreflightPage_ReportsAnUnauthorizedPhoneAsBlocked()
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        // A stand-in adb in the tools folder that lists one phone still waiting for USB debugging consent.
        var adb = Path.Combine(root, "adb");
        File.WriteAllText(adb, "#!/bin/sh\nprintf 'List of devices attached\\nR58M123\\tunauthorized\\n'\n");
        File.SetUnixFileMode(adb, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        using var page = new DevicePreflightViewModel(new DevicePreflightProbe(root), DevicePreflightProfile.AndroidUsb, root);
        Assert.False(page.CanProceed);

        await page.RunAsync();

        Assert.False(page.IsRunning);
        Assert.False(page.CanProceed);
        Assert.Equal(PreflightCheckStatus.Blocked, page.Checks.Single(check => check.Id == "Android 设备").Status);
        Assert.Equal(page.Report!.SummaryText, page.SummaryText);
    }

    [Fact]
    public async Task LanReceive_OpensOnStartAndReopensOnTheChosenFolder()
    {
        var chosen = Directory.CreateDirectory(Path.Combine(root, "chosen")).FullName;
        using var lan = new LanBackupViewModel(Directory.CreateDirectory(Path.Combine(root, "first")).FullName, IPAddress.Loopback);
        var changed = new List<string?>();
        lan.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        lan.Start();
        var firstCode = lan.SessionId;
        Assert.True(lan.HasSession && lan.IsBusy);
        Assert.StartsWith("http://127.0.0.1:", firstCode);

        await lan.ChangeOutputDirectoryAsync(chosen);

        Assert.Equal(chosen, lan.OutputDirectory);
        Assert.StartsWith(chosen, lan.FreeSpaceText);
        Assert.Contains(nameof(LanBackupViewModel.FreeSpaceText), changed);
        Assert.True(lan.HasSession);
        Assert.NotEqual(firstCode, lan.SessionId);
    }
}

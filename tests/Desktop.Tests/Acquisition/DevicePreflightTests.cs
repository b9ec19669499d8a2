using WeChatDecrypt.Recovery.Core.Acquisition.Preflight;
using Xunit;

namespace Desktop.Tests.Acquisition;

public sealed class DevicePreflightTests
{
    /// <summary>Puts a stand-in adb in the tools folder that lists one device in the given state.</summary>
    private static void WriteAdb(string tools, string state)
    {
        var adb = Path.Combine(tools, "adb");
        File.WriteAllText(adb, $"#!/bin/sh\nprintf 'List of devices attached\\nR58M123\\t{state}\\n'\n");
        File.SetUnixFileMode(adb, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    [Fact]
    public async Task Engine_ReportsTheConnectedPhoneAndBlocksAnUnauthorizedOne()
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        using var folder = new TestFolder();
        Directory.CreateDirectory(folder.PathOf("ready"));
        Directory.CreateDirectory(folder.PathOf("locked"));
        WriteAdb(folder.PathOf("ready"), "device");
        WriteAdb(folder.PathOf("locked"), "unauthorized");

        var ready = await new DevicePreflightEngine(new DevicePreflightProbe(folder.PathOf("ready"))).EvaluateAsync(DevicePreflightProfile.AndroidUsb, folder.Root, includeOptionalScrcpy: false);
        var locked = await new DevicePreflightEngine(new DevicePreflightProbe(folder.PathOf("locked"))).EvaluateAsync(DevicePreflightProfile.AndroidUsb, folder.Root, includeOptionalScrcpy: false);

        Assert.Equal(PreflightCheckStatus.Ready, ready.Checks.Single(check => check.Id == "ADB").Status);
        Assert.Equal(PreflightCheckStatus.Ready, ready.Checks.Single(check => check.Id == "Android 设备").Status);
        Assert.Equal(PreflightCheckStatus.Blocked, locked.Checks.Single(check => check.Id == "Android 设备").Status);
        Assert.False(locked.CanProceed);
        Assert.True(new DevicePreflightProbe(folder.Root).ProbeOutputDirectory(string.Empty).RejectReason is not null);
    }

    [Fact]
    public void ConflictDetector_FindsAnotherAdbInAPlainTasklistTable()
    {
        const string listing = "Image Name                     PID Session Name        Session#    Mem Usage\n"
            + "========================= ======== ================ =========== ============\n"
            + "adb.exe                       4321 Console                    1     12,345 K\n";

        var report = AdbConflictDetector.ParseCompetingAdbProcesses(listing);

        Assert.Equal(4321, Assert.Single(report.Competing).ProcessId);
    }
}

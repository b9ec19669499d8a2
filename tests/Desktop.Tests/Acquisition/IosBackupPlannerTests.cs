using WeChatDecrypt.Recovery.Core.IosBackup;
using Xunit;

namespace Desktop.Tests.Acquisition;

public sealed class IosBackupPlannerTests
{
    private const string Udid = "00008030-001A2B3C4D5E6F70";

    [Fact]
    public void PlanBackup_ContinuesACompleteBackupAndOtherwiseStartsAFullOne()
    {
        using var folder = new TestFolder();
        var full = IosBackupCommandPlanner.PlanBackup(Udid, folder.Root, preferIncremental: true);
        Directory.CreateDirectory(folder.PathOf(Udid));
        foreach (var name in IosBackupCommandPlanner.RequiredCompleteBackupFileNames)
        {
            File.WriteAllText(folder.PathOf(Path.Combine(Udid, name)), "x");
        }

        var incremental = IosBackupCommandPlanner.PlanBackup(Udid, folder.Root, preferIncremental: true);

        Assert.Equal(IosBackupMode.Full, full.Mode);
        Assert.Equal(new[] { "-u", Udid, "backup", "--full", folder.Root }, full.Arguments);
        Assert.Equal(IosBackupMode.Incremental, incremental.Mode);
        Assert.Equal(new[] { "-u", Udid, "backup", folder.Root }, incremental.Arguments);
        Assert.Throws<ArgumentException>(() => IosBackupCommandPlanner.PlanBackup("bad udid;rm", folder.Root, false));
    }

    [Fact]
    public void Diagnosis_ReadsTheToolsOutput()
    {
        Assert.True(IosBackupCommandPlanner.ParseWillEncryptOutput("true\n"));
        Assert.False(IosBackupCommandPlanner.ParseWillEncryptOutput("false"));
        Assert.Null(IosBackupCommandPlanner.ParseWillEncryptOutput("ERROR: no device"));
        Assert.Equal("passcode-required", IosBackupCommandPlanner.DiagnoseBackupError("", "Backup Password Required", 1)!.Code);
        Assert.Equal("keybag-unavailable", IosBackupCommandPlanner.DiagnoseBackupError("Receiving files\nBackup Failed.", "", 1)!.Code);
        Assert.Null(IosBackupCommandPlanner.DiagnoseBackupError("Backup Successful.", "", 0));
    }
}

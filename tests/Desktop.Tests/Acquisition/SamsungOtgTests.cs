using WeChatDecrypt.Recovery.Core.Acquisition.Samsung;
using Xunit;

namespace Desktop.Tests.Acquisition;

public sealed class SamsungOtgTests
{
    [Fact]
    public void BackupResult_ReadsStateAndArtifactsAndDropsEscapingPaths()
    {
        var result = SamsungSmartSwitchOtgAdapter.ParseBackupResultText(
            "# written by the phone\nresult=success\npath=APKFILE/com.tencent.mm.data,4096\npath=../../etc/passwd\n");
        var json = SamsungSmartSwitchOtgAdapter.ParseBackupResultText("{\"status\":\"encrypted\",\"files\":[\"APKFILE/a.b.data\"]}");

        Assert.Equal(SamsungBackupResultState.Succeeded, result.State);
        var artifact = Assert.Single(result.Artifacts);
        Assert.Equal("APKFILE/com.tencent.mm.data", artifact.FileName);
        Assert.Equal(4096, artifact.SizeBytes);
        Assert.Equal(SamsungBackupResultState.Encrypted, json.State);
        Assert.Equal("APKFILE/com.tencent.mm.data", SamsungSmartSwitchOtgAdapter.ResolveApkDataRelativePath("com.tencent.mm"));
        Assert.ThrowsAny<ArgumentException>(() => SamsungSmartSwitchOtgAdapter.ResolveApkDataRelativePath("../evil"));
    }
}

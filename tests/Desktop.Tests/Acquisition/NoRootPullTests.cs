using Acquisition;
using WeChatDecrypt.Recovery.Core.Acquisition;
using WeChatDecrypt.Recovery.Core.Acquisition.Harmony;
using WeChatDecrypt.Recovery.Core.Stability;
using Xunit;

namespace Desktop.Tests.Acquisition;

public sealed class NoRootPullTests
{
    private static HarmonyHdcAcquisitionRequest Request(string output) =>
        new() { OutputDirectory = output, ConnectKey = "key", RemoteBackupRoot = "/data" };

    private static Task<WeChatDecrypt.Recovery.Core.Acquisition.Huawei.NoRootAcquisitionResult> RunAsync(string output, Func<HuaweiAcquisitionJob, Task> probe) =>
        new NoRootAcquisitionRunner(null, null, null, null).RunAsync(
            Request(output), new AcquisitionGuidanceStateMachine(), "serial-" + Guid.NewGuid().ToString("N"), "scope", "tag", () => { }, probe, CancellationToken.None);

    [Fact]
    public async Task PulledFilesAreCommittedToTheOutputAndListedByHash()
    {
        using var folder = new TestFolder();
        string output = folder.PathOf("pull");

        var result = await RunAsync(output, async job =>
        {
            job.Guidance.TransitionTo(AcquisitionGuidanceState.Transferring);
            await File.WriteAllBytesAsync(Path.Combine(job.StagingDirectory, "a.bin"), [1, 2, 3]);
            job.Guidance.TransitionTo(AcquisitionGuidanceState.Verifying);
            job.Guidance.TransitionTo(AcquisitionGuidanceState.Done);
        });

        Assert.True(result.Succeeded, result.ReasonCode);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(output, "a.bin")));
        var file = Assert.Single(result.Files);
        Assert.Equal(3, file.Bytes);
        Assert.Equal("039058c6f2c0cb492c533b0a4d14ef77cc0f78abccced5287d84a1a2011cfb81", file.Sha256);
        Assert.Equal(AcquisitionGuidanceState.Done, result.Guidance.State);
        Assert.Single(Directory.GetFileSystemEntries(folder.Root));
    }

    [Fact]
    public async Task AnExistingOutputOrAFailingProbeLeavesNothingBehind()
    {
        using var folder = new TestFolder();
        string existing = folder.PathOf("existing");
        Directory.CreateDirectory(existing);
        bool probed = false;

        var refused = await RunAsync(existing, _ => { probed = true; return Task.CompletedTask; });

        Assert.False(refused.Succeeded);
        Assert.Equal("target-exists", refused.ReasonCode);
        Assert.False(probed);

        string output = folder.PathOf("pull");
        var failed = await RunAsync(output, job =>
        {
            File.WriteAllText(Path.Combine(job.StagingDirectory, "partial"), "x");
            throw new IOException("device gone");
        });

        Assert.Equal(StabilityReasonCodes.AcquisitionFailed, failed.ReasonCode);
        Assert.Empty(failed.Files);
        Assert.Equal(AcquisitionGuidanceState.Failed, failed.Guidance.State);
        Assert.Equal([existing], Directory.GetFileSystemEntries(folder.Root));
    }
}

using WeChatDecrypt.Recovery.Core.SystemToolbox;
using Xunit;

namespace Desktop.Tests.P3;

/// <summary>
/// Job 150: the shredder overwrites and removes the queued files, and refuses what it must not
/// touch.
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
}

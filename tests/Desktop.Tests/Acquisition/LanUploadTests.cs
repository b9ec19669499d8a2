using System.Security.Cryptography;
using App.DiskPhotos;
using WeChatDecrypt.Recovery.Core.Acquisition;
using Xunit;

namespace Desktop.Tests.Acquisition;

public sealed class LanUploadTests
{
    [Fact]
    public async Task Upload_AssemblesChunksAndRefusesBadDigestsAndEscapingNames()
    {
        using var folder = new TestFolder();
        var content = RandomNumberGenerator.GetBytes(10_000);
        var sha256 = Convert.ToHexString(SHA256.HashData(content));
        await using var manager = new LanChunkedUploadManager(folder.Root, getAvailableBytes: _ => long.MaxValue / 2);

        var session = manager.InitSession("backup.zip", content.Length, 4096, sha256);
        var id = session.Transfer.UploadId;
        Assert.True(new LanUploadItemViewModel(session.Transfer).IsUploading);
        await Assert.ThrowsAsync<InvalidDataException>(() => manager.WriteChunk(id, 0, content.AsMemory(0, 4096), new string('0', 64)));
        foreach (var index in new[] { 2, 0, 1 })
        {
            var start = index * 4096;
            await manager.WriteChunk(id, index, content.AsMemory(start, Math.Min(4096, content.Length - start)));
        }

        var done = await manager.CompleteSession(id);

        Assert.Equal(LanUploadState.VerifiedReady, done.State);
        Assert.True(new LanUploadItemViewModel(done).IsCompleted);
        Assert.Equal(content, File.ReadAllBytes(folder.PathOf("backup.zip")));
        Assert.Throws<ArgumentException>(() => manager.InitSession("../outside.zip", 10, 10));
        for (var index = 0; index < 128; index++)
        {
            await manager.Cancel(manager.InitSession($"part{index}.zip", 10, 10).Transfer.UploadId);
        }

        Assert.Equal(LanUploadState.Receiving, manager.InitSession("next.zip", 10, 10).Transfer.State);
    }
}

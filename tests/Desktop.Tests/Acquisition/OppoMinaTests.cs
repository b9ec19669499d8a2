using System.Security.Cryptography;
using WeChatDecrypt.Recovery.Core.Acquisition.Oppo;
using WeChatDecrypt.Recovery.Core.Stability;
using Xunit;

namespace Desktop.Tests.Acquisition;

public sealed class OppoMinaTests
{
    [Fact]
    public async Task Client_DownloadsEveryManifestItemFromThePhone()
    {
        using var folder = new TestFolder();
        var content = RandomNumberGenerator.GetBytes(150_000);
        Directory.CreateDirectory(folder.PathOf("phone/com.tencent.mm"));
        File.WriteAllBytes(folder.PathOf("phone/com.tencent.mm/EnMicroMsg.db"), content);
        await using var phone = new OppoMinaPhoneStandIn(folder.PathOf("phone"), chunkBytes: 40_000);
        await using var client = await OppoMinaClient.ConnectAsync("127.0.0.1", phone.Port);

        var device = await client.HandshakeAsync();
        var item = Assert.Single(await client.RequestManifestAsync());
        using var received = new MemoryStream();
        var download = await client.DownloadItemAsync(item.ItemId, received);

        Assert.True(device.IsAuthorized);
        Assert.Equal("com.tencent.mm/EnMicroMsg.db", item.RelativeFileName);
        Assert.Equal(content, received.ToArray());
        Assert.Equal(item.Sha256, download.Sha256);
    }

    [Fact]
    public async Task Orchestrator_EndsEachRunInATerminalStateTheUserCanAcknowledge()
    {
        using var folder = new TestFolder();
        Directory.CreateDirectory(folder.PathOf("phone"));
        File.WriteAllBytes(folder.PathOf("phone/backup.db"), RandomNumberGenerator.GetBytes(1000));
        Directory.CreateDirectory(folder.PathOf("empty"));
        OppoMinaAcquisitionRequest Request(int port) => new()
        {
            Host = "127.0.0.1", Port = port, DeviceKey = "usb-" + Guid.NewGuid().ToString("N"),
            OutputDirectory = folder.PathOf("out"), StagingDirectory = folder.PathOf("staging"), AutoExtractBackup = false
        };

        await using (var phone = new OppoMinaPhoneStandIn(folder.PathOf("phone")))
        {
            var orchestrator = new OppoMinaNoRootAcquisitionOrchestrator();
            var result = await orchestrator.AcquireAsync(Request(phone.Port));
            var done = orchestrator.GetSnapshot();

            Assert.Single(result.Items);
            Assert.Equal(AcquisitionGuidanceState.Done, done.State);
            Assert.True(orchestrator.AcknowledgeTerminal(done.Sequence));
        }

        // A phone with nothing to back up fails the run, and the guidance says so.
        await using (var phone = new OppoMinaPhoneStandIn(folder.PathOf("empty")))
        {
            var orchestrator = new OppoMinaNoRootAcquisitionOrchestrator();
            await Assert.ThrowsAnyAsync<Exception>(() => orchestrator.AcquireAsync(Request(phone.Port)));
            var failed = orchestrator.GetSnapshot();

            Assert.Equal(AcquisitionGuidanceState.Failed, failed.State);
            Assert.True(orchestrator.AcknowledgeTerminal(failed.Sequence));
        }
    }

    [Fact]
    public async Task Codec_RefusesAFrameWhoseChecksumDoesNotMatch()
    {
        var codec = new OppoMinaFrameCodec();
        using var wire = new MemoryStream();
        await codec.WriteFrameAsync(wire, new OppoMinaFrame(OppoMinaFrameType.ChunkData, 0, new byte[] { 1, 2, 3 }));
        var bytes = wire.ToArray();
        bytes[^1] ^= 0xFF;

        var error = await Assert.ThrowsAsync<OppoMinaProtocolException>(() => codec.ReadFrameAsync(new MemoryStream(bytes), 1024));
        var truncated = await Assert.ThrowsAsync<OppoMinaProtocolException>(() => codec.ReadFrameAsync(new MemoryStream(bytes[..10]), 1024));

        Assert.Equal(OppoMinaProtocolErrorCodes.InvalidMessage, error.ReasonCode);
        Assert.Equal(OppoMinaProtocolErrorCodes.Truncated, truncated.ReasonCode);
    }
}

using System.Security.Cryptography;
using System.Text;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services;
using Xunit;

namespace Desktop.Tests.Services;

/// <summary>The media step: an iOS account folder's images and voices found by chat hash and local id, copied into the cache once.</summary>
public sealed class IosMediaLinkTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("p5-iosmedia-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public void Enrich_LinksImageAndVoiceByTheirBytes_AndARerunCopiesNothing()
    {
        var hash = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes("wxid_peer"))).ToLowerInvariant();
        var account = Path.Combine(root, "account");
        var images = Directory.CreateDirectory(Path.Combine(account, "Img", hash)).FullName;
        File.WriteAllBytes(Path.Combine(images, "5.pic_thum"), [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0]);
        File.WriteAllBytes(Path.Combine(images, "5.pic_hd"), [0xFF, 0xD8, 0xFF, 0xE0, 1]);
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(account, "Audio", hash)).FullName, "7.aud"), "#!AMR\n1"u8.ToArray());
        MessageInfo[] messages =
        [
            new() { Username = "wxid_peer", MessageType = 3, SourceLocalId = 5 },
            new() { Username = "wxid_peer", MessageType = 34, SourceLocalId = 7 },
            new() { Username = "wxid_peer", MessageType = 3, SourceLocalId = 9 },
        ];
        var index = IosMediaIndex.Build(account);
        var cache = Path.Combine(root, "cache");

        var stats = index.Enrich(messages, cache);

        Assert.Equal((1, 1, 3), (stats.ImagesLinked, stats.VoicesLinked, stats.FilesCopied));
        Assert.Equal((".jpg", ".png"), (Path.GetExtension(messages[0].FilePath), Path.GetExtension(messages[0].ThumbnailPath)));
        Assert.Equal(".amr", Path.GetExtension(messages[1].FilePath));
        Assert.Null(messages[2].FilePath);
        Assert.Equal(0, index.Enrich(messages, cache).FilesCopied);
    }
}

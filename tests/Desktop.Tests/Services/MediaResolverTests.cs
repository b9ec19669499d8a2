using MediaResolving;
using WeChatDecrypt.Desktop.Models;
using Xunit;

namespace Desktop.Tests.Services;

/// <summary>Auto mode picks the slot from a message's own file name: a thumbnail name fills ThumbnailPath, any other FilePath.</summary>
public sealed class MediaResolverTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("mediaresolver-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public async Task ResolveMessage_PutsAThumbnailNamedImageInTheThumbnailSlot()
    {
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, .. "IHDR"u8, 0, 0, 0, 1, 0, 0, 0, 1];
        File.WriteAllBytes(Path.Combine(root, "th_0123.png"), png);
        File.WriteAllBytes(Path.Combine(root, "photo.png"), png);
        var resolver = new MediaResolver(root);
        var thumbnail = new MessageInfo { MessageType = 3 };
        var photo = new MessageInfo { MessageType = 3 };

        await resolver.ResolveMessageAsync(thumbnail, "th_0123.png");
        await resolver.ResolveMessageAsync(photo, "photo.png");

        Assert.Equal(Path.Combine(root, "th_0123.png"), thumbnail.ThumbnailPath);
        Assert.Null(thumbnail.FilePath);
        Assert.Equal(Path.Combine(root, "photo.png"), photo.FilePath);
        Assert.Equal(2, resolver.ResolvedCount);
    }
}

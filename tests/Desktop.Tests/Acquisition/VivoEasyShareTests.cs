using System.Security.Cryptography;
using WeChatDecrypt.Recovery.Core.Acquisition.Vivo;
using Xunit;

namespace Desktop.Tests.Acquisition;

public sealed class VivoEasyShareTests
{
    [Fact]
    public async Task Client_ListsAndDownloadsThePhonesBackupPackages()
    {
        using var folder = new TestFolder();
        var package = RandomNumberGenerator.GetBytes(200_000);
        Directory.CreateDirectory(folder.PathOf("phone"));
        File.WriteAllBytes(folder.PathOf("phone/wechat.zip"), package);
        var endpoints = new VivoEasyShareEndpoints();
        using var phone = new VivoEasySharePhoneStandIn(folder.PathOf("phone"), endpoints);
        using var client = new VivoEasyShareClient(phone.BaseUri, endpoints);

        var device = await client.ProbeDeviceAsync();
        var target = Assert.Single(await client.ListBackupTargetsAsync());
        using var received = new MemoryStream();
        var download = await client.DownloadBackupPackageAsync(target.PackageId, received, null);

        Assert.True(device.IsAuthorized);
        Assert.Equal(package, received.ToArray());
        Assert.Equal(Convert.ToHexString(SHA256.HashData(package)), download.ExpectedSha256);
        await Assert.ThrowsAsync<VivoEasyShareException>(() => client.DownloadBackupPackageAsync("missing.zip", new MemoryStream(), null));
        await Assert.ThrowsAsync<ArgumentException>(() => client.DownloadBackupPackageAsync("..", new MemoryStream(), null));
    }
}

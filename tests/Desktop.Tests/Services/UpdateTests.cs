using System.Security.Cryptography;
using System.Text;
using WeChatDecrypt.Desktop.Services;
using Xunit;

namespace Desktop.Tests.Services;

/// <summary>The update manifest and package, served on loopback at the address the manifest setting names.</summary>
public sealed class UpdateTests
{
    [Fact]
    public async Task Check_FindsTheNewerVersion_AndDownloadKeepsOnlyAVerifiedPackage()
    {
        byte[] package = RandomNumberGenerator.GetBytes(5000);
        var answers = new Dictionary<string, byte[]> { ["/pkg.exe"] = package };
        using var server = new LoopbackHttp(answers);
        byte[] Manifest(string version, string sha) => Encoding.UTF8.GetBytes(
            $$"""{"version":"{{version}}","url":"{{server.BaseUrl}}/pkg.exe","sha256":"{{sha}}","size":{{package.Length}}}""");
        answers["/latest.json"] = Manifest("999.0.0", Convert.ToHexString(SHA256.HashData(package)));
        answers["/current.json"] = Manifest("0.0.1", "00");
        using var service = new UpdateService();
        try
        {
            Environment.SetEnvironmentVariable(UpdateService.ManifestUrlEnvironmentVariable, server.BaseUrl + "/latest.json");
            var check = await service.CheckForUpdateAsync();
            Assert.Equal(UpdateCheckStatus.UpdateAvailable, check.Status);

            var path = await service.DownloadAndVerifyAsync(check.Manifest!, null, CancellationToken.None);
            Assert.Equal(package, File.ReadAllBytes(path!));
            File.Delete(path!);

            // A package whose hash doesn't match the manifest is thrown away.
            var tampered = check.Manifest! with { Sha256 = new string('0', 64) };
            Assert.Null(await service.DownloadAndVerifyAsync(tampered, null, CancellationToken.None));
            Assert.False(File.Exists(UpdateService.GetPackagePath(tampered.Version)));

            Environment.SetEnvironmentVariable(UpdateService.ManifestUrlEnvironmentVariable, server.BaseUrl + "/current.json");
            Assert.Equal(UpdateCheckStatus.UpToDate, (await service.CheckForUpdateAsync()).Status);
            Environment.SetEnvironmentVariable(UpdateService.ManifestUrlEnvironmentVariable, server.BaseUrl + "/missing.json");
            Assert.Equal(UpdateCheckStatus.Failed, (await service.CheckForUpdateAsync()).Status);
        }
        finally
        {
            Environment.SetEnvironmentVariable(UpdateService.ManifestUrlEnvironmentVariable, null);
        }
    }
}

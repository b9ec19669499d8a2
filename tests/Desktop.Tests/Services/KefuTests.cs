using System.Text;
using WeChatDecrypt.Desktop.Services;
using WeChatDecrypt.Recovery.Core.Services;
using Xunit;

namespace Desktop.Tests.Services;

/// <summary>The support chat's launch settings from a portal on loopback, and the chat page address built from them.</summary>
public sealed class KefuTests
{
    [Fact]
    public async Task LaunchConfig_IsReadAndTheChatAddressCarriesIdentityAndSanitizedContext()
    {
        var answers = new Dictionary<string, byte[]>
        {
            [KefuClient.LaunchConfigPath] = Encoding.UTF8.GetBytes(
                """{"success":true,"enabled":true,"h5Url":"https://kefu.test/chat?x=1","identity":{"payload":"p 1","signature":"s"}}"""),
        };
        using var portal = new LoopbackHttp(answers);

        var config = await new KefuService(portal.BaseUrl + "/").FetchLaunchConfigAsync("token");

        Assert.True(config.Success && config.Enabled);
        var url = KefuService.BuildChatUrl(config, KefuService.BuildSanitizedContext("vip", @"C:\Users\me\secret.db"));
        Assert.StartsWith("https://kefu.test/chat?x=1&locale=zh-CN&hideHeader=1&payload=p%201&signature=s", url);
        Assert.Contains("LastErrorCode=" + Uri.EscapeDataString(KefuClientContext.RedactedPlaceholder), url);

        // A portal without the launch settings gives a failed config, not an exception.
        answers.Clear();
        var failed = await new KefuService(portal.BaseUrl).FetchLaunchConfigAsync();
        Assert.False(failed.Success);
        Assert.Equal("HTTP 404", failed.ErrorMessage);
    }
}

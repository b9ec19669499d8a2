using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services;
using Xunit;

namespace Desktop.Tests.ViewModels;

/// <summary>The chat export in HTML form: one page a session beside an index page.</summary>
public sealed class ChatHtmlExportTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("p6-html-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public async Task SessionPageCarriesTheChatStylesheet()
    {
        var session = new MediaExportSession
        {
            Username = "wxid_alice",
            DisplayName = "Alice",
            Messages = [new MessageInfo { Username = "wxid_alice", Content = "hello", MessageType = 1, CreateTime = 1704164645 }]
        };

        var result = await ChatHtmlExportService.ExportHtmlAsync([session], Path.Combine(root, "index.html"));

        var page = File.ReadAllText(Assert.Single(result.Sessions).PagePath);
        Assert.Contains(".msg.me .bubble { background: #95ec69; }", page);
    }
}

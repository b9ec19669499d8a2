using WeChatDecrypt.Desktop.Helpers;
using WeChatDecrypt.Desktop.Models;
using Xunit;

namespace Desktop.Tests.Services;

/// <summary>The titles and media details that the chat view and the HTML export show for a message.</summary>
public sealed class MessageDisplayTextTests
{
    [Fact]
    public void VideoDetailIsItsPlayLength_AndALocationWithTwoNamesClosesItsBracket()
    {
        var video = new MessageInfo { MessageType = 43, Content = """<msg><videomsg playlength="30" /></msg>""" };
        var location = new MessageInfo { MessageType = 48, Content = """<msg><location poiname="西湖" label="杭州市西湖区" /></msg>""" };

        Assert.Equal("30s", MessageDisplayFormatter.GetMediaDetailText(video));
        Assert.Equal("[位置] 西湖（杭州市西湖区）", MessageDisplayFormatter.GetTitle(location));
    }
}

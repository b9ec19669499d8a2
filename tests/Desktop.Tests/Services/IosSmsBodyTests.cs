using System.Text;
using WeChatDecrypt.Desktop.Services;
using Xunit;

namespace Desktop.Tests.Services;

/// <summary>An iOS SMS row whose text column is empty keeps its body in a typedstream attributedBody.</summary>
public sealed class IosSmsBodyTests
{
    [Fact]
    public void ExtractText_ReadsTheStringOfATypedStreamBody()
    {
        byte[] blob =
        [
            0x04, 0x0B, .. "streamtyped"u8, 0x81, 0xE8, 0x03, 0x84, 0x01, 0x40, 0x84, 0x84, 0x84, 0x08, .. "NSString"u8,
            0x01, 0x94, 0x84, 0x01, 0x2B, 0x0C, .. Encoding.UTF8.GetBytes("晚上见 ok"), 0x86, 0x84,
        ];

        Assert.Equal("晚上见 ok", IosSmsAttributedBodyText.ExtractText(blob));
    }
}

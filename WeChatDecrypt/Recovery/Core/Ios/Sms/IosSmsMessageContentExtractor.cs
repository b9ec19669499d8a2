using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Recovery.Core.Ios.Sms;

/// <summary>Where an iOS SMS body was read from: the text column or the attributed body.</summary>
public static class IosSmsMessageContentExtractor
{
    public const string StatusText = IosSmsBodyStatuses.Text;
    public const string StatusAttributedBody = IosSmsBodyStatuses.AttributedBody;
}

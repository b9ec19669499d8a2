namespace WeChatDecrypt.Desktop.Models;

/// <summary>The WeChat message types the exports tell apart, by their type number.</summary>
public enum MessageKind
{
    Text = 1,
    Image = 3,
    Voice = 34,
    Video = 43,
    Emoticon = 47,
    App = 49,
}

public partial class MessageInfo
{
    public MessageKind Kind => (MessageKind)MessageType;
}

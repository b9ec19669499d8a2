namespace WeChatDecrypt.Desktop.Models;

/// <summary>
/// Kind of a session row; a row made from a bare username starts as Unknown.
/// </summary>
public enum SessionKind
{
    Unknown = 0,
}

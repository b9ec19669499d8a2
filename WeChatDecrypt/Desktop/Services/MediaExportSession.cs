using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// One chat chosen for export, with the messages to write.
/// </summary>
public sealed class MediaExportSession
{
    public string Username { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public IReadOnlyList<MessageInfo> Messages { get; init; } = Array.Empty<MessageInfo>();
}

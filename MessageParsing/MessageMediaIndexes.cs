using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services;

namespace MessageParsing;

/// <summary>
/// The original image names recorded for image messages, by message id. A message with more than
/// one different name is rejected rather than guessed.
/// </summary>
internal sealed class MessageImageIndex(IReadOnlyDictionary<long, IReadOnlyList<string>> namesByMessageId)
{
    internal string? ResolveImageName(MessageInfo message, out bool rejected)
    {
        rejected = false;
        if (!namesByMessageId.TryGetValue(message.Id, out var names) || names.Count == 0) return null;
        if (names.Distinct(StringComparer.Ordinal).Count() > 1) { rejected = true; return null; }
        return names[0];
    }
}

/// <summary>
/// Where a file message's attachment lies in the backup package, and its recorded size.
/// </summary>
internal sealed record MessageMediaDescriptor(string PackagePath, long Length);

/// <summary>
/// The package locations of file-message attachments, by message id.
/// </summary>
internal sealed class MessageContentDecoder(IReadOnlyDictionary<long, MessageMediaDescriptor> byMessageId)
{
    internal MessageMediaDescriptor? TryResolveLocalMessageMediaDescriptor(MessageInfo message) =>
        byMessageId.GetValueOrDefault(message.Id);
}

/// <summary>
/// One custom emoji: its file in the package, its size, the key that names it in the package and
/// the AES key its file is encrypted with (null when the file is stored plain).
/// </summary>
internal sealed record MessageEmojiMedia(string MediaContainer, long Length, string SourceKey, byte[]? Key);

/// <summary>
/// Custom emoji by the MD5 that an emoji message carries.
/// </summary>
internal sealed class MessageEmojiDescriptorIndex(IReadOnlyDictionary<string, MessageEmojiMedia> byMd5)
{
    internal MessageEmojiMedia? ResolveCaptionDescriptor(MessageInfo message, string? text) =>
        !string.IsNullOrWhiteSpace(text) && byMd5.TryGetValue(text.Trim(), out var emoji) ? emoji : null;

    /// <summary>
    /// The emoji's plain bytes: decrypted with its key, or a copy of the file when it has none.
    /// </summary>
    internal byte[]? DecodeLocation(MessageEmojiMedia emoji, byte[] rawBytes) =>
        emoji.Key is null ? (byte[])rawBytes.Clone() : EmoticonDecryptService.Decrypt(rawBytes, emoji.Key);

    internal byte[]? DecodeLocation(MessageEmojiMedia emoji, byte[] rawBytes, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return DecodeLocation(emoji, rawBytes);
    }
}

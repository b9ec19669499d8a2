/*
 * Mutable metadata for one image referenced by a message: its source file path, detected format,
 * original and decrypted sizes, and where and whether it was decrypted.
 */
namespace WeChatDecrypt.Desktop.Models;

/// <summary>
/// Image metadata found in the extracted local messages.
/// </summary>
public class ImageInfo
{
    public string Id { get; set; } = string.Empty;
    public long MessageId { get; set; }
    public string DatFilePath { get; set; } = string.Empty;
    public string? DecryptedPath { get; set; }
    public ImageEncryptionFormat Format { get; set; }
    public long OriginalSize { get; set; }
    public long? DecryptedSize { get; set; }
    public DateTime CreateTime { get; set; }
    public bool IsDecrypted { get; set; }
}

namespace WeChatDecrypt.Desktop.Models;

public enum ImageEncryptionFormat
{
    /// <summary>
    /// Unknown is 0, the default. V1 is 2 and V2 is 3, so names and numbers differ.
    /// </summary>
    Unknown = 0,
    Xor = 1,
    V1 = 2,
    V2 = 3
}

using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services.Interfaces;

public interface IImageDecryptService
{
    /// <summary>
    /// Both keys are optional; the decrypted bytes may come back null.
    /// </summary>
    Task<byte[]?> DecryptImageAsync(
        string datFilePath,
        string? v2AesKey = null,
        byte? xorKey = null,
        CancellationToken cancellationToken = default);

    Task<string?> DecryptAndSaveAsync(
        string datFilePath,
        string outputDir,
        string? v2AesKey = null,
        byte? xorKey = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes no key, so the format can be checked before choosing v2AesKey or xorKey.
    /// </summary>
    ImageEncryptionFormat DetectFormat(string datFilePath);

    Task<Dictionary<string, string>> DecryptDirectoryAsync(
        string inputDir,
        string outputDir,
        string? v2AesKey = null,
        byte? xorKey = null,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default);
}

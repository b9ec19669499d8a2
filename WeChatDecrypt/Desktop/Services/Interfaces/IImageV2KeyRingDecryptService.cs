using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services.Interfaces;

public interface IImageV2KeyRingDecryptService
{
    /// <summary>
    /// Takes a list of v2 AES keys instead of one, with the same report result.
    /// </summary>
    Task<ImageBatchDecryptResult> DecryptDirectoryWithKeyRingReportAsync(
        string inputDir,
        string outputDir,
        IReadOnlyList<string> v2AesKeys,
        byte? xorKey = null,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default);
}

using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services.Interfaces;

public interface IImageBatchDecryptService
{
    /// <summary>
    /// Returns an ImageBatchDecryptResult report rather than the path map DecryptDirectoryAsync
    /// returns.
    /// </summary>
    Task<ImageBatchDecryptResult> DecryptDirectoryWithReportAsync(
        string inputDir,
        string outputDir,
        string? v2AesKey = null,
        byte? xorKey = null,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default);
}

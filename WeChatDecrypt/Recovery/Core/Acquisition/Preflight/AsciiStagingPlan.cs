/*
 * Records describing a chosen ASCII-only staging folder and transfer plan; a null or empty root
 * path marks either one as unusable.
 */
namespace WeChatDecrypt.Recovery.Core.Acquisition.Preflight;

public sealed record AsciiStagingRoot(
    string? RootPath,
    bool UsedAsciiFallback,
    string Reason)
{
    public bool IsUsable => !string.IsNullOrEmpty(RootPath);

    /// <summary>
    /// Builds an unusable root that carries only the reason.
    /// </summary>
    public static AsciiStagingRoot Reject(string reason)
    {
        return new AsciiStagingRoot(null, false, reason);
    }
}

public sealed record AsciiStagingTransferPlan(
    string? StagingRoot,
    bool UsedAsciiFallback,
    string Reason,
    string TransferRule,
    string CleanupRule)
{
    public bool CanTransfer => !string.IsNullOrEmpty(StagingRoot);
}

namespace WeChatDecrypt.Desktop.Services;

public sealed record AndroidWechatMediaPackageResult(
    string RootPath,
    string CachePath,
    long ImportedMessages,
    int CopiedFiles,
    long CopiedBytes,
    int LinkedReferences,
    int Missing,
    int Rejected,
    int Unsupported)
{
    /// <summary>
    /// Filled through an initializer, so it stays zero when a caller leaves it unset.
    /// </summary>
    public int DecodedImageFiles { get; init; }
}

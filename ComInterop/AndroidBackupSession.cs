using WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;
using WeChatDecrypt.Recovery.Core.DiskImages;

namespace ComInterop;

/// <summary>Extracts an Android backup from an opened payload (AndroidBackupAcquirer's extraction step).</summary>
internal interface IAndroidBackupExtractor
{
    ValueTask<AndroidBackupExtractResult> ExtractAsync(
        IRandomAccessImageSource source,
        AndroidBackupExtractOptions options,
        IProgress<AndroidBackupProgress>? progress,
        CancellationToken cancellationToken);
}

/// <summary>
/// One Android backup acquisition over an owned operation root: payloads are staged under its transfer
/// root, the extraction goes to its S1 root under the acquisition's scope key, and the S1 cleanup
/// lease passes the S1 root's removal on to whoever holds the extracted artifact.
/// </summary>
internal sealed class AndroidBackupSession
{
    private readonly AndroidBackupOwnedOperationRoot _operationRoot;
    private readonly string _acquisitionScopeKey;

    internal AndroidBackupSession(AndroidBackupOwnedOperationRoot operationRoot, string acquisitionScopeKey)
    {
        _operationRoot = operationRoot ?? throw new ArgumentNullException(nameof(operationRoot));
        ArgumentException.ThrowIfNullOrWhiteSpace(acquisitionScopeKey);
        _acquisitionScopeKey = acquisitionScopeKey;
    }

    internal string TransferWorkRoot => _operationRoot.TransferWorkRoot;

    internal string S1WorkRoot => _operationRoot.S1WorkRoot;

    internal AndroidBackupExtractOptions CreateExtractOptions()
    {
        return new AndroidBackupExtractOptions(S1WorkRoot, _acquisitionScopeKey);
    }

    internal AndroidBackupOwnedOperationS1CleanupLease AcquireS1CleanupLease()
    {
        return _operationRoot.IssueS1CleanupLease();
    }
}

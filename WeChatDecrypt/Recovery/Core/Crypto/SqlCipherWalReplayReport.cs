namespace WeChatDecrypt.Recovery.Core.Crypto;

/// <summary>
/// What a decrypt saw of an encrypted database's write-ahead log: how many WAL frames there were
/// and how many were replayed into the decrypted copy.
/// </summary>
public sealed record SqlCipherWalReplayReport(string DatabasePath, long WalFrameCount, long ReplayedFrameCount)
{
    public string ToDiagnosticString()
        => FormattableString.Invariant($"{Path.GetFileName(DatabasePath)}: WAL frames={WalFrameCount}, replayed={ReplayedFrameCount}");
}

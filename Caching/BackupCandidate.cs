using WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

namespace Caching;

/// <summary>
/// One staged backup payload as a BackupPayloadSession hands it out: its kind, length, expected SHA-256
/// and staged file. The file is only given back to the session that stamped the candidate.
/// </summary>
internal sealed class BackupCandidate
{
    private readonly object _leaseGate;
    private readonly long _ownerGeneration;
    private readonly string _stagedPath;

    internal BackupCandidate(
        XiaomiBackupCandidateKind kind,
        long length,
        string expectedSha256,
        object leaseGate,
        long ownerGeneration,
        string stagedPath)
    {
        Kind = kind;
        Length = length;
        Path = expectedSha256 ?? throw new ArgumentNullException(nameof(expectedSha256));
        _leaseGate = leaseGate ?? throw new ArgumentNullException(nameof(leaseGate));
        _ownerGeneration = ownerGeneration;
        _stagedPath = stagedPath ?? throw new ArgumentNullException(nameof(stagedPath));
    }

    internal XiaomiBackupCandidateKind Kind { get; }

    internal long Length { get; }

    /// <summary>The SHA-256 that the staged payload must have.</summary>
    internal string Path { get; }

    /// <summary>
    /// Gives the staged file back to the session that owns this candidate (same lease gate and
    /// generation); any other session is refused.
    /// </summary>
    internal string Unlock(object leaseGate, long ownerGeneration)
    {
        if (!ReferenceEquals(leaseGate, _leaseGate) || ownerGeneration != _ownerGeneration)
        {
            throw new InvalidOperationException("Backup candidate belongs to another session.");
        }

        return _stagedPath;
    }
}

/*
 * Remembers every archive path an extraction has seen, and every output path it mapped, so that
 * a second entry for the same path (or, for output paths, one differing only in letter case, as
 * Windows folders do) is refused instead of overwriting the first. A directory may be listed more
 * than once. Each new path is charged to the ledger's path index budget.
 */
using System.Text;
using AndroidBackupCrypto;
using WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

namespace Backup;

internal sealed class EntryPathRegistry
{
    private readonly BudgetLedger _ledger;
    private readonly Dictionary<string, PayloadKind> _archivePaths = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PayloadKind> _mappedPaths;
    private long _allocatedBytes;

    internal EntryPathRegistry(BudgetLedger ledger, StringComparer? mappedPathComparer)
    {
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _mappedPaths = new Dictionary<string, PayloadKind>(mappedPathComparer ?? StringComparer.OrdinalIgnoreCase);
    }

    internal void Register(byte[] normalizedPathBytes, PayloadKind kind, long offset, string identity)
    {
        ArgumentNullException.ThrowIfNull(normalizedPathBytes);
        var archivePath = Encoding.UTF8.GetString(normalizedPathBytes);
        if (!Add(_archivePaths, archivePath, kind, offset, identity, AndroidBackupIssueCode.UnsafeArchivePath))
        {
            return;
        }

        Charge(normalizedPathBytes.Length, offset, identity);
    }

    internal void Register(byte[] normalizedPathBytes, string mappedPath, PayloadKind kind, long offset, string identity)
    {
        ArgumentException.ThrowIfNullOrEmpty(mappedPath);
        Register(normalizedPathBytes, kind, offset, identity);
        if (Add(_mappedPaths, mappedPath, kind, offset, identity, AndroidBackupIssueCode.PathNotRepresentable))
        {
            Charge(Encoding.UTF8.GetByteCount(mappedPath), offset, identity);
        }
    }

    private static bool Add(Dictionary<string, PayloadKind> paths, string path, PayloadKind kind, long offset, string identity, AndroidBackupIssueCode conflict)
    {
        if (paths.TryGetValue(path, out var existing))
        {
            if (existing == PayloadKind.Directory && kind == PayloadKind.Directory)
            {
                return false;
            }

            throw new BudgetException(new AndroidBackupIssue(conflict, AndroidBackupStage.Path, null, offset, ArchivePathSha256: identity));
        }

        paths.Add(path, kind);
        return true;
    }

    private void Charge(int pathBytes, long offset, string identity)
    {
        _ledger.ChargeDimension(AndroidBackupBudgetDimension.PathIndexNodes, 1, AndroidBackupStage.Path, null, offset, identity);
        _allocatedBytes = checked(_allocatedBytes + pathBytes);
        _ledger.ChargePathIndex(_ledger.PathIndexNodes, _allocatedBytes);
    }
}

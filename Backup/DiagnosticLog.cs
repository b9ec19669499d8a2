/*
 * The diagnostics one Android backup extraction collects, in the order they were raised. Entries
 * added before the commit and those recorded after it share one list; GetEntries hands out a copy.
 */
using AndroidBackupCrypto;
using WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

namespace Backup;

internal sealed class DiagnosticLog
{
    private readonly List<AndroidBackupDiagnostic> entries = new();
    private readonly object sync = new();

    internal DiagnosticLog(BudgetLedger budget)
    {
        ArgumentNullException.ThrowIfNull(budget);
    }

    internal void Add(AndroidBackupDiagnostic diagnostic)
    {
        ArgumentNullException.ThrowIfNull(diagnostic);
        lock (sync)
        {
            entries.Add(diagnostic);
        }
    }

    /// <summary>Records a diagnostic seen after the commit, such as a cancellation that came too late to matter.</summary>
    internal void Record(AndroidBackupDiagnostic diagnostic) => Add(diagnostic);

    internal IReadOnlyList<AndroidBackupDiagnostic> GetEntries()
    {
        lock (sync)
        {
            return entries.ToArray();
        }
    }
}

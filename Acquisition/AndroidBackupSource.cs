/*
 * The check an extraction makes of its work root before it reads the backup: the root must still
 * open as the directory the session names, and the run must not be cancelled. The result comes
 * back as a BackupSegment carrying this source's buffer layout.
 */
using System.Runtime.Versioning;
using AndroidBackupCrypto;
using Backup;

namespace Acquisition;

[SupportedOSPlatform("windows")]
internal sealed class AndroidBackupSource
{
    private readonly TreeMigrationPlan? hooks;
    private readonly int alignment;
    private readonly int blockSize;
    private readonly int padding;

    internal AndroidBackupSource(TreeMigrationPlan? hooks, int alignment, int blockSize, int padding)
    {
        this.hooks = hooks;
        this.alignment = alignment;
        this.blockSize = blockSize;
        this.padding = padding;
    }

    internal async ValueTask<BackupSegment> ReadBackupAsync(ExtractSession session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        var status = WorkRootCheckStatus.Canceled;
        if (!cancellationToken.IsCancellationRequested)
        {
            hooks?.ProgressReporter?.Invoke(SlotIndex.Slot00);
            await using var root = await DirectoryHandle.OpenRootAsync(session.GetWorkRoot(), cancellationToken).ConfigureAwait(false);
            status = string.Equals(root.GetPath(), Path.TrimEndingDirectorySeparator(session.GetWorkRoot()), StringComparison.OrdinalIgnoreCase)
                ? WorkRootCheckStatus.Ok
                : WorkRootCheckStatus.RootChanged;
        }

        return new BackupSegment(status, alignment, blockSize, padding, 0, 0, 0, Array.Empty<EnumPair>());
    }
}

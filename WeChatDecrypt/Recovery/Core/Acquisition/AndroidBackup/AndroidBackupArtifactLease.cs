/*
 * The caller's hold on a committed Android backup extraction: it owns the committed session, and
 * with it the workspace tree the files were extracted to, until it is disposed. Summary describes
 * the artifact from the session's recorded artifact information and metrics.
 */
using System.Runtime.Versioning;

namespace WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

[SupportedOSPlatform("windows")]
public sealed class AndroidBackupArtifactLease : IAsyncDisposable
{
    private global::Backup.BackupSession? session;

    internal AndroidBackupArtifactLease(global::Backup.BackupSession session)
    {
        this.session = session ?? throw new ArgumentNullException(nameof(session));
        var info = session.Options();
        Summary = new AndroidBackupArtifactSummary(
            1,
            info.Encryption.ToString(),
            info.Format,
            info.Source,
            info.IntegrityLevel,
            session.Metrics());
    }

    public AndroidBackupArtifactSummary Summary { get; }

    internal string OutputPath() => (session ?? throw new ObjectDisposedException(nameof(AndroidBackupArtifactLease))).OutputPath();

    public async ValueTask DisposeAsync()
    {
        var current = Interlocked.Exchange(ref session, null);
        if (current is not null)
        {
            await current.DisposeAsync().ConfigureAwait(false);
        }
    }
}

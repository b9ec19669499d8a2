/*
 * Holds the shared dependencies a photo recovery window needs and passes them, together with one
 * recovery session, to a new launcher each time a plan is built. The factory keeps no per-session
 * state, so each BuildPlan call yields an independent launcher.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Acceptance;
using AdbBackup;
using App.Records;

namespace App.DiskPhotos;

internal sealed class QzonePhotoWindowFactory : IPlanBuilder
{
    private readonly Dispatcher _dispatcher;
    private readonly WindowAttachHandler _attachHandler;
    private readonly IPathResolver _pathResolver;
    private readonly BinaryIdentity _identity;
    private readonly Func<CancellationToken, Task<RecoverySnapshot>> _snapshotProvider;

    internal QzonePhotoWindowFactory(
        Dispatcher dispatcher,
        WindowAttachHandler attachHandler,
        IPathResolver pathResolver,
        BinaryIdentity identity,
        Func<CancellationToken, Task<RecoverySnapshot>> snapshotProvider)
    {
        // Every dependency is null-checked once, here. The launcher constructor does not repeat
        // these checks, so it relies on this factory to supply non-null values.
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _attachHandler = attachHandler ?? throw new ArgumentNullException(nameof(attachHandler));
        _pathResolver = pathResolver ?? throw new ArgumentNullException(nameof(pathResolver));
        _identity = identity ?? throw new ArgumentNullException(nameof(identity));
        _snapshotProvider = snapshotProvider ?? throw new ArgumentNullException(nameof(snapshotProvider));
    }

    public IAsyncReportLoader BuildPlan(RecoverySession session)
    {
        return new QzonePhotoWindowLauncher(_dispatcher, _attachHandler, _pathResolver, _identity, _snapshotProvider, session);
    }
}

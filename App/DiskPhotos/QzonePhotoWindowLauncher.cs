/*
 * Opens one recovery window on the UI dispatcher for a single session and turns the window's
 * outcome into an awaited report. FetchReport succeeds only once, and only for the session given
 * at construction. It creates and shows the window on the dispatcher, then waits on a completion
 * source that it hands to the window for the window to complete. Cancellation and DisposeAsync
 * both reach the window through the dispatcher, asking it to close with the Shutdown reason.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Acceptance;
using AdbBackup;
using App.Records;
using WeChatDecrypt.Desktop.ViewModels;
using WeChatDecrypt.Desktop.Views;

namespace App.DiskPhotos;

internal sealed class QzonePhotoWindowLauncher : IAsyncReportLoader, IAsyncDisposable
{
    private readonly Dispatcher _dispatcher;
    private readonly WindowAttachHandler _attachHandler;
    private readonly IPathResolver _pathResolver;
    private readonly BinaryIdentity _identity;
    private readonly Func<CancellationToken, Task<RecoverySnapshot>> _snapshotProvider;
    private readonly RecoverySession _session;
    private QzonePhotoRecoveryWindow? _window;
    /// <summary>
    /// _started and _disposed are 0/1 flags set with Interlocked.Exchange, so any later FetchReport
    /// or DisposeAsync call sees 1 and does no further work.
    /// </summary>
    private int _started;
    private int _disposed;

    internal QzonePhotoWindowLauncher(
        Dispatcher dispatcher,
        WindowAttachHandler attachHandler,
        IPathResolver pathResolver,
        BinaryIdentity identity,
        Func<CancellationToken, Task<RecoverySnapshot>> snapshotProvider,
        RecoverySession session)
    {
        _dispatcher = dispatcher;
        _attachHandler = attachHandler;
        _pathResolver = pathResolver;
        _identity = identity;
        _snapshotProvider = snapshotProvider;
        _session = session;
    }

    public async Task<ResolutionResult<RecoveryReport>> FetchReport(RecoverySession session, CancellationToken cancellationToken)
    {
        if (Interlocked.Exchange(ref _started, 1) != 0 || !object.Equals(session, _session))
        {
            return new ResolutionResult<RecoveryReport>(false, null, new ErrorInfo("请求无效或窗口已打开", null, null));
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Continuations run asynchronously, so completing this source on the UI thread does not
        // resume the awaiting caller inline on that thread.
        var completion = new TaskCompletionSource<ResolutionResult<RecoveryReport>>(TaskCreationOptions.RunContinuationsAsynchronously);
        await _dispatcher.InvokeAsync(() =>
        {
            _window = new QzonePhotoRecoveryWindow(_attachHandler, _session, _pathResolver, _identity, _snapshotProvider, completion);
            _window.Show();
            _window.Activate();
        }, DispatcherPriority.Send, cancellationToken).Task;

        // Registered only after the window has been created and shown. The registration is
        // disposed once the report arrives, and its callback posts the cancel and close to the UI
        // thread.
        using var registration = cancellationToken.Register(() =>
            _dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
            {
                _window?.CancelPendingResult();
                _window?.RequestClose(QzonePhotoWindowCloseReason.Shutdown);
            })));
        return await completion.Task.ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        var window = _window;
        if (window is null)
        {
            return;
        }

        await _dispatcher.InvokeAsync(() => window.RequestClose(QzonePhotoWindowCloseReason.Shutdown), DispatcherPriority.Send).Task;
        try
        {
            // Waits at most 12 seconds for the window to finish closing. On timeout the launcher
            // still drops its reference and returns without error.
            await window.ClosedTask().WaitAsync(TimeSpan.FromSeconds(12)).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
        }

        _window = null;
    }
}

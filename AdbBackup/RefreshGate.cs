using System.Threading;
using WeChatDecrypt.Desktop.ViewModels;

namespace AdbBackup;

// Runs refresh requests one at a time. A request that is not newer than the last handled one is skipped
// unless a session reset is pending; a pending reset is consumed once and suppresses the login hint.
internal sealed class RefreshGate
{
    private readonly Func<bool> isClosing;
    private readonly Func<bool> isSignedIn;
    private readonly Func<bool> canRestoreSession;
    private readonly Func<bool> needsReload;
    private readonly Action beginRefresh;
    private readonly Func<QzonePhotoWindowCloseReason, Task> closeQzonePhotoViewer;
    private readonly Action resetSession;
    private readonly Action prepareLogin;
    private readonly Func<string?, bool> showLogin;
    private readonly Action onLoginSucceeded;
    private readonly Action showContent;
    private readonly Action reloadContent;
    private readonly Action onLoginCancelled;
    private readonly SemaphoreSlim refreshLock = new(1, 1);

    private int latestRequestId;
    private int handledRequestId;
    private int resetPending;

    internal RefreshGate(
        Func<bool> isClosing,
        Func<bool> isSignedIn,
        Func<bool> canRestoreSession,
        Func<bool> needsReload,
        Action beginRefresh,
        Func<QzonePhotoWindowCloseReason, Task> closeQzonePhotoViewer,
        Action resetSession,
        Action prepareLogin,
        Func<string?, bool> showLogin,
        Action onLoginSucceeded,
        Action showContent,
        Action reloadContent,
        Action onLoginCancelled)
    {
        this.isClosing = isClosing ?? throw new ArgumentNullException(nameof(isClosing));
        this.isSignedIn = isSignedIn ?? throw new ArgumentNullException(nameof(isSignedIn));
        this.canRestoreSession = canRestoreSession ?? throw new ArgumentNullException(nameof(canRestoreSession));
        this.needsReload = needsReload ?? throw new ArgumentNullException(nameof(needsReload));
        this.beginRefresh = beginRefresh ?? throw new ArgumentNullException(nameof(beginRefresh));
        this.closeQzonePhotoViewer = closeQzonePhotoViewer ?? throw new ArgumentNullException(nameof(closeQzonePhotoViewer));
        this.resetSession = resetSession ?? throw new ArgumentNullException(nameof(resetSession));
        this.prepareLogin = prepareLogin ?? throw new ArgumentNullException(nameof(prepareLogin));
        this.showLogin = showLogin ?? throw new ArgumentNullException(nameof(showLogin));
        this.onLoginSucceeded = onLoginSucceeded ?? throw new ArgumentNullException(nameof(onLoginSucceeded));
        this.showContent = showContent ?? throw new ArgumentNullException(nameof(showContent));
        this.reloadContent = reloadContent ?? throw new ArgumentNullException(nameof(reloadContent));
        this.onLoginCancelled = onLoginCancelled ?? throw new ArgumentNullException(nameof(onLoginCancelled));
    }

    internal Task RefreshAsync(
        string loginHint,
        QzonePhotoWindowCloseReason reason,
        bool forceReset,
        Func<bool>? canRun = null)
    {
        int requestId = Interlocked.Increment(ref latestRequestId);
        if (forceReset)
        {
            Volatile.Write(ref resetPending, 1);
        }

        return RefreshCoreAsync(requestId, loginHint, reason, canRun);
    }

    private async Task RefreshCoreAsync(
        int requestId,
        string loginHint,
        QzonePhotoWindowCloseReason reason,
        Func<bool>? canRun)
    {
        await refreshLock.WaitAsync();
        try
        {
            if (canRun != null && !canRun())
            {
                Volatile.Write(ref handledRequestId, Math.Max(requestId, Volatile.Read(ref handledRequestId)));
                return;
            }

            if (requestId <= Volatile.Read(ref handledRequestId) && Volatile.Read(ref resetPending) == 0)
            {
                return;
            }

            if (isClosing())
            {
                MarkAllHandled();
                return;
            }

            beginRefresh();
            await closeQzonePhotoViewer(reason);
            if (isClosing())
            {
                MarkAllHandled();
                return;
            }

            // Take a stable snapshot of the latest request together with any pending reset.
            bool reset = false;
            int observedRequestId;
            do
            {
                observedRequestId = Volatile.Read(ref latestRequestId);
                reset |= Interlocked.Exchange(ref resetPending, 0) != 0;
                Thread.MemoryBarrier();
            }
            while (observedRequestId != Volatile.Read(ref latestRequestId));

            if (reset)
            {
                resetSession();
            }

            if (isClosing())
            {
                Volatile.Write(ref handledRequestId, observedRequestId);
                return;
            }

            if (!reset && isSignedIn())
            {
                if (needsReload())
                {
                    reloadContent();
                }
                else
                {
                    showContent();
                }

                Volatile.Write(ref handledRequestId, observedRequestId);
                return;
            }

            prepareLogin();
            if (isSignedIn() || !reset && canRestoreSession())
            {
                showContent();
                Volatile.Write(ref handledRequestId, observedRequestId);
                return;
            }

            if (showLogin(reset ? null : loginHint))
            {
                onLoginSucceeded();
            }
            else
            {
                onLoginCancelled();
            }

            Volatile.Write(ref handledRequestId, observedRequestId);
        }
        finally
        {
            refreshLock.Release();
        }
    }

    private void MarkAllHandled()
    {
        Volatile.Write(ref handledRequestId, Volatile.Read(ref latestRequestId));
    }
}

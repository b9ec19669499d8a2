using WeChatDecrypt.Desktop.Services;
using WeChatDecrypt.Desktop.ViewModels;

namespace AdbBackup;

// Holds the page-layover reload and the Qzone viewer close under one lock, so one reload task and one
// close task serve every caller while they are pending.
internal sealed class QzonePhotoCoordinator
{
    // Upper bound for the page-layover reload cancel delay.
    private static readonly TimeSpan PageLayoverInitialReloadCancelDelay = TimeSpan.FromSeconds(30);

    private readonly Action enterQzonePhoto;

    private readonly Action<ProductModule> selectProductModule;

    private readonly Func<TimeSpan, CancellationToken, Task> reloadPageLayover;

    private readonly Func<QzonePhotoWindowCloseReason, Task> closeQzonePhotoViewer;

    private readonly TimeSpan qzonePageLayoverCancelDelay;

    private readonly TimeProvider timeProvider;

    private readonly object startupGate = new();

    private readonly IReadOnlyList<ModuleCardInfo> modules;

    private Task? startTask;

    private Task? syncTask;

    private Task? qzoneCloseTask;

    internal QzonePhotoCoordinator(
        bool guardedPluginScanEnabled,
        Action enterQzonePhoto,
        Action<ProductModule> selectProductModule,
        Func<TimeSpan, CancellationToken, Task> reloadPageLayover,
        Func<QzonePhotoWindowCloseReason, Task> closeQzonePhotoViewer,
        TimeSpan qzonePageLayoverCancelDelay,
        TimeProvider timeProvider)
    {
        this.enterQzonePhoto = enterQzonePhoto ?? throw new ArgumentNullException(nameof(enterQzonePhoto));
        this.selectProductModule = selectProductModule ?? throw new ArgumentNullException(nameof(selectProductModule));
        this.reloadPageLayover = reloadPageLayover ?? throw new ArgumentNullException(nameof(reloadPageLayover));
        this.closeQzonePhotoViewer = closeQzonePhotoViewer ?? throw new ArgumentNullException(nameof(closeQzonePhotoViewer));
        this.timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        if (qzonePageLayoverCancelDelay <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(qzonePageLayoverCancelDelay));
        }

        this.qzonePageLayoverCancelDelay = qzonePageLayoverCancelDelay > PageLayoverInitialReloadCancelDelay
            ? PageLayoverInitialReloadCancelDelay
            : qzonePageLayoverCancelDelay;
        modules = ProductShell.BuildModules(guardedPluginScanEnabled);
    }

    /// <summary>The product module catalog (static layout and labels).</summary>
    internal IReadOnlyList<ModuleCardInfo> Modules => modules;

    /// <summary>Idempotently starts the page-layover reload exactly once per coordinator.</summary>
    internal Task EnsureStarted()
    {
        lock (startupGate)
        {
            return startTask ??= ReloadPageLayoverAsync();
        }
    }

    /// <summary>
    /// Opens the selected module; the Qzone module is entered only when the shell accepts it.
    /// </summary>
    internal void HandleModule(ProductModule module)
    {
        if (module == ProductModule.QzonePhoto)
        {
            if (ProductShell.TryEnterModule(Modules, module, out _))
            {
                enterQzonePhoto();
            }

            return;
        }

        selectProductModule(module);
    }

    /// <summary>Closes the qzone viewer, ignoring failures of the close itself.</summary>
    internal Task CloseWindow(QzonePhotoWindowCloseReason reason) =>
        CloseViewerAsync(reason);

    /// <summary>
    /// Starts the reload if needed, then runs one further reload after it settles, shared by every caller.
    /// </summary>
    internal Task EnsureSynced()
    {
        lock (startupGate)
        {
            Task startup = startTask ??= ReloadPageLayoverAsync();
            return syncTask ??= ReloadAfterAsync(startup);
        }
    }

    /// <summary>Starts the serialized qzone viewer close, shared by every caller meanwhile.</summary>
    internal Task RequestClose(QzonePhotoWindowCloseReason reason)
    {
        TaskCompletionSource<bool> completion;
        Task task;
        lock (startupGate)
        {
            if (qzoneCloseTask is not null)
            {
                return qzoneCloseTask;
            }

            completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            task = qzoneCloseTask = completion.Task;
        }

        _ = StartQzoneCloseAsync(reason, completion);
        return task;
    }

    private async Task StartQzoneCloseAsync(
        QzonePhotoWindowCloseReason reason,
        TaskCompletionSource<bool> completion)
    {
        try
        {
            await CloseAndSyncAsync(reason);
            completion.TrySetResult(true);
        }
        catch (Exception exception)
        {
            completion.TrySetException(exception);
        }
    }

    private async Task CloseAndSyncAsync(QzonePhotoWindowCloseReason reason)
    {
        await CloseViewerAsync(reason).ConfigureAwait(false);
        await EnsureSynced().ConfigureAwait(false);
    }

    private async Task ReloadAfterAsync(Task startup)
    {
        await startup.ConfigureAwait(false);
        await ReloadPageLayoverAsync().ConfigureAwait(false);
    }

    private async Task CloseViewerAsync(QzonePhotoWindowCloseReason reason)
    {
        try
        {
            await closeQzonePhotoViewer(reason).ConfigureAwait(false);
        }
        catch
        {
            // Closing the viewer is best-effort.
        }
    }

    private async Task ReloadPageLayoverAsync()
    {
        using var startupCancellation = new CancellationTokenSource(qzonePageLayoverCancelDelay, timeProvider);
        try
        {
            await Task.Run(() => reloadPageLayover(qzonePageLayoverCancelDelay, startupCancellation.Token), CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The reload owns its timeout.
        }
        catch
        {
            // The reload is optional and best-effort.
        }
    }
}

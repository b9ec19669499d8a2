/*
 * Base view model that runs at most one cancellable background job and reports how it ends through
 * StatusText. StartGuardedRun creates the cancellation source that IsRunning checks, wraps the job
 * so errors and cancellation become status messages, and clears that source when the job ends,
 * raising the running-state notifications at start and end. RunLeasedAsync is used inside such a
 * job: it takes an operate lease from the gate for the module id, writes only when the lease
 * allows it, and completes the lease once something was written.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using WeChatDecrypt.Desktop.Services;
using WeChatDecrypt.Desktop.ViewModels;

namespace App.DiskPhotos;

internal abstract class GatedViewModelBase : ViewModelBase
{
    private readonly DeliveryGate _gate;
    private readonly string? _moduleId;
    /// <summary>
    /// Non-null exactly while a run is active; IsRunning reports whether it is set.
    /// </summary>
    private CancellationTokenSource? _runCancellation;
    private Task _currentRun;
    private string _statusText = "";

    protected GatedViewModelBase(DeliveryGate deliveryGate, string? moduleId = null)
    {
        _gate = deliveryGate;
        _moduleId = moduleId;
        // Starts as a completed task so StopAsync can be awaited before any run has started.
        _currentRun = Task.CompletedTask;
        _statusText = "就绪";
    }

    protected DeliveryGate Gate => _gate;
    public bool IsRunning => _runCancellation is not null;
    public bool IsIdle => !IsRunning;
    public virtual bool IsMembershipRequired => !_gate.HasAnyMembership;
    public void NotifyStatusChanged() => OnPropertyChanged("IsPreviewRestricted");
    public string StatusText
    {
        get => _statusText;
        protected set => SetProperty(ref _statusText, value);
    }

    public void CancelRun() => _runCancellation?.Cancel();

    internal Task StopAsync()
    {
        CancelRun();
        return _currentRun;
    }

    protected Task StartGuardedRun(Func<CancellationToken, Task> run, string failureMessage)
    {
        // A second start while running returns the existing run instead of starting another.
        if (IsRunning)
        {
            return _currentRun;
        }

        _runCancellation = new CancellationTokenSource();
        NotifyRunStateChanged();
        return _currentRun = RunSafeAsync(run, failureMessage, _runCancellation);
    }

    protected async Task RunLeasedAsync(Func<Task<int>> writeAsync, string successPrefix, CancellationToken cancellationToken)
    {
        await using var lease = await Gate.BeginLeaseAsync(DeliveryCapability.Operate, _moduleId);
        // Cancellation is checked only after the lease is obtained; await using still disposes the
        // lease when this throws.
        cancellationToken.ThrowIfCancellationRequested();
        if (!lease.Allowed)
        {
            StatusText = lease.DenyMessage;
            return;
        }

        var writes = await writeAsync();
        // With zero writes the lease is not completed and StatusText is left unchanged; with 3
        // writes and a successful registration the text becomes successPrefix + "3。".
        if (writes > 0)
        {
            var registration = await lease.CompleteAsync();
            StatusText = successPrefix + writes + (registration.Success ? "。" : "（注册写入失败）。");
        }
    }

    private void NotifyRunStateChanged()
    {
        OnPropertyChanged(nameof(IsRunning));
        OnPropertyChanged(nameof(IsIdle));
        OnPropertyChanged("CanStart");
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    private async Task RunSafeAsync(Func<CancellationToken, Task> run, string failureMessage, CancellationTokenSource source)
    {
        try
        {
            await run(source.Token);
        }
        catch (OperationCanceledException) when (source.IsCancellationRequested)
        {
            StatusText = "已停止。";
        }
        catch (Exception)
        {
            StatusText = failureMessage;
        }
        finally
        {
            source.Dispose();
            // Cleared before notifying, so handlers read IsRunning as false.
            _runCancellation = null;
            NotifyRunStateChanged();
        }
    }
}

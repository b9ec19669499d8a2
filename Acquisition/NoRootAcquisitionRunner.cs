/*
 * Runs one guarded no-root pull. It checks the output directory through the protected-directory
 * gate, takes the USB port lock and then the directory lock, hands a staging job to the caller's
 * probe callback, and commits staging only if the output path is still absent. Every outcome
 * becomes one reason code, cleanup always runs before the guidance state is settled, and then the
 * result is built.
 */
namespace Acquisition;

using Carving;
using WeChatDecrypt.Recovery.Core.Acquisition.Huawei;
using WeChatDecrypt.Recovery.Core.Stability;

/// <summary>
/// Runs a guarded no-root acquisition with output-directory, device-port and watchdog protection.
/// </summary>
internal sealed class NoRootAcquisitionRunner
{
    /// <summary>
    /// Rejects a second task on the same normalized output directory while this run holds its
    /// lease.
    /// </summary>
    private readonly DirectoryTaskMutex directoryTaskMutex;
    private readonly ProtectedDirectoryGate directoryGate;
    private readonly TimeProvider timeProvider;
    private readonly UsbDevicePortLock usbDevicePortLock;
    private readonly ScrcpyMirrorLauncher? scrcpyMirrorLauncher;

    /// <summary>
    /// Initializes a no-root acquisition runner with bounded runners and shared guidance state.
    /// </summary>
    public NoRootAcquisitionRunner(UsbDevicePortLock? usbDevicePortLock, DirectoryTaskMutex? directoryTaskMutex, TimeProvider? timeProvider, ScrcpyMirrorLauncher? scrcpyMirrorLauncher)
    {
        this.scrcpyMirrorLauncher = scrcpyMirrorLauncher;
        directoryGate = new ProtectedDirectoryGate();
        // Null arguments fall back to locks and a clock owned by this runner alone, so they do not
        // coordinate with other runners.
        this.usbDevicePortLock = usbDevicePortLock ?? new UsbDevicePortLock(null);
        this.directoryTaskMutex = directoryTaskMutex ?? new DirectoryTaskMutex(null);
        this.timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Performs no-root acquisition under a shared guidance and watchdog workflow.
    /// </summary>
    internal async Task<NoRootAcquisitionResult> RunAsync(
        NoRootAcquisitionRequest request,
        AcquisitionGuidanceStateMachine guidance,
        string serial,
        string scope,
        string tag,
        Action onStarted,
        Func<HuaweiAcquisitionJob, Task> probeCallback,
        CancellationToken cancellation)
    {
        guidance.TransitionTo(AcquisitionGuidanceState.Probing);
        TaskWatchdog? watchdog = null;
        UsbDevicePortLease? usbDevicePortLease = null;
        IDisposable? directoryTaskLease = null;
        HuaweiAcquisitionJob? acquisitionJob = null;
        // The caller's tag is always the first note, and the job receives this same list and may
        // append to it.
        var notes = new List<string> { tag };
        var reasonCode = StabilityReasonCodes.Ok;
        var cancellationReported = false;
        try
        {
            // The watchdog takes the caller's token, so its token fires on caller cancellation,
            // idle timeout or hard timeout.
            watchdog = new TaskWatchdog(request.IdleTimeout, request.HardTimeout, timeProvider, cancellation);
            // Checked before onStarted, so an already-cancelled run never reports that it started.
            watchdog.Token.ThrowIfCancellationRequested();
            onStarted();
            var safety = directoryGate.Check(request.OutputDirectory, request.ProtectedRoots, requireNew: true);
            if (!safety.IsAllowed)
            {
                throw new AcquisitionAbortException(safety.ReasonCode);
            }

            // The gate's path is resolved to its physical form before any lock is keyed on it.
            string normalizedOutput = PathNormalizer.ResolvePhysicalPath(safety.NormalizedTargetPath);
            if (!Path.IsPathFullyQualified(normalizedOutput))
            {
                throw new AcquisitionAbortException(StabilityReasonCodes.AcquisitionFailed);
            }

            // The port is locked before the directory, and the finally block releases them in
            // reverse order.
            if (!usbDevicePortLock.TryAcquire(serial, scope, out usbDevicePortLease))
            {
                throw new AcquisitionAbortException(StabilityReasonCodes.UsbDeviceOperationInProgress);
            }

            if (!directoryTaskMutex.TryAcquire(normalizedOutput, scope, out directoryTaskLease))
            {
                throw new AcquisitionAbortException(StabilityReasonCodes.DirectoryTaskAlreadyRunning);
            }

            // Checked again after both locks are held, because the path may have appeared since
            // the gate ran.
            RejectExistingOutputPath(normalizedOutput);

            acquisitionJob = new HuaweiAcquisitionJob(normalizedOutput, guidance, watchdog, timeProvider, notes);
            await probeCallback(acquisitionJob).ConfigureAwait(false);
            // The output must still be absent right before the staging directory is committed.
            RejectExistingOutputPath(normalizedOutput);
            watchdog.Token.ThrowIfCancellationRequested();
            acquisitionJob.CommitStagingDirectory();
        }
        catch (OperationCanceledException)
        {
            cancellationReported = true;
            var watchdogSnapshot = watchdog?.GetSnapshot();
            // Example: when the watchdog has not terminated, as when the caller cancels, its
            // TerminationReason is None and the code is RemoteTimeout.
            reasonCode = watchdogSnapshot is not null && watchdogSnapshot.TerminationReason != WatchdogTerminationReason.None
                ? watchdogSnapshot.ReasonCode
                : StabilityReasonCodes.RemoteTimeout;
        }
        catch (AcquisitionAbortException exception)
        {
            reasonCode = exception.ReasonMessage;
        }
        catch (Exception)
        {
            reasonCode = StabilityReasonCodes.AcquisitionFailed;
        }
        finally
        {
            try
            {
                // Runs on every path, success included, once a job exists.
                if (acquisitionJob is not null && !acquisitionJob.TryDeleteStagingDirectory())
                {
                    reasonCode = StabilityReasonCodes.ScrcpyMirrorFailed;
                    // When staging removal fails after a cancellation, the final state becomes
                    // Failed instead of TimedOut.
                    cancellationReported = false;
                }
            }
            finally
            {
                // The inner finally releases the leases and the watchdog even if staging removal
                // throws.
                directoryTaskLease?.Dispose();
                usbDevicePortLease?.Dispose();
                watchdog?.Dispose();
            }
        }

        var finalState = reasonCode == StabilityReasonCodes.Ok
            ? AcquisitionGuidanceState.Ready
            : cancellationReported
                ? AcquisitionGuidanceState.TimedOut
                : AcquisitionGuidanceState.Failed;
        // The probe callback may already have put guidance in a terminal state, and that state is
        // kept.
        if (!guidance.GetSnapshot().IsTerminal)
        {
            guidance.TransitionTo(finalState);
        }

        return new NoRootAcquisitionResult(
            reasonCode,
            guidance.GetSnapshot(),
            watchdog?.GetSnapshot(),
            reasonCode == StabilityReasonCodes.Ok ? acquisitionJob!.GetCopiedFiles().AsReadOnly() : Array.Empty<NoRootAcquisitionFile>(),
            notes.AsReadOnly());
    }

    /// <summary>
    /// Starts an optional scrcpy display mirror when an application provides an isolated launcher.
    /// </summary>
    internal ScrcpyMirrorSession? StartMirror(
        string serial,
        List<string> notes)
    {
        // Without a launcher, mirroring is skipped silently and no note is added.
        if (scrcpyMirrorLauncher is null)
        {
            return null;
        }

        ScrcpyMirrorStartResult mirrorResult = scrcpyMirrorLauncher.Start(new ScrcpyMirrorOptions(serial, null, null, true, true, null));
        if (!mirrorResult.IsStarted)
        {
            // A failed start is only noted, and the possibly null session is still returned.
            notes.Add(StabilityReasonCodes.ScrcpyMirrorFailed);
        }

        return mirrorResult.Session;
    }

    private static void RejectExistingOutputPath(string path)
    {
        // Any existing file or directory at the path aborts the run.
        if (Path.Exists(path))
        {
            throw new AcquisitionAbortException(StabilityReasonCodes.ProtectedDirectoryDetected);
        }
    }
}

/// <summary>
/// Carries a fixed reason code that aborts a guided acquisition.
/// </summary>
internal sealed class AcquisitionAbortException : Exception
{
    /// <summary>
    /// The reason code is both the exception message and the value RunAsync returns in its result.
    /// </summary>
    public AcquisitionAbortException(string reasonCode) : base(reasonCode) => ReasonMessage = reasonCode;

    internal string ReasonMessage { get; }
}

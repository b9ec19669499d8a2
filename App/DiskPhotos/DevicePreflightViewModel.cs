using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using WeChatDecrypt.Desktop.ViewModels;
using WeChatDecrypt.Recovery.Core.Acquisition.Preflight;

namespace App.DiskPhotos;

/// <summary>
/// Page model of the connection preflight window: runs the device checks of one acquisition mode
/// through the preflight engine and shows the last report. Disposing cancels a check in flight.
/// </summary>
internal sealed class DevicePreflightViewModel : ViewModelBase, IDisposable
{
    private readonly DevicePreflightEngine engine;
    private readonly DevicePreflightProfile profile;
    private readonly string outputRoot;
    private readonly CancellationTokenSource cancellation = new();
    private readonly AsyncRelayCommand runCommand;
    private DevicePreflightReport? report;
    private bool isRunning;

    internal DevicePreflightViewModel(IDevicePreflightProbe probe, DevicePreflightProfile profile, string outputRoot)
    {
        engine = new DevicePreflightEngine(probe);
        this.profile = profile;
        this.outputRoot = outputRoot;
        runCommand = new AsyncRelayCommand(RunAsync, () => !isRunning);
    }

    public ICommand RunCommand => runCommand;

    public bool IsRunning
    {
        get => isRunning;
        private set => SetProperty(ref isRunning, value);
    }

    public DevicePreflightReport? Report
    {
        get => report;
        private set
        {
            if (SetProperty(ref report, value))
            {
                OnPropertyChanged(nameof(Checks));
                OnPropertyChanged(nameof(SummaryText));
                OnPropertyChanged(nameof(CanProceed));
            }
        }
    }

    public IReadOnlyList<PreflightCheckItem> Checks => report?.Checks ?? Array.Empty<PreflightCheckItem>();

    public string SummaryText => report?.SummaryText ?? string.Empty;

    /// <summary>False until a report exists, then false only while a required check is blocked.</summary>
    public bool CanProceed => report?.CanProceed ?? false;

    internal async Task RunAsync()
    {
        IsRunning = true;
        try
        {
            Report = await engine.EvaluateAsync(profile, outputRoot, includeOptionalScrcpy: true, cancellation.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // The window closed during the check; nothing is left to show.
        }
        finally
        {
            IsRunning = false;
        }
    }

    public void Dispose()
    {
        cancellation.Cancel();
        cancellation.Dispose();
    }
}

using System.Windows.Input;
using App.DiskPhotos;
using WeChatDecrypt.Recovery.Core.Acquisition.Preflight;

namespace WeChatDecrypt.Desktop.ViewModels;

/// <summary>
/// The vendor no-root acquisition page: the USB pre-check it runs when it opens, the backup
/// password the phone asks for, then the wait for the phone's backup to arrive (over the LAN or
/// hotspot receive) into the page's folder. The page's members are read and set as methods, as its
/// window calls them.
/// </summary>
internal sealed class PreflightViewModel : ViewModelBase, IDisposable
{
    private enum Stage
    {
        Checking,
        WaitingForUser,
        WaitingForDevice,
        Received,
    }

    private readonly DevicePreflightViewModel preflight;
    private readonly string outputRoot;
    private readonly ICommand submitCredentialCommand;
    private readonly List<LanBackupViewModel> lanTransfers = new();
    private Stage stage = Stage.Checking;
    private string primarySecret = string.Empty;
    private string deviceSerial = string.Empty;

    internal PreflightViewModel(string outputRoot, IDevicePreflightProbe? probe = null)
    {
        this.outputRoot = outputRoot;
        preflight = new DevicePreflightViewModel(probe ?? new DevicePreflightProbe(), DevicePreflightProfile.AndroidUsb, outputRoot);
        preflight.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DevicePreflightViewModel.Report) && preflight.CanProceed && stage == Stage.Checking)
            {
                MoveTo(Stage.WaitingForUser);
                OnPropertyChanged("ExportPasswordFocusRequest");
            }
        };
        submitCredentialCommand = new RelayCommand(SubmitCredential, () => stage == Stage.WaitingForUser && primarySecret.Length > 0);
    }

    /// <summary>The USB pre-check of the page.</summary>
    public DevicePreflightViewModel Preflight => preflight;

    public ICommand RunPreflightCommand() => preflight.RunCommand;

    public ICommand SubmitCredentialCommand() => submitCredentialCommand;

    /// <summary>An acquisition is under way from the password's submission until its backup arrived.</summary>
    public bool HasAcquisition() => stage == Stage.WaitingForDevice;

    public bool IsWaitingForUser() => stage == Stage.WaitingForUser;

    public bool IsWaitingForDevice() => stage == Stage.WaitingForDevice;

    public string PrimarySecret() => primarySecret;

    public void PrimarySecret(string value)
    {
        primarySecret = value ?? string.Empty;
        OnPropertyChanged(nameof(PrimarySecret));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>The folder the received backup was written to.</summary>
    public string DeviceSerial() => deviceSerial;

    public void DeviceSerial(string receivedFolder)
    {
        deviceSerial = receivedFolder ?? string.Empty;
        OnPropertyChanged(nameof(DeviceSerial));
        if (deviceSerial.Length > 0)
        {
            MoveTo(Stage.Received);
        }
    }

    /// <summary>Stops the acquisition and forgets the password; the page checks again from the start.</summary>
    public void ResetAcquisition()
    {
        PrimarySecret(string.Empty);
        MoveTo(preflight.CanProceed ? Stage.WaitingForUser : Stage.Checking);
    }

    public DevicePreflightViewModel CreatePreflightPageModel() => new(new DevicePreflightProbe(), DevicePreflightProfile.AndroidUsb, outputRoot);

    public LanBackupViewModel CreateLanTransferModel()
    {
        var model = new LanBackupViewModel(outputRoot);
        lanTransfers.Add(model);
        return model;
    }

    /// <summary>Closes the LAN receivers the page opened, within the given time.</summary>
    public async Task DisposeHotspotAsync(TimeSpan timeout)
    {
        var closing = Task.Run(() =>
        {
            foreach (var model in lanTransfers)
            {
                model.Dispose();
            }

            lanTransfers.Clear();
        });
        await Task.WhenAny(closing, Task.Delay(timeout));
    }

    public void Dispose()
    {
        preflight.Dispose();
        foreach (var model in lanTransfers)
        {
            model.Dispose();
        }
    }

    private void SubmitCredential()
    {
        MoveTo(Stage.WaitingForDevice);
        OnPropertyChanged("ImportPasswordFocusRequest");
    }

    private void MoveTo(Stage next)
    {
        stage = next;
        OnPropertyChanged(nameof(HasAcquisition));
        CommandManager.InvalidateRequerySuggested();
    }
}

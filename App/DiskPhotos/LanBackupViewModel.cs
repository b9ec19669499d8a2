/*
 * Drives the screen that receives backup files from a phone over the local network and shows one
 * row per upload. Start opens a LanBackupSession on a preferred or discovered address.
 * RefreshTransfers then pulls that session's upload snapshots and creates or updates
 * LanUploadItemViewModel rows by position, and StartCommand pauses or resumes a row through the
 * same upload manager. The session field is the shared state: most displayed values derive from it
 * and read empty or false while it is null. Changing the output folder disposes and reopens the
 * session, while Dispose releases it; static helpers pick a workspace folder, test for the system
 * drive and format byte counts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ComInterop;
using Records;
using WeChatDecrypt.Desktop.ViewModels;
using WeChatDecrypt.Recovery.Core.Acquisition;
using WeChatDecrypt.Recovery.Core.Acquisition.Preflight;
using UiStrings = Localization.UiStrings;

namespace App.DiskPhotos;

/// <summary>
/// Session model for receiving backup files from a phone over the local network.
/// </summary>
internal sealed class LanBackupViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Comes from the constructor; when set, Start uses it instead of searching for a LAN address.
    /// </summary>
    private readonly IPAddress preferredAddress;
    private readonly DevicePreflightProbe probe;
    private readonly ObservableCollection<LanUploadItemViewModel> transfers;
    /// <summary>
    /// Null until Start finds an address, and null again after Dispose or while the output folder
    /// is being changed; the members that read it check for null first.
    /// </summary>
    private LanBackupSession session;
    private string outputDirectory;
    private string statusText;
    private string detailText;
    private BitmapSource previewImage;
    private bool isBusy;
    /// <summary>
    /// Set only when Start actually opens a session, so IsIdle stays true if no address was found.
    /// </summary>
    private bool hasStarted;
    private bool disposed;
    private readonly ReadOnlyObservableCollection<LanUploadItemViewModel> readOnlyTransfers;
    private readonly ICommand startCommand;

    internal LanBackupViewModel(string outputDirectory, IPAddress preferredAddress = null)
    {
        // Used only by FreeSpaceText, which probes the current output folder on each read.
        probe = new DevicePreflightProbe(null);
        transfers = new ObservableCollection<LanUploadItemViewModel>();
        statusText = string.Empty;
        detailText = string.Empty;
        this.outputDirectory = outputDirectory;
        this.preferredAddress = preferredAddress;
        readOnlyTransfers = new ReadOnlyObservableCollection<LanUploadItemViewModel>(transfers);
        // Only Queued or Uploading rows pass the can-execute check, which is the same test
        // ToggleTransferAsync repeats before acting.
        startCommand = new AsyncRelayCommand(
            new Func<object, Task>(ToggleTransferAsync),
            parameter => parameter is LanUploadItemViewModel item && item.IsActive);
    }

    public ReadOnlyObservableCollection<LanUploadItemViewModel> Transfers => readOnlyTransfers;

    public ICommand StartCommand => startCommand;

    public string OutputDirectory => outputDirectory;

    public bool HasSession => session != null;

    /// <summary>
    /// Reads the session's upload URL, or empty text when there is no session.
    /// </summary>
    public string SessionId => session?.GetUploadUrl() ?? string.Empty;

    public string SessionPathText => session != null
        ? UiStrings.SessionPathPrefix + session.GetSessionToken()
        : string.Empty;

    public string StatusText
    {
        get => statusText;
        private set => SetProperty(ref statusText, value, nameof(StatusText));
    }

    public string DetailText => detailText;

    internal void SetDetailText(string value)
    {
        SetProperty(ref detailText, value, nameof(DetailText));
    }

    public BitmapSource PreviewImage
    {
        get => previewImage;
        private set => SetProperty(ref previewImage, value, nameof(PreviewImage));
    }

    public bool IsBusy => isBusy;

    public void SetBusy(bool value)
    {
        SetProperty(ref isBusy, value, nameof(IsBusy));
    }

    /// <summary>
    /// True before a session has been opened and while there are no rows; Start and
    /// RefreshTransfers raise its change notification.
    /// </summary>
    public bool IsIdle => !hasStarted && transfers.Count == 0;

    public bool HasActiveTransfers => transfers.Any(item => item.IsCompleted);

    public bool HasNoTransfers => transfers.Count == 0;

    public string FreeSpaceText
    {
        get
        {
            // The probe runs on every read, so the text follows ChangeOutputDirectoryAsync, which
            // raises this property's change.
            long? freeBytes = probe.ProbeOutputDirectory(outputDirectory).AvailableFreeBytes;
            if (!freeBytes.HasValue)
            {
                // With no free-space figure, the bare path is shown.
                return outputDirectory;
            }

            return string.Concat(outputDirectory, UiStrings.FreeSpacePrefix, FormatBytes(freeBytes.Value), UiStrings.FreeSpaceSuffix);
        }
    }

    /// <summary>
    /// Requires the busy flag that Start sets, an idle session and every row completed.
    /// HasActiveTransfers adds that at least one completed row exists, since All alone is true for
    /// an empty list. Example: rows Completed, Completed, Uploading fail the All test.
    /// </summary>
    internal bool CanFinalize =>
        IsBusy
        && HasActiveTransfers
        && (session?.IsIdle() ?? false)
        && transfers.All(item => item.IsCompleted);

    /// <summary>
    /// OfType&lt;string&gt; drops snapshots whose completed path is null; with no session the
    /// result is an empty array.
    /// </summary>
    internal IReadOnlyList<string> CompletedPaths =>
        session?.GetUploadManager().GetTransfers()
            .Select(snapshot => snapshot.CompletedPath)
            .OfType<string>()
            .ToArray()
        ?? Array.Empty<string>();

    internal void RefreshTransfers()
    {
        if (session == null)
        {
            return;
        }

        IReadOnlyList<LanUploadSnapshot> snapshots = session.GetUploadManager().GetTransfers();
        // Compared before any rows are added, so the count notifications below fire only when the
        // snapshot list size differs from the row count.
        bool countChanged = snapshots.Count != transfers.Count;
        // Rows are matched to snapshots by index: each existing row is updated in place, and
        // snapshots past the end are appended. Example: 3 rows and 5 snapshots update rows 0 to 2,
        // then add rows for snapshots 3 and 4.
        for (int index = 0; index < snapshots.Count; index++)
        {
            if (index == transfers.Count)
            {
                transfers.Add(new LanUploadItemViewModel(snapshots[index]));
            }
            else
            {
                transfers[index].Update(snapshots[index]);
            }
        }

        if (countChanged)
        {
            OnPropertyChanged(nameof(IsIdle));
            OnPropertyChanged(nameof(HasNoTransfers));
        }

        // Raised on every refresh because a row's state can change even when the count does not.
        OnPropertyChanged(nameof(HasActiveTransfers));
    }

    private async Task ToggleTransferAsync(LanUploadItemViewModel item)
    {
        // Copied to a local so the null check and the pause or resume call use the same session,
        // even if the field is replaced or cleared meanwhile.
        LanBackupSession current = session;
        if (current == null || !item.IsActive)
        {
            return;
        }

        // Uploading rows are paused; the other active rows, which can only be Queued here, are
        // resumed.
        if (item.IsUploading)
        {
            await current.GetUploadManager().Pause(item.UploadId);
        }
        else
        {
            await current.GetUploadManager().Resume(item.UploadId);
        }

        // Pulls fresh snapshots so the toggled row shows its new state.
        RefreshTransfers();
    }

    public void Dispose()
    {
        disposed = true;
        // An AggregateException from the session's disposal is logged as a warning rather than
        // thrown, and the field is cleared in every case, so HasSession reads false afterwards.
        try
        {
            session?.Dispose();
        }
        catch (AggregateException)
        {
            Trace.TraceWarning(UiStrings.SessionDisposeWarning);
        }
        finally
        {
            session = null;
        }
    }

    internal static string SelectWorkspaceDirectory()
    {
        string systemRoot = SystemDriveRoot;
        // Passed along as the fallback choice; it lies under the local application data folder.
        string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), UiStrings.WorkspaceFolderName);
        List<LanWorkspaceDrive> drives = new List<LanWorkspaceDrive>();
        foreach (DriveInfo drive in DriveInfo.GetDrives())
        {
            try
            {
                // Only fixed drives that are ready are offered, each with its free space; reading
                // these properties can throw, hence the filter below.
                if (drive.DriveType == DriveType.Fixed && drive.IsReady)
                {
                    drives.Add(new LanWorkspaceDrive(drive.Name, drive.AvailableFreeSpace));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A drive that cannot be read is not offered as a workspace.
            }
        }

        return LanBackupTransferProtocol.SelectSafestWorkspaceDirectory(drives, fallback, systemRoot);
    }

    /// <summary>
    /// Root of the drive holding the system directory, for example C:\; the localized default is
    /// used when no root can be derived.
    /// </summary>
    private static string SystemDriveRoot =>
        Path.GetPathRoot(Environment.SystemDirectory) ?? UiStrings.DefaultSystemRoot;

    internal static bool IsOnSystemDrive(string path)
    {
        // Roots are compared case-insensitively, so d:\x matches D:\; a relative path has an empty
        // root and never matches.
        return string.Equals(Path.GetPathRoot(path), SystemDriveRoot, StringComparison.OrdinalIgnoreCase);
    }

    internal static string FormatBytes(long bytes)
    {
        // Thresholds are powers of 1024, and each branch divides as double so fractions survive.
        // Example: 1572864 bytes is at least 1048576, which gives 1.5 formatted with DecimalFormat
        // plus the megabyte suffix; 1536 bytes gives 1.5 with the kilobyte suffix.
        if (bytes >= 1073741824L)
        {
            return (bytes / 1073741824d).ToString(UiStrings.GigabyteFormat) + UiStrings.GigabyteSuffix;
        }

        if (bytes >= 1048576L)
        {
            return (bytes / 1048576d).ToString(UiStrings.DecimalFormat) + UiStrings.MegabyteSuffix;
        }

        if (bytes >= 1024L)
        {
            return (bytes / 1024d).ToString(UiStrings.DecimalFormat) + UiStrings.KilobyteSuffix;
        }

        // Values under 1024, negatives included, are printed as whole bytes.
        return bytes.ToString() + UiStrings.ByteSuffix;
    }

    /// <summary>
    /// Adapts the object-typed delegate the command takes; the can-execute predicate only admits
    /// rows.
    /// </summary>
    private Task ToggleTransferAsync(object parameter)
    {
        return ToggleTransferAsync((LanUploadItemViewModel)parameter);
    }

    /// <summary>
    /// Opens the receiver on the preferred address, else on the LAN address found, writing into the
    /// output folder. With no LAN address nothing is opened and the session code stays empty.
    /// </summary>
    internal void Start()
    {
        // A preferred address wins; otherwise the session's own LAN lookup is tried.
        IPAddress address = preferredAddress ?? LanBackupSession.FindLanAddress();
        if (address == null)
        {
            return;
        }

        hasStarted = true;
        session = new LanBackupSession(address, outputDirectory);
        // Sets the busy flag that CanFinalize requires.
        SetBusy(true);
        // Each of these values derives from session or hasStarted, both of which just changed.
        OnPropertyChanged(nameof(HasSession));
        OnPropertyChanged(nameof(SessionId));
        OnPropertyChanged(nameof(SessionPathText));
        OnPropertyChanged(nameof(IsIdle));
    }

    /// <summary>
    /// Points later uploads at the chosen folder; the free-space text is probed again for it. An
    /// open receiver writes into the folder it was opened on, so it is reopened on the new one.
    /// </summary>
    internal Task ChangeOutputDirectoryAsync(string directory)
    {
        outputDirectory = directory;
        OnPropertyChanged(nameof(OutputDirectory));
        OnPropertyChanged(nameof(FreeSpaceText));
        if (session != null)
        {
            session.Dispose();
            session = null;
            // The old rows belonged to the disposed session, and RefreshTransfers matches rows by
            // index, so they are cleared before the new session reports its own uploads.
            transfers.Clear();
            // If no address is found now, session stays null and the screen shows no session.
            Start();
        }

        // All work here is synchronous, so the returned task is already complete.
        return Task.CompletedTask;
    }
}

/// <summary>
/// Row model for one file being uploaded into a local-network backup session.
/// </summary>
internal sealed class LanUploadItemViewModel : ViewModelBase
{
    private LanUploadSnapshot snapshot;

    public LanUploadItemViewModel(LanUploadSnapshot snapshot)
    {
        this.snapshot = snapshot;
    }

    internal string UploadId => snapshot.UploadId;

    public string FileName => snapshot.FileName;

    public string TotalSizeText => LanBackupViewModel.FormatBytes(snapshot.TotalBytes);

    public double Progress => snapshot.ProgressPercent;

    public bool IsUploading => snapshot.State == LanUploadState.Uploading;

    /// <summary>
    /// Queued and Uploading count as active; Paused, Completed, Failed and Cancelled do not. For
    /// those rows the command is disabled and SpeedText is empty.
    /// </summary>
    public bool IsActive => snapshot.State is LanUploadState.Queued or LanUploadState.Uploading;

    public bool IsCompleted => snapshot.State == LanUploadState.Completed;

    public string ActionText => IsUploading
        ? UiStrings.TransferActionUploading
        : UiStrings.TransferActionDefault;

    /// <summary>
    /// Queued and any state not listed share the default text; a completed row shows its total size
    /// before the suffix.
    /// </summary>
    public string StateText => snapshot.State switch
    {
        LanUploadState.Uploading => UiStrings.TransferStateUploading,
        LanUploadState.Paused => UiStrings.TransferStatePaused,
        LanUploadState.Completed => TotalSizeText + UiStrings.TransferCompletedSuffix,
        LanUploadState.Failed => UiStrings.TransferStateFailed,
        LanUploadState.Cancelled => UiStrings.TransferStateCancelled,
        _ => UiStrings.TransferStateQueued,
    };

    public string SpeedText
    {
        get
        {
            if (!IsActive)
            {
                return string.Empty;
            }

            // Speed is bytes per second divided by 1048576. Example: 3145728 bytes per second
            // gives 3, formatted with SpeedFormat, before the speed suffix.
            return Progress.ToString(UiStrings.ProgressFormat)
                + UiStrings.ProgressSpeedSeparator
                + (snapshot.BytesPerSecond / 1048576d).ToString(UiStrings.SpeedFormat)
                + UiStrings.SpeedSuffix;
        }
    }

    internal void Update(LanUploadSnapshot value)
    {
        // A snapshot that compares equal to the held one raises nothing.
        if (snapshot == value)
        {
            return;
        }

        // Taken before the assignment, because afterwards both sides would be the same snapshot.
        bool stateChanged = snapshot.State != value.State;
        snapshot = value;
        // Progress and speed are raised on every change; the state-derived texts are raised only
        // when the state moved.
        OnPropertyChanged(nameof(Progress));
        OnPropertyChanged(nameof(SpeedText));
        if (stateChanged)
        {
            OnPropertyChanged(nameof(IsUploading));
            OnPropertyChanged(nameof(IsActive));
            OnPropertyChanged(nameof(ActionText));
            OnPropertyChanged(nameof(StateText));
            // Asks WPF to re-query command availability, because StartCommand's can-execute result
            // depends on IsActive.
            CommandManager.InvalidateRequerySuggested();
        }
    }
}

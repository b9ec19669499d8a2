namespace WeChatDecrypt.Desktop.Services;

/// <summary>Logical activation identity stored by the client.</summary>
public enum LogicalAccountOrigin
{
    /// <summary>Existing authenticated logical account context.</summary>
    Auto,
    /// <summary>Existing authenticated logical account context.</summary>
    UserConfirmed,
    /// <summary>Newly created authenticated logical account context.</summary>
    UserCreated
}

/// <summary>Secure main-window destination after startup gating.</summary>
public enum ShellPage
{
    /// <summary>
    /// No explicit values, so pages number from zero in declaration order, and inserting one shifts
    /// the integer of every page after it.
    /// </summary>
    ModuleSelect,
    WeChatWorkspace,
    GeneralDataWorkspace,
    QzonePhotoWorkspace,
    DouyinWorkspace,
    DiskPhotoWorkspace,
    SystemToolboxWorkspace,
    FileRepairWorkspace,
    Activation
}

/// <summary>Authenticated enhanced-module identifiers.</summary>
public enum ProductModule
{
    /// <summary>
    /// The order differs from ShellPage and Qq has no page there, so QzonePhoto is 5 here but 3 in
    /// ShellPage. Never cast between the two by value.
    /// </summary>
    WeChat,
    GeneralData,
    Qq,
    Douyin,
    DiskPhoto,
    QzonePhoto,
    SystemToolbox,
    FileRepair
}

/// <summary>Explicit status for every main-module card.</summary>
public enum ModuleCardAvailability
{
    Available,
    Experimental,
    ComingSoon
}

/// <summary>Where a valid activation settles the app startup route.</summary>
public enum StartupRoute
{
    /// <summary>
    /// DirectToModuleSelect is 0, so an unset StartupRoute reads as direct entry.
    /// </summary>
    DirectToModuleSelect,
    ShowActivation
}

/// <summary>Top-level outcome of the startup required for the first screen.</summary>
public enum StartupResult
{
    /// <summary>Activation/product authority succeeded.</summary>
    Activated,
    /// <summary>Explicit no-network demo opening.</summary>
    Demo,
    /// <summary>User exited activation without binding product execution.</summary>
    Cancelled,
    /// <summary>The stored licence was already active, so no activation ran.</summary>
    AlreadyActive
}

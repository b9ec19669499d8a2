namespace WeChatDecrypt.Recovery.Core.Stability;

/// <summary>Stable reason codes of a guided acquisition run.</summary>
public static class StabilityReasonCodes
{
    public const string Ok = "ok";
    public const string AcquisitionFailed = "acquisition_failed";
    public const string UsbDeviceOperationInProgress = "usb_device_operation_in_progress";
    public const string DirectoryTaskAlreadyRunning = "directory_task_already_running";
    public const string RemoteTimeout = "remote_timeout";
    public const string ScrcpyMirrorFailed = "scrcpy_mirror_failed";
    public const string ProtectedDirectoryDetected = "protected_directory_detected";
}

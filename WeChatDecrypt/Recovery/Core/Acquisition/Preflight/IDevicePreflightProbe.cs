namespace WeChatDecrypt.Recovery.Core.Acquisition.Preflight;

/// <summary>
/// What the preflight engine asks of the machine: whether a tool exists, what adb, hdc and
/// libimobiledevice report, and the output folder's state.
/// </summary>
public interface IDevicePreflightProbe
{
    ToolProbeResult ProbeTool(string toolName);

    Task<AdbDevicesProbeResult> ProbeAdbDevicesAsync(string adbPath, CancellationToken cancellationToken);

    Task<HdcTargetsProbeResult> ProbeHdcTargetsAsync(string hdcPath, CancellationToken cancellationToken);

    Task<IosEnvironmentProbeResult> ProbeIosEnvironmentAsync(string? ideviceInfoPath, CancellationToken cancellationToken);

    OutputDirectoryProbeResult ProbeOutputDirectory(string outputRoot);
}

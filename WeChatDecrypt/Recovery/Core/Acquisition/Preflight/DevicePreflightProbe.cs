/*
 * The real IDevicePreflightProbe: tools are found on the tools folder beside the program or on
 * PATH; adb, hdc and libimobiledevice are run with a short timeout and their output goes through
 * DevicePreflightParsers; the Apple service is asked through "sc query" on Windows; the output
 * folder is checked for its drive's free space and for system folders it must not write into.
 */
using System.Diagnostics;

namespace WeChatDecrypt.Recovery.Core.Acquisition.Preflight;

public sealed class DevicePreflightProbe : IDevicePreflightProbe
{
    private static readonly TimeSpan ToolTimeout = TimeSpan.FromSeconds(15);
    private readonly string toolsDirectory;

    public DevicePreflightProbe(string? toolsDirectory = null)
    {
        this.toolsDirectory = toolsDirectory ?? Path.Combine(AppContext.BaseDirectory, "tools");
    }

    public ToolProbeResult ProbeTool(string toolName)
    {
        var fileName = OperatingSystem.IsWindows() ? toolName + ".exe" : toolName;
        var candidates = new List<string> { Path.Combine(toolsDirectory, toolName, fileName), Path.Combine(toolsDirectory, fileName) };
        foreach (var directory in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            candidates.Add(Path.Combine(directory.Trim('"'), fileName));
        }

        var found = candidates.FirstOrDefault(File.Exists);
        return found is null
            ? new ToolProbeResult(false, null, fileName + " was not found in the tools folder or on PATH")
            : new ToolProbeResult(true, Path.GetFullPath(found));
    }

    public async Task<AdbDevicesProbeResult> ProbeAdbDevicesAsync(string adbPath, CancellationToken cancellationToken)
    {
        var run = await RunAsync(adbPath, ["devices"], cancellationToken).ConfigureAwait(false);
        return run.Error is null
            ? DevicePreflightParsers.ParseAdbDevicesOutput(run.Output)
            : new AdbDevicesProbeResult(false, 0, 0, 0, Array.Empty<string>(), run.Error);
    }

    public async Task<HdcTargetsProbeResult> ProbeHdcTargetsAsync(string hdcPath, CancellationToken cancellationToken)
    {
        var run = await RunAsync(hdcPath, ["list", "targets"], cancellationToken).ConfigureAwait(false);
        return run.Error is null
            ? DevicePreflightParsers.ParseHdcListTargetsOutput(run.Output)
            : new HdcTargetsProbeResult(false, 0, Array.Empty<string>(), run.Error);
    }

    public async Task<IosEnvironmentProbeResult> ProbeIosEnvironmentAsync(string? ideviceInfoPath, CancellationToken cancellationToken)
    {
        var serviceKnown = false;
        var serviceRunning = false;
        if (OperatingSystem.IsWindows())
        {
            var service = await RunAsync("sc", ["query", "Apple Mobile Device Service"], cancellationToken).ConfigureAwait(false);
            serviceKnown = service.Error is null;
            serviceRunning = serviceKnown && DevicePreflightParsers.ParseScQueryRunning(service.Output);
        }

        if (string.IsNullOrWhiteSpace(ideviceInfoPath))
        {
            return new IosEnvironmentProbeResult(serviceKnown, serviceRunning, 0, 0, Array.Empty<string>(), "ideviceinfo was not found");
        }

        var idList = Path.Combine(Path.GetDirectoryName(ideviceInfoPath)!, OperatingSystem.IsWindows() ? "idevice_id.exe" : "idevice_id");
        var listed = await RunAsync(idList, ["-l"], cancellationToken).ConfigureAwait(false);
        if (listed.Error is not null)
        {
            return new IosEnvironmentProbeResult(serviceKnown, serviceRunning, 0, 0, Array.Empty<string>(), listed.Error);
        }

        var summaries = new List<string>();
        var trusted = 0;
        var udids = listed.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var udid in udids)
        {
            // ideviceinfo answers only for a device that trusts this computer.
            var name = await RunAsync(ideviceInfoPath, ["-u", udid, "-k", "DeviceName"], cancellationToken).ConfigureAwait(false);
            if (name.Error is null)
            {
                trusted++;
            }

            summaries.Add(udid + (name.Error is null ? " " + name.Output.Trim() : " (not trusted)"));
        }

        return new IosEnvironmentProbeResult(serviceKnown, serviceRunning, udids.Length, trusted, summaries.AsReadOnly());
    }

    public OutputDirectoryProbeResult ProbeOutputDirectory(string outputRoot)
    {
        if (string.IsNullOrWhiteSpace(outputRoot))
        {
            return new OutputDirectoryProbeResult(false, false, null, null, "No output folder was chosen.");
        }

        string full;
        try
        {
            full = Path.GetFullPath(outputRoot);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return new OutputDirectoryProbeResult(false, false, null, null, ex.Message);
        }

        var isProtected = new[]
            {
                Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.System,
            }
            .Select(Environment.GetFolderPath)
            .Where(static folder => folder.Length > 0)
            .Any(folder => full.StartsWith(Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.TrimEndingDirectorySeparator(full), Path.TrimEndingDirectorySeparator(folder), StringComparison.OrdinalIgnoreCase));
        var root = Path.GetPathRoot(full);
        long? free = null;
        try
        {
            free = root is null ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
        }

        return new OutputDirectoryProbeResult(true, isProtected, root, free, isProtected ? "The output folder is a system folder." : null);
    }

    private static async Task<(string Output, string? Error)> RunAsync(string fileName, string[] arguments, CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo(fileName)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(ToolTimeout);
        Process process;
        try
        {
            process = Process.Start(start) ?? throw new InvalidOperationException(fileName + " did not start.");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return (string.Empty, ex.Message);
        }

        using (process)
        {
            try
            {
                var output = process.StandardOutput.ReadToEndAsync(timeout.Token);
                var error = process.StandardError.ReadToEndAsync(timeout.Token);
                await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
                return process.ExitCode == 0
                    ? (await output.ConfigureAwait(false), null)
                    : (await output.ConfigureAwait(false), Path.GetFileName(fileName) + " exited with code " + process.ExitCode + ": " + (await error.ConfigureAwait(false)).Trim());
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                return (string.Empty, Path.GetFileName(fileName) + " did not answer in time.");
            }
        }
    }
}

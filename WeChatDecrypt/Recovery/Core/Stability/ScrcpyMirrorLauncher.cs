/*
 * Turns mirror options into a checked scrcpy argument list, finds an executable from an absolute
 * configured path or from a bundled tool directory, and starts it through an IScrcpyProcessRunner.
 * Start does not throw for rejected options, a missing executable or a failed start; it reports
 * each as a reason code in ScrcpyMirrorStartResult. A successful start wraps the runner's
 * IDisposable in a ScrcpyMirrorSession. With the default runner, disposing that session asks the
 * process to exit and kills it if it has not exited after a short wait.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using Carving;

namespace WeChatDecrypt.Recovery.Core.Stability;

/// <summary>result of attempt to scrcpy launcher start</summary>
/// <param name="ReasonCode">reason code for messages and debugging</param>
/// <param name="Session">success value for IDisposable running process; null otherwise</param>
public sealed record ScrcpyMirrorStartResult(string ReasonCode, ScrcpyMirrorSession? Session)
{
    public bool IsStarted => Session is not null;
}

/// <summary>for a scrcpy process</summary>
public sealed class ScrcpyMirrorSession : IDisposable
{
    /// <summary>
    /// Cleared on the first Dispose so the underlying process is released at most once.
    /// </summary>
    private IDisposable? process;

    internal ScrcpyMirrorSession(IDisposable process) => this.process = process;

    /// <summary>
    /// Interlocked.Exchange hands the process to exactly one caller even if Dispose runs on several
    /// threads at once; later calls see null and do nothing.
    /// </summary>
    public void Dispose()
        => Interlocked.Exchange(ref process, null)?.Dispose();
}

/// <summary>scrcpy display mirror launcher service contract</summary>
public sealed class ScrcpyMirrorLauncher
{
    private readonly string? toolDirectory;
    /// <summary>
    /// Starts the process; the constructor uses DefaultProcessRunner when no runner is given.
    /// </summary>
    private readonly IScrcpyProcessRunner processRunner;

    public ScrcpyMirrorLauncher(
        string? toolDirectory = null,
        IScrcpyProcessRunner? processRunner = null)
    {
        // May be null or relative; ResolveExecutable resolves a relative value against
        // AppContext.BaseDirectory and treats null or whitespace as no bundled tool.
        this.toolDirectory = toolDirectory;
        this.processRunner = processRunner ?? new DefaultProcessRunner();
    }

    /// <summary>option to build scrcpy process argument sequences</summary>
    public static IReadOnlyList<string> BuildArguments(ScrcpyMirrorOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (!IsScrcpyDeviceSerial(options.DeviceSerial)) {
            throw new ArgumentRejectedException(
                "scrcpy-device-serial-invalid",
                $"{nameof(options.DeviceSerial)} is empty or unavailable in characters."
            );
        }

        // The serial always comes first and the optional flags follow in a fixed order. Example:
        // serial abc123, MaxSize 1024, ReadOnly true and no title give -s abc123 --max-size 1024
        // --no-control.
        List<string> arguments = new(9) { "-s", options.DeviceSerial };
        string? windowTitle = options.WindowTitle;
        if (windowTitle is not null) {
            // Any control character, such as a newline or tab, rejects the whole title.
            foreach (char character in windowTitle) {
                if (char.IsControl(character)) {
                    throw new ArgumentRejectedException(
                        "scrcpy-window-title-invalid",
                        $"{nameof(options.WindowTitle)} is empty or unavailable in characters."
                    );
                }
            }

            arguments.Add("--window-title");
            arguments.Add(windowTitle);
        }

        if (options.MaxSize is { } maxSize) {
            if (maxSize <= 0) {
                throw new ArgumentRejectedException(
                    "scrcpy-max-size-invalid",
                    $"{nameof(options.MaxSize)} is empty or unavailable in characters."
                );
            }

            arguments.Add("--max-size");
            // Invariant culture keeps the number free of locale-specific digits or group
            // separators.
            arguments.Add(maxSize.ToString(CultureInfo.InvariantCulture));
        }

        if (options.NoAudio) {
            arguments.Add("--no-audio");
        }

        if (options.ReadOnly) {
            arguments.Add("--no-control");
        }

        return arguments.AsReadOnly();
    }

    public ScrcpyMirrorStartResult Start(ScrcpyMirrorOptions options)
    {
        IReadOnlyList<string> arguments;
        try {
            arguments = BuildArguments(options);
        } catch (ArgumentRejectedException ex) {
            // A rejected option becomes a result with the exception's reason code and no session.
            return new(ex.GetReasonCode(), null);
        }

        // An explicit ExecutablePath replaces the bundled directory entirely; if it is unusable,
        // the bundled tool is not tried.
        string? executablePath = ResolveExecutable(options.ExecutablePath);
        if (executablePath is null) {
            return new("scrcpy-tool-unavailable", null);
        }

        try {
            // Only Win32, IO and access errors become scrcpy-start-failed; any other exception
            // from the runner reaches the caller.
            IDisposable process = this.processRunner.Start(executablePath, arguments);
            return new("scrcpy-started", new(process));
        } catch (Exception exception) when (exception is Win32Exception or IOException or UnauthorizedAccessException) {
            return new("scrcpy-start-failed", null);
        }
    }

    private string? ResolveExecutable(string? configuredPath)
    {
        try {
            if (configuredPath is not null) {
                // Relative configured paths are refused rather than resolved against the current
                // directory.
                if (!Path.IsPathFullyQualified(configuredPath)) {
                    return null;
                }

                // Normalising and then resolving links gives the real target, so the extension and
                // existence checks apply to the file that would actually run.
                string configuredCandidate = PathNormalizer.ResolvePhysicalPath(
                    PathNormalizer.NormalizePath(configuredPath));
                return IsOfferedExecutable(configuredCandidate) ? configuredCandidate : null;
            }

            if (string.IsNullOrWhiteSpace(this.toolDirectory)) {
                return null;
            }

            string trustedRoot = PathNormalizer.ResolvePhysicalPath(
                PathNormalizer.NormalizePath(Path.GetFullPath(this.toolDirectory, AppContext.BaseDirectory)));
            string fileName = OperatingSystem.IsWindows() ? "scrcpy.exe" : "scrcpy";
            // Links are resolved before the containment test, so a bundled entry that links
            // outside the tool directory fails IsWithinDirectory and yields null.
            string bundledCandidate = PathNormalizer.ResolvePhysicalPath(Path.Combine(trustedRoot, fileName));
            return PathNormalizer.IsWithinDirectory(bundledCandidate, trustedRoot, PathNormalizer.PathComparison) && IsOfferedExecutable(bundledCandidate)
                ? bundledCandidate
                : null;
        } catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException) {
            // Invalid paths, link loops and file-system errors from PathNormalizer all mean no
            // usable executable rather than an exception.
            return null;
        }
    }

    /// <summary>
    /// On Windows the file must end in .exe, compared case-insensitively; elsewhere any existing
    /// file passes.
    /// </summary>
    private static bool IsOfferedExecutable(string candidate)
        => (!OperatingSystem.IsWindows() ||
            string.Equals(Path.GetExtension(candidate), ".exe", StringComparison.OrdinalIgnoreCase)) &&
            File.Exists(candidate);

    private static bool IsScrcpyDeviceSerial(string? value)
    {
        if (string.IsNullOrEmpty(value)) {
            return false;
        }

        foreach (char character in value) {
            if (!(char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or ':' or '_')) {
                return false;
            }
        }

        return true;
    }

    private sealed class ArgumentRejectedException : ArgumentException
    {
        private readonly string reasonCode;

        public ArgumentRejectedException(string reasonCode, string message)
            :base(message)
            => this.reasonCode = reasonCode;

        internal string GetReasonCode() => this.reasonCode;
    }

    private sealed class DefaultProcessRunner : IScrcpyProcessRunner
    {
        public IDisposable Start(string executablePath, IReadOnlyList<string> arguments)
        {
            // With UseShellExecute false the file is started directly, and ArgumentList passes
            // each argument as its own entry, so a title with spaces needs no quoting. The working
            // directory is the executable's folder.
            ProcessStartInfo startInfo = new(executablePath) {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(executablePath)
            };
            foreach (string argument in arguments) {
                startInfo.ArgumentList.Add(argument);
            }

            // A null from Process.Start becomes an IOException, which Start reports as
            // scrcpy-start-failed.
            return new ProcessTerminator(
                Process.Start(startInfo)
                ?? throw new IOException("scrcpy-start-failed.արtype-processcurrentotherInstanceNo haveon."));
        }
    }

    private sealed class ProcessTerminator : IDisposable
    {
        private const int SIGTERM = 2;
        /// <summary>
        /// Used for the wait after the exit request and again after Kill, so Dispose can block for
        /// about two seconds.
        /// </summary>
        private const int ExitWaitMilliseconds = 1000;

        private Process process;

        public ProcessTerminator(Process process) => this.process = process;

        public void Dispose()
        {
            // The using block disposes the Process on every path, including the early returns.
            using (this.process) {
                // An exception is swallowed only if the process has exited in the meantime;
                // otherwise it propagates.
                try {
                    if (this.process.HasExited) {
                        return;
                    }

                    // Windows asks the main window to close; elsewhere libc kill is called with
                    // the SIGTERM constant. A false or non-zero result skips the wait and goes
                    // straight to Kill.
                    bool requested = OperatingSystem.IsWindows()
                        ? this.process.CloseMainWindow()
                        : kill(this.process.Id, SIGTERM) == 0;
                    if (requested && this.process.WaitForExit(ExitWaitMilliseconds)) {
                        return;
                    }

                    this.process.Kill();
                    this.process.WaitForExit(ExitWaitMilliseconds);
                } catch (InvalidOperationException) when (this.process.HasExited) {
                } catch (Win32Exception) when (this.process.HasExited) {
                }
            }
        }

        [System.Runtime.InteropServices.DllImport("libc")]
        private static extern int kill(int pid, int sig);
    }
}

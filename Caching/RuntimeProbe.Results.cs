using System.Runtime.InteropServices;

namespace Caching;

/// <summary>
/// One probe invocation: where its result file goes and the work folder it may clean up.
/// </summary>
internal sealed class ProbeRequest
{
    private readonly string resultPath;
    private readonly string workDirectory;

    internal ProbeRequest(string resultPath, string workDirectory)
    {
        this.resultPath = resultPath;
        this.workDirectory = workDirectory;
    }

    internal string GetResultPath() => resultPath;

    internal string GetWorkDirectory() => workDirectory;
}

internal static partial class RuntimeProbe
{
    /// <summary>
    /// What the browser-runtime probe found: whether the runtime is usable, why not, its version
    /// and the architecture of the probing process.
    /// </summary>
    internal sealed class ProbeResult
    {
        private readonly bool configured;
        private readonly string reason;
        private readonly Architecture architecture;

        internal ProbeResult(bool configured, string reason, string? runtimeVersion, Architecture architecture)
        {
            this.configured = configured;
            this.reason = reason;
            RuntimeVersion = runtimeVersion;
            this.architecture = architecture;
        }

        internal string? RuntimeVersion { get; }

        internal bool IsConfigured() => configured;

        internal string GetReason() => reason;

        internal Architecture GetArchitecture() => architecture;
    }
}

/*
 * Bundles a finished command's exit code with its captured text output.
 */
namespace WeChatDecrypt.Recovery.Core.Acquisition.Harmony;

public sealed record HdcProcessOutput(int ExitCode, string StandardOutput, string StandardError)
{
    /// <summary>
    /// Only exit code zero counts; StandardError text never affects success.
    /// </summary>
    public bool Succeeded => ExitCode == 0;
}

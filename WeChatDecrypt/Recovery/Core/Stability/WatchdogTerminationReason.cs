/*
 * Why a TaskWatchdog ended its task, or None while it runs; and the process starter that the
 * scrcpy launcher goes through.
 */
namespace WeChatDecrypt.Recovery.Core.Stability;

public enum WatchdogTerminationReason
{
    None,
    ExternalCancellation,
    IdleTimeout,
    HardTimeout,
}

public interface IScrcpyProcessRunner
{
    IDisposable Start(string executablePath, IReadOnlyList<string> arguments);
}

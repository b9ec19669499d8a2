using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services.Interfaces;

public interface IResidualRecoveryService
{
    /// <summary>
    /// Progress arrives as plain strings; the event is null without subscribers.
    /// </summary>
    event Action<string>? ProgressReport;

    Task<ResidualRecoveryResult> RecoverAsync(CancellationToken cancellationToken = default);
}

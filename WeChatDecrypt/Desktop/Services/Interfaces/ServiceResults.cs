using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services.Interfaces;

/// <summary>
/// Progress of DecryptAllAsync: the database being decrypted and how many of the total are done.
/// </summary>
public sealed record DecryptProgress(string DatabaseName, int Completed, int Total);

/// <summary>
/// Outcome of a residual (deleted-record) recovery run.
/// </summary>
public sealed class ResidualRecoveryResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
}

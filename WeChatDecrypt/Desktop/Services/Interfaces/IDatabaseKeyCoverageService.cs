using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Recovery.Core.Models;

namespace WeChatDecrypt.Desktop.Services.Interfaces;

/// <summary>Explains whether discovered keys cover the account databases.</summary>
public interface IDatabaseKeyCoverageService
{
    /// <summary>Performs a read-only account coverage analysis.</summary>
    Task<DatabaseKeyCoverageResult> AnalyzeAsync(
        string databaseDirectory,
        IReadOnlyDictionary<string, DatabaseKeyInfo> keys,
        CancellationToken cancellationToken = default);
}

using System.IO;
using System.Security.Cryptography;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>One digest version segment found in the backup.</summary>
public sealed record LsmDigestVersion(string FilePath, string Sha256, long Length, bool IsDuplicateCandidate)
{
    public bool IsNewCandidate => !IsDuplicateCandidate;
}

/// <summary>The outcome of one digest scan of an iPhone WeChat folder.</summary>
public sealed class LsmDigestScanReport
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public IReadOnlyList<LsmDigestVersion> Versions { get; init; } = Array.Empty<LsmDigestVersion>();
    public int ParsedVersions => Versions.Count;
    public int DuplicateCount => Versions.Count(version => version.IsDuplicateCandidate);
    public int NewCandidateCount => Versions.Count(version => version.IsNewCandidate);
    public long EvidenceAdded { get; init; }
    public long EvidenceTotal { get; init; }
}

/// <summary>
/// Scans an iPhone WeChat folder for the residual LSM digest segments (*.lsm files) that its
/// key-value stores leave behind. Each segment is one version; a segment whose content equals an
/// earlier one is a duplicate candidate, the others are new candidates. The segments' records are
/// not decoded here, so no evidence rows are added; the report carries the store's evidence total.
/// </summary>
public sealed class LsmDigestRecoveryService
{
    private readonly string folderPath;
    private readonly OfflineDataStore store;

    public LsmDigestRecoveryService(string folderPath, OfflineDataStore store)
    {
        this.folderPath = folderPath;
        this.store = store;
    }

    /// <summary>Raised with the path of each segment as it is read.</summary>
    public event Action<string>? ProgressReport;

    public Task<LsmDigestScanReport> RunRecoveryAsync(bool force) => ScanAsync(CancellationToken.None);

    public async Task<LsmDigestScanReport> ScanAsync(CancellationToken cancellationToken)
    {
        if (!Directory.Exists(folderPath))
        {
            return new LsmDigestScanReport { Success = false, ErrorMessage = folderPath };
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var versions = new List<LsmDigestVersion>();
        var files = Directory.EnumerateFiles(folderPath, "*.lsm", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
            .Order(StringComparer.Ordinal);
        foreach (var path in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ProgressReport?.Invoke(path);
            await using var stream = File.OpenRead(path);
            var sha = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
            versions.Add(new LsmDigestVersion(path, sha, stream.Length, !seen.Add(sha)));
        }

        return new LsmDigestScanReport
        {
            Success = true,
            Versions = versions,
            EvidenceAdded = 0,
            EvidenceTotal = await store.GetRecoveredEvidenceTotalCountAsync(false, cancellationToken),
        };
    }
}

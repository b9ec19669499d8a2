/*
 * Result types for backup inspection and multi-domain extraction. Properties with internal setters
 * are filled within this assembly and read by callers. The list properties expose lists created up
 * front with no setter, so they are never null and are appended to in place. Per-domain counts go
 * to ExtractedDomains, per-path problems go to Failures, and overall totals sit alongside them.
 */
namespace WeChatDecrypt.Recovery.Core.IosBackup;

using System.Collections.Generic;

public sealed class IosDomainExtractFailure
{
    public required string Path { get; init; }

    public required string Reason { get; init; }
}

public sealed class IosBackupDomainExtractCount
{
    public required string Domain { get; init; }

    public int FileCount { get; init; }

    public long DirectoryCount { get; init; }

    public long TotalBytes { get; init; }
}

public sealed class IosBackupDomainInspectionResult
{
    private readonly List<IosBackupDomainSummary> domains = [];

    public bool Success { get; internal set; }

    public string? ErrorMessage { get; internal set; }

    public bool IsEncrypted { get; internal set; }

    public long TotalFileCount { get; internal set; }

    public long TotalDirectoryCount { get; internal set; }

    public List<IosBackupDomainSummary> Domains => domains;
}

public sealed class IosMultiDomainExtractResult
{
    /// <summary>
    /// Both paths start as empty strings rather than null, so readers get "" until they are
    /// assigned.
    /// </summary>
    private string extractedDirectory = string.Empty;
    private string manifestPath = string.Empty;
    private readonly List<IosBackupDomainExtractCount> extractedDomains = [];
    private readonly List<IosDomainExtractFailure> failures = [];

    public bool Success { get; internal set; }

    public string? ErrorMessage { get; internal set; }

    public string ExtractedDirectory
    {
        get => extractedDirectory;
        internal set => extractedDirectory = value;
    }

    public string ManifestPath
    {
        get => manifestPath;
        internal set => manifestPath = value;
    }

    public List<IosBackupDomainExtractCount> ExtractedDomains => extractedDomains;

    public long TotalFileCount { get; internal set; }

    public long TotalDirectoryCount { get; internal set; }

    public long TotalBytes { get; internal set; }

    /// <summary>
    /// Each failure pairs a path with a reason. Success is a separate flag, and no shown code ties
    /// it to whether this list is empty.
    /// </summary>
    public List<IosDomainExtractFailure> Failures => failures;
}

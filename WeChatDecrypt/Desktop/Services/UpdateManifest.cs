/*
 * Holds a published update's description and the outcome of checking for one; the factories set
 * Manifest only when an update is available and ErrorMessage only on failure.
 */
using System;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Every text field and PublishedAt may be null, so readers must check them before use.
/// </summary>
public sealed record UpdateManifest(
    string? Version,
    string? Url,
    string? Sha256,
    long Size,
    string? Notes,
    DateTimeOffset? PublishedAt,
    bool Mandatory);

public sealed record UpdateCheckResult(
    UpdateCheckStatus Status,
    UpdateManifest? Manifest,
    Version CurrentVersion,
    string? ErrorMessage)
{
    public static UpdateCheckResult Available(UpdateManifest manifest, Version current)
        => new(UpdateCheckStatus.UpdateAvailable, manifest, current, null);

    public static UpdateCheckResult None(Version current)
        => new(UpdateCheckStatus.UpToDate, null, current, null);

    public static UpdateCheckResult Failure(Version current, string message)
        => new(UpdateCheckStatus.Failed, null, current, message);
}

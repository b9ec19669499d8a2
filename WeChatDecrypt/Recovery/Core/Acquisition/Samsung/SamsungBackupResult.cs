/*
 * Carries the outcome of a backup: its state, the list of files it produced, and optional detail
 * text, which may be null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WeChatDecrypt.Recovery.Core.Acquisition.Samsung;

/// <summary>
/// Result of a Smart Switch backup request. State is one of
/// the SamsungBackupResultState enum values.
/// </summary>
public sealed record SamsungBackupResult(
    SamsungBackupResultState State,
    IReadOnlyList<SamsungBackupResultArtifact> Artifacts,
    string? Detail);

/// <summary>
/// SizeBytes is nullable, so a file can be listed without a known size.
/// </summary>
public sealed record SamsungBackupResultArtifact(string FileName, long? SizeBytes);

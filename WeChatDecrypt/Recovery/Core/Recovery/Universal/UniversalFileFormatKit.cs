/*
 * Immutable records carry scan results and settings, and the options use init-only properties with
 * defaults, so callers can override only the limits they need.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace WeChatDecrypt.Recovery.Core.Recovery.Universal;

/// <summary>
/// Issue defaults to null, so a caller can omit it when building a result.
/// </summary>
public sealed record UniversalFileInspectionResult(
    bool Success,
    UniversalFileFormat Format,
    DiskRecoveryFileCategory Category,
    string Extension,
    long? ExactLength,
    string? Issue = null);

public sealed record UniversalCarvedHit(
    long SourceOffset,
    long Length,
    UniversalFileFormat Format,
    DiskRecoveryFileCategory Category,
    string Extension,
    string Sha256);

public sealed record UniversalCarveOptions
{
    public int AlignmentBytes { get; init; } = 512;

    /// <summary>
    /// The L suffix makes the whole multiplication long arithmetic, giving 268,435,456 bytes.
    /// </summary>
    public long MaxFileBytes { get; init; } = 256L * 1024 * 1024;

    public int MaxHits { get; init; } = 100000;
}

/// <summary>
/// As a readonly struct, each progress report is passed by value.
/// </summary>
public readonly record struct UniversalCarveProgress(long ScannedBytes, long TotalBytes, int FoundCount);

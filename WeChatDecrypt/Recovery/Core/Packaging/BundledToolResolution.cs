/*
 * Carries a lookup's status, found path, source and message.
 */
namespace WeChatDecrypt.Recovery.Core.Packaging;

public sealed record BundledToolResolution(
    BundledToolStatus Status,
    string? FullPath = null,
    BundledToolSource? Source = null,
    string? Detail = null);

/*
 * Immutable record of extraction counts, the byte total, skipped entries and the names of
 * extracted modules.
 */
namespace WeChatDecrypt.Recovery.Core.HuaweiBackup;

public sealed record HarmonyNextExtractionResult(
    int ExtractedModules,
    int ExtractedFiles,
    long ExtractedBytes,
    int SkippedEntries,
    IReadOnlyList<string> ExtractedModuleNames);

/*
 * Immutable record of extraction settings; the defaults cap a run at 16 GiB in total, 500,000
 * files and 512 MiB per part.
 */
namespace WeChatDecrypt.Recovery.Core.HuaweiBackup;

public sealed record HarmonyNextExtractionOptions(
    IReadOnlyCollection<string>? ModuleNames = null,
    Func<string, bool>? RelativePathFilter = null,
    long MaxTotalBytes = 16L * 1024 * 1024 * 1024,
    int MaxFiles = 500_000,
    long MaxPartBytes = 512L * 1024 * 1024);

namespace WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

/// <summary>
/// Caller-controlled resource limits for Android backup parsing.
/// </summary>
public sealed record AndroidBackupBudget(
    long MaximumSourceBytes = 549_755_813_888,
    int MaximumHeaderBytes = 64 * 1024,
    int MaximumHeaderLineBytes = 16 * 1024,
    int MaximumDeclaredKdfRounds = 1_000_000,
    int MaximumCryptoBlobBytes = 4096,
    long MaximumDecodedArchiveBytes = 1_099_511_627_776,
    int MaximumExpansionRatio = 1024,
    long ExpansionRatioSlackBytes = 64L * 1024 * 1024,
    int MaximumArchiveEntries = 2_000_000,
    int MaximumTargetFiles = 2_000_000,
    int MaximumTargetDirectories = 2_000_000,
    long MaximumSingleFileBytes = 128L * 1024 * 1024 * 1024,
    long MaximumTargetBytes = 512L * 1024 * 1024 * 1024,
    int MaximumArchivePathBytes = 32 * 1024,
    int MaximumComponentBytes = 255,
    int MaximumPathDepth = 256,
    int MaximumPaxBytes = 32 * 1024,
    int MaximumAndroidManifestBytes = 64 * 1024,
    int MaximumPathIndexNodes = 2_000_000,
    long MaximumPathIndexAllocatedBytes = 1024L * 1024 * 1024,
    long MaximumManifestJournalBytes = 512L * 1024 * 1024,
    long MaximumArtifactManifestBytes = 512L * 1024 * 1024,
    long MaximumTotalWrittenBytes = 512L * 1024 * 1024 * 1024 + 1024L * 1024 * 1024,
    long MinimumFreeSpaceReserveBytes = 4L * 1024 * 1024 * 1024);

/// <summary>Work root, acquisition scope key and optional budget.</summary>
public sealed record AndroidBackupExtractOptions(
    string WorkRoot,
    string AcquisitionScopeKey,
    AndroidBackupBudget? Budget = null);

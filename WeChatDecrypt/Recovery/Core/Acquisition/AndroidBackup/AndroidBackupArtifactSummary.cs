/*
 * Immutable record that sums up an extracted artifact: schema version, profile, container kind,
 * source identity, integrity level and metrics.
 */
using WeChatDecrypt.Recovery.Core.DiskImages;

namespace WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

public sealed record class AndroidBackupArtifactSummary(
    int SchemaVersion,
    string ProfileId,
    AndroidBackupContainerKind ContainerKind,
    ImageSourceIdentity SourceIdentity,
    AndroidBackupIntegrityLevel IntegrityLevel,
    AndroidBackupMetrics Metrics);

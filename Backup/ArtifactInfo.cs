/*
 * What a finished Android backup extraction records for its commit: the acquisition scope and
 * source, the container's format, version and header length, the crypto profile, the checksum mode,
 * the integrity level reached and the diagnostics collected on the way.
 */
using AndroidBackupCrypto;
using WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;
using WeChatDecrypt.Recovery.Core.DiskImages;

namespace Backup;

internal sealed record ArtifactInfo(
    string AcquisitionScopeKey,
    ImageSourceIdentity Source,
    AndroidBackupContainerKind Format,
    int Version,
    long HeaderLength,
    int CryptoVersion,
    CompressionKind Compression,
    CryptoProfile Encryption,
    ChecksumKind Checksum,
    AndroidBackupIntegrityLevel IntegrityLevel,
    IReadOnlyList<AndroidBackupDiagnostic> Diagnostics);

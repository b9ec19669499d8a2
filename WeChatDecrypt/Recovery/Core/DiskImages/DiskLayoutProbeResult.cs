/*
 * Bundles one probe's status, detected NTFS volumes and issues into an immutable positional
 * record.
 */
using System.Collections.Generic;

namespace WeChatDecrypt.Recovery.Core.DiskImages;

public sealed record DiskLayoutProbeResult(
    DiskLayoutProbeStatus Status,
    IReadOnlyList<NtfsVolumeDescriptor> Volumes,
    IReadOnlyList<DiskLayoutIssue> Issues);

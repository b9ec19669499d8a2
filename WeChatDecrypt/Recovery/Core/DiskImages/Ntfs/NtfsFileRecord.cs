/*
 * Describes one parsed file record. Flags is not a constructor parameter, so it stays zero unless
 * an initializer sets it.
 */
using System.Collections.Generic;

namespace WeChatDecrypt.Recovery.Core.DiskImages.Ntfs;

public sealed record NtfsFileRecord(
    ushort SequenceNumber,
    uint? RecordNumber,
    bool IsInUse,
    bool IsDirectory,
    ulong BaseFileReference,
    IReadOnlyList<NtfsAttributeMetadata> Attributes)
{
    public ushort Flags { get; init; }
}

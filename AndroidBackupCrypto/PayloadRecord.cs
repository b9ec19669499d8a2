/*
 * One tar entry as TarEntryReader reports it: where its header starts, its raw path bytes,
 * whether it is a directory or a file, where its path came from, and its payload length.
 */
namespace AndroidBackupCrypto;

internal enum PayloadKind
{
    Directory,
    File,
}

/// <summary>Where an entry's path came from.</summary>
internal enum DecodeState
{
    Ustar,
    Pax,
    ArchiveReportedPathString,
    OwnerScopedEscapedWholeEntryTextFromUtf8RealpathPlusEvidenceSuffix,
}

internal sealed record PayloadRecord(
    long Offset,
    ReadOnlyMemory<byte> Data,
    PayloadKind Kind,
    DecodeState State,
    long Length);

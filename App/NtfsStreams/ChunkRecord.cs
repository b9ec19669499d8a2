namespace App.NtfsStreams;

/// <summary>
/// A chunk of data with its index, position and optional descriptive values.
/// </summary>
internal sealed record ChunkRecord(
    ReadOnlyMemory<byte> Data,
    int Index,
    long Position,
    ulong? Limit = null,
    ushort? Flags = null,
    ushort? Mode = null,
    long? Stamp = null,
    ulong? Checksum = null);

/*
 * CRC-32 (IEEE 802.3, reflected polynomial 0xEDB88320), as ZIP, PNG and GPT use it. A running
 * value starts at GetInitialCrc, takes any number of Update calls and ends with Finish.
 */
namespace App.NtfsStreams;

internal static class Crc32
{
    private static readonly uint[] Table = BuildTable();

    internal static uint GetInitialCrc() => 0xFFFFFFFFu;

    internal static uint Update(uint crc, ReadOnlySpan<byte> data, CancellationToken cancellationToken)
    {
        for (var offset = 0; offset < data.Length; offset++)
        {
            if ((offset & 0xFFFFF) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            crc = Table[(crc ^ data[offset]) & 0xFF] ^ (crc >> 8);
        }

        return crc;
    }

    internal static uint Finish(uint crc) => ~crc;

    internal static uint Compute(ReadOnlySpan<byte> data, CancellationToken cancellationToken = default)
        => Finish(Update(GetInitialCrc(), data, cancellationToken));

    private static uint[] BuildTable()
    {
        var table = new uint[256];
        for (uint index = 0; index < 256; index++)
        {
            var value = index;
            for (var bit = 0; bit < 8; bit++)
            {
                value = (value & 1) != 0 ? 0xEDB88320u ^ (value >> 1) : value >> 1;
            }

            table[index] = value;
        }

        return table;
    }
}

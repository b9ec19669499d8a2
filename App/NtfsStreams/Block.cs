/*
 * Wraps one loaded block with its starting bit position, so IsBitSet tests positions relative to
 * it and rejects any outside it.
 */
namespace App.NtfsStreams;

internal readonly record struct Block(long Offset, ReadOnlyMemory<byte> Data)
{
    internal long EndOffset => checked(Offset + Data.Length * 8L);

    internal bool IsBitSet(long position)
    {
        var relative = position - Offset;
        if (relative < 0L || relative >= checked(Data.Length * 8L))
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.BgD());
        }

        var span = Data.Span;
        var byteIndex = checked((int)(relative / 8L));
        var bitIndex = checked((int)(relative & 7L));
        // Bits run least significant first: relative bit 13 is byte 1, mask 1 << 5.
        return (span[byteIndex] & (1 << bitIndex)) != 0;
    }
}

/*
 * The checksums ext4 stores in its metadata: CRC32C without final inversion (the superblock, and,
 * seeded from the volume's checksum seed, bitmaps, inodes, directory blocks, htree nodes and group
 * descriptors), and the legacy CRC16 of group descriptors.
 */
using System.Buffers.Binary;
using System.Numerics;

namespace WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

public static class Crc32C
{
    public static uint GetInitialCrc() => uint.MaxValue;

    /// <summary>Continues a raw CRC32C (Castagnoli) over the bytes; no inversion is applied.</summary>
    public static uint Update(uint crc, ReadOnlySpan<byte> data)
    {
        foreach (byte value in data)
        {
            crc = BitOperations.Crc32C(crc, value);
        }

        return crc;
    }
}

public static class Ext4Checksum
{
    /// <summary>Offset of bg_checksum in a group descriptor.</summary>
    private const int GroupDescriptorChecksumOffset = 0x1E;

    /// <summary>Offsets of i_checksum_lo and i_checksum_hi in an inode.</summary>
    private const int InodeChecksumLowOffset = 0x7C;
    private const int InodeChecksumHighOffset = 0x82;
    private const int InodeGenerationOffset = 0x64;

    public static uint ChainCrc32c(uint seed, ReadOnlySpan<byte> data) => Crc32C.Update(seed, data);

    /// <summary>The seed is chained with the inode number and generation before the data.</summary>
    public static uint ChainCrc32cFromSeeds(uint seed, uint inodeNumber, uint generation, ReadOnlySpan<byte> data) =>
        Crc32C.Update(InodeSeed(seed, inodeNumber, generation), data);

    /// <summary>As ChainCrc32cFromSeeds, with one more field after the data.</summary>
    public static uint ChainCrc32cWithField(uint seed, uint inodeNumber, uint generation, ReadOnlySpan<byte> data, ReadOnlySpan<byte> field) =>
        Crc32C.Update(ChainCrc32cFromSeeds(seed, inodeNumber, generation, data), field);

    /// <summary>The metadata_csum group descriptor checksum: CRC32C over the group number and the
    /// descriptor with its checksum field read as zero, low 16 bits.</summary>
    public static ushort ComputeGroupDescriptorChecksum(uint seed, uint groupNumber, ReadOnlySpan<byte> descriptor)
    {
        Span<byte> number = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(number, groupNumber);
        uint crc = Crc32C.Update(seed, number);
        crc = Crc32C.Update(crc, descriptor[..GroupDescriptorChecksumOffset]);
        crc = Crc32C.Update(crc, stackalloc byte[2]);
        crc = Crc32C.Update(crc, descriptor[(GroupDescriptorChecksumOffset + 2)..]);
        return (ushort)crc;
    }

    /// <summary>The legacy gdt_csum group descriptor checksum: CRC16 over the volume UUID, the group
    /// number and the descriptor without its checksum field.</summary>
    public static ushort ComputeGroupDescriptorCrc16(Ext4VolumeDescriptor volume, uint groupNumber, ReadOnlySpan<byte> descriptor)
    {
        Span<byte> number = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(number, groupNumber);
        ushort crc = Crc16(ushort.MaxValue, volume.RawUuid.Span);
        crc = Crc16(crc, number);
        crc = Crc16(crc, descriptor[..GroupDescriptorChecksumOffset]);
        return Crc16(crc, descriptor[(GroupDescriptorChecksumOffset + 2)..]);
    }

    /// <summary>The inode checksum: CRC32C over the inode number, the generation and the inode with
    /// its checksum fields read as zero (the high half only when the extra area holds it).</summary>
    public static uint ComputeInodeChecksum(uint seed, uint inodeNumber, ReadOnlySpan<byte> inode, bool checksumExtended)
    {
        uint generation = BinaryPrimitives.ReadUInt32LittleEndian(inode.Slice(InodeGenerationOffset, 4));
        byte[] copy = inode.ToArray();
        copy[InodeChecksumLowOffset] = 0;
        copy[InodeChecksumLowOffset + 1] = 0;
        if (checksumExtended)
        {
            copy[InodeChecksumHighOffset] = 0;
            copy[InodeChecksumHighOffset + 1] = 0;
        }

        return Crc32C.Update(InodeSeed(seed, inodeNumber, generation), copy);
    }

    private static uint InodeSeed(uint seed, uint inodeNumber, uint generation)
    {
        Span<byte> value = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(value, inodeNumber);
        uint crc = Crc32C.Update(seed, value);
        BinaryPrimitives.WriteUInt32LittleEndian(value, generation);
        return Crc32C.Update(crc, value);
    }

    /// <summary>CRC-16 with the reflected polynomial 0xA001, as ext4's crc16().</summary>
    private static ushort Crc16(ushort crc, ReadOnlySpan<byte> data)
    {
        foreach (byte value in data)
        {
            crc ^= value;
            for (int bit = 0; bit < 8; bit++)
            {
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
        }

        return crc;
    }
}

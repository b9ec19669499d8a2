/*
 * The superblock fields that htree directory hashing depends on: the four hash seed words, the
 * default hash version, whether the directory index feature is on, and whether names hash as
 * signed or unsigned characters (superblock flags 0x1 and 0x2; neither or both leave it open).
 */
using System.Buffers.Binary;

namespace WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

public sealed class DirectoryHasher
{
    private const int CompatibleFeaturesOffset = 0x5C;
    private const uint CompatibleDirIndex = 0x20;
    private const int HashSeedOffset = 0xEC;
    private const int DefaultHashVersionOffset = 0xFC;
    private const int FlagsOffset = 0x160;
    private const uint SignedHashFlag = 0x1;
    private const uint UnsignedHashFlag = 0x2;

    private DirectoryHasher(uint seed0, uint seed1, uint seed2, uint seed3, byte defaultHashVersion, bool hasDirIndex, DirectoryHashSignedness algorithm)
    {
        Seed0 = seed0;
        Seed1 = seed1;
        Seed2 = seed2;
        Seed3 = seed3;
        DefaultHashVersion = defaultHashVersion;
        HasDirIndex = hasDirIndex;
        Algorithm = algorithm;
    }

    public uint Seed0 { get; }
    public uint Seed1 { get; }
    public uint Seed2 { get; }
    public uint Seed3 { get; }
    public byte DefaultHashVersion { get; }
    public bool HasDirIndex { get; }
    public DirectoryHashSignedness Algorithm { get; }

    /// <summary>Reads the fields from a superblock of at least 1024 bytes.</summary>
    public static DirectoryHasher FromSuperblock(ReadOnlySpan<byte> superblock)
    {
        uint flags = BinaryPrimitives.ReadUInt32LittleEndian(superblock.Slice(FlagsOffset, 4));
        bool signed = (flags & SignedHashFlag) != 0;
        bool unsigned = (flags & UnsignedHashFlag) != 0;
        DirectoryHashSignedness algorithm = signed == unsigned
            ? (signed ? DirectoryHashSignedness.Conflicting : DirectoryHashSignedness.Unresolved)
            : (signed ? DirectoryHashSignedness.Signed : DirectoryHashSignedness.Unsigned);
        return new DirectoryHasher(
            BinaryPrimitives.ReadUInt32LittleEndian(superblock.Slice(HashSeedOffset, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(superblock.Slice(HashSeedOffset + 4, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(superblock.Slice(HashSeedOffset + 8, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(superblock.Slice(HashSeedOffset + 12, 4)),
            superblock[DefaultHashVersionOffset],
            (BinaryPrimitives.ReadUInt32LittleEndian(superblock.Slice(CompatibleFeaturesOffset, 4)) & CompatibleDirIndex) != 0,
            algorithm);
    }
}

/*
 * Reads four little-endian 32-bit inode numbers from fixed superblock offsets. Matches then uses
 * them, together with the first regular inode number, to decide whether an inode is reserved or
 * special.
 */
using System.Buffers.Binary;
namespace Acquisition;
/// <summary>Special inode numbers read from a superblock, used to recognise reserved inodes.</summary>
internal sealed class Ext4InodeHeader
{
    private readonly uint firstWord;
    private readonly uint secondWord;
    private readonly uint thirdWord;
    private readonly uint fourthWord;

    private Ext4InodeHeader(uint firstWord, uint secondWord, uint thirdWord, uint fourthWord)
    {
        this.firstWord = firstWord;
        this.secondWord = secondWord;
        this.thirdWord = thirdWord;
        this.fourthWord = fourthWord;
    }

    internal uint FirstWord => firstWord;

    internal uint SecondWord => secondWord;

    internal uint ThirdWord => thirdWord;

    internal uint FourthWord => fourthWord;

    internal static Ext4InodeHeader Parse(
        ReadOnlySpan<byte> superblock,
        uint reserved0,
        uint reserved1,
        uint reserved2,
        uint reserved3)
    {
        // 644 bytes is the minimum that covers the last read, four bytes at offset 640.
        if (superblock.Length < 644)
        {
            throw new ArgumentException(Resources.Messages.BMa(), Resources.Messages.BlB());
        }

        uint first = ReadUInt32(superblock, 576);
        uint second = ReadUInt32(superblock, 580);
        uint third = ReadUInt32(superblock, 620);
        uint fourth = ReadUInt32(superblock, 640);
        return new Ext4InodeHeader(first, second, third, fourth);
    }

    /// <summary>Returns whether the inode is reserved (below the first regular inode, except the root) or is one of the special inodes.</summary>
    internal bool Matches(uint inodeNumber, uint firstInode)
    {
        // Inode 2 is exempt from the range rule. With firstInode 11, inode 5 returns true here,
        // while inode 2 falls through to the word comparisons.
        if (inodeNumber != 2u && inodeNumber < firstInode)
        {
            return true;
        }

        // Zero words are skipped, so an empty slot never matches inode 0.
        return (FirstWord != 0u && inodeNumber == FirstWord)
            || (SecondWord != 0u && inodeNumber == SecondWord)
            || (ThirdWord != 0u && inodeNumber == ThirdWord)
            || (FourthWord != 0u && inodeNumber == FourthWord);
    }

    private static uint ReadUInt32(ReadOnlySpan<byte> data, int offset) =>
        BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset, 4));
}

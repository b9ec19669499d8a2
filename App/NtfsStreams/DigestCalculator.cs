/*
 * Computes a directory hash of a file-name byte string as a pair of 32-bit words, in one of three
 * modes chosen by a byte: 0 a legacy unseeded hash, 1 half-MD4 and 2 TEA. ComputeDigest checks its
 * arguments. For modes 1 and 2 it loads four seed words from the DirectoryHasher into a state,
 * cuts the input into 32- or 16-byte chunks, packs each with FillBuffer and folds it into the
 * state. Two chosen state words form the result, the first passed through AdjustHash. The
 * signedness setting decides in every mode whether bytes above 0x7F count as negative.
 */
using System;
using System.Buffers.Binary;

using global::Acquisition;
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

namespace App.NtfsStreams;

/// <summary>
/// Immutable word pair returned by the calculator; the legacy mode always leaves the second word
/// zero.
/// </summary>
internal readonly struct DigestPair
{
    private readonly uint first;
    private readonly uint second;

    internal DigestPair(uint first, uint second)
    {
        this.first = first;
        this.second = second;
    }

    internal uint GetFirstWord() => first;
    internal uint GetSecondWord() => second;
}

internal static class DigestCalculator
{
    private const uint TeaDelta = 0x9E3779B9;
    private const uint RoundTwoConstant = 0x5A827999;
    private const uint RoundThreeConstant = 0x6ED9EBA1;

    internal static unsafe DigestPair ComputeDigest(ReadOnlySpan<byte> data, byte mode, DirectoryHasher metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata, Resources.Messages.BhE());
        if (mode > 2) throw new ArgumentOutOfRangeException(Resources.Messages.Bhe());

        if (metadata.Algorithm is not (DirectoryHashSignedness.Signed or DirectoryHashSignedness.Unsigned))
            throw new ArgumentException(
                Resources.Messages.BhF(),
                Resources.Messages.BhE());

        bool unsignedChars = metadata.Algorithm == DirectoryHashSignedness.Unsigned;

        switch (mode)
        {
            case 0:
                return LegacyHash(data, unsignedChars);
        }

        // Modes 1 and 2 start from the four seeds; the state lives on the stack and each transform
        // updates it in place.
        uint seed0 = metadata.Seed0;

        var seeds = stackalloc uint[] { seed0, metadata.Seed1, metadata.Seed2, metadata.Seed3 };
        var hash = new Span<uint>(seeds, 4);
        int offset = 0;
        uint major;
        uint minor;

        switch (mode)
        {
            case 1:
            {
                Span<uint> block = stackalloc uint[8];

                // Each pass hands FillBuffer everything from offset to the end, but only 32 bytes
                // are packed, so a 40-byte name takes two passes, the second seeing 8 bytes. Empty
                // input skips the loop and the result comes straight from the seeds.
                while (offset < data.Length)
                {
                    FillBuffer(data[offset..], block, unsignedChars);
                    HalfMd4Transform(hash, block);
                    offset = checked(offset + 32);
                }
                // Half-MD4 reports words 1 and 2 of the state; TEA below reports words 0 and 1.
                major = hash[1];
                minor = hash[2];
                break;
            }
            default:
            {
                Span<uint> block = stackalloc uint[4];

                while (offset < data.Length)
                {
                    // TeaTransform only updates words 0 and 1, so the third and fourth seeds never
                    // affect a TEA result.
                    FillBuffer(data[offset..], block, unsignedChars);
                    TeaTransform(hash, block);
                    offset = checked(offset + 16);
                }
                major = hash[0];
                minor = hash[1];
                break;
            }
        }

        return new DigestPair(AdjustHash(major), minor);
    }

    private static DigestPair LegacyHash(ReadOnlySpan<byte> data, bool unsignedChars)
    {
        uint current = 0x12a3fe2d;
        uint previous = 0x37abe8f9;

        foreach (var value in data)
        {
            // 0xC3 counts as 195 when unsigned but as -61 when signed, so the same name can hash
            // differently under each setting.
            int character = unsignedChars ? value : (sbyte)value;
            uint scaled = (uint)(character * 0x6D22F5);
            uint mixed = (current ^ scaled) + previous;

            if ((mixed & 0x80000000) != 0)
                mixed -= 0x7FFFFFFF;

            (current, previous) = (mixed, current);
        }

        // The final word is shifted left one bit before AdjustHash.
        return new DigestPair(AdjustHash(current << 1), 0u);
    }

    private static void FillBuffer(ReadOnlySpan<byte> data, Span<uint> buffer, bool unsignedChars)
    {
        // The padding word repeats the remaining length in every byte, e.g. 5 bytes left gives
        // 0x05050505.
        uint length = (uint)data.Length;
        uint padding = length | (length << 8);
        padding |= padding << 16;

        uint word = padding;
        int count = Math.Min(data.Length, buffer.Length * 4);
        int index = 0;

        for (int position = 0; position < count; position++)
        {
            int character = unsignedChars ? data[position] : (sbyte)data[position];
            // Bytes enter at the low end and move up, so a full word of a, b, c, d is a<<24 |
            // b<<16 | c<<8 | d when unsigned, with the starting padding shifted out entirely. In
            // signed mode a negative byte borrows from the bytes above it.
            word = (uint)character + (word << 8);

            if ((position & 3) == 3)
            {
                buffer[index++] = word;
                word = padding;
            }
        }

        // A trailing partial word keeps padding bytes above its data: for 5 bytes the second word
        // is 0x05050500 + e. After an exact multiple of four this stores plain padding, and the
        // rest of the block is padding too.
        if (index < buffer.Length)
            buffer[index++] = word;

        while (index < buffer.Length)
            buffer[index++] = padding;
    }

    private static void TeaTransform(Span<uint> hash, ReadOnlySpan<uint> block)
    {
        uint sum = 0u;
        uint left = hash[0];
        uint right = hash[1];
        uint key0 = block[0];
        uint key1 = block[1];
        uint key2 = block[2];
        uint key3 = block[3];

        for (int round = 0; round < 16; ++round)
        {
            sum += TeaDelta;
            // Addition binds tighter than XOR, so each half computes ((x << 4) + k) ^ (x + sum) ^
            // ((x >> 5) + k') with the block words as the key.
            left += ((right << 4) + key0 ^ right + sum ^ (right >> 5) + key1);
            right += ((left << 4) + key2 ^ left + sum ^ (left >> 5) + key3);
        }

        // Results are added back into the state rather than replacing it, so each chunk builds on
        // every earlier one.
        hash[0] += left;
        hash[1] += right;
    }

    private static uint RotateLeft(uint value, int shift) => (value << shift) | (value >> (32 - shift));

    /// <summary>
    /// Clears the low bit and moves 0xFFFFFFFE to 0xFFFFFFFC: 0xFFFFFFFF becomes 0xFFFFFFFC, and
    /// 0x12345679 becomes 0x12345678.
    /// </summary>
    private static uint AdjustHash(uint value) => (value &= 0xFFFFFFFE) == 0xFFFFFFFE ? 0xFFFFFFFC : value;

    private static void HalfMd4Transform(Span<uint> hash, ReadOnlySpan<uint> block)
    {
        uint h0 = hash[0];
        uint h1 = hash[1];
        uint h2 = hash[2];
        uint h3 = hash[3];

        // Three groups of eight steps use Choice, Majority and Parity with differing word orders
        // and rotations; groups two and three add a fixed constant to each block word.
        h0 = Round(DelegateCache.ChoiceStep ??= Choice, h0, h1, h2, h3, block[0], 3);
        h3 = Round(DelegateCache.ChoiceStep ??= Choice, h3, h0, h1, h2, block[1], 7);
        h2 = Round(DelegateCache.ChoiceStep ??= Choice, h2, h3, h0, h1, block[2], 11);
        h1 = Round(DelegateCache.ChoiceStep ??= Choice, h1, h2, h3, h0, block[3], 19);
        h0 = Round(DelegateCache.ChoiceStep ??= Choice, h0, h1, h2, h3, block[4], 3);
        h3 = Round(DelegateCache.ChoiceStep ??= Choice, h3, h0, h1, h2, block[5], 7);
        h2 = Round(DelegateCache.ChoiceStep ??= Choice, h2, h3, h0, h1, block[6], 11);
        h1 = Round(DelegateCache.ChoiceStep ??= Choice, h1, h2, h3, h0, block[7], 19);

        h0 = Round(DelegateCache.MajorityStep ??= Majority, h0, h1, h2, h3, block[1] + RoundTwoConstant, 3);
        h3 = Round(DelegateCache.MajorityStep ??= Majority, h3, h0, h1, h2, block[3] + RoundTwoConstant, 5);
        h2 = Round(DelegateCache.MajorityStep ??= Majority, h2, h3, h0, h1, block[5] + RoundTwoConstant, 9);
        h1 = Round(DelegateCache.MajorityStep ??= Majority, h1, h2, h3, h0, block[7] + RoundTwoConstant, 13);
        h0 = Round(DelegateCache.MajorityStep ??= Majority, h0, h1, h2, h3, block[0] + RoundTwoConstant, 3);
        h3 = Round(DelegateCache.MajorityStep ??= Majority, h3, h0, h1, h2, block[2] + RoundTwoConstant, 5);
        h2 = Round(DelegateCache.MajorityStep ??= Majority, h2, h3, h0, h1, block[4] + RoundTwoConstant, 9);
        h1 = Round(DelegateCache.MajorityStep ??= Majority, h1, h2, h3, h0, block[6] + RoundTwoConstant, 13);

        h0 = Round(DelegateCache.ParityStep ??= Parity, h0, h1, h2, h3, block[3] + RoundThreeConstant, 3);
        h3 = Round(DelegateCache.ParityStep ??= Parity, h3, h0, h1, h2, block[7] + RoundThreeConstant, 9);
        h2 = Round(DelegateCache.ParityStep ??= Parity, h2, h3, h0, h1, block[2] + RoundThreeConstant, 11);
        h1 = Round(DelegateCache.ParityStep ??= Parity, h1, h2, h3, h0, block[6] + RoundThreeConstant, 15);
        h0 = Round(DelegateCache.ParityStep ??= Parity, h0, h1, h2, h3, block[1] + RoundThreeConstant, 3);
        h3 = Round(DelegateCache.ParityStep ??= Parity, h3, h0, h1, h2, block[5] + RoundThreeConstant, 9);
        h2 = Round(DelegateCache.ParityStep ??= Parity, h2, h3, h0, h1, block[0] + RoundThreeConstant, 11);
        h1 = Round(DelegateCache.ParityStep ??= Parity, h1, h2, h3, h0, block[4] + RoundThreeConstant, 15);

        hash[0] += h0;
        hash[1] += h1;
        hash[2] += h2;
        hash[3] += h3;
    }

    private static uint Round(Func<uint, uint, uint, uint> step, uint target, uint x, uint y, uint z, uint input, int shift)
    {
        return RotateLeft(target + step(x, y, z) + input, shift);
    }

    /// <summary>
    /// Takes y's bit where x is 1 and z's bit where x is 0.
    /// </summary>
    private static uint Choice(uint x, uint y, uint z)
    {
        return z ^ (x & (y ^ z));
    }

    private static uint Majority(uint x, uint y, uint z)
    {
        // The two terms never share a set bit, so their sum equals their OR, which is the bitwise
        // majority of x, y and z.
        return ((x & y) + ((x ^ y) & z));
    }

    private static uint Parity(uint x, uint y, uint z)
    {
        return (x ^ y ^ z);
    }

    /// <summary>
    /// Each delegate is created on the first HalfMd4Transform call and reused afterwards.
    /// </summary>
    private static class DelegateCache
    {
        public static Func<uint, uint, uint, uint> ChoiceStep;
        public static Func<uint, uint, uint, uint> MajorityStep;
        public static Func<uint, uint, uint, uint> ParityStep;
    }
}

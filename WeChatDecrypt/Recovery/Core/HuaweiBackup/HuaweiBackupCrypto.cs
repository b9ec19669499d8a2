/*
 * Implements the primitives that backup decryption needs on top of a raw AES block encryptor:
 * PBKDF2-HMAC-SHA256, AES-CTR with a full 128-bit counter, and AES-GCM built from GCTR and GHASH.
 * Every keystream block is the ECB encryption of a counter block, so one code path serves AES-128
 * or AES-256 depending on the key length. The GCM methods share one sequence. H is E(K, 0^128), J0
 * is formed from the nonce, data is processed from inc32(J0), and the tag is GHASH masked with
 * E(K, J0).
 */
using System.Security.Cryptography;

namespace WeChatDecrypt.Recovery.Core.HuaweiBackup;

/// <summary>
/// PBKDF2, AES-CTR and AES-GCM primitives used by Huawei mobile backups.
/// </summary>
public static class HuaweiBackupCrypto
{
    /// <summary>PBKDF2 iteration count of the V3 scheme and of file key derivation.</summary>
    public const int Pbkdf2Iterations = 5000;

    /// <summary>PBKDF2 iteration count of the V4 backup key derivation.</summary>
    public const int Pbkdf2IterationsV4 = 10000;

    public const int DerivedKeyLength = 32;

    /// <summary>
    /// The result is deterministic: the password bytes are the HMAC key, so the same password,
    /// salt, iteration count and length always give the same output.
    /// </summary>
    public static byte[] Pbkdf2(byte[] password, byte[] salt, int iterations = Pbkdf2Iterations,
        int length = DerivedKeyLength)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, length);

    /// <summary>
    /// AES-CTR with the whole 16-byte big-endian counter incremented per block.
    /// </summary>
    public static byte[] AesCtrTransform(byte[] key, byte[] initialCounter, ReadOnlySpan<byte> data)
    {
        if (initialCounter.Length != 16)
            throw new ArgumentException("CTR initial counter must be 16 bytes.", nameof(initialCounter));

        var outData = new byte[data.Length];
        // The counter is cloned so the caller's array stays unchanged while this copy advances one
        // step per block.
        var counter = (byte[])initialCounter.Clone();
        var keystream = new byte[16];

        using var aes = CreateEcbAes(key);
        using var encryptor = aes.CreateEncryptor();
        var offset = 0;
        while (offset < data.Length)
        {
            encryptor.TransformBlock(counter, 0, 16, keystream, 0);
            // The last block may be short. For 20 bytes of data the loop uses 16 keystream bytes
            // and then 4, and drops the rest of the second keystream block, so the output is
            // always exactly as long as the input with no padding.
            var take = Math.Min(16, data.Length - offset);
            for (var i = 0; i < take; i++)
                outData[offset + i] = (byte)(data[offset + i] ^ keystream[i]);
            offset += take;
            // The carry runs across all 16 bytes, so ...00 FF FF FF FF becomes ...01 00 00 00 00,
            // unlike the 4-byte increment that GCM uses.
            IncrementCounter(counter, 16);
        }
        return outData;
    }

    /// <summary>
    /// AES-GCM decryption of the ciphertext starting at <c>inc32(J0)</c>,
    /// without verifying the tag.
    /// </summary>
    public static byte[] GcmDecryptNoVerify(byte[] key, byte[] nonce, ReadOnlySpan<byte> ciphertext)
    {
        var counter = (byte[])GctrStartCounter(AesEcbEncryptBlock(key, new byte[16]), nonce).Clone();
        IncrementCounter(counter, 4);
        return GctrTransform(key, counter, ciphertext);
    }

    /// <summary>
    /// AES-GCM encryption. The data counter starts at <c>inc32(J0)</c>; the tag
    /// is GHASH over AAD and ciphertext masked with <c>E(K, J0)</c>.
    /// </summary>
    public static (byte[] Ciphertext, byte[] Tag) GcmEncrypt(byte[] key, byte[] nonce,
        ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> aad)
    {
        var hashSubkey = AesEcbEncryptBlock(key, new byte[16]);
        var j0 = GctrStartCounter(hashSubkey, nonce);

        var dataCounter = (byte[])j0.Clone();
        IncrementCounter(dataCounter, 4);

        var ciphertext = GctrTransform(key, dataCounter, plaintext);
        var s = GcmGhash(hashSubkey, aad, ciphertext);
        var mask = AesEcbEncryptBlock(key, j0);
        var tag = new byte[16];
        for (var i = 0; i < tag.Length; i++)
            tag[i] = (byte)(s[i] ^ mask[i]);
        return (ciphertext, tag);
    }

    /// <summary>
    /// Recomputes the tag with empty AAD and compares it to the supplied tag in fixed time. A tag
    /// of any length other than 16 bytes is rejected before any work is done.
    /// </summary>
    public static bool GcmVerifyTag(byte[] key, byte[] nonce,
        ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag)
    {
        if (tag.Length != 16)
            return false;
        var hashSubkey = AesEcbEncryptBlock(key, new byte[16]);
        var j0 = GctrStartCounter(hashSubkey, nonce);
        var s = GcmGhash(hashSubkey, ReadOnlySpan<byte>.Empty, ciphertext);
        var mask = AesEcbEncryptBlock(key, j0);
        Span<byte> expected = stackalloc byte[16];
        for (var i = 0; i < 16; i++)
            expected[i] = (byte)(s[i] ^ mask[i]);
        return CryptographicOperations.FixedTimeEquals(expected, tag);
    }

    /// <summary>
    /// This is GCTR: only the last four counter bytes are incremented, so a carry out of them wraps
    /// to zero instead of changing the nonce bytes.
    /// </summary>
    private static byte[] GctrTransform(byte[] key, byte[] initialCounter, ReadOnlySpan<byte> data)
    {
        var outData = new byte[data.Length];
        var counter = (byte[])initialCounter.Clone();
        var keystream = new byte[16];
        using var aes = CreateEcbAes(key);
        using var encryptor = aes.CreateEncryptor();
        var pos = 0;
        while (pos < data.Length)
        {
            encryptor.TransformBlock(counter, 0, 16, keystream, 0);
            var take = Math.Min(16, data.Length - pos);
            for (var i = 0; i < take; i++)
                outData[pos + i] = (byte)(data[pos + i] ^ keystream[i]);
            pos += take;
            IncrementCounter(counter, 4);
        }
        return outData;
    }

    private static byte[] GctrStartCounter(byte[] hashSubkey, byte[] nonce)
    {
        // A 12-byte nonce is used directly, giving J0 = nonce || 00 00 00 01.
        if (nonce.Length == 12)
        {
            var j0 = new byte[16];
            Buffer.BlockCopy(nonce, 0, j0, 0, 12);
            j0[15] = 1;
            return j0;
        }

        // Other nonce lengths are zero-padded to whole blocks and followed by one block whose last
        // 8 bytes hold the bit length. A 16-byte nonce gives 32 bytes with 128 written at offset
        // 24, and J0 is the GHASH of them.
        var blocks = new byte[(nonce.Length + 15) / 16 * 16 + 16];
        Buffer.BlockCopy(nonce, 0, blocks, 0, nonce.Length);
        WriteUInt64BigEndian(blocks, blocks.Length - 8, (ulong)nonce.Length * 8);
        return GcmGhash(hashSubkey, blocks);
    }

    /// <summary>
    /// Each 16-byte block is XORed into the running value, which is then multiplied by H. Both
    /// callers pad their input to a multiple of 16 bytes, and the inner loop relies on that.
    /// </summary>
    private static byte[] GcmGhash(byte[] hashSubkey, ReadOnlySpan<byte> blocks)
    {
        var tag = new byte[16];
        for (var offset = 0; offset < blocks.Length; offset += 16)
        {
            for (var i = 0; i < 16; i++)
                tag[i] ^= blocks[offset + i];
            tag = GcmGhashMul(tag, hashSubkey);
        }
        return tag;
    }

    private static byte[] GcmGhash(byte[] hashSubkey, ReadOnlySpan<byte> aad, ReadOnlySpan<byte> ciphertext)
    {
        // Each part is zero-padded to a 16-byte boundary, so 20 ciphertext bytes occupy 32. The
        // closing block holds the AAD bit length and then the ciphertext bit length.
        var paddedAad = ((aad.Length + 15) / 16) * 16;
        var paddedCiphertext = ((ciphertext.Length + 15) / 16) * 16;
        var blocks = new byte[paddedAad + paddedCiphertext + 16];
        aad.CopyTo(blocks.AsSpan(0));
        ciphertext.CopyTo(blocks.AsSpan(paddedAad));
        WriteUInt64BigEndian(blocks, paddedAad + paddedCiphertext, (ulong)aad.Length * 8);
        WriteUInt64BigEndian(blocks, paddedAad + paddedCiphertext + 8, (ulong)ciphertext.Length * 8);
        return GcmGhash(hashSubkey, blocks);
    }

    /// <summary>
    /// Multiplies in GF(2^128) using GCM bit order. Bit 0 is the high bit of byte 0, and V shifts
    /// right across all 16 bytes at each step. When a 1 bit is shifted out, it is folded back by
    /// XORing 0xE1 into byte 0.
    /// </summary>
    private static byte[] GcmGhashMul(byte[] x, byte[] y)
    {
        var z = new byte[16];
        var v = (byte[])y.Clone();
        for (var bit = 0; bit < 128; bit++)
        {
            if (((x[bit / 8] >> (7 - (bit & 7))) & 1) == 1)
                for (var i = 0; i < 16; i++)
                    z[i] ^= v[i];

            var lsb = (v[15] & 1) != 0;
            for (var i = 15; i > 0; i--)
                v[i] = (byte)((v[i] >> 1) | ((v[i - 1] & 1) << 7));
            v[0] >>= 1;
            if (lsb)
                v[0] ^= 0xE1;
        }
        return z;
    }

    private static byte[] AesEcbEncryptBlock(byte[] key, byte[] block)
    {
        using var aes = CreateEcbAes(key);
        using var encryptor = aes.CreateEncryptor();
        var output = new byte[16];
        encryptor.TransformBlock(block, 0, 16, output, 0);
        return output;
    }

    /// <summary>
    /// ECB with no padding turns the instance into a raw block encryptor. Every caller supplies
    /// exactly 16-byte blocks.
    /// </summary>
    private static Aes CreateEcbAes(byte[] key)
    {
        var aes = Aes.Create();
        aes.Key = key;
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.None;
        return aes;
    }

    /// <summary>
    /// Increments the last width bytes as a big-endian number with carry; if those bytes are all
    /// 0xFF they wrap to zero.
    /// </summary>
    private static void IncrementCounter(byte[] counter, int width)
    {
        for (var i = counter.Length - 1; i >= counter.Length - width; i--)
            if (++counter[i] != 0)
                break;
    }

    /// <summary>
    /// Writes the most significant byte first, so 128 is written as 00 00 00 00 00 00 00 80.
    /// </summary>
    private static void WriteUInt64BigEndian(byte[] buffer, int offset, ulong value)
    {
        for (var i = 7; i >= 0; i--)
        {
            buffer[offset + i] = (byte)(value & 0xff);
            value >>= 8;
        }
    }
}

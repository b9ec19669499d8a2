/*
 * Turns the text of a backup's INFO.XML into key material and a list of encrypted file entries,
 * derives the backup key from the password, and uses it to decrypt files. Calls run in order.
 * ParseInfoXml yields 32-, 48- and 64-byte values, which match the sizes DeriveBackupKeyAuto
 * requires for its salt, encrypted key and checkMsg. The verified key then goes to DecryptFile or
 * DecryptFileToStream with each entry's encMsg_v3, or to the media variants with a 16-byte IV.
 * Keys pass between steps as plain byte arrays, and the methods zero the derived keys they create.
 * The streaming variants work in 64 KiB chunks under an output size limit.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace WeChatDecrypt.Recovery.Core.HuaweiBackup;

/// <summary>
/// Parses a Huawei backup info XML and decrypts the files it references.
/// A file's encMsg_v3 is its 32-byte encrypted key followed by its 16-byte
/// initial counter; the file key is PBKDF2-HMAC-SHA256(backupKey, e_ckey, 5000, 32).
/// </summary>
public static class HuaweiBackupDecryptor
{
    public const string TypeInfoTable = "BackupFilesTypeInfo";

    /// <summary>
    /// This TypeAttachments value marks a backup as unencrypted, but only when none of the AES key
    /// columns is present.
    /// </summary>
    private const int InfoTypeSynchronous = 3;

    /// <summary>
    /// Walks every record element at any depth. The AES256BackupInfo record supplies the key
    /// material. Any other record with non-empty encMsg_v3 and backup_filepath columns becomes a
    /// file entry tagged with its table name. Malformed XML throws from XDocument.Parse, and hex
    /// columns that cannot be parsed throw from Convert.FromHexString.
    /// </summary>
    public static HuaweiBackupInfo ParseInfoXml(string infoXml)
    {
        if (string.IsNullOrWhiteSpace(infoXml))
            throw new ArgumentException("INFO.XML is empty.", nameof(infoXml));

        var document = XDocument.Parse(infoXml);
        byte[]? salt = null, check = null, rawCheck = null;
        int? typeAttach = null;
        var entries = new List<HuaweiBackupFileEntry>();

        foreach (var record in document.Descendants("record"))
        {
            var table = (string?)record.Attribute("table") ?? string.Empty;
            var columns = ColumnMap(record);
            // If several AES256BackupInfo records appear, the last one wins, and a column missing
            // from it resets that field to null.
            if (string.Equals(table, "AES256BackupInfo", StringComparison.Ordinal))
            {
                salt = Column(columns, "Algorithm_Salt");
                check = Column(columns, "Algorithm_Checkmsg");
                rawCheck = Column(columns, "BK_Checkmsg");
                typeAttach = ColumnInt(columns, "TypeAttachments");
                continue;
            }

            if (columns.TryGetValue("encMsg_v3", out var encMsg)
                && columns.TryGetValue("backup_filepath", out var backupFilePath)
                && !string.IsNullOrEmpty(encMsg)
                && !string.IsNullOrEmpty(backupFilePath))
            {
                columns.TryGetValue("CheckMsgV3", out var checkMsgV3);
                // Entries keep document order, and duplicate paths are not merged. The length of
                // encMsg_v3 is not checked here; the file decryptors reject anything other than 48
                // bytes.
                entries.Add(new HuaweiBackupFileEntry(
                    backupFilePath, table, Convert.FromHexString(encMsg))
                {
                    CheckMsgV3 = string.IsNullOrWhiteSpace(checkMsgV3) ? null : checkMsgV3,
                });
            }
        }

        // The backup counts as unencrypted only when all three key columns are absent and
        // TypeAttachments is exactly 3. Any other case with a missing column throws below.
        // Examples are a salt with no check values, or no key columns with TypeAttachments 2.
        var unencrypted = salt == null && check == null && rawCheck == null
            && typeAttach == InfoTypeSynchronous;
        if (!unencrypted && (salt == null || check == null || rawCheck == null))
            throw new InvalidDataException("INFO.XML is missing AES backup key material.");
        // These lengths are the ones DeriveBackupKeyCore and VerifyPassword later require.
        if (!unencrypted)
        {
            if (salt!.Length != 32)
                throw new InvalidDataException($"PwKeySalt must be 32 bytes, got {salt.Length}.");
            if (check!.Length != 48)
                throw new InvalidDataException($"Algorithm_Checkmsg must be 48 bytes, got {check.Length}.");
            if (rawCheck!.Length != 64)
                throw new InvalidDataException($"BK_Checkmsg must be 64 bytes, got {rawCheck.Length}.");
        }

        // An unencrypted backup gets empty arrays instead of nulls. Passing them to
        // DeriveBackupKeyAuto throws ArgumentException from the length check in
        // DeriveBackupKeyCore.
        return new HuaweiBackupInfo(
            unencrypted ? [] : salt!,
            unencrypted ? [] : check!,
            unencrypted ? [] : rawCheck!,
            entries)
        { TypeAttach = typeAttach };
    }

    /// <summary>
    /// Returns the UTF-8 bytes of the password for use directly as the backup key.
    /// </summary>
    public static byte[] DeriveDirectPasswordKey(string password)
    {
        // Rejects null, empty and whitespace-only passwords. No hashing is applied, so the key
        // length equals the password's UTF-8 byte length.
        ArgumentException.ThrowIfNullOrWhiteSpace(password);
        return Encoding.UTF8.GetBytes(password);
    }

    /// <summary>
    /// HMACs the stream with SHA-256 from its current position to its end, using a key derived from
    /// backupKey, and compares the result in fixed time with the first half of CheckMsgV3. The
    /// stream is left at its end.
    /// </summary>
    public static bool VerifyCheckMsgV3(
        byte[] backupKey,
        string checkMsgV3Hex128,
        Stream encryptedFile,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(backupKey);
        ArgumentNullException.ThrowIfNull(encryptedFile);
        if (checkMsgV3Hex128 == null || checkMsgV3Hex128.Length != 128 || !checkMsgV3Hex128.All(Uri.IsHexDigit))
            throw new ArgumentException("CheckMsgV3 must be 128 hexadecimal characters.", nameof(checkMsgV3Hex128));

        // The first 64 hex characters are the expected 32-byte HMAC, and the last 64 are the
        // 32-byte PBKDF2 salt.
        var expectedHmac = Convert.FromHexString(checkMsgV3Hex128.AsSpan(0, 64));
        var verifierSalt = Convert.FromHexString(checkMsgV3Hex128.AsSpan(64));
        byte[]? intermediateKey = null;
        byte[]? byteHexKey = null;
        byte[]? actualHmac = null;
        byte[]? buffer = null;
        try
        {
            intermediateKey = HuaweiBackupCrypto.Pbkdf2(backupKey, verifierSalt);
            // The HMAC key is the lowercase hex text of the derived key, which is 64 ASCII bytes,
            // not the 32 raw bytes. Uppercase text would produce a different HMAC.
            byteHexKey = Encoding.ASCII.GetBytes(Convert.ToHexString(intermediateKey).ToLowerInvariant());
            using var hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, byteHexKey);
            buffer = new byte[64 * 1024];
            int read;
            // ReadAtLeast fills the whole buffer unless the stream ends, and it returns 0 only at
            // the end. An empty stream gives the HMAC of no data.
            while ((read = encryptedFile.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false)) > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                hmac.AppendData(buffer, 0, read);
            }
            cancellationToken.ThrowIfCancellationRequested();
            actualHmac = hmac.GetHashAndReset();
            return CryptographicOperations.FixedTimeEquals(actualHmac, expectedHmac);
        }
        finally
        {
            // The read buffer is zeroed as well, because it held file contents.
            foreach (var secret in new[] { intermediateKey, byteHexKey, actualHmac, buffer })
                if (secret != null)
                    CryptographicOperations.ZeroMemory(secret);
        }
    }

    /// <summary>
    /// Derives the backup key with 5000 PBKDF2 iterations without checking the GCM tag.
    /// Prefer <see cref="DeriveBackupKeyAuto"/> when checkMsg is available.
    /// </summary>
    public static byte[] DeriveBackupKey(string password, byte[] pwKeySalt, byte[] ePerBackupKey)
    {
        ArgumentNullException.ThrowIfNull(password);
        ArgumentNullException.ThrowIfNull(pwKeySalt);
        ArgumentNullException.ThrowIfNull(ePerBackupKey);
        return DeriveBackupKeyCore(
            password, pwKeySalt, ePerBackupKey, HuaweiBackupCrypto.Pbkdf2Iterations, false, out _);
    }

    /// <summary>
    /// V4 derivation: 10000 PBKDF2 iterations and a verified GCM tag over
    /// the encrypted key. Throws when the tag does not verify.
    /// </summary>
    public static byte[] DeriveBackupKeyV4(string password, byte[] pwKeySalt, byte[] ePerBackupKey)
    {
        var backupKey = DeriveBackupKeyCore(
            password, pwKeySalt, ePerBackupKey, HuaweiBackupCrypto.Pbkdf2IterationsV4, true, out var verified);
        if (!verified)
        {
            CryptographicOperations.ZeroMemory(backupKey);
            throw new CryptographicException("V4 backup key verification failed.");
        }
        return backupKey;
    }

    /// <summary>
    /// Derives the backup key for either supported backup generation and verifies
    /// it before exposing it to the caller.
    /// </summary>
    public static HuaweiBackupKeyMaterial DeriveBackupKeyAuto(
        string password,
        byte[] pwKeySalt,
        byte[] ePerBackupKey,
        byte[] checkMsg)
    {
        ArgumentNullException.ThrowIfNull(password);
        ArgumentNullException.ThrowIfNull(pwKeySalt);
        ArgumentNullException.ThrowIfNull(ePerBackupKey);

        // V3 is always derived first, so a V4 backup costs a 5000-iteration attempt before the
        // 10000-iteration one.
        var v3 = DeriveBackupKey(password, pwKeySalt, ePerBackupKey);
        // When checkMsg is null or not 64 bytes, v3Verifies is false and the V3 key is returned
        // without any password check.
        var v3Verifies = checkMsg != null && checkMsg.Length == 64;
        if (!v3Verifies || VerifyPassword(v3, checkMsg!))
            return new HuaweiBackupKeyMaterial(v3, HuaweiBackupKeyVersion.V3, BKeyIsHexText: false);

        CryptographicOperations.ZeroMemory(v3);
        // V4 is accepted only if its GCM tag verifies. When checkMsg is usable, the V4 key must
        // also pass VerifyPassword; otherwise the method throws instead of returning it.
        var v4 = DeriveBackupKeyCore(password, pwKeySalt, ePerBackupKey,
            HuaweiBackupCrypto.Pbkdf2IterationsV4, true, out var v4Verifies);
        if (!v4Verifies)
        {
            CryptographicOperations.ZeroMemory(v4);
            throw new CryptographicException("Password verification failed for both supported Huawei backup key schemes.");
        }
        if (v3Verifies && !VerifyPassword(v4, checkMsg!))
        {
            CryptographicOperations.ZeroMemory(v4);
            throw new CryptographicException("Huawei backup has inconsistent AES-GCM and AES-CTR verifiers.");
        }
        // BKeyIsHexText is true only when all 32 key bytes are ASCII hex digits. V3 keys are
        // always reported as raw bytes.
        return new HuaweiBackupKeyMaterial(
            v4, HuaweiBackupKeyVersion.V4, BKeyIsHexText: IsHexLength64(v4));
    }

    private static byte[] DeriveBackupKeyCore(
        string password,
        byte[] pwKeySalt,
        byte[] ePerBackupKey,
        int iterations,
        bool verifyTag,
        out bool tagVerified)
    {
        tagVerified = false;
        if (pwKeySalt.Length != 32 || ePerBackupKey.Length != 48)
            throw new ArgumentException("Input must be 32-byte PwKeySalt and 48-byte ePerBackupKey.");
        // Bytes 0 to 16 of pwKeySalt are the PBKDF2 salt, and bytes 16 to 32 are the GCM nonce.
        // Because the nonce is 16 bytes, J0 comes from GHASH. ePerBackupKey is 32 bytes of
        // ciphertext followed by a 16-byte tag.
        var pbkdf2Salt = pwKeySalt.AsSpan(0, 16).ToArray();
        var passwordBytes = Encoding.UTF8.GetBytes(password);
        var gcmNonce = pwKeySalt.AsSpan(16, 16).ToArray();
        byte[]? userKey = null;
        byte[]? bkey = null;
        try
        {
            userKey = HuaweiBackupCrypto.Pbkdf2(passwordBytes, pbkdf2Salt, iterations);
            if (verifyTag)
            {
                tagVerified = HuaweiBackupCrypto.GcmVerifyTag(
                    userKey, gcmNonce, ePerBackupKey.AsSpan(0, 32), ePerBackupKey.AsSpan(32, 16));
                // On tag failure this returns 32 zero bytes with tagVerified false. Callers must
                // test the flag, not the bytes.
                if (!tagVerified)
                    return new byte[32];
            }
            // All 48 bytes go through GCTR, so the tag bytes are transformed too. Only the first
            // 32 output bytes form the key, and the full buffer is zeroed in finally.
            bkey = HuaweiBackupCrypto.GcmDecryptNoVerify(userKey, gcmNonce, ePerBackupKey);
            return bkey.AsSpan(0, 32).ToArray();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(passwordBytes);
            CryptographicOperations.ZeroMemory(gcmNonce);
            if (userKey != null) CryptographicOperations.ZeroMemory(userKey);
            if (bkey != null) CryptographicOperations.ZeroMemory(bkey);
        }
    }

    /// <summary>
    /// Returns true for a non-empty, even-length span whose bytes are all ASCII hex digits in
    /// either case.
    /// </summary>
    private static bool IsHexLength64(ReadOnlySpan<byte> data)
    {
        if (data.Length == 0 || (data.Length & 1) != 0)
            return false;
        foreach (var value in data)
        {
            var isHex = value is >= (byte)'0' and <= (byte)'9'
                or >= (byte)'a' and <= (byte)'f' or >= (byte)'A' and <= (byte)'F';
            if (!isHex)
                return false;
        }
        return true;
    }

    /// <summary>
    /// checkMsg = PBKDF2-HMAC-SHA256(backupKey, checkMsg[32..64], 5000, 32) || checkMsg[32..64].
    /// </summary>
    public static bool VerifyPassword(byte[] backupKey, byte[] checkMsg)
    {
        ArgumentNullException.ThrowIfNull(backupKey);
        ArgumentNullException.ThrowIfNull(checkMsg);
        if (checkMsg.Length != 64)
            return false;

        // Bytes 0 to 32 hold the expected PBKDF2 output and bytes 32 to 64 hold its salt. A
        // mismatch, or a checkMsg of any other length, returns false instead of throwing.
        var verificationSalt = checkMsg.AsSpan(32).ToArray();
        var expected = checkMsg.AsSpan(0, 32).ToArray();
        var intermediate = HuaweiBackupCrypto.Pbkdf2(backupKey, verificationSalt);
        try
        {
            return CryptographicOperations.FixedTimeEquals(intermediate, expected);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(intermediate);
        }
    }

    /// <summary>
    /// Each file has its own key: PBKDF2 with backupKey as the password, the file's 32-byte e_ckey
    /// as the salt and 5000 iterations. That AES-256 key drives CTR from the file's 16-byte
    /// counter. Nothing checks integrity, so a wrong key yields garbage instead of an error.
    /// </summary>
    public static byte[] DecryptFile(byte[] backupKey, byte[] encMsgV3, ReadOnlySpan<byte> ciphertext)
    {
        ArgumentNullException.ThrowIfNull(backupKey);
        ArgumentNullException.ThrowIfNull(encMsgV3);
        if (encMsgV3.Length != 48)
            throw new ArgumentException(
                $"encMsg_v3 must be in framed 48-byte format, got {encMsgV3.Length} bytes.", nameof(encMsgV3));

        var ePerBackupKey = encMsgV3.AsSpan(0, 32).ToArray();
        var counterHead = encMsgV3.AsSpan(32, 16).ToArray();

        var perBackupKey = HuaweiBackupCrypto.Pbkdf2(backupKey, ePerBackupKey);
        var plaintext = HuaweiBackupCrypto.AesCtrTransform(perBackupKey, counterHead, ciphertext);
        CryptographicOperations.ZeroMemory(perBackupKey);
        return plaintext;
    }

    /// <summary>
    /// AES-256-CTR decryption of a stream. Returns the plaintext length and throws an
    /// IOException when the plaintext would exceed maximumBytes.
    /// </summary>
    public static long DecryptFileToStream(
        byte[] backupKey, byte[] encMsgV3, Stream ciphertext, Stream plaintext,
        long maximumBytes, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(backupKey);
        ArgumentNullException.ThrowIfNull(encMsgV3);
        ArgumentNullException.ThrowIfNull(ciphertext);
        ArgumentNullException.ThrowIfNull(plaintext);
        if (encMsgV3.Length != 48)
            throw new InvalidDataException("V3/V4 encMsg_v3 must be framed as 32-byte e_ckey plus 16-byte IV halves.");
        if (maximumBytes < 0)
            throw new ArgumentOutOfRangeException(nameof(maximumBytes));

        // The framing and per-file key are the same as in DecryptFile, so both give identical
        // plaintext. These copies are what the counter advance and the zeroing act on.
        var ePerBackupKey = encMsgV3.AsSpan(0, 32).ToArray();
        var counterHead = encMsgV3.AsSpan(32, 16).ToArray();
        var perBackupKey = HuaweiBackupCrypto.Pbkdf2(backupKey, ePerBackupKey);
        try
        {
            return TransformStreamToStream(
                perBackupKey, counterHead, ciphertext, plaintext, maximumBytes, cancellationToken);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(perBackupKey);
            CryptographicOperations.ZeroMemory(ePerBackupKey);
            CryptographicOperations.ZeroMemory(counterHead);
        }
    }

    public static long DecryptMediaFileToStream(
        byte[] backupKey, byte[] iv, Stream ciphertext, Stream plaintext,
        long maximumBytes, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(backupKey);
        ArgumentNullException.ThrowIfNull(iv);
        ArgumentNullException.ThrowIfNull(ciphertext);
        ArgumentNullException.ThrowIfNull(plaintext);
        if (iv.Length != 16)
            throw new InvalidDataException("MediaCodec IV field must be exactly 16 bytes.");
        if (maximumBytes < 0)
            throw new ArgumentOutOfRangeException(nameof(maximumBytes));

        // The key is the first 16 bytes of SHA-256(backupKey), so media files use AES-128-CTR. The
        // IV is cloned because the counter is advanced in place.
        var digest = SHA256.HashData(backupKey);
        var key = digest.AsSpan(0, 16).ToArray();
        CryptographicOperations.ZeroMemory(digest);
        var counter = (byte[])iv.Clone();
        try
        {
            return TransformStreamToStream(key, counter, ciphertext, plaintext, maximumBytes, cancellationToken);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(counter);
        }
    }

    /// <summary>
    /// Decrypts one chunk at a time with a single ECB encryptor, XORing the keystream into the
    /// buffer in place and advancing the given counter as a full 128-bit big-endian value. Returns
    /// the number of bytes written.
    /// </summary>
    private static long TransformStreamToStream(
        byte[] key, byte[] counter, Stream ciphertext, Stream plaintext,
        long maximumBytes, CancellationToken cancellationToken)
    {
        var buffer = new byte[64 * 1024];
        var keystream = new byte[16];
        long total = 0;
        using var aes = Aes.Create();
        aes.Key = key;
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.None;
        using var encryptor = aes.CreateEncryptor();
        try
        {
            while (true)
            {
            cancellationToken.ThrowIfCancellationRequested();
            // ReadAtLeast returns a full buffer until the stream ends, so every chunk except the
            // last is a multiple of 16 bytes and the counter stays block-aligned across chunks.
            var read = ciphertext.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
            if (read == 0)
            {
                return total;
            }

            // The limit is checked before the chunk is decrypted or written. Since total never
            // exceeds maximumBytes, the subtraction cannot overflow. With maximumBytes 100000 and
            // 65536 bytes already written, a second full read of 65536 exceeds the remaining 34464
            // and throws, leaving 65536 bytes in the output. A maximumBytes of 0 accepts only
            // empty input.
            if (read > maximumBytes - total)
            {
                throw new IOException("Huawei output size parsed from the backup exceeds the allowed limit.");
            }

            for (int offset = 0; offset < read; offset += 16)
            {
                encryptor.TransformBlock(counter, 0, 16, keystream, 0);
                var take = Math.Min(16, read - offset);
                for (var i = 0; i < take; i++)
                    buffer[offset + i] ^= keystream[i];
                IncrementCounter(counter);
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Cancellation is checked again so that a cancelled call does not write the chunk it
            // just decrypted.
            plaintext.Write(buffer, 0, read);
            total += read;
        }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(buffer);
            CryptographicOperations.ZeroMemory(keystream);
        }
    }

    /// <summary>
    /// This matches the width-16 increment in HuaweiBackupCrypto, so streamed and in-memory
    /// decryption produce the same output; all 0xFF wraps to zero.
    /// </summary>
    private static void IncrementCounter(byte[] counter)
    {
        for (var i = counter.Length - 1; i >= 0; i--)
            if (++counter[i] != 0)
                return;
    }

    /// <summary>
    /// Media files: AES-128-CTR keyed by the first 16 bytes of SHA-256(backupKey),
    /// starting at the given 16-byte IV.
    /// </summary>
    public static byte[] DecryptMediaFile(byte[] backupKey, byte[] iv, ReadOnlySpan<byte> ciphertext)
    {
        ArgumentNullException.ThrowIfNull(backupKey);
        ArgumentNullException.ThrowIfNull(iv);
        if (iv.Length != 16)
            throw new ArgumentException(
                $"Media IV field must be 16 bytes, got {iv.Length} bytes.", nameof(iv));

        var digest = SHA256.HashData(backupKey);
        var key = digest.AsSpan(0, 16).ToArray();
        // Uses the same key and counter as DecryptMediaFileToStream but has no size limit, and the
        // whole plaintext is held in memory.
        var plaintext = HuaweiBackupCrypto.AesCtrTransform(key, iv, ciphertext);
        CryptographicOperations.ZeroMemory(key);
        return plaintext;
    }

    /// <summary>
    /// Reads the value element's value attribute, falling back to its Integer attribute. Columns
    /// with no name or neither attribute are skipped, and a repeated name keeps its last value.
    /// </summary>
    private static Dictionary<string, string> ColumnMap(XElement record)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var column in record.Elements("column"))
        {
            var name = (string?)column.Attribute("name") ?? string.Empty;
            if (string.IsNullOrEmpty(name))
                continue;

            var value = column.Element("value");
            var text = (string?)value?.Attribute("value") ?? (string?)value?.Attribute("Integer");
            if (text != null)
                result[name] = text;
        }
        return result;
    }

    private static byte[]? Column(Dictionary<string, string> columns, string name)
    {
        // A missing or empty column counts as absent. Text that is not valid hex, including
        // odd-length text, throws FormatException.
        if (!columns.TryGetValue(name, out var value) || string.IsNullOrEmpty(value))
            return null;
        return Convert.FromHexString(value);
    }

    private static int? ColumnInt(Dictionary<string, string> columns, string name)
    {
        // A missing or non-integer value gives null, which never matches the unencrypted marker.
        if (!columns.TryGetValue(name, out var value)
            || !int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result))
        {
            return null;
        }
        return result;
    }
}

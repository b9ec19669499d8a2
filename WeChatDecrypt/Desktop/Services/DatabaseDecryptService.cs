using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using WeChatDecrypt.Desktop.Services.Interfaces;
using WeChatDecrypt.Recovery.Core.Models;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Decrypts a PC WeChat 4.x chat database: SQLCipher 4 pages of 4096 bytes, AES-256-CBC with the
/// raw 32-byte key, each page closed by its IV and an HMAC-SHA512 whose key is PBKDF2 (2 rounds)
/// of the key over the salt xor 0x3a. The first 16 bytes of page 1 are the salt.
/// </summary>
public sealed class DatabaseDecryptService : IDatabaseDecryptService
{
    private const int PageSize = 4096;
    private const int SaltLength = 16;
    private const int IvLength = 16;
    private const int HmacLength = 64;
    private const int ReserveBytes = 80;
    private const int KeyLength = 32;
    private const int HmacKeyIterations = 2;
    private const byte HmacSaltMask = 0x3A;
    private static readonly byte[] SqliteHeader = Encoding.ASCII.GetBytes("SQLite format 3\0");

    public Task<byte[]> DecryptDatabaseAsync(string dbPath, byte[] key,
        IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        return Task.Run(() => Decrypt(File.ReadAllBytes(dbPath), key, progress, cancellationToken), cancellationToken);
    }

    public async Task<Dictionary<string, string>> DecryptAllAsync(
        Dictionary<string, DatabaseKeyInfo> keys,
        string outputDir,
        IProgress<DecryptProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(keys);
        var decrypted = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int completed = 0;
        foreach (var (name, info) in keys)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string source = string.IsNullOrWhiteSpace(info.DatabasePath) ? name : info.DatabasePath;
            // A relative name keeps its folders under the output directory, so message_0.db of
            // two folders cannot overwrite each other.
            string relative = Path.IsPathRooted(name) ? Path.GetFileName(name) : name;
            string target = Path.GetFullPath(Path.Combine(outputDir, relative));
            if (!target.StartsWith(Path.GetFullPath(outputDir), StringComparison.OrdinalIgnoreCase))
                throw new IOException(relative);
            var plain = await DecryptDatabaseAsync(source, info.KeyBytes, null, cancellationToken).ConfigureAwait(false);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await File.WriteAllBytesAsync(target, plain, cancellationToken).ConfigureAwait(false);
            decrypted[name] = target;
            progress?.Report(new DecryptProgress(Path.GetFileName(source), ++completed, keys.Count));
        }

        return decrypted;
    }

    public bool ValidateKey(string dbPath, byte[] key)
    {
        if (key is not { Length: KeyLength } || !File.Exists(dbPath))
            return false;
        var page = new byte[PageSize];
        using (var stream = File.OpenRead(dbPath))
        {
            if (stream.ReadAtLeast(page, PageSize, throwOnEndOfStream: false) < PageSize)
                return false;
        }

        var salt = page.AsSpan(0, SaltLength).ToArray();
        return VerifyPage(page, 1, HmacKey(key, salt));
    }

    public byte[] ExtractSalt(string dbPath)
    {
        var salt = new byte[SaltLength];
        using var stream = File.OpenRead(dbPath);
        stream.ReadExactly(salt);
        return salt;
    }

    private static byte[] Decrypt(byte[] encrypted, byte[] key, IProgress<int>? progress, CancellationToken cancellationToken)
    {
        if (key is not { Length: KeyLength })
            throw new ArgumentException("The key must be 32 bytes.", nameof(key));
        if (encrypted.Length < PageSize || encrypted.Length % PageSize != 0)
            throw new InvalidDataException("The database is not a whole number of 4096-byte pages.");

        var salt = encrypted.AsSpan(0, SaltLength).ToArray();
        var hmacKey = HmacKey(key, salt);
        int pageCount = encrypted.Length / PageSize;
        var output = new byte[encrypted.Length];
        using var aes = Aes.Create();
        aes.Key = key;
        try
        {
            for (int pageNumber = 1; pageNumber <= pageCount; pageNumber++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var page = encrypted.AsSpan((pageNumber - 1) * PageSize, PageSize);
                if (!VerifyPage(page, pageNumber, hmacKey))
                    throw new CryptographicException($"Page {pageNumber} fails its HMAC: wrong key or damaged database.");

                // Page 1 starts after the salt; its place takes the SQLite header text.
                int start = pageNumber == 1 ? SaltLength : 0;
                int contentEnd = PageSize - ReserveBytes;
                var iv = page.Slice(contentEnd, IvLength);
                var target = output.AsSpan((pageNumber - 1) * PageSize, PageSize);
                aes.DecryptCbc(page[start..contentEnd], iv, target[start..contentEnd], PaddingMode.None);
                page[contentEnd..].CopyTo(target[contentEnd..]);
                if (pageNumber == 1)
                    SqliteHeader.CopyTo(target);
                progress?.Report(pageNumber * 100 / pageCount);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(hmacKey);
        }

        return output;
    }

    private static byte[] HmacKey(byte[] key, byte[] salt)
    {
        var hmacSalt = new byte[SaltLength];
        for (int index = 0; index < SaltLength; index++)
            hmacSalt[index] = (byte)(salt[index] ^ HmacSaltMask);
        return Rfc2898DeriveBytes.Pbkdf2(key, hmacSalt, HmacKeyIterations, HashAlgorithmName.SHA512, KeyLength);
    }

    /// <summary>
    /// The HMAC covers the page from after the salt (page 1) to the end of its IV, then the page
    /// number as 4 little-endian bytes.
    /// </summary>
    private static bool VerifyPage(ReadOnlySpan<byte> page, int pageNumber, byte[] hmacKey)
    {
        int start = pageNumber == 1 ? SaltLength : 0;
        int contentEnd = PageSize - ReserveBytes + IvLength;
        using var hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA512, hmacKey);
        hmac.AppendData(page[start..contentEnd]);
        Span<byte> number = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(number, pageNumber);
        hmac.AppendData(number);
        return CryptographicOperations.FixedTimeEquals(hmac.GetHashAndReset(), page.Slice(contentEnd, HmacLength));
    }
}

using System.Buffers.Binary;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Services;
using Xunit;

namespace Desktop.Tests.Services;

/// <summary>The PC 4.x decrypt step: a PC 4.x chat database (SQLCipher 4 pages) opened with its raw key.</summary>
public sealed class DatabaseDecryptTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("p5-decrypt-").FullName;
    private readonly byte[] key = RandomNumberGenerator.GetBytes(32);

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public async Task Decrypt_WithTheRightKey_GivesBackThePlainPages()
    {
        var (encrypted, plain) = MakeEncryptedDatabase();
        var service = new DatabaseDecryptService();

        Assert.True(service.ValidateKey(encrypted, key));
        var decrypted = await service.DecryptDatabaseAsync(encrypted, key);

        Assert.Equal(plain.Length, decrypted.Length);
        for (int at = 0; at < plain.Length; at += 4096)
            Assert.True(plain.AsSpan(at, 4096 - 80).SequenceEqual(decrypted.AsSpan(at, 4096 - 80)), $"page at {at}");
    }

    [Fact]
    public async Task Decrypt_WithAWrongKey_FailsTheHmac()
    {
        var (encrypted, _) = MakeEncryptedDatabase();
        var service = new DatabaseDecryptService();
        var wrong = RandomNumberGenerator.GetBytes(32);

        Assert.False(service.ValidateKey(encrypted, wrong));
        await Assert.ThrowsAsync<CryptographicException>(() => service.DecryptDatabaseAsync(encrypted, wrong));
    }

    /// <summary>A plain SQLite file of 4096-byte pages, encrypted page by page as SQLCipher 4 lays it out.</summary>
    private (string Path, byte[] Plain) MakeEncryptedDatabase()
    {
        var plainPath = Path.Combine(folder, "source.db");
        using (var connection = new SqliteConnection($"Data Source={plainPath};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA page_size=4096; CREATE TABLE t(text TEXT); INSERT INTO t VALUES ('secret row');";
            command.ExecuteNonQuery();
        }

        var plain = File.ReadAllBytes(plainPath);
        var salt = RandomNumberGenerator.GetBytes(16);
        var hmacSalt = salt.Select(b => (byte)(b ^ 0x3A)).ToArray();
        var hmacKey = Rfc2898DeriveBytes.Pbkdf2(key, hmacSalt, 2, HashAlgorithmName.SHA512, 32);
        using var aes = Aes.Create();
        aes.Key = key;
        var output = new byte[plain.Length];
        for (int page = 0; page < plain.Length / 4096; page++)
        {
            int start = page == 0 ? 16 : 0, contentEnd = 4096 - 80, at = page * 4096;
            var iv = RandomNumberGenerator.GetBytes(16);
            aes.EncryptCbc(plain.AsSpan(at + start, contentEnd - start), iv, output.AsSpan(at + start, contentEnd - start), PaddingMode.None);
            iv.CopyTo(output, at + contentEnd);
            if (page == 0) salt.CopyTo(output, 0);
            using var hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA512, hmacKey);
            hmac.AppendData(output, at + start, contentEnd + 16 - start);
            var number = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(number, page + 1);
            hmac.AppendData(number);
            hmac.GetHashAndReset().CopyTo(output, at + contentEnd + 16);
        }

        var encryptedPath = Path.Combine(folder, "message_0.db");
        File.WriteAllBytes(encryptedPath, output);
        // Page 1's first 16 bytes come back as the SQLite header text, as in the plain file.
        return (encryptedPath, plain);
    }
}

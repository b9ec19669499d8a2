using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Recovery.Core.IosBackup;
using Xunit;

namespace Desktop.Tests.Acquisition;

public sealed class IosBackupUnlockTests
{
    private const string Password = "correct horse";

    /// <summary>RFC 3394 AES key wrap, the inverse of the program's AesKeyWrap.Unwrap.</summary>
    private static byte[] Wrap(byte[] kek, byte[] key)
    {
        using var aes = Aes.Create();
        aes.Key = kek;
        var a = new byte[] { 0xA6, 0xA6, 0xA6, 0xA6, 0xA6, 0xA6, 0xA6, 0xA6 };
        var r = key.Chunk(8).ToArray();
        for (var j = 0; j < 6; j++)
        {
            for (var i = 0; i < r.Length; i++)
            {
                var b = aes.EncryptEcb(a.Concat(r[i]).ToArray(), PaddingMode.None);
                a = b[..8];
                var t = (ulong)(r.Length * j + i + 1);
                for (var k = 0; k < 8; k++) a[7 - k] ^= (byte)(t >> (8 * k));
                r[i] = b[8..];
            }
        }

        return a.Concat(r.SelectMany(block => block)).ToArray();
    }

    private static byte[] Tlv(string tag, byte[] value)
    {
        var length = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, value.Length);
        return Encoding.ASCII.GetBytes(tag).Concat(length).Concat(value).ToArray();
    }

    private static byte[] Int(int value)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        return bytes;
    }

    /// <summary>Writes an encrypted backup: key bag, wrapped manifest key and encrypted Manifest.db.</summary>
    private static void WriteEncryptedBackup(string directory)
    {
        var salt = RandomNumberGenerator.GetBytes(20);
        var classKey = RandomNumberGenerator.GetBytes(32);
        var manifestKey = RandomNumberGenerator.GetBytes(32);
        var passwordKey = Rfc2898DeriveBytes.Pbkdf2(Password, salt, 1000, HashAlgorithmName.SHA1, 32);
        var keyBag = new[]
        {
            Tlv("VERS", Int(3)), Tlv("TYPE", Int(1)), Tlv("UUID", RandomNumberGenerator.GetBytes(16)),
            Tlv("WRAP", Int(0)), Tlv("SALT", salt), Tlv("ITER", Int(1000)),
            Tlv("UUID", RandomNumberGenerator.GetBytes(16)), Tlv("CLAS", Int(3)), Tlv("WRAP", Int(2)),
            Tlv("KTYP", Int(0)), Tlv("WPKY", Wrap(passwordKey, classKey)),
        }.SelectMany(part => part).ToArray();
        var manifestKeyBlob = BitConverter.GetBytes(3).Concat(Wrap(classKey, manifestKey)).ToArray();

        var plain = Path.Combine(directory, "plain.db");
        using (var connection = new SqliteConnection($"Data Source={plain};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE Files(fileID TEXT, domain TEXT, relativePath TEXT, flags INTEGER, file BLOB); INSERT INTO Files VALUES ('ab', 'AppDomain-com.tencent.xin', 'Documents/MM.sqlite', 1, NULL);";
            command.ExecuteNonQuery();
        }

        using var aes = Aes.Create();
        aes.Key = manifestKey;
        File.WriteAllBytes(Path.Combine(directory, "Manifest.db"), aes.EncryptCbc(File.ReadAllBytes(plain), new byte[16], PaddingMode.None));
        File.Delete(plain);
        File.WriteAllText(Path.Combine(directory, "Manifest.plist"), $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <plist version="1.0"><dict>
            <key>IsEncrypted</key><true/>
            <key>BackupKeyBag</key><data>{Convert.ToBase64String(keyBag)}</data>
            <key>ManifestKey</key><data>{Convert.ToBase64String(manifestKeyBlob)}</data>
            </dict></plist>
            """);
    }

    [Fact]
    public void TryUnlock_OpensTheManifestWithTheRightPasswordOnly()
    {
        using var folder = new TestFolder();
        WriteEncryptedBackup(folder.Root);

        var unlocked = IosBackupDecryptor.TryUnlock(folder.Root, Password, out var decryptor, out var error);
        using (decryptor)
        {
            var refused = IosBackupDecryptor.TryUnlock(folder.Root, "wrong password", out var none, out var wrongError);

            Assert.True(unlocked, error);
            using (var connection = new SqliteConnection($"Data Source={decryptor!.DecryptedManifestDatabasePath};Mode=ReadOnly;Pooling=False"))
            {
                connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText = "SELECT domain FROM Files";
                Assert.Equal("AppDomain-com.tencent.xin", command.ExecuteScalar());
            }

            Assert.False(refused);
            Assert.Null(none);
            Assert.Equal(IosBackupNames.IncorrectBackupPasswordText, wrongError);
        }
    }
}

using System.Formats.Tar;
using System.Security.Cryptography;
using WeChatDecrypt.Recovery.Core.HuaweiBackup;
using Xunit;

namespace Desktop.Tests.Acquisition;

/// <summary>
/// A password-protected HiSuite backup made here (key wrapped under the password, password
/// verifier, one AES-CTR payload holding a tar) is decrypted and its tar expanded; a wrong password
/// leaves no output behind.
/// </summary>
public sealed class HuaweiPackageTests
{
    private static byte[] Pbkdf2(byte[] password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 5000, HashAlgorithmName.SHA256, 32);

    private static string Column(string name, byte[] value) =>
        $"<column name=\"{name}\"><value value=\"{Convert.ToHexString(value)}\"/></column>";

    [Fact]
    public async Task Package_IsDecryptedAndItsTarExpandedWithTheRightPasswordOnly()
    {
        using var folder = new TestFolder();
        var backup = Directory.CreateDirectory(folder.PathOf("backup")).FullName;
        byte[] salt = RandomNumberGenerator.GetBytes(32), backupKey = RandomNumberGenerator.GetBytes(32), checkSalt = RandomNumberGenerator.GetBytes(32);
        var userKey = Pbkdf2("pw"u8.ToArray(), salt[..16]);
        var (wrapped, tag) = HuaweiBackupCrypto.GcmEncrypt(userKey, salt[16..], backupKey, []);
        var checkMsg = Pbkdf2(backupKey, checkSalt).Concat(checkSalt).ToArray();

        var tar = new MemoryStream();
        using (var writer = new TarWriter(tar, TarEntryFormat.Ustar, leaveOpen: true))
        {
            writer.WriteEntry(new UstarTarEntry(TarEntryType.RegularFile, "MicroMsg/EnMicroMsg.db") { DataStream = new MemoryStream("sqlite"u8.ToArray()) });
        }

        var encMsg = RandomNumberGenerator.GetBytes(48);
        File.WriteAllBytes(Path.Combine(backup, "com.tencent.mm.tar"), HuaweiBackupCrypto.AesCtrTransform(Pbkdf2(backupKey, encMsg[..32]), encMsg[32..], tar.ToArray()));
        File.WriteAllText(Path.Combine(backup, "Info.xml"), "<info><detail selected=\"true\"/><record table=\"AES256BackupInfo\">"
            + Column("Algorithm_Salt", salt) + Column("Algorithm_Checkmsg", [.. wrapped, .. tag]) + Column("BK_Checkmsg", checkMsg)
            + "</record><record table=\"wechat\">" + Column("encMsg_v3", encMsg)
            + "<column name=\"backup_filepath\"><value value=\"com.tencent.mm.tar\"/></column></record></info>");

        await Assert.ThrowsAsync<CryptographicException>(() => HuaweiBackupPayloadExtractor.ExtractPackageAsync(backup, "wrong", folder.PathOf("out")));
        Assert.False(Directory.Exists(folder.PathOf("out")));
        var result = await HuaweiBackupPayloadExtractor.ExtractPackageAsync(backup, "pw", folder.PathOf("out"));

        Assert.True(result.PasswordVerified);
        Assert.Equal(1, result.ExpandedArchives);
        Assert.Equal("sqlite", File.ReadAllText(Path.Combine(result.RootPath, result.ExpandedRoots.Single(), "MicroMsg/EnMicroMsg.db")));
    }
}

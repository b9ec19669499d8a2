using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using AndroidBackupCrypto;
using Backup;
using WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;
using WeChatDecrypt.Recovery.Core.DiskImages;
using Xunit;

namespace Desktop.Tests.Acquisition;

/// <summary>
/// An adb backup made here from known files, plain and with a password, read through the
/// header reader, key unlock, decrypting and inflating streams and the tar reader that the Xiaomi
/// extractor chains, then extracted and compared. The encryption names in the header come from the
/// program's own string table.
/// </summary>
public sealed class AndroidAdbBackupTests
{
    internal static readonly Dictionary<string, byte[]> Files = new()
    {
        ["apps/com.tencent.mm/db/EnMicroMsg.db"] = Encoding.UTF8.GetBytes("sqlite page one"),
        ["apps/com.tencent.mm/sp/auth_info.xml"] = RandomNumberGenerator.GetBytes(1500),
        ["apps/com.android.phone/db/calls.db"] = Encoding.UTF8.GetBytes("not extracted"),
    };

    [Theory]
    [InlineData(null)]
    [InlineData("s3cret-Pässword")]
    public async Task AdbBackup_PlainAndEncrypted_ExtractsTheWeChatFilesUnchanged(string? password)
    {
        using var folder = new TestFolder();
        var output = Directory.CreateDirectory(folder.PathOf("out")).FullName;

        var (extracted, header) = await ExtractAsync(folder, BuildBackup(password), password, output);

        Assert.Equal(new[] { "apps/com.tencent.mm/db/EnMicroMsg.db", "apps/com.tencent.mm/sp/auth_info.xml" }, extracted);
        foreach (var path in extracted)
        {
            Assert.Equal(Files[path], File.ReadAllBytes(Path.Combine(output, path)));
        }
        Assert.False(File.Exists(Path.Combine(output, "apps/com.android.phone/db/calls.db")));
        Assert.Equal(AndroidBackupContainerKind.AndroidBackup, header.Format);
    }

    [Fact]
    public async Task AdbBackup_WrongOrMissingPassword_IsRejectedBeforeAnyFileIsWritten()
    {
        using var folder = new TestFolder();
        var output = Directory.CreateDirectory(folder.PathOf("out")).FullName;
        var backup = BuildBackup("right");

        var wrong = await Assert.ThrowsAsync<BudgetException>(() => ExtractAsync(folder, backup, "wrong", output));
        var missing = await Assert.ThrowsAsync<BudgetException>(() => ExtractAsync(folder, backup, null, output));

        Assert.Equal(AndroidBackupIssueCode.CredentialsOrKeyEnvelopeRejected, wrong.Issue.Code);
        Assert.Equal(AndroidBackupIssueCode.PasswordRequired, missing.Issue.Code);
        Assert.Empty(Directory.EnumerateFileSystemEntries(output));
    }

    [Fact]
    public async Task AdbBackup_CutShort_IsReportedAsTruncated()
    {
        using var folder = new TestFolder();
        var backup = BuildBackup(null);

        var cut = await Assert.ThrowsAsync<BudgetException>(() => ExtractAsync(folder, backup[..^600], null, Directory.CreateDirectory(folder.PathOf("out")).FullName));

        Assert.Equal(AndroidBackupIssueCode.ArchiveTruncated, cut.Issue.Code);
    }

    [Fact]
    public async Task Inflate_ReadCancelledAfterInputArrived_ResumesWithoutLosingBytes()
    {
        using var folder = new TestFolder();
        var plain = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Range(0, 4000).Select(i => $"line {i}\n")));
        var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
        {
            zlib.Write(plain);
        }

        using var cancel = new CancellationTokenSource();
        var session = ExtractSession.Open(new AndroidBackupExtractOptions(folder.Root, "case-01"));
        await using var payload = new ZlibInflateStream(new CancelAfterReadStream(compressed.ToArray(), cancel), session.Budget, true);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => payload.ReadAsync(new byte[4096], cancel.Token).AsTask());
        var output = new MemoryStream();
        await payload.CopyToAsync(output);
        Assert.Equal(plain, output.ToArray());
    }

    /// <summary>Cancels the caller's token once compressed bytes have been handed out.</summary>
    private sealed class CancelAfterReadStream(byte[] data, CancellationTokenSource cancel) : MemoryStream(data)
    {
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            var read = await base.ReadAsync(buffer, cancellationToken);
            cancel.Cancel();
            return read;
        }
    }

    internal static async Task<(List<string> Files, ContainerHeader Header)> ExtractAsync(TestFolder folder, byte[] backup, string? password, string output)
    {
        var path = folder.PathOf(Guid.NewGuid().ToString("N") + ".ab");
        File.WriteAllBytes(path, backup);
        var session = ExtractSession.Open(new AndroidBackupExtractOptions(folder.Root, "case-01"));
        await using var source = await FileImageSource.OpenAsync(path);
        session.Bind(source.Length, source.Identity);
        using var stream = new BackupStream(source, session, null);
        var header = await ContainerHeaderReader.ReadAsync(stream, default);
        using var crypto = await AndroidBackupReader.OpenAsync(stream, header, default);
        Stream input = stream;
        if (crypto.Encryption == CryptoProfile.Aes256)
        {
            using var secret = password is null ? null : AndroidBackupPassword.CopyFrom(password);
            using var cipher = BackupCipher.UnlockKeyEnvelope(crypto, secret);
            input = BackupCipher.OpenDecryptedStream(stream, cipher, true);
        }

        await using var payload = new ZlibInflateStream(input, session.Budget, true);
        var tar = new TarEntryReader(payload, session.Budget);
        var extractor = new BackupEntryExtractor(output, session.Budget);
        var extracted = new List<string>();
        while (await tar.ReadNextEntryAsync(default) is { } record)
        {
            var entry = extractor.Extract(record);
            if (!entry.IsMaterialized)
            {
                await tar.SkipRemainingAsync(default);
                continue;
            }

            var target = Path.Combine(output, entry.MaterializedRelativePath!);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await using var file = File.Create(target);
            await tar.CopyEntryDataAsync((chunk, token) => file.WriteAsync(chunk, token), default);
            extracted.Add(entry.MaterializedRelativePath!);
        }

        await tar.ReadTerminatorAsync(default);
        return (extracted, header);
    }

    /// <summary>An adb backup: the text header, then the zlib-compressed tar, AES-256-CBC encrypted when a password is given.</summary>
    internal static byte[] BuildBackup(string? password)
    {
        var tar = new MemoryStream();
        using (var writer = new TarWriter(tar, TarEntryFormat.Ustar, leaveOpen: true))
        {
            foreach (var (name, content) in Files)
            {
                writer.WriteEntry(new UstarTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(content) });
            }
        }

        var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
        {
            zlib.Write(tar.ToArray());
        }

        var header = new StringBuilder("ANDROID BACKUP\n5\n1\n");
        var body = compressed.ToArray();
        if (password is null)
        {
            header.Append(Resources.Messages.ax()).Append('\n');
        }
        else
        {
            byte[] userSalt = RandomNumberGenerator.GetBytes(64), checksumSalt = RandomNumberGenerator.GetBytes(64);
            byte[] userIv = RandomNumberGenerator.GetBytes(16), masterKey = RandomNumberGenerator.GetBytes(32), masterIv = RandomNumberGenerator.GetBytes(16);
            var userKey = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), userSalt, 10000, HashAlgorithmName.SHA1, 32);
            // The checksum runs over the master key widened byte by byte to signed chars, as the phone does.
            var widened = new string(masterKey.Select(b => (char)(b < 128 ? b : unchecked((ushort)(sbyte)b))).ToArray());
            var checksum = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(widened), checksumSalt, 10000, HashAlgorithmName.SHA1, 32);
            var blob = new[] { (byte)16 }.Concat(masterIv).Append((byte)32).Concat(masterKey).Append((byte)32).Concat(checksum).ToArray();
            using var aes = Aes.Create();
            aes.Key = userKey;
            var wrapped = aes.EncryptCbc(blob, userIv);
            aes.Key = masterKey;
            body = aes.EncryptCbc(body, masterIv);
            header.Append(Resources.Messages.Kn()).Append('\n');
            foreach (var line in new[] { userSalt, checksumSalt })
            {
                header.Append(Convert.ToHexString(line)).Append('\n');
            }
            header.Append("10000\n").Append(Convert.ToHexString(userIv)).Append('\n').Append(Convert.ToHexString(wrapped)).Append('\n');
        }

        return Encoding.UTF8.GetBytes(header.ToString()).Concat(body).ToArray();
    }
}

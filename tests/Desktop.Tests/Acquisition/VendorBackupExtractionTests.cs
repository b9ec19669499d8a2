using System.Formats.Tar;
using System.IO.Compression;
using System.Text;
using WeChatDecrypt.Recovery.Core.OppoBackup;
using WeChatDecrypt.Recovery.Core.SamsungBackup;
using WeChatDecrypt.Recovery.Core.VivoBackup;
using Xunit;

namespace Desktop.Tests.Acquisition;

public sealed class VendorBackupExtractionTests
{
    private static byte[] Tar(params (string Name, string Text)[] entries)
    {
        using var buffer = new MemoryStream();
        using (var writer = new TarWriter(buffer, TarEntryFormat.Pax, leaveOpen: true))
        {
            foreach (var (name, text) in entries)
            {
                writer.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(text)) });
            }
        }

        return buffer.ToArray();
    }

    [Fact]
    public async Task Samsung_ExtractsAPlainZipAndBlocksEntriesThatEscapeTheWorkFolder()
    {
        using var folder = new TestFolder();
        var backup = folder.PathOf("backup.zip");
        using (var zip = ZipFile.Open(backup, ZipArchiveMode.Create))
        {
            foreach (var name in new[] { "apps/com.tencent.mm/EnMicroMsg.db", "../escape.txt" })
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(name);
            }
        }

        var result = await SamsungDataExtractor.ExtractAsync(backup, folder.PathOf("work"), null);

        Assert.Equal(SamsungDataFormat.PlaintextZip, result.Format);
        Assert.Equal("apps/com.tencent.mm/EnMicroMsg.db", Assert.Single(result.Files));
        Assert.Equal(1, result.BlockedTraversalEntries);
        Assert.False(File.Exists(folder.PathOf("escape.txt")));
    }

    [Fact]
    public async Task Samsung_AskForThePasswordOfAnEncryptedContainer()
    {
        using var folder = new TestFolder();
        var backup = folder.PathOf("backup.bk");
        File.WriteAllBytes(backup, new byte[600]);

        var error = await Assert.ThrowsAsync<SamsungDataExtractionException>(() => SamsungDataExtractor.ExtractAsync(backup, folder.PathOf("work"), null));

        Assert.Equal(SamsungDataExtractionIssue.PasswordRequired, error.Issue);
    }

    [Fact]
    public async Task Vivo_ExtractsARawTar()
    {
        using var folder = new TestFolder();
        var backup = folder.PathOf("vivo.tar");
        File.WriteAllBytes(backup, Tar(("data/user/999/com.tencent.mm/a.db", "clone"), ("data/user/0/com.tencent.mm/a.db", "main")));

        var result = await VivoBackupExtractor.ExtractAsync(backup, folder.PathOf("work"), null);

        Assert.Equal(VivoInnerFormat.RawTar, result.InnerFormat);
        Assert.Equal(2, result.Files.Count);
        Assert.Equal(1, result.CloneDomains);
        Assert.Equal("main", File.ReadAllText(folder.PathOf("work/data/user/0/com.tencent.mm/a.db")));
    }

    [Fact]
    public async Task Oppo_ExtractsAnUnencryptedAndroidBackupAndRefusesAnEncryptedContainer()
    {
        using var folder = new TestFolder();
        var archive = folder.PathOf("wechat.arc");
        using (var file = File.Create(archive))
        {
            file.Write("ANDROID BACKUP\n5\n1\nnone\n"u8);
            using var zlib = new ZLibStream(file, CompressionLevel.Fastest);
            zlib.Write(Tar(("apps/com.tencent.mm/db/EnMicroMsg.db", "sqlite")));
        }

        var encrypted = folder.PathOf("secret.arc");
        File.WriteAllBytes(encrypted, Encoding.ASCII.GetBytes("oppoencrypt-payload"));

        var result = await OppoLocalBackupExtractor.ExtractAsync(archive, folder.PathOf("work"));
        var error = await Assert.ThrowsAsync<OppoBackupExtractionException>(() => OppoLocalBackupExtractor.ExtractAsync(encrypted, folder.PathOf("work2")));

        Assert.Equal(OppoBackupArchiveFormat.PaxTar, result.DetectedFormat);
        Assert.Single(result.FoundWeChatDatabases);
        Assert.Equal("sqlite", File.ReadAllText(result.FoundWeChatDatabases[0]));
        Assert.Equal(OppoBackupExtractionIssue.EncryptedArchive, error.Issue);
    }
}

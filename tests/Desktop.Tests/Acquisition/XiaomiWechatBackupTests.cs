using System.Text;
using AndroidBackupCrypto;
using WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;
using Xunit;

namespace Desktop.Tests.Acquisition;

/// <summary>
/// A Xiaomi ALLBACKUP file made here around an encrypted adb backup is found by the locator
/// and read through the envelope, key unlock and tar chain the Xiaomi extractor uses.
/// </summary>
public sealed class XiaomiWechatBackupTests
{
    private static byte[] Envelope(int format, byte[] backup) =>
        Encoding.ASCII.GetBytes($"ALLBACKUP\n{format}\n{backup.Length}\n1\n1\n-1\n").Concat(backup).ToArray();

    [Fact]
    public async Task XiaomiBackup_IsLocatedAndItsWeChatFilesExtractedThroughTheEnvelope()
    {
        using var folder = new TestFolder();
        var path = folder.PathOf("WeChat(com.tencent.mm).bak");
        File.WriteAllBytes(path, Envelope(2, AndroidAdbBackupTests.BuildBackup("pw")));
        var output = Directory.CreateDirectory(folder.PathOf("out")).FullName;

        var located = await XiaomiWechatBackupLocator.LocateAsync(path);
        var (extracted, header) = await AndroidAdbBackupTests.ExtractAsync(folder, File.ReadAllBytes(path), "pw", output);

        Assert.Equal(XiaomiBackupLocateStatus.Success, located.Status);
        var candidate = Assert.Single(located.Candidates);
        Assert.Equal((XiaomiBackupCandidateKind.XiaomiAllBackup, path, new FileInfo(path).Length), (candidate.Kind, candidate.AbsolutePath, candidate.Length));
        Assert.Equal((AndroidBackupContainerKind.XiaomiAllBackup, 2), (header.Format, header.Version));
        Assert.Equal(2, extracted.Count);
        Assert.All(extracted, name => Assert.Equal(AndroidAdbBackupTests.Files[name], File.ReadAllBytes(Path.Combine(output, name))));
    }

    [Fact]
    public async Task XiaomiBackup_OtherEnvelopeFormat_IsPendingAndNotDecoded()
    {
        using var folder = new TestFolder();
        var path = folder.PathOf("WeChat.bak");
        var backup = Envelope(3, AndroidAdbBackupTests.BuildBackup(null));
        File.WriteAllBytes(path, backup);

        var located = await XiaomiWechatBackupLocator.LocateAsync(path);
        var failure = await Assert.ThrowsAsync<BudgetException>(() => AndroidAdbBackupTests.ExtractAsync(folder, backup, null, folder.Root));

        Assert.Equal(XiaomiBackupLocateStatus.Pending, located.Status);
        Assert.Equal(AndroidBackupIssueCode.MiuiFeatureUnsupported, located.Issue.Code);
        Assert.Equal(AndroidBackupIssueCode.UnsupportedMiuiEnvelopeVersion, failure.Issue.Code);
    }
}

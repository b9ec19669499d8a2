using System.Security.Cryptography;
using System.Text;
using AdbBackup;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Services;
using WeChatDecrypt.Desktop.ViewModels;
using Xunit;
using UiStrings = Localization.UiStrings;

namespace Desktop.Tests.Support;

/// <summary>
/// The Android main-WeChat preparation as the view-model starts it: an extracted
/// backup tree whose EnMicroMsg.db the test encrypts under MD5(IMEI + uin)[..7]. The offline data
/// store that the rows go into builds its connection string from hidden strings, so the test
/// follows the job as far as the decryption.
/// </summary>
public sealed class AndroidWechatBackupPrepareTests : IDisposable
{
    private const string Imei = "359881234567890";
    private const string Uin = "123456789";
    private readonly string root = Path.Combine(Path.GetTempPath(), "p4-android-" + Guid.NewGuid().ToString("N"));

    private sealed class Stages : IProgress<AndroidWechatBackupProgress>
    {
        internal readonly List<string> Seen = [];
        public void Report(AndroidWechatBackupProgress value) => Seen.Add(value.Stage);
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(root, true);
    }

    private string MakeBackupTree()
    {
        string account = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes("mm" + Uin))).ToLowerInvariant();
        string folder = Path.Combine(root, "backup", "apps", "com.tencent.mm", "r", "MicroMsg", account);
        Directory.CreateDirectory(folder);
        string key = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(Imei + Uin))).ToLowerInvariant()[..7];
        using var connection = new SqliteConnection($"Data Source={Path.Combine(folder, "EnMicroMsg.db")};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = $"PRAGMA cipher='sqlcipher'; PRAGMA legacy=1; PRAGMA key='{key}';"
            + "CREATE TABLE dcontact(userName TEXT, nickname TEXT, conRemark TEXT, alias TEXT, type INTEGER);";
        command.ExecuteNonQuery();
        command.CommandText = "INSERT INTO dcontact VALUES($user, $nick, NULL, NULL, 1)";
        command.Parameters.AddWithValue("$user", "wxid_friend");
        command.Parameters.AddWithValue("$nick", "Friend");
        command.ExecuteNonQuery();
        return Path.Combine(root, "backup");
    }

    [Fact]
    public async Task Prepare_DecryptsWithImeiKeyAndRejectsWrongImei()
    {
        string backup = MakeBackupTree();
        string work = Path.Combine(root, "work");

        var stages = new Stages();
        Exception stopped = await Record.ExceptionAsync(() => AndroidBackupPreparer.PrepareAsync(
            backup, Uin, Imei, work, string.Empty, null, stages, CancellationToken.None));
        // The key opened the database; the run then ends where the offline store needs its hidden text.
        Assert.Contains(UiStrings.ReadingWechatData, stages.Seen);
        Assert.False(stopped is BackupRecoveryException wrongKey
            && wrongKey.GetErrorText() == UiStrings.BackupPasswordIncorrectOrFormatUnsupported);

        var wrongStages = new Stages();
        var error = await Assert.ThrowsAsync<BackupRecoveryException>(() => AndroidBackupPreparer.PrepareAsync(
            backup, Uin, "359881234567891", work, string.Empty, null, wrongStages, CancellationToken.None));
        Assert.Equal(UiStrings.BackupPasswordIncorrectOrFormatUnsupported, error.GetErrorText());
        Assert.DoesNotContain(UiStrings.ReadingWechatData, wrongStages.Seen);
        // Both failed runs took their session folders with them; only the account folder stays.
        Assert.Single(Directory.GetDirectories(work));
    }
}

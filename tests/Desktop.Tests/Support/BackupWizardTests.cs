using App.DiskPhotos;
using App.Records;
using ComInterop;
using Xunit;
using UiStrings = Localization.UiStrings;

namespace Desktop.Tests.Support;

/// <summary>
/// The third-party backup wizard's inspect step, through the WeChat provider of the
/// program's own catalog on a small HarmonyOS-style backup folder, and its Huawei source's commands.
/// </summary>
public sealed class BackupWizardTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("p4-wizard-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public async Task WeChatProvider_RecognisesAHarmonyBackupAndListsItsShards()
    {
        var provider = BackupCatalog.Providers.Single(candidate => candidate.Name == UiStrings.WeChatCommunication());
        var backup = Path.Combine(root, "backup");
        var app = Directory.CreateDirectory(Path.Combine(backup, "com.tencent.mm", "db")).FullName;
        File.WriteAllText(Path.Combine(backup, "manage.json"), "{}");
        var shard = Path.Combine(app, "db_storage_0.db");
        File.WriteAllBytes(shard, new byte[64]);
        File.WriteAllBytes(Path.Combine(app, "notes.db"), new byte[64]);

        var result = await provider.RunDirectory(backup);

        Assert.True(result.IsRecognized);
        Assert.Contains("manage.json", result.Evidence);
        Assert.Contains("mm_root:com.tencent.mm", result.Evidence);
        Assert.Equal([shard], result.Items.Select(item => item.GetStorageRoot()));

        // A folder with none of the markers is not recognised and lists nothing.
        var empty = Directory.CreateDirectory(Path.Combine(root, "plain")).FullName;
        File.WriteAllText(Path.Combine(empty, "readme.txt"), "x");
        var other = await provider.RunDirectory(empty);
        Assert.False(other.IsRecognized);
        Assert.Empty(other.Items);
    }

    /// <summary>
    /// Only the Huawei source (known by its id) refreshes the discovered backups and offers the import.
    /// Choosing a source or a path raises WPF's CommandManager, so the source is handed in first and
    /// the discovery returns no backup, which would set the path.
    /// </summary>
    [Fact]
    public void HuaweiSource_EnablesRefreshAndImportAndRefreshReachesDiscovery()
    {
        var huawei = BackupCatalog.Providers.Single(candidate => candidate.Id == UiStrings.HuaweiSourceId);
        var discoveries = 0;
        var viewModel = new ThirdPartyBackupRecoveryViewModel(
            sourcesOverride: [huawei],
            importHuaweiWechatToMain: (_, _, _, _) => Task.FromResult<AndroidImportRequest>(null!),
            discoverHuaweiBackups: () => { discoveries++; return []; });

        Assert.True(viewModel.IsHuaweiImportAvailable());
        Assert.True(viewModel.GetRefreshCommand().CanExecute(null));
        viewModel.GetRefreshCommand().Execute(null);
        Assert.Equal(1, discoveries);
        Assert.False(viewModel.HasDiscoveredBackups());

        // The first source of the full catalog is WeChat: no refresh, no import.
        var weChat = new ThirdPartyBackupRecoveryViewModel(
            importHuaweiWechatToMain: (_, _, _, _) => Task.FromResult<AndroidImportRequest>(null!),
            discoverHuaweiBackups: () => []);
        Assert.False(weChat.GetRefreshCommand().CanExecute(null));
        Assert.False(weChat.IsHuaweiImportAvailable());
    }
}

using WeChatDecrypt.Desktop.Services;
using Xunit;

namespace Desktop.Tests.ViewModels;

/// <summary>
/// Opening the WeChat workspace lists the accounts that the registries hold (MainViewModel's
/// account reload). Each registry's accounts must keep their kind and one cache per root.
/// </summary>
public sealed class AccountDiscoveryTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "p6-" + Guid.NewGuid().ToString("N"));

    public AccountDiscoveryTests() => Directory.CreateDirectory(root);

    public void Dispose()
    {
        try { Directory.Delete(root, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public void RegisteredAccountsComeBackWithTheirKindAndOwnCache()
    {
        string registry = Path.Combine(root, "acquisition.json");
        AndroidAcquisitionAccountRegistry.Register(registry, Path.Combine(root, "phone-a"), "Pixel-01");
        AndroidAcquisitionAccountRegistry.Register(registry, Path.Combine(root, "phone-b"), "Pixel-01");
        string qqRegistry = Path.Combine(root, "qq.json");
        QqAccountRegistry.Register(qqRegistry, "10001", Path.Combine(root, "qq"));

        var phones = AndroidAcquisitionAccountRegistry.Load(registry).Select(AndroidAcquisitionAccountRegistry.CreateAccountInfo).ToList();
        var qq = QqAccountRegistry.LoadAccounts(qqRegistry).Single();

        Assert.Equal(2, phones.Count);
        Assert.All(phones, account => Assert.True(account.IsAndroidAcquisitionAccount && !account.IsIosBackupAccount && !account.IsPcWeChatAccount));
        // One device id in two folders keeps two caches.
        Assert.NotEqual(phones[0].DataIsolationKey, phones[1].DataIsolationKey);
        Assert.True(qq.IsQqAccount);
        Assert.False(qq.IsAndroidAcquisitionAccount);
    }
}

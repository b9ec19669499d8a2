using WeChatDecrypt.Desktop.Services;
using Xunit;

namespace Desktop.Tests.Services;

/// <summary>iOS backup accounts: the registry file that lists the added account roots.</summary>
public sealed class IosBackupAccountRegistryTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("p5-iosreg-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public void RegisterOnALockedRegistryFailsWithoutDroppingTheListedAccounts()
    {
        var registry = Path.Combine(root, "ios-backup-accounts.json");
        IosBackupAccountRegistry.Register(registry, Path.Combine(root, "first"), "first");

        using (new FileStream(registry, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.ThrowsAny<IOException>(() => IosBackupAccountRegistry.Register(registry, Path.Combine(root, "second"), "second"));

        Assert.Equal(["first"], IosBackupAccountRegistry.Load(registry).Select(entry => entry.AccountId));
    }
}

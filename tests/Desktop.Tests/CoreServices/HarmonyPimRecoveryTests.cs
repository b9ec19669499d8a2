using WeChatDecrypt.Recovery.Core.PersonalData;
using Xunit;

namespace Desktop.Tests.CoreServices;

/// <summary>
/// HarmonyOS personal data. The backup's manifest file, its fields and the contact, SMS
/// and call tables are named by hidden strings, so only the refusals run here: a folder with no
/// backup manifest, and a cancelled run.
/// </summary>
public sealed class HarmonyPimRecoveryTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("p3-harmony-pim-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public async Task Recovery_RefusesAFolderWithoutAManifestAndACancelledRun()
    {
        File.WriteAllBytes(Path.Combine(root, "contact.db"), new byte[64]);

        await Assert.ThrowsAsync<FileNotFoundException>(() => HarmonyPimRecoveryService.RecoverAsync(root));

        using var cancellation = new CancellationTokenSource();
        cancellation.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => HarmonyPimRecoveryService.RecoverAsync(root, "secret", cancellation.Token));
    }
}

using System.Security.Cryptography;
using ComInterop;
using WeChatDecrypt.Desktop.Services.AndroidNoRoot;
using WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;
using Xunit;

namespace Desktop.Tests.Support;

/// <summary>
/// The step before extraction: a Xiaomi backup payload staged in a temporary folder is handed
/// out by its payload session, opened once after its length and SHA-256 are checked, and the staging
/// folder goes with the session.
/// </summary>
public sealed class BackupPayloadSessionTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "p4-payload-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(root))
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public async Task StagedPayload_OpensOnceWithItsContent_AndDisposeRemovesTheStaging()
    {
        byte[] payload = RandomNumberGenerator.GetBytes(4096);
        var (session, _) = Stage(payload);

        var candidate = Assert.Single(session.GetSources);
        Assert.Equal(XiaomiBackupCandidateKind.MainWechat, candidate.Kind);
        await using (var source = await session.OpenPayloadSourceAsync(candidate, CancellationToken.None))
        {
            var read = new byte[payload.Length];
            Assert.Equal(payload.Length, await source.ReadAtAsync(0, read));
            Assert.Equal(payload, read);
            Assert.Equal(candidate.Path, source.Identity.Sha256);
        }

        await Assert.ThrowsAsync<InvalidOperationException>(() => session.OpenPayloadSourceAsync(candidate, CancellationToken.None).AsTask());
        await session.DisposeAsync();
        Assert.False(Directory.Exists(Path.Combine(root, "owner")));
    }

    [Fact]
    public async Task ChangedPayloadOrForeignCandidate_IsRefused()
    {
        var (session, payloadPath) = Stage(RandomNumberGenerator.GetBytes(1024));
        var (other, _) = Stage(RandomNumberGenerator.GetBytes(1024), "other");

        // A candidate only opens through the session that handed it out.
        await Assert.ThrowsAsync<InvalidOperationException>(() => other.OpenPayloadSourceAsync(session.GetSources[0], CancellationToken.None).AsTask());

        // Same length, other content: the SHA-256 no longer matches the staged one.
        File.WriteAllBytes(payloadPath, new byte[1024]);
        await Assert.ThrowsAsync<InvalidDataException>(() => session.OpenPayloadSourceAsync(session.GetSources[0], CancellationToken.None).AsTask());
    }

    private (BackupPayloadSession Session, string PayloadPath) Stage(byte[] payload, string owner = "owner")
    {
        string payloadRoot = Directory.CreateDirectory(Path.Combine(root, owner, "payload")).FullName;
        string payloadPath = Path.Combine(payloadRoot, "wechat.bak");
        File.WriteAllBytes(payloadPath, payload);
        string sha256 = Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant();
        var authority = new AndroidBackupTransferStagingAuthority(Path.Combine(root, owner), payloadRoot);
        var session = new BackupPayloadSession(
            authority,
            new XiaomiTransferManifest("device-1", []),
            new XiaomiBackupLocateResult(XiaomiBackupLocateStatus.Success, AndroidBackupIssueDefaults.CreateDefault(), [], []),
            [new BackupPayloadSession.BackupCandidate(XiaomiBackupCandidateKind.MainWechat, payload.Length, sha256, payloadPath)]);
        return (session, payloadPath);
    }
}

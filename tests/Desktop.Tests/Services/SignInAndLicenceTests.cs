using Records;
using WeChatDecrypt.Desktop.Services;
using Xunit;

namespace Desktop.Tests.Services;

/// <summary>
/// The program's own AuthClient, pointed by WCD_AUTH_SERVER at the loopback sign-in stand-in, is refused
/// everything; the offline licence check accepts nothing.
/// </summary>
public sealed class SignInAndLicenceTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("p5-auth-").FullName;
    private readonly RefusingAuthServer server = new();

    public SignInAndLicenceTests() => Environment.SetEnvironmentVariable(AuthClient.BaseUrlEnvironmentVariable, server.BaseUrl);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(AuthClient.BaseUrlEnvironmentVariable, null);
        server.Dispose();
        Directory.Delete(folder, recursive: true);
    }

    private static AuthClient CreateClient() => AuthClient.CreateDefault();

    /// <summary>A stored sign-in, as the DPAPI store holds one on Windows (here DPAPI can't, so its Load gives none).</summary>
    private sealed class StoredSession : IAuthTokenStore
    {
        private AuthSession? session = new()
        {
            Username = "user@example.com",
            AccessToken = "access",
            AccessExpiresAtUtc = DateTimeOffset.UtcNow.AddHours(1),
            RefreshToken = "refresh",
            LastServerContactUtc = DateTimeOffset.UtcNow,
        };

        public AuthSession Load() => session!;
        public void Save(AuthSession saved) => session = saved;
        public void Clear() => session = null;
    }

    [Fact]
    public async Task Login_IsRefusedByTheSignInServer()
    {
        var result = await CreateClient().LoginAsync("user@example.com", "secret");

        Assert.False(result.Success);
        Assert.Equal(AuthErrorKind.Server, result.ErrorKind);
    }

    [Fact]
    public async Task Login_WithBlankCredentials_FailsBeforeAnyRequest()
    {
        var result = await CreateClient().LoginAsync("   ", "secret");

        Assert.False(result.Success);
        Assert.Equal(AuthErrorKind.InvalidCredentials, result.ErrorKind);
    }

    [Fact]
    public async Task StoredSession_RestoreAndMembership_AreRefusedByTheServer()
    {
        Assert.Equal(AuthErrorKind.Unauthorized, (await CreateClient().RestoreSessionAsync()).ErrorKind);

        // Membership and the session restore are asked of the server, which refuses.
        using var membership = new AuthClient(AuthClient.ResolveBaseUrl(), new StoredSession());
        Assert.Equal(AuthErrorKind.Server, (await membership.GetMembershipAsync()).ErrorKind);
        using var restore = new AuthClient(AuthClient.ResolveBaseUrl(), new StoredSession());
        Assert.Equal(AuthErrorKind.Server, (await restore.RestoreSessionAsync()).ErrorKind);
    }

    [Fact]
    public void Licence_StoredOrEnteredCode_StaysNotActivated()
    {
        var licencePath = Path.Combine(folder, "license.dat");
        File.WriteAllText(licencePath, "WCD1-AAAA-BBBB-CCCC");
        var licence = new LicenseService(licencePath, ReleasePublicKey.Pem, () => "0123456789abcdef");

        licence.Load();
        var activation = licence.Activate("WCD1-AAAA-BBBB-CCCC");

        Assert.Equal(LicenseStatus.NotActivated, licence.Status);
        Assert.False(activation.Succeeded);
        Assert.Equal(LicenseStatus.NotActivated, activation.Status);
    }

    [Fact]
    public async Task DeliveryGate_StaysClosedWithoutLicenceOrSignIn()
    {
        var licence = new LicenseService(Path.Combine(folder, "license.dat"), ReleasePublicKey.Pem, () => "0123456789abcdef");
        licence.Load();
        var auth = CreateClient();
        var gate = new DeliveryGate(licence, auth);

        await using (var lease = await gate.BeginLeaseAsync(DeliveryGate.ActionExport))
        {
            Assert.False(lease.Allowed);
            Assert.Equal(Localization.UiStrings.bfh(), lease.DenyMessage);
        }

        // The gate stays shut after a refused sign-in.
        await auth.LoginAsync("user@example.com", "secret");
        Assert.False(gate.HasAnyMembership);
        Assert.False((await gate.BeginLeaseAsync(DeliveryGate.ActionToolbox, "toolbox")).Allowed);
    }
}

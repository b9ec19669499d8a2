using WeChatDecrypt.Desktop.Services;
using Xunit;

namespace Desktop.Tests.P5;

/// <summary>
/// The sign-in server stand-in refuses everything, and the offline licence check accepts nothing.
/// </summary>
public sealed class SignInAndLicenceTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("p5-auth-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    private AuthClient CreateClient() => new(
        "https://auth.example",
        new DpapiAuthTokenStore(Path.Combine(folder, "auth-session.bin")),
        new RefusingAuthServer(),
        machineFingerprint: () => "0123456789abcdef");

    [Fact]
    public async Task Login_IsRefusedByTheSignInServer()
    {
        var result = await CreateClient().LoginAsync("user@example.com", "secret");

        Assert.False(result.Success);
        Assert.NotEqual(AuthErrorKind.None, result.ErrorKind);
    }

    [Fact]
    public async Task Login_WithBlankCredentials_FailsBeforeAnyRequest()
    {
        var result = await CreateClient().LoginAsync("   ", "secret");

        Assert.False(result.Success);
        Assert.Equal(AuthErrorKind.InvalidCredentials, result.ErrorKind);
    }

    [Fact]
    public async Task RestoreSession_WithNoStoredSession_IsRefused()
    {
        var result = await CreateClient().RestoreSessionAsync();

        Assert.False(result.Success);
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

        // Membership (job 7) is asked of the server, which refuses; the gate stays shut after a refused sign-in.
        Assert.False((await auth.GetMembershipAsync()).Success);
        await auth.LoginAsync("user@example.com", "secret");
        Assert.False(gate.HasAnyMembership);
        Assert.False((await gate.BeginLeaseAsync(DeliveryGate.ActionToolbox, "toolbox")).Allowed);
    }
}

using System.Security.Cryptography;
using WeChatDecrypt.Recovery.Core.Licensing;
using Xunit;

namespace Desktop.Tests.CoreServices;

/// <summary>
/// The offline licence check refuses what it was not signed for; the machine hash it
/// binds to is stable and normalised.
/// </summary>
public sealed class LicensingTests
{
    [Fact]
    public void LicenceCheckRefusesGarbageAndForeignSignatures()
    {
        using var checkKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.Equal(LicenseCodec.ValidationResult.Malformed, LicenseCodec.TryValidate("not-a-licence", checkKey, out var none));
        Assert.Null(none);

        using var foreignKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string foreign = LicenseCodec.Issue(new LicenseCodec.LicensePayload("product", "serial", new DateOnly(2099, 1, 1), LicenseCodec.NormalizeMachineHash(MachineFingerprintProvider.GetMachineFingerprintHash())), foreignKey);

        Assert.Equal(LicenseCodec.ValidationResult.BadSignature, LicenseCodec.TryValidate(foreign, checkKey, out var payload));
        Assert.Null(payload);
        Assert.Equal(MachineFingerprintProvider.GetMachineFingerprintHash(), MachineFingerprintProvider.GetMachineFingerprintHash());
    }
}

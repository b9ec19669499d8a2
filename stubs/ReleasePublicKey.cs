// Stand-in for the licence verification key (the maker's release public key), which is not part of this source.
namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// The licence verification key. The maker's public key is not part of this source, and none is
/// made here: the empty key fails to import, so LicenseService reports every stored code as not
/// activated.
/// </summary>
internal static class ReleasePublicKey
{
    public const string Pem = "";
}

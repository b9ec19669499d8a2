using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Values of GeneralMessageAssociation.Status.
/// </summary>
internal static class GeneralMessageAssociationState
{
    public const string Independent = "independent";
    public const string Resolved = "resolved";
    public const string PartiallyResolved = "partially_resolved";
    public const string UnresolvedNoMatch = "unresolved_no_match";
    public const string AssociationFailed = "association_failed";
    public const string UnsupportedSemantics = "unsupported_semantics";
}

/// <summary>
/// Name of the program's folder under the temp directory (update downloads and scripts).
/// </summary>
internal static class GuiLaunchHelper
{
    public const string TempDirectoryName = "WeChatDecrypt.Desktop";
}

/// <summary>
/// The licence verification key. The maker's public key is not part of this source, and none is
/// made here: the empty key fails to import, so LicenseService reports every stored code as not
/// activated.
/// </summary>
internal static class ReleasePublicKey
{
    public const string Pem = "";
}

/// <summary>
/// The licence that the sign-in server confirmed with a sign-in answer.
/// </summary>
public sealed class LicenseVerifyResponse
{
}

/// <summary>
/// MessageInfo.ParseStatus values of messages kept from an account snapshot before they could be
/// decoded.
/// </summary>
internal static class AccountSnapshotMessageParseStatuses
{
    public const string Pending = "pending";
    public const string Failed = "failed";
}

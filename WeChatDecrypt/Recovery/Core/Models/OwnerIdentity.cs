using System.Security.Cryptography;
using System.Text;

namespace WeChatDecrypt.Recovery.Core.Models;

/// <summary>
/// Which kind of identifier an owner value is.
/// </summary>
public enum OwnerNamespace
{
    Uin,
    Username,
    WeChatId,
    WeChatAccountId,
    Device,
    IosAccountAccountId,
    MacOsWeChatId,
}

/// <summary>
/// How far the owner of a source is established. A value checked against its namespace
/// (Verified) is the confirmed, namespace-authoritative case; the three names are one value.
/// </summary>
public enum OwnerEvidence
{
    Absent,
    DeviceScoped,
    Unverified,
    NamespaceAuthoritativeFingerprint,
    Verified = NamespaceAuthoritativeFingerprint,
    Confirmed = NamespaceAuthoritativeFingerprint,
}

/// <summary>
/// The account that owns a backup or cache, with how sure that is and why.
/// </summary>
public sealed record OwnerIdentity(OwnerNamespace Namespace, string Value, OwnerEvidence Evidence, string EvidenceNote)
{
    public const string OwnerEvidenceUnavailable = "owner evidence unavailable";
    public const string AndroidBackupEntryNote = "android backup registry entry";

    public static OwnerIdentity Verified(OwnerNamespace ownerNamespace, string value, string note)
        => new(ownerNamespace, value, OwnerEvidence.Verified, note);

    public static OwnerIdentity Unverified(OwnerNamespace ownerNamespace, string value, string note)
        => new(ownerNamespace, value, OwnerEvidence.Unverified, note);

    public static OwnerIdentity DeviceScoped(string value, string note)
        => new(OwnerNamespace.Device, value, OwnerEvidence.DeviceScoped, note);

    public static OwnerIdentity Absent(string note)
        => new(OwnerNamespace.Device, string.Empty, OwnerEvidence.Absent, note);

    /// <summary>
    /// Both owners verified in the same namespace with the same value.
    /// </summary>
    public bool IsStrongMatch(OwnerIdentity other)
        => Evidence == OwnerEvidence.Verified
            && other.Evidence == OwnerEvidence.Verified
            && Namespace == other.Namespace
            && Value.Length > 0
            && string.Equals(Value, other.Value, StringComparison.Ordinal);

    /// <summary>
    /// Parses a stored evidence name; unknown text and numbers are refused.
    /// </summary>
    public static bool TryParseEvidence(string? text, out OwnerEvidence evidence)
    {
        evidence = OwnerEvidence.Absent;
        return !string.IsNullOrWhiteSpace(text)
            && !char.IsDigit(text.TrimStart('-')[0])
            && Enum.TryParse(text, ignoreCase: false, out evidence)
            && Enum.IsDefined(evidence);
    }
}

public static class IdentityDigest
{
    /// <summary>
    /// SHA-256 over the owner (namespace, value, evidence) and the ordinally sorted peers, as
    /// lowercase hex, so the same owner and peer set always give the same digest.
    /// </summary>
    public static string Compute(OwnerIdentity owner, IEnumerable<string> peers)
    {
        var builder = new StringBuilder();
        builder.Append(owner.Namespace).Append('|').Append(owner.Value).Append('|').Append((int)owner.Evidence);
        foreach (var peer in peers.OrderBy(static peer => peer, StringComparer.Ordinal))
            builder.Append('\n').Append(peer);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()))).ToLowerInvariant();
    }
}

/*
 * Holds one contact's identity, names, account flags and location, with two derived values:
 * DisplayName prefers a non-empty remark over the nickname, and Category is worked out by
 * ContactClassifier from the username, flag fields, business marker and source kind.
 */
using WeChatDecrypt.Desktop.Helpers;

namespace WeChatDecrypt.Desktop.Models;

public class ContactInfo
{
    public string Username { get; set; } = string.Empty;
    public string NickName { get; set; } = string.Empty;
    public string? Remark { get; set; }
    public string? Alias { get; set; }

    public string DisplayName
    {
        get
        {
            // An empty remark falls back to NickName, but a whitespace-only remark is still
            // returned.
            if (!string.IsNullOrEmpty(Remark)) return Remark;
            return NickName;
        }
    }

    public string? AvatarPath { get; set; }

    public long Type { get; set; }
    public long Flag { get; set; }
    public long DeleteFlag { get; set; }
    public long VerifyFlag { get; set; }
    public bool IsBusinessAccount { get; set; }
    public ContactSourceKind SourceKind { get; set; }

    /// <summary>
    /// Recomputed on every read, so changes to the flag properties show up at once.
    /// </summary>
    public ContactCategory Category => ContactClassifier.Classify(
        Username,
        Type,
        Flag,
        DeleteFlag,
        VerifyFlag,
        IsBusinessAccount,
        SourceKind);

    public string? Country { get; set; }
    public string? Province { get; set; }
    public string? City { get; set; }
}

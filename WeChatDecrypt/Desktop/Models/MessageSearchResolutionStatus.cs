namespace WeChatDecrypt.Desktop.Models;

/// <summary>Authentication state for the database member selected by canonical identity.</summary>
public enum MessageSearchResolutionStatus
{
    /// <summary>The member is resolved.</summary>
    Resolved = 1,
    /// <summary>The snapshot is definitely unresolved.</summary>
    Unresolved = 2,
    /// <summary>The candidate is definitively rejected with the stored reason.</summary>
    Rejected = 3
}

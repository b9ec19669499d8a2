namespace WeChatDecrypt.Desktop.Models;

public static class CanonicalSearchInputKinds
{
    /// <summary>
    /// These are lowercase hyphenated literals. The spelling must stay exact to match existing
    /// values.
    /// </summary>
    public const string Canonical = "canonical";
    public const string OriginalIndex = "original-index";
}

namespace WeChatDecrypt.Desktop.Services;

public static class RecoveredEvidenceIdentitySource
{
    /// <summary>
    /// These are hyphenated tokens, unlike the underscored RecoveredEvidenceClassification values.
    /// </summary>
    public const string SourceSnapshot = "source-snapshot";
    public const string CacheFallback = "cache-fallback";
}

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Warning codes that DirectImportService.ResolveSenderContext attaches when it cannot tell for
/// sure which sender row is the account's own, so a replayed message's direction may be wrong.
/// </summary>
public static class ReplayEvidenceWarnings
{
    /// <summary>Several sender rows match the account's own user name.</summary>
    public const string SenderContextAmbiguous = "sender_context_ambiguous";

    /// <summary>No sender row matches the account's own user name.</summary>
    public const string SenderContextSelfNameMissing = "sender_context_self_name_missing";

    /// <summary>The own row was guessed as RowId 1.</summary>
    public const string SenderContextWeakHeuristic = "sender_context_weak_heuristic";
}

/*
 * Immutable record of a verdict on one pair, with both identities, who decided it, when, and the
 * stated basis.
 */
namespace WeChatDecrypt.Desktop.Services;

public sealed record MergeDecision(
    string PairA,
    string PairB,
    string PairIdentityA,
    string PairIdentityB,
    MergeVerdict Verdict,
    MergeDecidedBy DecidedBy,
    string DecidedAt,
    string Basis);

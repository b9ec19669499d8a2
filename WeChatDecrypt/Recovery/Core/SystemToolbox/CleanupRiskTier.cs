namespace WeChatDecrypt.Recovery.Core.SystemToolbox;

/// <summary>
/// How risky it is to clean a category: safe ones are selected by default.
/// </summary>
public enum CleanupRiskTier
{
    Safe = 0,
    Attention = 1,
    HighRisk = 2
}

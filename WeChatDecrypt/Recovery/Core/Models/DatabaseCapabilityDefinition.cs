/*
 * An immutable capability entry whose integration value gives both a yes-or-no integrated flag and
 * a readable label.
 */
namespace WeChatDecrypt.Recovery.Core.Models;

/// <summary>One typed WeChat database capability.</summary>
public sealed record DatabaseCapabilityDefinition(
    string Id,
    string DisplayName,
    string ParserName,
    DatabaseCapabilityIntegration Integration,
    int Order)
{
    public bool IsIntegrated => Integration == DatabaseCapabilityIntegration.Integrated;

    /// <summary>
    /// Any value other than Integrated or Legacy falls through to the default label.
    /// </summary>
    public string IntegrationDisplayName => Integration switch
    {
        DatabaseCapabilityIntegration.Integrated => "已集成",
        DatabaseCapabilityIntegration.Legacy => "旧版能力",
        _ => "候选能力",
    };
}

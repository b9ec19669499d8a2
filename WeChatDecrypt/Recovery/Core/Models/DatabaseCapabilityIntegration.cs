namespace WeChatDecrypt.Recovery.Core.Models;

/// <summary>How far a database capability is wired into the import: integrated, legacy, or a candidate.</summary>
public enum DatabaseCapabilityIntegration
{
    Candidate,
    Integrated,
    Legacy
}

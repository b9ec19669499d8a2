/*
 * Carries one read-only view of the guidance phase, reason code, prompt, masked hint, attempt and
 * progress counters, sequence and terminal-acknowledgement flags, and prints it as
 * AcquisitionGuidanceSnapshot { ... }.
 */
using System.Runtime.CompilerServices;
using System.Text;

namespace WeChatDecrypt.Recovery.Core.Stability;

/// <summary>
/// One UI-safe guidance snapshot.
/// </summary>
public sealed record AcquisitionGuidanceSnapshot(
    AcquisitionGuidanceState State,
    string ReasonCode,
    string? Prompt,
    string? MaskedUinHint,
    int PasswordAttempts,
    int MaxPasswordAttempts,
    int? ProgressPercent,
    long Sequence,
    bool IsTerminal,
    int TerminalPulseCount,
    bool RequiresAcknowledgement)
{
    public override string ToString()
    {
        var text = new StringBuilder();
        text.Append("AcquisitionGuidanceSnapshot");
        text.Append(" { ");
        // PrintMembers returns true only when it wrote a member, so the space before the brace is
        // added only then.
        if (PrintMembers(text))
            text.Append(' ');
        text.Append('}');
        return text.ToString();
    }
}

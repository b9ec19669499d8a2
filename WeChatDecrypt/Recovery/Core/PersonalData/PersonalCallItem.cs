using System.Diagnostics.CodeAnalysis;
namespace WeChatDecrypt.Recovery.Core.PersonalData;

/// <summary>通话记录。 </summary>
public sealed record PersonalCallItem(
    string Number,
    string Name,
    long DateUnixMs,
    long DurationSeconds,
    int CallType,
    bool IsDeleted,
    string RecoverySource);

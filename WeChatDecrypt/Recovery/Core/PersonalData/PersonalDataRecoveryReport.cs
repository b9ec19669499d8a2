/*
 * Holds one platform's recovery result: contacts, messages, calls, a password-needed flag, an
 * optional error reason and notes, with each list exposed as a read-only snapshot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
namespace WeChatDecrypt.Recovery.Core.PersonalData;

/// <summary>个人数据恢复结果。</summary>
public sealed record PersonalDataRecoveryReport(
    string Platform,
    IReadOnlyList<PersonalContactItem> Contacts,
    IReadOnlyList<PersonalSmsItem> Sms,
    IReadOnlyList<PersonalCallItem> Calls,
    bool NeedsPassword,
    string? ErrorReason,
    IReadOnlyList<string> Notes)
{
    /// <summary>
    /// ToArray copies each input list at construction, so later changes to the caller's lists never
    /// reach the report.
    /// </summary>
    public IReadOnlyList<PersonalContactItem> Contacts { get; } = Array.AsReadOnly(Contacts.ToArray());
    public IReadOnlyList<PersonalSmsItem> Sms { get; } = Array.AsReadOnly(Sms.ToArray());
    public IReadOnlyList<PersonalCallItem> Calls { get; } = Array.AsReadOnly(Calls.ToArray());
    public IReadOnlyList<string> Notes { get; } = Array.AsReadOnly(Notes.ToArray());
    public static string DeletedSmsRecoverySource => Resources.Messages.zX();
}

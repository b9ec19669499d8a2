/*
 * Carries a rejected budget check out of the ledger as an exception that holds the full issue
 * record.
 */
namespace AndroidBackupCrypto;

#nullable enable

using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

internal sealed class BudgetException : Exception
{
    private readonly AndroidBackupIssue issue;

    internal BudgetException(AndroidBackupIssue issue)
        : base($"Android backup sidecar rejected: {issue.Code}")
    {
        // A null issue is refused, so handlers can always read Issue.
        this.issue = issue ?? throw new ArgumentNullException(nameof(issue));
    }

    internal AndroidBackupIssue Issue => issue;
}

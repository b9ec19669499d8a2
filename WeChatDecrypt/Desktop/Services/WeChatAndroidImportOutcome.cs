/*
 * Carries the totals of an Android import as an immutable value; the constructor stores the
 * contact, session and message counts without checks, so zero or negative values pass through
 * unchanged.
 */
using System.IO.Compression;
using System.Text.Json;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Recovery.Core;
using WeChatDecrypt.Recovery.Core.Services;
using static SQLitePCL.raw;

namespace WeChatDecrypt.Desktop.Services;

public sealed class WeChatAndroidImportOutcome
{
    public WeChatAndroidImportOutcome(int contactCount, int sessionCount, int messageCount)
    {
        ContactCount = contactCount;
        SessionCount = sessionCount;
        MessageCount = messageCount;
    }

    public int ContactCount { get; }

    public int SessionCount { get; }

    public int MessageCount { get; }
}

using System.Diagnostics;
using System.IO;
using WeChatDecrypt.Recovery.Core.Models;

namespace WeChatDecrypt.Desktop.ViewModels;

/// <summary>
/// Finds the PC account that the running WeChat client is logged into: while the client runs,
/// the account whose data folder was written last. Without a running client nothing is determined.
/// </summary>
internal static class CurrentWeChatAccountDetector
{
    private static readonly string[] ClientProcessNames = { "Weixin", "WeChat" };

    internal sealed record Detection(WeChatAccountInfo? Account, bool IsWeChatRunning, string Basis)
    {
        public bool IsDetermined => Account is not null;
    }

    public static Detection DetectCurrentAccount(IReadOnlyList<WeChatAccountInfo> accounts)
    {
        var running = ClientProcessNames.Any(name => Process.GetProcessesByName(name).Length > 0);
        if (!running)
        {
            return new Detection(null, false, "WeChat 未运行");
        }

        var current = accounts
            .Where(account => account.IsPcWeChatAccount && Directory.Exists(account.DbDirectory))
            .OrderByDescending(account => Directory.GetLastWriteTimeUtc(account.DbDirectory))
            .FirstOrDefault();
        return new Detection(current, true, "最近写入的数据目录");
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace WeChatDecrypt.Recovery.Core.PersonalData;

/// <summary>
/// 一份针对 Android 浏览器历史库的<b>公开 URL 历史恢复</b>报告。
/// </summary>
public sealed record AndroidBrowserHistoryReport(
    string DatabasePath,
    string BrowserName,
    string PackageName,
    bool Succeeded,
    string? FailureReason,
    int TotalCount,
    IReadOnlyList<AndroidBrowserHistoryItem> Entries,
    IReadOnlyList<string> Diagnostics)
{
    /// <summary>只读快照列表。</summary>
    public IReadOnlyList<AndroidBrowserHistoryItem> Entries { get; } = Array.AsReadOnly(Entries.ToArray());

    /// <summary>恢复阶段的诊断记录（只读快照）。</summary>
    public IReadOnlyList<string> Diagnostics { get; } = Array.AsReadOnly(Diagnostics.ToArray());
}

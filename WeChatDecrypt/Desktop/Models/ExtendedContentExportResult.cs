/*
 * Holds the outcome of one extended-content export, and a per-domain summary whose selectability
 * and status text are computed from its counts.
 */
using System.Security.Cryptography;

namespace WeChatDecrypt.Desktop.Models;

public sealed class ExtendedContentExportResult
{
    public ExtendedContentDomain Domain { get; set; }

    public ExtendedContentExportFormat Format { get; set; }

    public int RecordCount { get; set; }

    public string OutputPath { get; set; } = string.Empty;
}

public sealed class ExtendedContentDomainSummary
{
    public ExtendedContentDomain Domain { get; set; }

    public string DisplayName { get; set; } = string.Empty;

    public long Count { get; set; }

    public long TechnicalCount { get; set; }

    public bool IsOptional { get; set; }

    /// <summary>
    /// An optional domain with zero records can't be selected, while a required domain stays
    /// selectable even at zero.
    /// </summary>
    public bool IsSelectable => !IsOptional || Count > 0;

    /// <summary>
    /// The valid count is Count minus TechnicalCount, clamped at 0. For example, Count 10 and
    /// TechnicalCount 3 give "7 条有效，3 条技术项", and Count 2 with TechnicalCount 5 shows 0 valid.
    /// </summary>
    public string StatusText => IsOptional && Count == 0
        ? "未发现记录"
        : TechnicalCount > 0
            ? $"{Math.Max(0, Count - TechnicalCount)} 条有效，{TechnicalCount} 条技术项"
            : $"{Count} 条";

    public string DisplayText => $"{DisplayName} · {StatusText}";
}

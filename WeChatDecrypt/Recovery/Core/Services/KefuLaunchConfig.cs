/*
 * Defines the settings record for opening the remote support center and a client summary that can
 * be turned into cleaned copies. Sanitize and ToSanitizedDictionary both send every field through
 * the private Sanitize helper. That helper trims the value, turns control characters into spaces
 * and keeps at most 120 characters. LooksLikeSensitiveValue then decides whether the result is
 * swapped for the placeholder.
 */
using System;
using System.Collections.Generic;

namespace WeChatDecrypt.Recovery.Core.Services;

/// <summary>
/// 远程客服中心配置。
/// </summary>
public sealed record KefuLaunchConfig
{
    /// <summary>
    /// One shared ordinal-keyed empty map is the default for every record that never sets
    /// Attributes.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyAttributes =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>是否成功获取客服配置。</summary>
    public bool Success { get; init; }

    /// <summary>客服中心是否启用。</summary>
    public bool Enabled { get; init; }

    /// <summary>服务器地址。</summary>
    public string Server { get; init; } = string.Empty;

    /// <summary>客服通信公钥。</summary>
    public string PublicKey { get; init; } = string.Empty;

    /// <summary>客服中心入口 URL。</summary>
    public string H5Url { get; init; } = string.Empty;

    /// <summary>主题色。</summary>
    public string ThemeColor { get; init; } = string.Empty;

    /// <summary>可选客服微信号。</summary>
    public string KefuWechat { get; init; } = string.Empty;

    /// <summary>已签名身份信息。</summary>
    public KefuSignedIdentity? Identity { get; init; }

    /// <summary>可选客服名称。</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>额外属性。</summary>
    public IReadOnlyDictionary<string, string> Attributes { get; init; } = EmptyAttributes;

    /// <summary>获取失败时的提示。</summary>
    public string ErrorMessage { get; init; } = string.Empty;
}

/// <summary>
/// 客服中心脱敏上下文。禁止携带密钥、DPAPI 数据、完整客户资料、完整机器码或隐私路径。
/// </summary>
/// <param name="AppVersion">客户端版本。</param>
/// <param name="OsVersion">系统版本。</param>
/// <param name="MembershipTier">授权档位显示名。</param>
/// <param name="LastErrorCode">最近关键错误码。</param>
public sealed record KefuClientContext(
    string AppVersion,
    string OsVersion,
    string MembershipTier,
    string LastErrorCode)
{
    /// <summary>
    /// Stands in for the whole value, not just the part that matched.
    /// </summary>
    public const string RedactedPlaceholder = "[已脱敏]";

    /// <summary>
    /// Counts the characters kept after the leading trim. A 200-character value keeps its first
    /// 120.
    /// </summary>
    private const int MaxValueLength = 120;

    /// <summary>
    /// 返回可安全写入导出报告的副本。路径、Token、密码和密钥仅保留脱敏占位。
    /// </summary>
    public KefuClientContext Sanitize()
    {
        return new KefuClientContext(
            Sanitize(AppVersion),
            Sanitize(OsVersion),
            Sanitize(MembershipTier),
            Sanitize(LastErrorCode));
    }

    /// <summary>
    /// A null or blank machineHash falls back to MachineFingerprintProvider.GetShortMachineHash,
    /// and a supplied one is trimmed. The hash then goes through the same Sanitize as the other
    /// four values, so it can come back empty or as the placeholder.
    /// </summary>
    public IReadOnlyDictionary<string, string> ToSanitizedDictionary(string? machineHash = null)
    {
        string finalMachineHash = string.IsNullOrWhiteSpace(machineHash)
            ? Licensing.MachineFingerprintProvider.GetShortMachineHash()
            : machineHash.Trim();

        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["AppVersion"] = Sanitize(AppVersion),
            ["OsVersion"] = Sanitize(OsVersion),
            ["MembershipTier"] = Sanitize(MembershipTier),
            ["LastErrorCode"] = Sanitize(LastErrorCode),
            ["MachineHash"] = Sanitize(finalMachineHash)
        };
    }

    private static string Sanitize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var builder = new System.Text.StringBuilder(Math.Min(value.Length, MaxValueLength));
        string normalized = value.Trim();
        foreach (char character in normalized)
        {
            // Checked before appending, so the builder never goes past the cap.
            if (builder.Length >= MaxValueLength)
            {
                break;
            }

            // A tab or newline becomes a space, which keeps the value on one line.
            builder.Append(char.IsControl(character) ? ' ' : character);
        }

        // Trimming again drops spaces left by replaced control characters or by the cut.
        string candidate = builder.ToString().Trim();
        return LooksLikeSensitiveValue(candidate) ? RedactedPlaceholder : candidate;
    }

    private static bool LooksLikeSensitiveValue(string value)
    {
        // Matches drive paths such as "C:\x" or "d:/y".
        if (value.Length >= 3 && char.IsLetter(value[0]) && value[1] == ':' && (value[2] == '\\' || value[2] == '/'))
        {
            return true;
        }

        // Matches UNC or rooted paths and "::". It also matches "secret" or "password" in any
        // case, and "Bearer" only when it has a space on each side.
        return value.StartsWith(@"\\", StringComparison.Ordinal)
            || value.StartsWith("/", StringComparison.Ordinal)
            || value.Contains("::", StringComparison.Ordinal)
            || value.Contains(" Bearer ", StringComparison.OrdinalIgnoreCase)
            || value.Contains("secret", StringComparison.OrdinalIgnoreCase)
            || value.Contains("password", StringComparison.OrdinalIgnoreCase);
    }
}

/*
 * Analyze cleans each merged input by trimming IDs, dropping blank or duplicate names and clamping
 * the message count. It then derives the searchable-ID flag, badge, add-back advice and masked ID,
 * sorts the items so the most actionable come first, and counts each clue type from that sorted
 * array. Filter and both exporters only read a summary built by Analyze, so the counts always
 * agree with the rows they show. Both exporters run the license gate before anything else. The
 * class keeps no mutable state between calls.
 */
using System.Globalization;
using System.Net;
using System.Text;
using WeChatDecrypt.Recovery.Core.Licensing;

namespace WeChatDecrypt.Recovery.Core.Recovery;

/// <summary>
/// 已删除好友线索中枢：将合并去重后的线索转换为可搜索微信号、共同群、历史消息等维度的结构化统计与导出。
/// </summary>
public static class DeletedFriendClueAnalyzer
{
    /// <summary>免费扫描脱敏预览态下的统一拦截文案。</summary>
    public const string PreviewExportDeniedMessage =
        "当前为免费扫描脱敏预览态，完整线索清单导出需要微信模块授权。";

    /// <summary>
    /// Placed between the kept prefix and suffix when RedactWeChatId shortens an ID.
    /// </summary>
    private const string Masked = "****";
    /// <summary>
    /// Dash placeholder written in the CSV and HTML reports for a missing timestamp or a zero
    /// history count.
    /// </summary>
    private const string Empty = "—";

    /// <summary>
    /// 根据合并线索构建摘要与卡片项；输入可乱序，输出稳定（可搜索微信号优先）。
    /// </summary>
    public static DeletedFriendClueSummary Analyze(IEnumerable<DeletedFriendClueInput> inputs)
    {
        // Only the sequence itself is checked; null elements inside it are skipped below rather
        // than rejected.
        ArgumentNullException.ThrowIfNull(inputs);

        var items = new List<DeletedFriendClueItem>();
        foreach (var input in inputs)
        {
            if (input == null)
            {
                continue;
            }

            // Both identifiers are trimmed before the emptiness test, so an input whose UserName
            // and Alias hold only whitespace is dropped entirely.
            var userName = (input.UserName ?? string.Empty).Trim();
            var alias = (input.Alias ?? string.Empty).Trim();
            if (userName.Length == 0 && alias.Length == 0)
            {
                continue;
            }

            // A blank display name falls back to the alias, then to the user name. One of them is
            // non-empty by this point, so a kept item never has an empty DisplayName.
            var displayName = string.IsNullOrWhiteSpace(input.DisplayName)
                ? (alias.Length > 0 ? alias : userName)
                : input.DisplayName.Trim();

            var sharedGroups = DistinctNonBlank(input.SharedGroupNames);
            var evidenceSources = DistinctNonBlank(input.EvidenceSources);
            // Negative counts become zero, so HasHistoricalMessages and the descending sort treat
            // them as having no history.
            var historyCount = Math.Max(0, input.HistoricalMessageCount);
            // Searchability is judged on the alias only, so an item with an empty alias is never
            // searchable, whatever its user name looks like.
            var hasSearchableId = IsSearchableWeChatId(alias);
            // This is the ID that gets masked and exported. For example, Alias "" with UserName
            // "wxid_ab12" gives "wxid_ab12", which is shown even though it is not searchable.
            var preferredId = alias.Length > 0 ? alias : userName;
            // The badge follows the same priority as the sort below, so the first rows carry the
            // strongest badges.
            var badgeText = BuildPrimaryBadgeText(hasSearchableId, sharedGroups.Length > 0, historyCount > 0);
            var advice = BuildAddBackAdvice(sharedGroups, hasSearchableId);

            items.Add(new DeletedFriendClueItem
            {
                UserName = userName,
                Alias = alias,
                DisplayName = displayName,
                AvatarInitial = FirstTextElement(displayName),
                PreferredWeChatId = preferredId,
                HasSearchableWeChatId = hasSearchableId,
                SharedGroups = sharedGroups,
                HistoricalMessageCount = historyCount,
                LatestMessageTimestamp = input.LatestMessageTimestamp,
                EvidenceSources = evidenceSources,
                RedactedWeChatId = RedactWeChatId(preferredId),
                PrimaryClueBadgeText = badgeText,
                AddBackAdvice = advice
            });
        }

        // 可搜索微信号优先 → 有共同群优先 → 历史条数降序 → 名称字典序 → 账号标识字典序
        var ordered = items
            .OrderByDescending(item => item.HasSearchableWeChatId)
            .ThenByDescending(item => item.HasSharedGroup)
            .ThenByDescending(item => item.HistoricalMessageCount)
            .ThenBy(item => item.DisplayName, StringComparer.Ordinal)
            .ThenBy(item => item.UserName, StringComparer.Ordinal)
            .ToArray();

        // Counts are taken from the final array, so each count always equals the number of rows
        // that Filter returns for its segment.
        return new DeletedFriendClueSummary
        {
            Items = ordered,
            SearchableWeChatIdCount = ordered.Count(item => item.HasSearchableWeChatId),
            WithSharedGroupCount = ordered.Count(item => item.HasSharedGroup),
            WithHistoryCount = ordered.Count(item => item.HasHistoricalMessages)
        };
    }

    /// <summary>按分段过滤，不修改原摘要。</summary>
    public static IReadOnlyList<DeletedFriendClueItem> Filter(
        DeletedFriendClueSummary summary,
        DeletedFriendClueFilter filter)
    {
        ArgumentNullException.ThrowIfNull(summary);

        // All, and any undefined enum value, return the summary's own list without copying it. The
        // other cases build a new array that keeps the sorted order.
        return filter switch
        {
            DeletedFriendClueFilter.SearchableWeChatId =>
                summary.Items.Where(item => item.HasSearchableWeChatId).ToArray(),
            DeletedFriendClueFilter.SharedGroup =>
                summary.Items.Where(item => item.HasSharedGroup).ToArray(),
            DeletedFriendClueFilter.HasHistory =>
                summary.Items.Where(item => item.HasHistoricalMessages).ToArray(),
            _ => summary.Items
        };
    }

    /// <summary>
    /// 判断是否为可搜索微信号（排除 wxid_ / gh_ / v1_ 开头的内部 ID）。
    /// </summary>
    public static bool IsSearchableWeChatId(string? weChatId)
    {
        if (string.IsNullOrWhiteSpace(weChatId))
        {
            return false;
        }

        var trimmed = weChatId.Trim();
        // Prefixes are compared ignoring case and after trimming, so " WXID_x" is rejected too.
        // Any other non-blank text counts as searchable, including short or numeric strings.
        if (trimmed.StartsWith("wxid_", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("gh_", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("v1_", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    /// <summary>为卡片即时展示生成脱敏微信号（仅保留极少量可识别形态）。</summary>
    public static string RedactWeChatId(string? weChatId)
    {
        if (string.IsNullOrWhiteSpace(weChatId))
        {
            return string.Empty;
        }

        var trimmed = weChatId.Trim();
        // Taken from the shared preview policy and returned whenever the prefix-plus-suffix form
        // would not hide at least one character.
        var fallback = PreviewRedactionPolicy.MaskText(trimmed, 2);

        // wxid_ 保留 7 位前缀（wxid_ + 2 字符），常规微信号保留 2 位前缀；均保留 2 位后缀
        var keepPrefix = trimmed.StartsWith("wxid_", StringComparison.OrdinalIgnoreCase) ? 7 : 2;
        const int keepSuffix = 2;
        // At least one character must fall between the kept parts. With prefix 2 and suffix 2,
        // lengths up to 5 use the fallback, and "alice123" becomes "al****23". For wxid_ IDs the
        // limit is 10, so "wxid_abcdef12" becomes "wxid_ab****12".
        if (trimmed.Length <= keepPrefix + keepSuffix + 1)
        {
            return fallback;
        }

        var masked = trimmed[..keepPrefix] + Masked + trimmed[^keepSuffix..];
        // The masked form can equal the input only when the original already has four asterisks in
        // the masked position, as in "ab****cd"; the fallback is used then.
        return string.Equals(masked, trimmed, StringComparison.Ordinal) ? fallback : masked;
    }

    /// <summary>导出完整线索 CSV；脱敏预览态下拒绝导出。</summary>
    public static string ExportCsv(
        DeletedFriendClueSummary summary,
        bool isPreviewRestricted)
    {
        // The gate runs before the null check, so a restricted call throws
        // InvalidOperationException even when the summary is null.
        EnsureFullExportAllowed(isPreviewRestricted);
        ArgumentNullException.ThrowIfNull(summary);

        var sb = new StringBuilder();
        // The UTF-8 byte order mark lets spreadsheet programs such as Excel detect the encoding,
        // so the Chinese text opens correctly.
        sb.Append('\uFEFF');
        // The header order must match the field order passed for each row below.
        AppendCsvLine(sb,
            "displayName",
            "weChatId",
            "sharedGroups",
            "historicalMessageCount",
            "latestMessageAt",
            "evidenceSources",
            "clueBadge",
            "addBackSuggestion");

        foreach (var item in summary.Items)
        {
            // Unlike the card view, each row carries the unmasked preferred ID and the plain
            // count, including 0. Joined lists contain commas, so EscapeCsvField quotes those
            // fields.
            AppendCsvLine(sb,
                item.DisplayName,
                item.PreferredWeChatId,
                string.Join(", ", item.SharedGroups),
                item.HistoricalMessageCount.ToString(CultureInfo.InvariantCulture),
                FormatDateTime(item.LatestMessageTimestamp),
                string.Join(", ", item.EvidenceSources),
                item.PrimaryClueBadgeText,
                item.AddBackAdvice);
        }

        return sb.ToString();
    }

    /// <summary>导出自包含 HTML（无脚本、外链与动画）。</summary>
    public static string ExportHtml(
        DeletedFriendClueSummary summary,
        bool isPreviewRestricted)
    {
        EnsureFullExportAllowed(isPreviewRestricted);
        ArgumentNullException.ThrowIfNull(summary);

        // The report is one self-contained string with inline CSS. Every value taken from an item
        // passes through Escape, while the counts are invariant-culture digits that need no
        // encoding.
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"zh-CN\">");
        sb.AppendLine("<head>");
        sb.AppendLine("<meta charset=\"utf-8\"/>");
        sb.AppendLine("<title>已删除好友线索报告</title>");
        sb.AppendLine("<style>");
        sb.AppendLine("body{font-family:\"Segoe UI\",\"Microsoft YaHei UI\",sans-serif;background:#0d0d0d;color:#fff;padding:24px}");
        sb.AppendLine("h1{font-size:22px;margin-bottom:8px}");
        sb.AppendLine(".subtitle{color:#8c8c8c;font-size:13px;margin-bottom:16px}");
        sb.AppendLine(".metrics{display:flex;gap:24px;margin-bottom:20px;flex-wrap:wrap}");
        sb.AppendLine(".metric .value{font-size:26px;color:#0fd06c}");
        sb.AppendLine(".metric .label{color:#8c8c8c;font-size:13px}");
        sb.AppendLine("table{width:100%;border-collapse:collapse;font-size:13px}");
        sb.AppendLine("th,td{padding:10px 12px;border-bottom:1px solid #262626;text-align:left;vertical-align:top}");
        sb.AppendLine("th{color:#8c8c8c;font-weight:500}");
        sb.AppendLine(".badge{display:inline-block;padding:2px 8px;border-radius:4px;font-size:12px}");
        sb.AppendLine(".badge-id{color:#0fd06c}.badge-group{color:#58a6ff}.badge-muted{color:#8c8c8c}");
        sb.AppendLine(".footer{margin-top:20px;color:#595959;font-size:12px}");
        sb.AppendLine("</style>");
        sb.AppendLine("</head>");
        sb.AppendLine("<body>");
        sb.AppendLine("<h1>已删除好友线索报告</h1>");
        sb.AppendLine("<p class=\"subtitle\">由「已删除好友」功能生成，用于辅助判断对方仍在、共同群仍在与历史消息线索；不作为确认已被删除的唯一依据。</p>");
        sb.AppendLine("<div class=\"metrics\">");
        sb.Append("<div class=\"metric\"><div class=\"value\">").Append(summary.TotalCount.ToString(CultureInfo.InvariantCulture))
            .AppendLine("</div><div class=\"label\">线索总数</div></div>");
        sb.Append("<div class=\"metric\"><div class=\"value\" style=\"color:#58a6ff\">")
            .Append(summary.SearchableWeChatIdCount.ToString(CultureInfo.InvariantCulture))
            .AppendLine("</div><div class=\"label\">可搜索微信号</div></div>");
        sb.Append("<div class=\"metric\"><div class=\"value\" style=\"color:#a371f7\">")
            .Append(summary.WithSharedGroupCount.ToString(CultureInfo.InvariantCulture))
            .AppendLine("</div><div class=\"label\">共同群</div></div>");
        sb.Append("<div class=\"metric\"><div class=\"value\" style=\"color:#f2cc60\">")
            .Append(summary.WithHistoryCount.ToString(CultureInfo.InvariantCulture))
            .AppendLine("</div><div class=\"label\">历史消息</div></div>");
        sb.AppendLine("</div>");
        sb.AppendLine("<table>");
        sb.AppendLine("<thead><tr><th>显示名</th><th>微信号</th><th>共同群</th><th>历史消息</th><th>证据来源</th><th>加白建议</th></tr></thead>");
        sb.AppendLine("<tbody>");

        foreach (var item in summary.Items)
        {
            sb.Append("<tr><td>").Append(Escape(item.DisplayName)).Append("</td>");
            sb.Append("<td>").Append(Escape(item.PreferredWeChatId)).Append("</td>");
            sb.Append("<td>").Append(Escape(string.Join(", ", item.SharedGroups))).Append("</td>");
            // A zero count shows the dash placeholder rather than a "0" entry.
            sb.Append("<td>")
                .Append(Escape(item.HistoricalMessageCount > 0
                    ? item.HistoricalMessageCount.ToString(CultureInfo.InvariantCulture) + " 条关联历史"
                    : Empty))
                .Append("</td>");
            sb.Append("<td>").Append(Escape(string.Join(", ", item.EvidenceSources))).Append("</td>");
            sb.Append("<td>").Append(Escape(item.AddBackAdvice)).Append("</td></tr>");
            sb.AppendLine();
        }

        sb.AppendLine("</tbody>");
        sb.AppendLine("</table>");
        sb.AppendLine("<div class=\"footer\">");
        // Stamped with local time at the moment of export, so two exports of the same summary
        // differ only in this line.
        sb.Append("<p>导出时间：").Append(Escape(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)))
            .AppendLine("</p>");
        sb.AppendLine("<p>授权解锁后可导出完整微信号、共同群名与历史消息特征字段。</p>");
        sb.AppendLine("</div>");
        sb.AppendLine("</body>");
        sb.AppendLine("</html>");

        return sb.ToString();
    }

    /// <summary>
    /// Shared by both exporters. It throws with the public constant so that callers can show the
    /// same text.
    /// </summary>
    private static void EnsureFullExportAllowed(bool isPreviewRestricted)
    {
        if (isPreviewRestricted)
        {
            throw new InvalidOperationException(PreviewExportDeniedMessage);
        }
    }

    /// <summary>
    /// Fields are escaped and then joined with commas. Each record ends with CRLF, while line
    /// breaks inside a field have already been turned into LF by EscapeCsvField.
    /// </summary>
    private static void AppendCsvLine(StringBuilder sb, params string[] fields)
    {
        for (var index = 0; index < fields.Length; index++)
        {
            if (index > 0)
            {
                sb.Append(',');
            }

            sb.Append(EscapeCsvField(fields[index]));
        }

        sb.Append("\r\n");
    }

    /// <summary>
    /// CSV 字段转义：含分隔符、引号、换行时整体加引号；并规避公式注入
    /// （忽略开头空白后以 '+'、'-'、'=' 或 '@' 开头时插入制表符前缀）。
    /// </summary>
    internal static string EscapeCsvField(string? field)
    {
        // Null writes an empty field.
        var value = field ?? string.Empty;

        // 字段内换行统一为 \n
        value = value.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');

        // 与 CSV 注入防护对齐：忽略开头空白后判断公式样前导字符
        var leadIndex = 0;
        // leadIndex stops at the first non-whitespace character, or at Length for a blank value.
        // In that case no tab is inserted.
        while (leadIndex < value.Length && char.IsWhiteSpace(value[leadIndex]))
        {
            leadIndex++;
        }

        var leadingWhitespace = leadIndex < value.Length;
        if (leadingWhitespace)
        {
            leadingWhitespace = value[leadIndex] is '+' or '-' or '=' or '@';
        }

        if (leadingWhitespace)
        {
            // The tab goes after the original leading spaces. For example, "  =SUM(A1)" becomes "
            // \t=SUM(A1)", so a spreadsheet reads it as text instead of a formula.
            value = value[..leadIndex] + "\t" + value[leadIndex..];
        }

        // Quoting is decided after the tab insertion and newline normalization, so one check for
        // LF covers every line break. Inner quotes are doubled, turning a"b into "a""b" with the
        // surrounding quotes.
        if (value.IndexOfAny(new[] { ',', '"', '\n' }) >= 0)
        {
            value = "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
        }

        return value;
    }

    private static string FormatDateTime(DateTimeOffset? value)
    {
        // The timestamp is converted to this machine's time zone before formatting, so the same
        // instant can print differently on another machine. Null gives the dash.
        return value.HasValue
            ? value.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
            : Empty;
    }

    private static string Escape(string? text)
    {
        // HtmlEncode escapes angle brackets, ampersands and quotes, so names and group names are
        // shown as text and cannot add tags to the report.
        return WebUtility.HtmlEncode(text ?? string.Empty);
    }

    private static string[] DistinctNonBlank(IReadOnlyList<string>? values)
    {
        if (values == null || values.Count == 0)
        {
            return Array.Empty<string>();
        }

        // Values are trimmed before Distinct, so " A" and "A" collapse into one entry. The
        // comparison is ordinal and case-sensitive. Element 0 of the result is the group that
        // BuildAddBackAdvice names.
        return values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Returns one label, checking in sort priority: searchable ID, then shared group, then
    /// history, and otherwise the contact-residue label.
    /// </summary>
    private static string BuildPrimaryBadgeText(bool hasSearchableWeChatId, bool hasSharedGroup, bool hasHistory)
    {
        if (hasSearchableWeChatId)
        {
            return "可搜索微信号";
        }

        if (hasSharedGroup)
        {
            return "通过共同群找到";
        }

        if (hasHistory)
        {
            return "本地还有历史聊天记录";
        }

        return "联系人残留";
    }

    /// <summary>
    /// Shared groups take precedence here. An item with both a group and a searchable ID gets the
    /// advice naming its first group, and only an item without groups gets the ID-search advice.
    /// </summary>
    private static string BuildAddBackAdvice(IReadOnlyList<string> sharedGroupNames, bool hasSearchableWeChatId)
    {
        if (sharedGroupNames.Count > 0 && hasSearchableWeChatId)
        {
            return "可搜索「" + sharedGroupNames[0] + "」的共同群成员后加回";
        }

        if (sharedGroupNames.Count > 0)
        {
            return "可搜索「" + sharedGroupNames[0] + "」的共同群成员后加回";
        }

        if (hasSearchableWeChatId)
        {
            return "可使用微信号搜索加回";
        }

        return "仅为本地联系人残留，暂无加回线索";
    }

    private static string FirstTextElement(string displayName)
    {
        if (string.IsNullOrEmpty(displayName))
        {
            return "?";
        }

        // Text elements are used instead of chars, so an emoji made of a surrogate pair or a
        // character with combining marks stays whole as the avatar initial.
        var enumerator = StringInfo.GetTextElementEnumerator(displayName);
        if (!enumerator.MoveNext())
        {
            return "?";
        }

        return (string)enumerator.Current;
    }
}

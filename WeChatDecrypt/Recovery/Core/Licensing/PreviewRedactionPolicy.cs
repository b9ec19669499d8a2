/*
 * Masks text shown in free preview mode. Apply is the entry point: unrestricted callers get the
 * text back unchanged, and restricted callers are routed by PreviewRedactionKind to MaskText,
 * MaskSnippet, MaskPhoneNumber or MaskFileName. MaskText works on the first non-empty line,
 * counted in grapheme clusters, and keeps at most a short non-digit prefix before a fixed-length
 * mask, so the output length does not reveal the original length. Bracketed message-type labels
 * and text containing the pending-dictionary marker pass through unmasked.
 */
using System.Globalization;

namespace WeChatDecrypt.Recovery.Core.Licensing;

/// <summary>
/// 免费扫描预览模式的文本脱敏策略。
/// 免费状态下联系人与记录统计仍可看到，
/// 但消息正文、已删除原文与原图媒体一律遮蔽，只有登录会员或激活卡密后才解锁完整内容。
/// </summary>
public static class PreviewRedactionPolicy
{
    public const string PreviewBannerTitle = "免费扫描预览模式";

    public const string PreviewBannerDescription = "已展示真实联系人与记录统计，消息正文、已删原文与原图媒体已脱敏保护。登录会员或激活卡密后立即解锁完整原文与导出。";

    public const string MediaUnlockRequiredHint = "当前为免费扫描预览模式：查看原图、播放语音与保存文件需要会员授权，请先登录账号或激活卡密。";

    /// <summary>短文本与电话号码遮蔽时使用的占位符。</summary>
    private const string FullMask = "••••";

    /// <summary>极短文本（≤2 字）、空行与过短号码统一为定长占位，避免短消息泄露。</summary>
    private const string TinyMask = "••";

    /// <summary>较长文本保留开头后统一折叠的定长占位。</summary>
    private const string FixedEvidenceMask = "••••••";

    /// <summary>固定占位提示，文本包含它时原样保留。</summary>
    private const string PendingDictionaryPlaceholder = "待字典";

    /// <summary>
    /// Only the first non-empty line is considered, so later lines never appear in the output.
    /// </summary>
    public static string MaskText(string? text, int keepLeading = 3)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return text ?? string.Empty;
        }

        string normalized = NormalizeFirstNonEmptyLine(text.Trim());
        if (normalized.Length == 0)
        {
            return TinyMask;
        }

        // Placeholders are returned as they are, so labels such as "[image]" stay readable.
        if (IsDesktopSessionOrMediaPlaceholder(normalized))
        {
            return normalized;
        }

        // Counts grapheme clusters rather than chars, so an emoji sequence or a letter with
        // combining marks counts as one.
        var graphemes = SplitTextElements(normalized);

        if (graphemes.Count <= 2)
        {
            return TinyMask;
        }

        // Texts of 3–6 graphemes keep only the first grapheme, unless it is a digit: "hello" gives
        // "h••••", while "12345" gives "••••".
        if (graphemes.Count <= 6)
        {
            // 短文本只保留首个非数字字素（例如「验证码 13800138000」
            // 里的「验」），自后全部遮蔽，不再透露后续的任何细节。
            return IsDigitSegment(graphemes[0]) ? FullMask : graphemes[0] + FullMask;
        }

        // Clamp keeps a negative keepLeading at zero and never lets it exceed the grapheme count.
        int maxKeep = Math.Clamp(keepLeading, 0, graphemes.Count);
        var head = new System.Text.StringBuilder();
        for (int index = 0; index < maxKeep; index++)
        {
            // 遇到第一个数字即停止，避免保留的开头里出现数字片段。
            if (IsDigitSegment(graphemes[index])) break;
            head.Append(graphemes[index]);
        }

        // With keepLeading 3, "hello world" gives "hel••••••", and "ab12cdefg" stops at the first
        // digit, giving "ab••••••".
        return head + FixedEvidenceMask;
    }

    public static string MaskSnippet(string? text)
    {
        return MaskText(text, keepLeading: 2);
    }

    /// <summary>
    /// Uses only the digits: "138-0013-8000" has 11 and gives "138••••00", "12345" gives "1••••",
    /// and fewer than 3 digits give "••".
    /// </summary>
    public static string MaskPhoneNumber(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone))
        {
            return phone ?? string.Empty;
        }

        var digits = new System.Text.StringBuilder(phone.Length);
        foreach (char c in phone)
        {
            if (char.IsDigit(c))
            {
                digits.Append(c);
            }
        }

        int digitCount = digits.Length;
        if (digitCount >= 7)
        {
            return digits.ToString(0, 3) + FullMask + digits.ToString(digitCount - 2, 2);
        }

        if (digitCount >= 3)
        {
            return digits.ToString(0, 1) + FullMask;
        }

        return TinyMask;
    }

    /// <summary>
    /// Keeps a plausible extension and masks the name with a two-grapheme prefix: "report.pdf"
    /// gives "r••••.pdf".
    /// </summary>
    public static string MaskFileName(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return fileName ?? string.Empty;
        }

        string trimmed = fileName.Trim();
        int extensionIndex = trimmed.LastIndexOf('.');
        // Requires a dot that is neither first nor last, so ".bashrc" and "name." are masked
        // whole.
        if (extensionIndex > 0 && extensionIndex < trimmed.Length - 1)
        {
            string extension = trimmed[extensionIndex..];
            // Extensions containing digits, such as ".mp3", fail this check, so "a.mp3" is masked
            // whole as "a••••".
            if (IsSafeFileExtension(extension))
            {
                return MaskText(trimmed[..extensionIndex], keepLeading: 2) + extension;
            }
        }

        return MaskText(trimmed, keepLeading: 2);
    }

    /// <summary>
    /// 根据当前授权状态决定是否脱敏。免费扫描预览模式下文本原文一律遮蔽，只有登录会员或
    /// 激活卡密后才透传真实内容。
    /// </summary>
    public static string Apply(string? text, bool isPreviewRestricted, PreviewRedactionKind kind = PreviewRedactionKind.Text)
    {
        if (!isPreviewRestricted)
        {
            return text ?? string.Empty;
        }

        // Any kind not listed, including Text, falls back to MaskText with its default prefix of
        // three.
        return kind switch
        {
            PreviewRedactionKind.Snippet => MaskSnippet(text),
            PreviewRedactionKind.Phone => MaskPhoneNumber(text),
            PreviewRedactionKind.FileName => MaskFileName(text),
            _ => MaskText(text),
        };
    }

    private static string NormalizeFirstNonEmptyLine(string text)
    {
        // Stripping '\r' handles both Windows and Unix line endings.
        foreach (string line in text.Split('\n'))
        {
            string normalizedLine = line.TrimEnd('\r').Trim();
            if (normalizedLine.Length > 0)
            {
                return normalizedLine;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Accepts text holding only one or more bracketed labels separated by whitespace, each 1–8
    /// characters with no digits; "[img] [voice]" passes, while "[img] hi" and "[12345]" do not.
    /// </summary>
    private static bool IsDesktopSessionOrMediaPlaceholder(string value)
    {
        if (value.Contains(PendingDictionaryPlaceholder, StringComparison.Ordinal))
        {
            return true;
        }

        if (value.Length == 0 || value[0] != '[')
        {
            return false;
        }

        bool foundMessageTypePlaceholder = false;
        int index = 0;
        while (index < value.Length)
        {
            char character = value[index];
            if (char.IsWhiteSpace(character))
            {
                index++;
                continue;
            }

            if (character != '[')
            {
                return false;
            }

            int closeIndex = value.IndexOf(']', index + 1);
            if (closeIndex < 0)
            {
                return false;
            }

            string messageTypeLabel = value[(index + 1)..closeIndex];
            if (messageTypeLabel.Length == 0 || messageTypeLabel.Length > 8)
            {
                return false;
            }
            foreach (char labelCharacter in messageTypeLabel)
            {
                if (char.IsDigit(labelCharacter))
                {
                    return false;
                }
            }

            foundMessageTypePlaceholder = true;
            index = closeIndex + 1;
        }

        return foundMessageTypePlaceholder;
    }

    /// <summary>扩展名（含点共 2–9 位，不含数字与空白）才单独保留。</summary>
    private static bool IsSafeFileExtension(string extension)
    {
        // Length includes the dot, so ".c" is the shortest accepted extension and ".markdown" the
        // longest.
        if (extension.Length < 2 || extension.Length > 9)
        {
            return false;
        }

        foreach (char c in extension)
        {
            if (char.IsDigit(c) || char.IsWhiteSpace(c))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>按 Unicode 字素簇聚合（组合字符/ZWJ emoji 视作一个字）。</summary>
    private static List<string> SplitTextElements(string value)
    {
        var elements = new List<string>(value.Length);
        TextElementEnumerator enumerator = StringInfo.GetTextElementEnumerator(value);
        while (enumerator.MoveNext())
        {
            elements.Add(enumerator.GetTextElement());
        }
        return elements;
    }

    /// <summary>字素簇是否整段由数字组成（手机号、证件号常见）。</summary>
    private static bool IsDigitSegment(string element)
    {
        if (element.Length == 0)
        {
            return false;
        }

        foreach (char character in element)
        {
            if (!char.IsDigit(character))
            {
                return false;
            }
        }

        return true;
    }
}

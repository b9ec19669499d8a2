namespace WeChatDecrypt.Recovery.Core.Douyin;

/// <summary>可导出的展示文本。</summary>
public sealed record DouyinFormattedMessage(string Category, string DisplayText, string? QuotedText = null, int? DurationSeconds = null);

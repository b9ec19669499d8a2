using WeChatDecrypt.Desktop.Services;

namespace WeChatDecrypt.Desktop.ViewModels;

public sealed record MergePendingReviewItem(
    PendingPairEntry Pair,
    string Title,
    string Evidence,
    string Restriction)
{
    /// <summary>
    /// Shown for a side with no source attached. The matching channel label falls back to empty
    /// instead.
    /// </summary>
    internal const string UnmountedSourceText = "未挂载来源";

    internal MergeReviewSource? LeftSource { get; init; }

    internal MergeReviewSource? RightSource { get; init; }

    public string LeftSourceLabel => LeftSource?.Label ?? UnmountedSourceText;

    public string LeftChannelLabel => LeftSource?.ChannelLabel ?? string.Empty;

    public string RightSourceLabel => RightSource?.Label ?? UnmountedSourceText;

    public string RightChannelLabel => RightSource?.ChannelLabel ?? string.Empty;
}

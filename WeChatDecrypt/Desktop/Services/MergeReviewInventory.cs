using System.Collections.Generic;
using System.Linq;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>Reviewable source identity shown before the merge confirmation.</summary>
public sealed record MergeReviewSource(string Label, MergeWorkflowSource Source)
{
    /// <summary>
    /// Only Pc4x and IosBackup get their own label. Every other channel, Awb included, shares the
    /// fallback label.
    /// </summary>
    public string ChannelLabel => Source.Channel switch
    {
        MemberChannel.Pc4x => Localization.UiStrings.cU(),
        MemberChannel.IosBackup => Localization.UiStrings.cu(),
        _ => Localization.UiStrings.cV()
    };
}

/// <summary>A loaded file deliberately excluded from its logical account with the exact reason.</summary>
public sealed record MergeExcludedSource(string Label, string Reason);

/// <summary>Observed scope of a merge review, including excluded files.</summary>
public sealed record MergeReviewInventory(
    IReadOnlyList<MergeReviewSource> Sources,
    IReadOnlyList<MergeExcludedSource> Exclusions);

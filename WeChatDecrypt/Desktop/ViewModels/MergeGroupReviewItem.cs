using WeChatDecrypt.Desktop.Services;

namespace WeChatDecrypt.Desktop.ViewModels;

/// <summary>
/// Display row for a merge group. Both fields are strings shown as given.
/// </summary>
public sealed record MergeGroupReviewItem(string Title, string Sources);

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Caption classifications that EmoticonParser writes: a caption whose package row is missing is
/// classified as unavailable.
/// </summary>
public static class EmoticonClassification
{
    public const string Unavailable = "orphan-caption";
}

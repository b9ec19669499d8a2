namespace WeChatDecrypt.Desktop.Services;

public enum MergeAutoTier
{
    StrongOnly,
    Inferred
}

public enum MergeDecidedBy
{
    Auto,
    User
}

public enum MergePairKind
{
    Independent,
    Pending,
    Linked,
    Separated,
    Suspended
}

public enum MergeUserChoice
{
    Link,
    Separate,
    Later
}

/// <summary>
/// This repeats two MergePairKind names with different integers: Linked is 0 here but 2 there.
/// </summary>
public enum MergeVerdict
{
    Linked,
    Separated
}

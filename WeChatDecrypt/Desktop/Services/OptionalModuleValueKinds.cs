namespace WeChatDecrypt.Desktop.Services;

/// <summary>Storage classes that OptionalModuleParser writes into OptionalModuleValue.StorageClass.</summary>
public static class OptionalModuleValueKinds
{
    public const string Text = "text";
    public const string Integer = "integer";
    public const string Real = "real";
    public const string Blob = "blob";
}

namespace WeChatDecrypt.Desktop.ViewModels;

/// <summary>Module ids of features that a plan or licence grants on their own.</summary>
public static class ModuleAccess
{
    public const string DeletedFriends = "deleted-friends";
}

/// <summary>The actions that a delivery lease is taken for.</summary>
public static class DeliveryChannel
{
    public const string Export = "export";
}

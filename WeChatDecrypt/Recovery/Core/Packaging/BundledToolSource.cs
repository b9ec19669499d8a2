namespace WeChatDecrypt.Recovery.Core.Packaging;

public enum BundledToolSource
{
    EnvironmentOverride,
    BundledTools,
    UserInstalledTools,
    Path,
}

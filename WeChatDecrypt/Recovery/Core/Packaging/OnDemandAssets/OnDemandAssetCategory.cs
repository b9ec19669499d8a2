namespace WeChatDecrypt.Recovery.Core.Packaging.OnDemandAssets;

/// <summary>What kind of add-on an on-demand asset is.</summary>
public enum OnDemandAssetCategory
{
    Model,
    ToolBundle,
}

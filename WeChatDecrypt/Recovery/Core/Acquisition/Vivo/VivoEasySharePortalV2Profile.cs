namespace WeChatDecrypt.Recovery.Core.Acquisition.Vivo;

/// <summary>The EasyShare portal (v2) API layout: the endpoint paths the client resolves.</summary>
public sealed record VivoEasySharePortalV2Profile(VivoEasyShareEndpoints Endpoints)
{
    public static VivoEasySharePortalV2Profile Default { get; } = new(new VivoEasyShareEndpoints());
}

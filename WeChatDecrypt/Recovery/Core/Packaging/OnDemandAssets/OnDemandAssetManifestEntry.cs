/*
 * One override from an asset manifest: the asset id and the fields the manifest supplies; each
 * absent field is null, so the catalog value is kept.
 */
namespace WeChatDecrypt.Recovery.Core.Packaging.OnDemandAssets;

public sealed record OnDemandAssetManifestEntry(
    string Id,
    string? Url,
    string? RelativePath,
    string? Sha256,
    long? MaxBytes,
    long? EstimatedSizeBytes,
    string? RelativeTargetPath);

/*
 * Describes one add-on download: its URL, optional expected SHA-256, size estimate and byte cap,
 * licence text and override variable.
 */
namespace WeChatDecrypt.Recovery.Core.Packaging.OnDemandAssets;
public sealed record OnDemandAssetDescriptor(string Id, string DisplayName, OnDemandAssetCategory Category, string RelativeTargetPath, string DefaultFileName, string DownloadUrl, string? ExpectedSha256, long EstimatedSizeBytes, long MaxBytes, string LicenseNotice, string EnvironmentOverrideVar);

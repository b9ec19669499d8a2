namespace WeChatDecrypt.Recovery.Core.Packaging.OnDemandAssets;

public enum AssetDownloadStatus
{
    Downloaded,
    AlreadyValid,
    ReadyFromUserPackageCache,
    SizeMismatch,
    ChecksumMismatch,
    ManifestInvalid,
    InvalidDescriptor,
    Failed,
    Cancelled,
}

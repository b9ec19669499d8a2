namespace WeChatDecrypt.Desktop.Services.AndroidNoRoot;

/// <summary>
/// What one Xiaomi backup transfer copied from the device: the device and the files staged.
/// </summary>
internal sealed record XiaomiTransferManifest(string DeviceId, IReadOnlyList<Caching.StoredFile> Files);

// Stand-in for the phone transport (MTP/ADB file access to a connected Xiaomi phone) that the
// Xiaomi main-WeChat wizard lists devices and copies backup snapshots through. No transport is
// available on this machine, so the session sees no connected device; the wizard's listing, staging
// and recovery code runs against any ITransferSession handed in through MainViewModel.AccountProvider.

namespace ResponseWaiting;

internal sealed class PropertyReader : Caching.ITransferSession
{
    public Task<IReadOnlyList<Caching.RuntimeDevice>> ListEntriesAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<Caching.RuntimeDevice>>(Array.Empty<Caching.RuntimeDevice>());

    public Task<IReadOnlyList<Caching.StoredFile>> ListItemsAsync(string deviceId, string path, CancellationToken cancellationToken) =>
        throw new InvalidOperationException(Caching.TransferErrorCodes.DeviceNotSelected);

    public Task<Caching.StoredFile> GetItemAsync(string deviceId, string path, CancellationToken cancellationToken) =>
        throw new InvalidOperationException(Caching.TransferErrorCodes.DeviceNotSelected);

    public Task CopyItemAsync(string deviceId, string path, Stream destination, IProgress<long> progress, CancellationToken cancellationToken) =>
        throw new InvalidOperationException(Caching.TransferErrorCodes.DeviceNotSelected);

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

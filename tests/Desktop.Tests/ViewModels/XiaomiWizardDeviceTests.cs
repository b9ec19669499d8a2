using App.Http;
using AdbBackup;
using Caching;
using ComInterop;
using Xunit;

namespace Desktop.Tests.ViewModels;

/// <summary>
/// The Xiaomi main-WeChat wizard that MainViewModel opens: the coordinator lists
/// the devices a transfer session shows, their backup snapshots newest first, and copies a snapshot
/// within its limits. The session here is a folder standing in for the phone.
/// </summary>
public sealed class XiaomiWizardDeviceTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "p6-xiaomi-" + Guid.NewGuid().ToString("N"));

    public XiaomiWizardDeviceTests() => Directory.CreateDirectory(root);

    public void Dispose()
    {
        try { Directory.Delete(root, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public async Task DevicesAndSnapshotsAreListed_AndASnapshotIsCopied()
    {
        var phone = new FolderPhone(root, "phone-1");
        phone.Add($"{BackupScanner.BackupRoot}/20240101_000000/wechat.bak", new byte[300]);
        phone.Add($"{BackupScanner.BackupRoot}/20240301_120000/wechat.bak", new byte[500]);
        phone.Add($"{BackupScanner.BackupRoot}/20240301_120000/descript.xml", new byte[20]);
        var sync = CreateSync(phone, new ScanLimits(32, 4096, 8192, 1024, 4096));
        var coordinator = new ExportCoordinator(sync);

        var devices = await coordinator.ListAccountsAsync(CancellationToken.None);
        var snapshots = await coordinator.NextRecordAsync(devices.OpenKey(0), CancellationToken.None);

        Assert.Equal("phone-1", Assert.Single(devices.Slots).DeviceId);
        Assert.EndsWith("20240301_120000", snapshots.Stats[0].SnapshotId);
        Assert.Equal(2, snapshots.Stats.Count);

        var target = Path.Combine(root, "staged");
        var manifest = await sync.CopySnapshotAsync("phone-1", snapshots.Stats[0].SnapshotId, target, null, CancellationToken.None);
        Assert.Equal(2, manifest.Files.Count);
        Assert.Equal(500, new FileInfo(Path.Combine(target, "wechat.bak")).Length);
    }

    [Fact]
    public async Task SnapshotOverItsLimitsOrChangedInTransit_IsRefused()
    {
        var phone = new FolderPhone(root, "phone-1");
        phone.Add($"{BackupScanner.BackupRoot}/s1/wechat.bak", new byte[2048]);
        var tight = CreateSync(phone, new ScanLimits(32, 4096, 8192, 1024, 4096));

        var budget = await Assert.ThrowsAsync<InvalidDataException>(() =>
            tight.CopySnapshotAsync("phone-1", $"{BackupScanner.BackupRoot}/s1", Path.Combine(root, "a"), null, CancellationToken.None));
        Assert.Equal(TransferErrorCodes.BudgetExceeded, budget.Message);

        phone.ShortCopy = true;
        var loose = CreateSync(phone, new ScanLimits(32, 4096, 8192, 4096, 8192));
        var integrity = await Assert.ThrowsAsync<InvalidDataException>(() =>
            loose.CopySnapshotAsync("phone-1", $"{BackupScanner.BackupRoot}/s1", Path.Combine(root, "b"), null, CancellationToken.None));
        Assert.Equal(TransferErrorCodes.TransferIntegrityFailed, integrity.Message);
    }

    private static SyncService CreateSync(FolderPhone phone, ScanLimits limits) =>
        new(new BackupDataSource(_ => Task.FromResult<IReadOnlyList<ServiceEndpoint>>([]), phone.ListEntriesAsync),
            phone,
            new BackupScanner(),
            new XiaomiBackupTransferService(),
            limits);

    /// <summary>A phone whose storage is a local folder.</summary>
    private sealed class FolderPhone(string root, string deviceId) : ITransferSession
    {
        private readonly string storage = Path.Combine(root, "device");

        public bool ShortCopy { get; set; }

        public void Add(string path, byte[] content)
        {
            var full = Path.Combine(storage, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllBytes(full, content);
        }

        public Task<IReadOnlyList<RuntimeDevice>> ListEntriesAsync(CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<RuntimeDevice>>([new RuntimeDevice(deviceId)]);

        public Task<IReadOnlyList<StoredFile>> ListItemsAsync(string device, string path, CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<StoredFile>>(Directory.EnumerateFileSystemEntries(Path.Combine(storage, path))
                .Select(entry => new StoredFile(path + "/" + Path.GetFileName(entry), File.Exists(entry) ? new FileInfo(entry).Length : 0))
                .ToList());

        public Task<StoredFile> GetItemAsync(string device, string path, CancellationToken cancellationToken) =>
            Task.FromResult(new StoredFile(path, new FileInfo(Path.Combine(storage, path)).Length));

        public async Task CopyItemAsync(string device, string path, Stream destination, IProgress<long> progress, CancellationToken cancellationToken)
        {
            var bytes = await File.ReadAllBytesAsync(Path.Combine(storage, path), cancellationToken);
            await destination.WriteAsync(ShortCopy ? bytes.AsMemory(0, bytes.Length / 2) : bytes, cancellationToken);
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}

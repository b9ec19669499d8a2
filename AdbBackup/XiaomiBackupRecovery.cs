using System.IO;
using System.Security.Cryptography;
using ComInterop;
using WeChatDecrypt.Desktop.Services.AndroidNoRoot;
using WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

// The Xiaomi main-WeChat wizard's device side: which devices and backup snapshots a transfer
// session offers, and staging one snapshot for the recovery (MainViewModel.OpenXiaomiMainWechatRecoveryAsync).

namespace AdbBackup
{
    /// <summary>A network address a device service answers on.</summary>
    internal sealed record ServiceEndpoint(string Host, int Port);
}

namespace App.Http
{
    using AdbBackup;
    using Caching;

    /// <summary>Where the devices come from: the network endpoints and the session's connected devices.</summary>
    internal sealed class BackupDataSource
    {
        private readonly Func<CancellationToken, Task<IReadOnlyList<ServiceEndpoint>>> endpoints;
        private readonly Func<CancellationToken, Task<IReadOnlyList<RuntimeDevice>>> devices;

        public BackupDataSource(
            Func<CancellationToken, Task<IReadOnlyList<ServiceEndpoint>>> endpoints,
            Func<CancellationToken, Task<IReadOnlyList<RuntimeDevice>>> devices)
        {
            this.endpoints = endpoints;
            this.devices = devices;
        }

        public Task<IReadOnlyList<ServiceEndpoint>> ListEndpointsAsync(CancellationToken cancellationToken) => endpoints(cancellationToken);

        public Task<IReadOnlyList<RuntimeDevice>> ListDevicesAsync(CancellationToken cancellationToken) => devices(cancellationToken);
    }
}

namespace Caching
{
    /// <summary>
    /// The bounds of one staging: folder depth, timestamp folders, candidate files, the largest
    /// single file and the bytes of the whole snapshot.
    /// </summary>
    internal sealed record ScanLimits(int MaxDepth, int MaxTimestampDirectories, int MaxCandidateFiles, long MaxFileBytes, long MaxTotalBytes);

    /// <summary>Lists the backup snapshots (timestamp folders under MIUI/backup/AllBackup) a device shows.</summary>
    internal sealed class BackupScanner
    {
        internal const string BackupRoot = "MIUI/backup/AllBackup";

        public async Task<IReadOnlyList<EntryStats>> ListSnapshotsAsync(ITransferSession session, string deviceId, CancellationToken cancellationToken)
        {
            var items = await session.ListItemsAsync(deviceId, BackupRoot, cancellationToken);
            return items
                .OrderByDescending(item => item.Path, StringComparer.Ordinal)
                .Select(item => new EntryStats(item.Path))
                .ToList();
        }
    }

    /// <summary>The wizard's two listings and the staging of the chosen snapshot.</summary>
    internal sealed class ExportCoordinator
    {
        private readonly ComInterop.SyncService sync;

        public ExportCoordinator(ComInterop.SyncService sync) => this.sync = sync;

        public async Task<SnapshotSet> ListAccountsAsync(CancellationToken cancellationToken)
        {
            var devices = await sync.ListDevicesAsync(cancellationToken);
            return new SnapshotSet(devices.Select(device => new SlotInfo(device.Id)).ToList());
        }

        public async Task<SnapshotView> NextRecordAsync(LookupKey key, CancellationToken cancellationToken) =>
            new(key, await sync.ListSnapshotsAsync(key.Slot.DeviceId, cancellationToken));

        /// <summary>
        /// Copies the snapshot into the transfer root, locates its WeChat backup files there and
        /// hands them out through a payload session that owns the staged copy.
        /// </summary>
        public async Task<BackupPayloadSession> StageAsync(LookupResult lookup, string transferRoot, IProgress<FileRecordWithKind>? progress, CancellationToken cancellationToken)
        {
            var payloadRoot = Directory.CreateDirectory(Path.Combine(transferRoot, "payload")).FullName;
            var snapshotRoot = Path.Combine(payloadRoot, Path.GetFileName(lookup.Entry.SnapshotId.TrimEnd('/', '\\')));
            var manifest = await sync.CopySnapshotAsync(lookup.Key.Slot.DeviceId, lookup.Entry.SnapshotId, snapshotRoot, progress, cancellationToken);
            var locate = await XiaomiWechatBackupLocator.LocateAsync(
                snapshotRoot,
                new XiaomiBackupLocateOptions(sync.Limits.MaxTimestampDirectories, sync.Limits.MaxCandidateFiles),
                cancellationToken);
            var candidates = new List<BackupPayloadSession.BackupCandidate>();
            foreach (var candidate in locate.Candidates)
            {
                await using var stream = File.OpenRead(candidate.AbsolutePath);
                var sha256 = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken)).ToLowerInvariant();
                candidates.Add(new BackupPayloadSession.BackupCandidate(candidate.Kind, candidate.Length, sha256, candidate.AbsolutePath));
            }

            return new BackupPayloadSession(new AndroidBackupTransferStagingAuthority(transferRoot, payloadRoot), manifest, locate, candidates);
        }
    }
}

namespace ComInterop
{
    using App.Http;
    using Caching;

    /// <summary>Copies one snapshot's files from the device into a local folder, within the limits.</summary>
    internal sealed class XiaomiBackupTransferService
    {
        public async Task<XiaomiTransferManifest> CopySnapshotAsync(
            ITransferSession session,
            string deviceId,
            string snapshotPath,
            string destinationDirectory,
            ScanLimits limits,
            IProgress<FileRecordWithKind>? progress,
            CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(destinationDirectory);
            var files = await session.ListItemsAsync(deviceId, snapshotPath, cancellationToken);
            if (files.Count > limits.MaxCandidateFiles || files.Sum(file => file.Length) > limits.MaxTotalBytes || files.Any(file => file.Length > limits.MaxFileBytes))
            {
                throw new InvalidDataException(TransferErrorCodes.BudgetExceeded);
            }

            foreach (var file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var target = Path.Combine(destinationDirectory, Path.GetFileName(file.Path.TrimEnd('/', '\\')));
                var stamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                await using (var output = File.Create(target))
                {
                    var copied = new Progress<long>(bytes => progress?.Report(new FileRecordWithKind(file.Path, bytes, stamp, TransferStage.Copying)));
                    await session.CopyItemAsync(deviceId, file.Path, output, copied, cancellationToken);
                }

                if (new FileInfo(target).Length != file.Length)
                {
                    throw new InvalidDataException(TransferErrorCodes.TransferIntegrityFailed);
                }

                progress?.Report(new FileRecordWithKind(file.Path, file.Length, stamp, TransferStage.Verifying));
            }

            return new XiaomiTransferManifest(deviceId, files);
        }
    }

    /// <summary>The device side of one recovery: its devices, their snapshots and copying one.</summary>
    internal sealed class SyncService
    {
        private readonly BackupDataSource source;
        private readonly ITransferSession session;
        private readonly BackupScanner scanner;
        private readonly XiaomiBackupTransferService transfer;

        public SyncService(BackupDataSource source, ITransferSession session, BackupScanner scanner, XiaomiBackupTransferService transfer, ScanLimits limits)
        {
            this.source = source;
            this.session = session;
            this.scanner = scanner;
            this.transfer = transfer;
            Limits = limits;
        }

        public ScanLimits Limits { get; }

        public Task<IReadOnlyList<RuntimeDevice>> ListDevicesAsync(CancellationToken cancellationToken) => source.ListDevicesAsync(cancellationToken);

        public Task<IReadOnlyList<EntryStats>> ListSnapshotsAsync(string deviceId, CancellationToken cancellationToken) =>
            scanner.ListSnapshotsAsync(session, deviceId, cancellationToken);

        public Task<XiaomiTransferManifest> CopySnapshotAsync(string deviceId, string snapshotPath, string destinationDirectory, IProgress<FileRecordWithKind>? progress, CancellationToken cancellationToken) =>
            transfer.CopySnapshotAsync(session, deviceId, snapshotPath, destinationDirectory, Limits, progress, cancellationToken);
    }
}

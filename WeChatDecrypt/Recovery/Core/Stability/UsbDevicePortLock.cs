/*
 * Keeps two acquisitions from driving one USB device at once: the device key (serial or port) is
 * reduced to a SHA-256 identity and locked through LeaseManager under its own namespace, the same
 * way DirectoryTaskMutex locks destination folders.
 */
using System.Diagnostics.CodeAnalysis;
using Carving;

namespace WeChatDecrypt.Recovery.Core.Stability;

public sealed class UsbDevicePortLock
{
    private readonly LeaseManager implementation;

    public UsbDevicePortLock(string? lockRoot = null)
    {
        implementation = new("weixin-recovery-usb-device-port-v1", lockRoot);
    }

    public bool TryAcquire(string deviceKey, string taskName, [NotNullWhen(true)] out UsbDevicePortLease? lease)
    {
        var acquired = implementation.TryAcquire(Identity(deviceKey), taskName, out var fileLease, out _);
        lease = acquired ? new UsbDevicePortLease(fileLease!) : null;
        return acquired;
    }

    public async Task<IDisposable> AcquireAsync(string deviceKey, string taskName, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var fileLease = await implementation.AcquireAsync(Identity(deviceKey), taskName, timeout, _ => new UsbDevicePortLockTimeoutException(), cancellationToken).ConfigureAwait(false);
        return new UsbDevicePortLease(fileLease);
    }

    private static string Identity(string deviceKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceKey);
        return LeaseManager.ComputeSha256Hex(deviceKey.Trim().ToUpperInvariant());
    }
}

/// <summary>Holds a USB device for one acquisition until disposed.</summary>
public sealed class UsbDevicePortLease : IDisposable
{
    private IDisposable? lease;

    internal UsbDevicePortLease(IDisposable lease)
    {
        this.lease = lease;
    }

    public void Dispose() => Interlocked.Exchange(ref lease, null)?.Dispose();
}

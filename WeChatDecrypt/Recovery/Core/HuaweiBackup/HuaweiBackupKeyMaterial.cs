/*
 * Wraps a derived backup key together with its scheme version and hex-text flag. The instance owns
 * the array, and Key returns that same array rather than a copy, so clearing zeroes it for every
 * holder.
 */
using System.Security.Cryptography;

namespace WeChatDecrypt.Recovery.Core.HuaweiBackup;

/// <summary>
/// Holds a derived Huawei backup key and zeroes it when cleared or disposed.
/// </summary>
public sealed class HuaweiBackupKeyMaterial : IDisposable
{
    private byte[]? key;

    public HuaweiBackupKeyMaterial(byte[] key, HuaweiBackupKeyVersion version, bool BKeyIsHexText)
    {
        this.key = key;
        Version = version;
        IsHexTextBKey = BKeyIsHexText;
    }

    /// <summary>The key array owned by this disposable instance.</summary>
    public byte[] Key => key ?? throw new ObjectDisposedException(nameof(HuaweiBackupKeyMaterial));

    public HuaweiBackupKeyVersion Version { get; }

    /// <summary>True when the key bytes are ASCII hexadecimal text.</summary>
    public bool IsHexTextBKey { get; }

    /// <summary>
    /// Calling this more than once does nothing further; after it, Key throws
    /// ObjectDisposedException.
    /// </summary>
    public void Clear()
    {
        if (key != null)
        {
            CryptographicOperations.ZeroMemory(key);
            key = null;
        }
    }

    public void Dispose() => Clear();
}

/*
 * Holds the key material for an encrypted backup and the cipher parameters in byte arrays that
 * Dispose overwrites with zeros and then drops. Accessors give read-only views of those arrays and
 * throw ObjectDisposedException once they are gone. A BackupSession owns its KeySet and disposes
 * it along with itself. CipherContext copies its key and IV when it is built, while KeySet keeps
 * the arrays it is given.
 */
using System.Security.Cryptography;

namespace AndroidBackupCrypto;

/// <summary>
/// Takes ownership of the arrays passed in without copying them, so callers must not reuse or wipe
/// them afterwards. Dispose may run more than once, because each field is nulled after it is wiped.
/// </summary>
internal sealed class KeySet : IDisposable
{
    private byte[]? _encryptionKey;
    private byte[]? _macKey;
    private byte[]? _salt;
    private byte[]? _wrappedKey;
    /// <summary>
    /// The round count is not wiped, so RoundCount still works after Dispose.
    /// </summary>
    private readonly int _roundCount;

    internal KeySet(
        byte[] encryptionKey,
        byte[] macKey,
        int roundCount,
        byte[] salt,
        byte[] wrappedKey)
    {
        _encryptionKey = encryptionKey;
        _macKey = macKey;
        _roundCount = roundCount;
        _salt = salt;
        _wrappedKey = wrappedKey;
    }

    /// <summary>
    /// The returned memory views the live array, so it turns to zeros once Dispose runs; read it
    /// only while the KeySet is undisposed.
    /// </summary>
    internal ReadOnlyMemory<byte> EncryptionKey => RequireMaterial(_encryptionKey);
    internal ReadOnlyMemory<byte> MacKey => RequireMaterial(_macKey);
    internal int RoundCount => _roundCount;
    internal ReadOnlyMemory<byte> Salt => RequireMaterial(_salt);
    internal ReadOnlyMemory<byte> WrappedKey => RequireMaterial(_wrappedKey);

    public void Dispose()
    {
        ZeroAndClear(ref _encryptionKey);
        ZeroAndClear(ref _macKey);
        ZeroAndClear(ref _salt);
        ZeroAndClear(ref _wrappedKey);
    }

    private static ReadOnlyMemory<byte> RequireMaterial(byte[]? value)
        => value ?? throw new ObjectDisposedException(nameof(KeySet));

    /// <summary>
    /// Nulls the field before wiping the buffer, so accessors fail at once afterwards, and a
    /// repeated call finds null and does nothing.
    /// </summary>
    private static void ZeroAndClear(ref byte[]? value)
    {
        var buffer = value;
        value = null;
        if (buffer != null)
        {
            CryptographicOperations.ZeroMemory(buffer);
        }
    }
}

/// <summary>
/// Keys is null for an unencrypted backup. Dispose wipes the KeySet but keeps the reference, so
/// Keys still returns it and its accessors then throw ObjectDisposedException.
/// </summary>
internal sealed class BackupSession : IDisposable
{
    private KeySet? _keys;
    private readonly ContainerHeader _source;
    private readonly int _version;
    private readonly CompressionKind _compression;
    private readonly CryptoProfile _encryption;
    /// <summary>
    /// The reader fills this with its TotalBytesRead count at the moment the header ends.
    /// </summary>
    private readonly long _payloadLength;

    internal BackupSession(
        ContainerHeader source,
        int version,
        CompressionKind compression,
        CryptoProfile encryption,
        KeySet? keys,
        long payloadLength)
    {
        _source = source;
        _version = version;
        _compression = compression;
        _encryption = encryption;
        _keys = keys;
        _payloadLength = payloadLength;
    }

    internal ContainerHeader Source => _source;
    internal int Version => _version;
    internal CompressionKind Compression => _compression;
    internal CryptoProfile Encryption => _encryption;
    internal KeySet? Keys => _keys;
    internal long PayloadLength => _payloadLength;

    public void Dispose()
    {
        _keys?.Dispose();
    }
}

internal sealed class CipherContext : IDisposable
{
    private byte[]? _key;
    private byte[]? _iv;
    private readonly ChecksumKind _mode;

    internal CipherContext(ChecksumKind mode, ReadOnlySpan<byte> key, ReadOnlySpan<byte> iv)
    {
        // Rejects the enum's default value, so a zero ChecksumKind is never stored.
        if (mode == default)
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.baE());
        }
        // Only a 32-byte key and a 16-byte IV are accepted. ToArray then makes private copies, so
        // disposing this instance never touches the caller's buffers.
        if (key.Length != 32)
        {
            throw new ArgumentException(Resources.Messages.bae(), Resources.Messages.KZ());
        }
        if (iv.Length != 16)
        {
            throw new ArgumentException(Resources.Messages.baF(), Resources.Messages.baf());
        }
        _mode = mode;
        _key = key.ToArray();
        _iv = iv.ToArray();
    }

    internal ChecksumKind Mode => _mode;
    internal ReadOnlyMemory<byte> Key => RequireMaterial(_key);
    internal ReadOnlyMemory<byte> Iv => RequireMaterial(_iv);

    public void Dispose()
    {
        ZeroAndClear(ref _key);
        ZeroAndClear(ref _iv);
    }

    private static ReadOnlyMemory<byte> RequireMaterial(byte[]? value)
        => value ?? throw new ObjectDisposedException(Resources.Messages.baG());

    private static void ZeroAndClear(ref byte[]? value)
    {
        // Exchange swaps the field to null and returns the old array in one atomic step, so two
        // concurrent Dispose calls cannot both get the same buffer.
        var buffer = Interlocked.Exchange(ref value, null);
        if (buffer != null)
        {
            CryptographicOperations.ZeroMemory(buffer);
        }
    }
}

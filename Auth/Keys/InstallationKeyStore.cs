/*
 * Loads or creates a 32-byte random key, stored in a file encrypted with DPAPI for the current
 * user, and computes HMAC-SHA-256 tags from it. Open first normalizes the path. It then takes a
 * named mutex with a two-second timeout, so the create-or-load step runs in only one process at a
 * time. Under that mutex it loads the file if it exists, or writes a new key to a temporary file
 * and moves it into place. Every HMAC input is encoded as UTF-8 domain, a NUL byte, then UTF-8
 * message, and intermediate buffers are zeroed after use. A lock shared by the tag methods and
 * Dispose guards the retained key; Dispose zeroes it, and later calls throw
 * ObjectDisposedException.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Acceptance;
using Localization;

namespace Auth.Keys;

/// <summary>
/// Holds this installation's bridge secret in process memory and derives
/// domain-scoped HMACs from it. Callers never receive or persist the raw key;
/// the key file is protected for the current user.
/// </summary>
internal sealed class InstallationKeyStore : IPathResolver, IDisposable
{
    /// <summary>
    /// The Local\ prefix places the mutex in the current session's namespace, so only processes in
    /// the same logon session contend for it.
    /// </summary>
    internal const string MutexName = @"Local\WeChatDecrypt.QzoneInstallationKey.v1";
    private const int KeyLength = 32;
    /// <summary>
    /// Upper bound on the key file size that Load accepts before allocating a buffer for it.
    /// </summary>
    private const int MaxProtectedKeyBytes = 64 * 1024;
    /// <summary>
    /// Per-field UTF-8 byte limit in EncodeMessage, so an encoded message is at most 64 KiB + 1 +
    /// 64 KiB.
    /// </summary>
    private const int MaxFieldBytes = 64 * 1024;
    private static readonly TimeSpan AcquireTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Strict UTF-8 without a BOM: strings with lone surrogates throw instead of being replaced by
    /// a substitute character.
    /// </summary>
    private static readonly System.Text.UTF8Encoding AuthEncoding = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    /// <summary>
    /// Serializes access to _key and _disposed, so Dispose cannot zero the key while a tag is being
    /// computed.
    /// </summary>
    private readonly object _gate = new();
    private readonly byte[] _key;
    private bool _disposed;

    /// <summary>
    /// Takes ownership of the key array; Load hands over its buffer and then stops zeroing it.
    /// </summary>
    private InstallationKeyStore(string path, byte[] key)
    {
        ArgumentNullException.ThrowIfNull(path);
        _key = key;
    }

    /// <summary>
    /// Without a token, the only limit on waiting is AcquireTimeout.
    /// </summary>
    internal static ResolutionResult<InstallationKeyStore> Open(string keyPath)
    {
        return Open(keyPath, CancellationToken.None);
    }

    /// <summary>
    /// Acquire the shared per-user key without blocking indefinitely on another
    /// instance. The token may cancel waiting for the lock.
    /// </summary>
    internal static ResolutionResult<InstallationKeyStore> Open(
        string keyPath,
        CancellationToken cancellationToken)
    {
        // Blank or relative paths fail before the mutex is touched.
        if (!TryNormalizePath(keyPath, out string normalizedPath))
        {
            return Closed(UiStrings.afG());
        }

        Mutex? kernelLock = null;
        bool acquired = false;
        try
        {
            // Created without initial ownership; if another process already created the mutex,
            // this opens the same one.
            kernelLock = new Mutex(false, MutexName);
            try
            {
                // WaitAny returns 0 only when the mutex is obtained. A return of 1 means the token
                // fired, and WaitTimeout (258) means the two seconds ran out; both leave acquired
                // false.
                acquired = WaitHandle.WaitAny(
                    [kernelLock, cancellationToken.WaitHandle],
                    AcquireTimeout) == 0;
            }
            catch (AbandonedMutexException)
            {
                // The kernel hands this lock to the next waiter. Treat that
                // ownership the same as a successful acquisition.
                acquired = true;
            }

            // WaitAny reports the lowest signaled index, so the mutex can be owned while the token
            // is also cancelled; that case still fails, and finally releases the lock.
            if (!acquired || cancellationToken.IsCancellationRequested)
            {
                return Closed(UiStrings.Q());
            }

            // The existence check happens while holding the lock, so another instance can't be
            // mid-creation.
            return File.Exists(normalizedPath) ? Load(normalizedPath) : CreateAndLoad(normalizedPath);
        }
        catch
        {
            // Any exception, such as being denied access to the mutex, becomes a failure result
            // instead of propagating.
            return Closed(UiStrings.Q());
        }
        finally
        {
            // ReleaseMutex throws unless the calling thread owns the mutex, so it is only called
            // after a successful acquisition.
            if (acquired)
            {
                try
                {
                    kernelLock?.ReleaseMutex();
                }
                catch
                {
                }
            }

            kernelLock?.Dispose();
        }
    }

    /// <summary>
    /// Return lowercase hex of the first bytes requested from HMAC-SHA-256 over
    /// an unambiguous domain-scoped message. The retained key bytes are never exposed.
    /// </summary>
    public string ComputeTag(string domain, string message, int hmacBytes)
    {
        // Out-of-range lengths throw before the lock is taken.
        ValidateHmacBytes(hmacBytes);

        lock (_gate)
        {
            ThrowIfDisposed();
            byte[] digest = HmacBytes(_key, domain, message);
            try
            {
                // For example, hmacBytes 8 yields 16 lowercase hex characters from the first 8
                // bytes of the 32-byte digest.
                return Convert.ToHexString(digest.AsSpan(0, hmacBytes)).ToLowerInvariant();
            }
            finally
            {
                CryptographicOperations.ZeroMemory(digest);
            }
        }
    }

    public string ComputeProbeTag(
        Guid installationId,
        string domain,
        string message,
        int hmacBytes)
    {
        ValidateHmacBytes(hmacBytes);

        // Encoding happens outside the lock; argument errors throw before any key material is
        // touched.
        byte[] encoded = EncodeMessage(domain, message);
        try
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                // Derives a per-installation subkey from _key over a fixed domain and the
                // hyphenated "D" form of the id. The message is then tagged with this subkey
                // rather than with _key directly.
                byte[] derived = HmacBytes(_key, UiStrings.wR(), installationId.ToString("D"));
                try
                {
                    byte[] digest = HMACSHA256.HashData(derived, encoded);
                    try
                    {
                        return Convert.ToHexString(digest.AsSpan(0, hmacBytes)).ToLowerInvariant();
                    }
                    finally
                    {
                        CryptographicOperations.ZeroMemory(digest);
                    }
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(derived);
                }
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(encoded);
        }
    }

    /// <summary>
    /// Verify a domain-scoped HMAC tag in constant time without exposing the
    /// raw installation key.
    /// </summary>
    public bool VerifyTag(string nonce, string payload, string expectedHex)
    {
        // Calls EncodeMessage only for its argument checks, so null, NUL-containing or oversized
        // inputs throw even when the hex is malformed.
        CryptographicOperations.ZeroMemory(EncodeMessage(nonce, payload));
        // Malformed hex yields false rather than an exception.
        if (!TryDecodeExpectedHex(expectedHex, out byte[] expected))
        {
            return false;
        }

        try
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                // The nonce plays the role of the domain in the encoded message.
                byte[] actual = HmacBytes(_key, nonce, payload);
                try
                {
                    // Only the first expected.Length bytes are compared, so truncated tags like
                    // ComputeTag's verify. For example, 16 hex characters compare 8 bytes.
                    // Expected never exceeds 32 bytes, so the span fits the digest.
                    return CryptographicOperations.FixedTimeEquals(
                        actual.AsSpan(0, expected.Length),
                        expected);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(actual);
                }
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(expected);
        }
    }

    /// <summary>
    /// Idempotent; because it takes the lock, in-flight tag calls finish before the key is zeroed.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            CryptographicOperations.ZeroMemory(_key);
            _disposed = true;
        }
    }

    private static ResolutionResult<InstallationKeyStore> CreateAndLoad(string path)
    {
        string? directory = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(directory))
        {
            return Closed(UiStrings.afG());
        }

        string? temporaryPath = null;
        // Generated before the try so that finally zeroes it on every path.
        byte[] key = RandomNumberGenerator.GetBytes(KeyLength);
        byte[]? protectedKey = null;
        try
        {
            Directory.CreateDirectory(directory);
            // A second check after creating the directory, in case the file appeared meanwhile.
            if (File.Exists(path))
            {
                return Load(path);
            }

            // Only the same Windows user can later unprotect these bytes.
            protectedKey = ProtectedData.Protect(
                key,
                optionalEntropy: null,
                DataProtectionScope.CurrentUser);
            // A unique dot-prefixed name keeps concurrent writers apart, and CreateNew fails
            // rather than overwrite.
            string temporaryFile = $".{Path.GetFileName(path)}.{Guid.NewGuid():D}.tmp";
            temporaryPath = Path.Combine(directory, temporaryFile);

            using (var output = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                FileOptions.WriteThrough))
            {
                output.Write(protectedKey);
                // Flushed to disk before the move, so the published file is complete.
                output.Flush(flushToDisk: true);
            }

            try
            {
                // With overwrite false, an existing key is never replaced; clearing temporaryPath
                // stops finally from deleting the published file.
                File.Move(temporaryPath, path, overwrite: false);
                temporaryPath = null;
            }
            catch (IOException) when (File.Exists(path))
            {
                // A racing instance published first; its key is loaded below.
            }

            // Reloading from disk makes the instance hold the decrypted file contents; the
            // generated array is zeroed in finally.
            return File.Exists(path) ? Load(path) : Closed(UiStrings.Q());
        }
        catch
        {
            // Any failure falls back to whatever key file exists.
            return File.Exists(path) ? Load(path) : Closed(UiStrings.Q());
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            if (protectedKey is not null)
            {
                CryptographicOperations.ZeroMemory(protectedKey);
            }

            // Removes a temporary file left behind when the move did not happen.
            TryDelete(temporaryPath);
        }
    }

    private static ResolutionResult<InstallationKeyStore> Load(string path)
    {
        byte[]? protectedKey = null;
        byte[]? key = null;
        try
        {
            // FileShare.Read lets other readers in while the file is read, but not writers.
            using var input = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 4096,
                FileOptions.SequentialScan);
            long length = input.Length;
            // Empty or oversized files are rejected before allocation.
            if (length <= 0 || length > MaxProtectedKeyBytes)
            {
                return Closed(UiStrings.p());
            }

            protectedKey = new byte[checked((int)input.Length)];
            // ReadExactly throws if the file is shorter than reported; the catch turns that into a
            // failure.
            input.ReadExactly(protectedKey);

            // Throws for another user's data or corrupt bytes, and the catch turns that into a
            // failure.
            key = ProtectedData.Unprotect(
                protectedKey,
                optionalEntropy: null,
                DataProtectionScope.CurrentUser);
            if (key.Length != KeyLength)
            {
                return Closed(UiStrings.p());
            }

            // Nulling key keeps finally from zeroing the array the new instance now owns.
            byte[] retainedKey = key;
            key = null;
            return new ResolutionResult<InstallationKeyStore>(
                true,
                new InstallationKeyStore(path, retainedKey),
                null);
        }
        catch
        {
            return Closed(UiStrings.p());
        }
        finally
        {
            if (protectedKey is not null)
            {
                CryptographicOperations.ZeroMemory(protectedKey);
            }

            if (key is not null)
            {
                CryptographicOperations.ZeroMemory(key);
            }
        }
    }

    /// <summary>
    /// Returns the full 32-byte digest; callers zero it.
    /// </summary>
    private static byte[] HmacBytes(byte[] key, string nonce, string payload)
    {
        byte[] message = EncodeMessage(nonce, payload);
        try
        {
            return HMACSHA256.HashData(key, message);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(message);
        }
    }

    /// <summary>
    /// The layout is domain, 0x00, message; for example ("ab", "c") encodes to 61 62 00 63.
    /// </summary>
    private static byte[] EncodeMessage(string domain, string message)
    {
        ArgumentNullException.ThrowIfNull(domain);
        ArgumentNullException.ThrowIfNull(message);
        // The first NUL marks the boundary, so a NUL-free domain keeps the split unambiguous even
        // if the message contains NULs.
        if (domain.IndexOf('\0') >= 0)
        {
            throw new ArgumentException("Installation-key authentication context fields cannot contain NUL bytes.", nameof(domain));
        }

        int domainBytes = AuthEncoding.GetByteCount(domain);
        int messageBytes = AuthEncoding.GetByteCount(message);
        if (domainBytes > MaxFieldBytes || messageBytes > MaxFieldBytes)
        {
            // Names whichever field overflowed, checking domain first.
            throw new ArgumentOutOfRangeException(domainBytes > MaxFieldBytes ? nameof(domain) : nameof(message));
        }

        byte[] encoded = new byte[domainBytes + 1 + messageBytes];
        _ = AuthEncoding.GetBytes(domain, encoded.AsSpan(0, domainBytes));
        encoded[domainBytes] = 0;
        _ = AuthEncoding.GetBytes(message, encoded.AsSpan(domainBytes + 1));
        return encoded;
    }

    private static bool TryDecodeExpectedHex(string? expectedHex, out byte[] expected)
    {
        expected = Array.Empty<byte>();
        // An even length from 2 to 64 decodes to 1 to 32 bytes, matching the digest size.
        if (expectedHex is null || expectedHex.Length is < 2 or > 64 || (expectedHex.Length & 1) != 0)
        {
            return false;
        }

        foreach (char value in expectedHex)
        {
            // Only lowercase is accepted, matching ComputeTag's output; "AB" is rejected.
            bool lowerHex = value is >= '0' and <= '9' or >= 'a' and <= 'f';
            if (!lowerHex)
            {
                return false;
            }
        }

        expected = Convert.FromHexString(expectedHex);
        return true;
    }

    private static bool TryNormalizePath(string? keyPath, out string normalizedPath)
    {
        normalizedPath = string.Empty;
        // Requires a fully qualified path, so the result doesn't depend on the working directory.
        if (string.IsNullOrWhiteSpace(keyPath) || !Path.IsPathFullyQualified(keyPath))
        {
            return false;
        }

        try
        {
            normalizedPath = Path.GetFullPath(keyPath);
            // Rejects paths ending in a separator; for example, "C:\keys\" has an empty file name
            // and returns false.
            return !string.IsNullOrEmpty(Path.GetFileName(normalizedPath));
        }
        catch
        {
            return false;
        }
    }

    private static void ValidateHmacBytes(int hmacBytes)
    {
        // A SHA-256 digest is 32 bytes, which sets the upper bound.
        if (hmacBytes is < 1 or > 32)
        {
            throw new ArgumentOutOfRangeException(nameof(hmacBytes));
        }
    }

    private static void TryDelete(string? path)
    {
        if (path is null)
        {
            return;
        }

        try
        {
            // Best-effort cleanup; failures are ignored.
            File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Failure result with no store and an ErrorInfo carrying only the reason.
    /// </summary>
    private static ResolutionResult<InstallationKeyStore> Closed(string reason)
    {
        return new ResolutionResult<InstallationKeyStore>(
            false,
            null!,
            new ErrorInfo(reason, null, null));
    }

    /// <summary>
    /// Called only while holding _gate.
    /// </summary>
    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(InstallationKeyStore));
        }
    }
}

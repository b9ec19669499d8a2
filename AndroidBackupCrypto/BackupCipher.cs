/*
 * Checks a backup password against a stored key envelope and turns the encrypted payload into a
 * checked plaintext stream. UnlockKeyEnvelope validates the session's profile and round count.
 * TryUnlockMasterKey then derives a user key with PBKDF2-SHA1, decrypts the wrapped blob, parses
 * an IV and master key from it, and confirms them by recomputing a checksum, first with UTF-8
 * password encoding and, for version 1 sessions, again with a legacy byte encoding. The resulting
 * CipherContext feeds OpenDecryptedStream, which layers AES-256-CBC over a BoundedInputStream
 * inside a DecryptingStream that reports truncation or padding errors as InvalidCiphertext.
 * Password bytes, derived keys and unwrapped blobs are zeroed in finally blocks.
 */
using System.Buffers;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

namespace AndroidBackupCrypto;

/// <summary>
/// Provides internal Android-backup key unlocking and AES decryption over a caller-supplied
/// <see cref="Stream"/>.
/// </summary>
internal static class BackupCipher
{
    /// <summary>
    /// Size in bytes of the AES-256 user key, the master key and the checksum.
    /// </summary>
    private const int KeyLength = 32;
    /// <summary>
    /// Three one-byte length prefixes plus a 16-byte IV, a 32-byte master key and a 32-byte
    /// checksum: 1+16+1+32+1+32 = 83, the exact unwrapped size TryUnlockMasterKey accepts.
    /// </summary>
    private const int MasterKeyBlobLength = 83;
    /// <summary>
    /// 83 rounded up to the next 16-byte block by PKCS7 padding gives 96, so this is the only
    /// wrapped length that can unwrap to a valid blob.
    /// </summary>
    private const int WrappedKeyLength = 96;
    /// <summary>
    /// Unlocking accepts exactly this count; MaxRounds is checked first so an oversized declaration
    /// is reported as a budget issue, and it also bounds direct DeriveKey callers.
    /// </summary>
    private const int SupportedRounds = 10000;
    private const int MaxRounds = 1000000;

    /// <summary>
    /// Throws on input such as unpaired surrogates instead of substituting replacement characters,
    /// so a malformed password fails rather than deriving from altered bytes; no BOM is emitted.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// Encodes the password according to kind, then runs PBKDF2-HMAC-SHA1 into destination, whose
    /// length sets the output size; the encoded bytes are zeroed even if derivation throws.
    /// </summary>
    internal static void DeriveKey(ReadOnlySpan<char> password, ReadOnlySpan<byte> salt, int rounds, ChecksumKind kind, Span<byte> destination)
    {
        BackupCipher.ValidateParameters(rounds, kind);
        byte[]? passwordBytes = null;
        try
        {
            passwordBytes = kind switch
            {
                ChecksumKind.Utf8 => BackupCipher.EncodeUtf8(password),
                ChecksumKind.Legacy => BackupCipher.EncodeLegacy(password),
                _ => throw new ArgumentOutOfRangeException(Resources.Messages.ChecksumKindParamName),
            };
            System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(passwordBytes.AsSpan(), salt, destination, rounds, System.Security.Cryptography.HashAlgorithmName.SHA1);
        }
        finally
        {
            BackupCipher.Zero(passwordBytes);
        }
    }

    /// <summary>
    /// Widens each raw byte to a char and defers to DeriveKey; TryUnlockMasterKey uses this to
    /// compute the checksum over master-key bytes.
    /// </summary>
    internal static void DeriveKeyFromBytes(ReadOnlySpan<byte> password, ReadOnlySpan<byte> salt, int rounds, ChecksumKind kind, Span<byte> destination)
    {
        BackupCipher.ValidateParameters(rounds, kind);
        var passwordChars = new char[password.Length];
        try
        {
            for (var index = 0; index < password.Length; index++)
            {
                var value = password[index];
                // Bytes below 128 map unchanged; higher bytes are sign-extended, e.g. 0xC3 becomes
                // sbyte -61 and then char 0xFFC3. Under Utf8 that char encodes to three bytes,
                // while Legacy truncates it back to 0xC3, so the two kinds give different
                // checksums for the same key.
                passwordChars[index] = (char)(value < 128 ? value : unchecked((ushort)(sbyte)value));
            }

            BackupCipher.DeriveKey(passwordChars.AsSpan(), salt, rounds, kind, destination);
        }
        finally
        {
            // The char array holds master-key material, so it is wiped as raw bytes.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(passwordChars.AsSpan()));
        }
    }

    /// <summary>
    /// Checks preconditions in a fixed order so each failure has its own issue code: missing
    /// password, a session that is not AES-256 or has no keys, a round count over budget, then any
    /// count other than the supported one.
    /// </summary>
    internal static CipherContext UnlockKeyEnvelope(BackupSession session, AndroidBackupPassword? password)
    {
        ArgumentNullException.ThrowIfNull(session, Resources.Messages.SessionParamName());
        if (password is null || password.IsEmpty)
        {
            throw BackupCipher.CreateException(AndroidBackupIssueCode.PasswordRequired, AndroidBackupStage.Kdf);
        }

        if (session.Encryption != CryptoProfile.Aes256 || session.Keys is null)
        {
            throw BackupCipher.CreateException(AndroidBackupIssueCode.UnsupportedEncryptionProfile, AndroidBackupStage.KeyEnvelope);
        }

        KeySet keys = session.Keys;
        if (keys.RoundCount > BackupCipher.MaxRounds)
        {
            // Unlike other failures, this issue records the budget dimension, the declared round
            // count and the limit it exceeded.
            throw new BudgetException(new AndroidBackupIssue(AndroidBackupIssueCode.BudgetExceeded, AndroidBackupStage.Kdf, null, null, AndroidBackupBudgetDimension.DeclaredKdfRounds, keys.RoundCount, BackupCipher.MaxRounds, null));
        }

        if (keys.RoundCount != BackupCipher.SupportedRounds)
        {
            throw BackupCipher.CreateException(AndroidBackupIssueCode.UnsupportedKdfProfile, AndroidBackupStage.Kdf);
        }

        var passwordChars = password.AsSpan();
        // A null result means either a wrong password or a malformed envelope; the two cannot be
        // told apart here.
        if (BackupCipher.TryUnlockMasterKey(keys, passwordChars, ChecksumKind.Utf8) is { } context)
        {
            return context;
        }

        // The legacy encoding is a second attempt only for version 1 sessions; other versions fail
        // right after the UTF-8 attempt.
        if (session.Version == 1 &&
            BackupCipher.TryUnlockMasterKey(keys, passwordChars, ChecksumKind.Legacy) is { } legacyContext)
        {
            return legacyContext;
        }

        throw BackupCipher.CreateException(AndroidBackupIssueCode.CredentialsOrKeyEnvelopeRejected, AndroidBackupStage.KeyEnvelope);
    }

    /// <summary>
    /// Measures the ciphertext from the current position to the end, so source must be seekable and
    /// positioned at the payload start. The returned stream owns the AES object and bounded input,
    /// and also disposes source unless leaveOpen is set.
    /// </summary>
    internal static Stream OpenDecryptedStream(Stream source, CipherContext context, bool leaveOpen)
    {
        ArgumentNullException.ThrowIfNull(source, Resources.Messages.SourceParamName());
        ArgumentNullException.ThrowIfNull(context, Resources.Messages.ContextParamName);

        long remaining;
        try
        {
            // An unseekable source throws NotSupportedException here and is reported as invalid
            // ciphertext; a position past the end yields a negative value rejected below.
            remaining = checked(source.Length - source.Position);
        }
        catch (Exception exception) when (exception is NotSupportedException or OverflowException or ArgumentOutOfRangeException)
        {
            throw BackupCipher.CreateException(AndroidBackupIssueCode.InvalidCiphertext, AndroidBackupStage.Ciphertext);
        }

        // CBC ciphertext must be whole 16-byte blocks: 4096 passes, 4100 leaves 4 in the low bits
        // and is rejected, as is an empty remainder.
        if (remaining <= 0 || (remaining & 15) != 0)
        {
            throw BackupCipher.CreateException(AndroidBackupIssueCode.InvalidCiphertext, AndroidBackupStage.Ciphertext);
        }

        byte[]? key = null;
        byte[]? iv = null;
        Aes? aes = null;
        ICryptoTransform? decryptor = null;
        BoundedInputStream? input = null;
        try
        {
            // Copied into arrays so they can be wiped in the finally block on every path.
            key = context.Key.ToArray();
            iv = context.Iv.ToArray();
            aes = Aes.Create();
            aes.KeySize = 256;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            decryptor = aes.CreateDecryptor(key, iv);
            input = new BoundedInputStream(source, remaining, leaveOpen);
            Stream decrypted = new DecryptingStream(new CryptoStream(input, decryptor, CryptoStreamMode.Read, false), aes, input);
            // Clearing these locals hands ownership to the returned stream, so the finally block
            // disposes them only when construction failed; the CryptoStream, created without
            // leaveOpen, disposes the bounded input when it is disposed.
            decryptor = null;
            aes = null;
            input = null;
            return decrypted;
        }
        catch (CryptographicException)
        {
            throw BackupCipher.CreateException(AndroidBackupIssueCode.InvalidCiphertext, AndroidBackupStage.Ciphertext);
        }
        finally
        {
            decryptor?.Dispose();
            aes?.Dispose();
            input?.Dispose();
            BackupCipher.Zero(key);
            BackupCipher.Zero(iv);
        }
    }

    /// <summary>
    /// Returns null rather than throwing on any mismatch so the caller can retry with another
    /// encoding.
    /// </summary>
    private static CipherContext? TryUnlockMasterKey(KeySet header, ReadOnlySpan<char> password, ChecksumKind kind)
    {
        byte[]? userKey = null;
        byte[]? masterKeyBlob = null;
        byte[]? checksum = null;
        try
        {
            // EncryptionKey and MacKey serve as the 64-byte PBKDF2 salts for the user key and the
            // checksum, Salt is the 16-byte IV for unwrapping, and WrappedKey must be 96 bytes.
            if (header.EncryptionKey.Length != 64 || header.MacKey.Length != 64 || header.Salt.Length != 16 || header.WrappedKey.Length != BackupCipher.WrappedKeyLength)
            {
                return null;
            }

            userKey = new byte[BackupCipher.KeyLength];
            BackupCipher.DeriveKey(password, header.EncryptionKey.Span, header.RoundCount, kind, userKey);
            using (Aes aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.Key = userKey;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                // A wrong password usually breaks the padding and throws, which becomes null
                // below; a result that happens to have valid padding is still caught by the length
                // and checksum checks.
                masterKeyBlob = aes.DecryptCbc(header.WrappedKey.Span, header.Salt.Span, PaddingMode.PKCS7);
            }

            if (masterKeyBlob.Length != BackupCipher.MasterKeyBlobLength)
            {
                return null;
            }

            // Parses the blob as length-prefixed IV, master key and checksum, with each prefix
            // required to match its fixed size.
            var offset = 0;
            if (!BackupCipher.ReadLengthPrefix(masterKeyBlob, ref offset, 16))
            {
                return null;
            }

            var iv = masterKeyBlob.AsSpan(offset, 16);
            offset += 16;
            if (!BackupCipher.ReadLengthPrefix(masterKeyBlob, ref offset, BackupCipher.KeyLength))
            {
                return null;
            }

            var masterKey = masterKeyBlob.AsSpan(offset, BackupCipher.KeyLength);
            offset += BackupCipher.KeyLength;
            if (!BackupCipher.ReadLengthPrefix(masterKeyBlob, ref offset, BackupCipher.KeyLength))
            {
                return null;
            }

            var storedChecksum = masterKeyBlob.AsSpan(offset, BackupCipher.KeyLength);
            offset += BackupCipher.KeyLength;
            if (offset != masterKeyBlob.Length)
            {
                return null;
            }

            checksum = new byte[BackupCipher.KeyLength];
            // Recomputes the checksum as PBKDF2 over the master-key bytes with MacKey as salt and
            // compares it in fixed time, so only the correct password and encoding produce a
            // context.
            BackupCipher.DeriveKeyFromBytes(masterKey, header.MacKey.Span, header.RoundCount, kind, checksum);
            if (!CryptographicOperations.FixedTimeEquals(storedChecksum, checksum))
            {
                return null;
            }

            return new CipherContext(kind, masterKey, iv);
        }
        catch (CryptographicException)
        {
            return null;
        }
        finally
        {
            BackupCipher.Zero(userKey);
            BackupCipher.Zero(masterKeyBlob);
            BackupCipher.Zero(checksum);
        }
    }

    /// <summary>
    /// Reads one length byte at offset and advances past it, succeeding only when it equals
    /// expectedLength and that many bytes remain. Example: at offset 0 a byte of 16 moves offset to
    /// 1 and needs 16 of the remaining 82 bytes.
    /// </summary>
    private static bool ReadLengthPrefix(byte[] buffer, ref int offset, int expectedLength)
    {
        if ((uint)offset >= (uint)buffer.Length)
        {
            return false;
        }

        var length = buffer[offset++];
        return length == expectedLength && length <= buffer.Length - offset;
    }

    private static byte[] EncodeUtf8(System.ReadOnlySpan<char> password)
    {
        var bytes = new byte[BackupCipher.StrictUtf8.GetByteCount(password)];
        _ = BackupCipher.StrictUtf8.GetBytes(password, bytes);
        return bytes;
    }

    /// <summary>
    /// Keeps only the low 8 bits of each char: U+00E9 becomes 0xE9, and U+0101 becomes 0x01.
    /// </summary>
    private static byte[] EncodeLegacy(ReadOnlySpan<char> password)
    {
        var bytes = new byte[password.Length];
        for (var index = 0; index < password.Length; index++)
        {
            bytes[index] = unchecked((byte)password[index]);
        }

        return bytes;
    }

    /// <summary>
    /// Rounds must lie in 1..1000000 and kind must be one of the two known encodings.
    /// </summary>
    private static void ValidateParameters(int rounds, ChecksumKind kind)
    {
        if (rounds <= 0 || rounds > BackupCipher.MaxRounds)
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.RoundsParamName);
        }

        if (kind is not (ChecksumKind.Utf8 or ChecksumKind.Legacy))
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.ChecksumKindParamName);
        }
    }

    private static void Zero(byte[]? buffer)
    {
        if (buffer is not null)
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(buffer);
        }
    }

    private static BudgetException CreateException(AndroidBackupIssueCode code, AndroidBackupStage stage) =>
        new(new AndroidBackupIssue(code, stage));

    /// <summary>
    /// A DecryptingStream is abandoned instead of disposed, which marks it faulted so it skips
    /// draining and ignores a padding error from the unread tail; any other stream is disposed
    /// normally.
    /// </summary>
    internal static ValueTask DisposeStreamAsync(Stream? stream) => stream switch
    {
        null => ValueTask.CompletedTask,
        BackupCipher.DecryptingStream decrypting => decrypting.AbandonAsync(),
        _ => stream.DisposeAsync(),
    };

    /// <summary>
    /// Raised by BoundedInputStream when the source ends early; DecryptingStream turns it into an
    /// InvalidCiphertext issue.
    /// </summary>
    private sealed class EndOfCipherStreamException : Exception
    {
    }

    /// <summary>
    /// Exposes at most the measured ciphertext length of inner and counts it down; IsExhausted
    /// tells DecryptingStream whether every byte was consumed.
    /// </summary>
    private sealed class BoundedInputStream : Stream
    {
        private readonly Stream inner;
        private readonly bool leaveOpen;
        private long remaining;
        private bool disposed;

        internal BoundedInputStream(Stream inner, long remaining, bool leaveOpen)
        {
            this.inner = inner;
            this.remaining = remaining;
            this.leaveOpen = leaveOpen;
        }

        internal bool IsExhausted => this.remaining == 0;
        public override bool CanRead => !this.disposed;
        public override bool CanSeek => false;
        public override bool CanWrite => false;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override void Flush() => this.ThrowIfDisposed();

        /// <summary>
        /// The synchronous read blocks on the async path so both share the same bounds and
        /// truncation checks.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) =>
            this.ReadAsync(buffer.AsMemory(offset, count), CancellationToken.None).AsTask().GetAwaiter().GetResult();

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            this.ThrowIfDisposed();
            cancellationToken.ThrowIfCancellationRequested();
            if (buffer.Length == 0 || this.remaining == 0)
            {
                return 0;
            }

            // The result fits in an int because it never exceeds buffer.Length.
            var requested = (int)Math.Min(buffer.Length, this.remaining);
            var read = await this.inner.ReadAsync(buffer[..requested], cancellationToken).ConfigureAwait(false);
            if (read < 0 || read > requested)
            {
                throw new IOException(Resources.Messages.InvalidReadCount);
            }

            // A zero read while bytes are still owed is truncation, e.g. remaining is 32 but the
            // source ends after 16 more bytes.
            if (read == 0)
            {
                throw new BackupCipher.EndOfCipherStreamException();
            }

            this.remaining -= read;
            return read;
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        /// <summary>
        /// Idempotent: the inner stream is disposed once, and only when leaveOpen is false.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposing || this.disposed)
            {
                base.Dispose(disposing);
                return;
            }

            this.disposed = true;
            try
            {
                if (!this.leaveOpen)
                {
                    this.inner.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        private void ThrowIfDisposed()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(Resources.Messages.BoundedInputStreamName);
            }
        }
    }

    /// <summary>
    /// Tracks whether reading reached a verified end (completed) or failed (faulted); on disposal
    /// these flags decide whether to drain the rest and whether a late cryptographic error is
    /// reported.
    /// </summary>
    private sealed class DecryptingStream : Stream
    {
        private readonly CryptoStream cryptoStream;
        private readonly Aes aes;
        private readonly BackupCipher.BoundedInputStream input;
        private bool completed;
        private bool faulted;
        private bool disposed;

        internal DecryptingStream(CryptoStream cryptoStream, Aes aes, BackupCipher.BoundedInputStream input)
        {
            this.cryptoStream = cryptoStream;
            this.aes = aes;
            this.input = input;
        }

        public override bool CanRead => !this.disposed;
        public override bool CanSeek => false;
        public override bool CanWrite => false;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override void Flush() => this.ThrowIfDisposed();

        public override int Read(byte[] buffer, int offset, int count) =>
            this.ReadAsync(buffer.AsMemory(offset, count), CancellationToken.None).AsTask().GetAwaiter().GetResult();

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            this.ThrowIfDisposed();
            try
            {
                var read = await this.cryptoStream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                if (read == 0 && buffer.Length != 0)
                {
                    if (!this.input.IsExhausted)
                    {
                        this.faulted = true;
                        throw BackupCipher.CreateException(AndroidBackupIssueCode.InvalidCiphertext, AndroidBackupStage.Ciphertext);
                    }

                    // A normal end; Dispose then has nothing left to drain.
                    this.completed = true;
                }

                return read;
            }
            catch (BackupCipher.EndOfCipherStreamException)
            {
                // Truncation and padding failures both surface as InvalidCiphertext, while
                // cancellation and I/O errors below keep their type; all of them mark the stream
                // faulted.
                this.faulted = true;
                throw BackupCipher.CreateException(AndroidBackupIssueCode.InvalidCiphertext, AndroidBackupStage.Ciphertext);
            }
            catch (CryptographicException)
            {
                this.faulted = true;
                throw BackupCipher.CreateException(AndroidBackupIssueCode.InvalidCiphertext, AndroidBackupStage.Ciphertext);
            }
            catch (OperationCanceledException)
            {
                this.faulted = true;
                throw;
            }
            catch (IOException)
            {
                this.faulted = true;
                throw;
            }
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        /// <summary>
        /// If reading neither completed nor faulted, drains the rest so the final block's padding
        /// is still checked; any failure is held and rethrown only after every resource is
        /// released.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposing || this.disposed)
            {
                base.Dispose(disposing);
                return;
            }

            Exception? failure = null;
            try
            {
                if (!(this.completed || this.faulted))
                {
                    this.DrainToEnd();
                }
            }
            catch (Exception exception)
            {
                failure = exception;
            }

            this.disposed = true;
            try
            {
                // Disposing the CryptoStream also disposes the bounded input and, unless leaveOpen
                // was set, the source.
                this.cryptoStream.Dispose();
            }
            catch (CryptographicException) when (this.faulted || failure is not null)
            {
            }
            catch (CryptographicException)
            {
                // A padding error that first appears at disposal on a healthy stream is reported
                // as invalid ciphertext; if the stream had already faulted or drained with an
                // error, the filter above swallows it.
                failure = BackupCipher.CreateException(AndroidBackupIssueCode.InvalidCiphertext, AndroidBackupStage.Ciphertext);
            }
            catch (Exception exception)
            {
                failure ??= exception;
            }

            try
            {
                this.aes.Dispose();
            }
            catch (Exception exception)
            {
                failure ??= exception;
            }
            finally
            {
                base.Dispose(disposing);
            }

            if (failure is not null)
            {
                // Rethrows the first held failure with its original stack trace.
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }

        /// <summary>
        /// Runs the synchronous dispose path, so draining and padding checks still happen.
        /// </summary>
        public override ValueTask DisposeAsync()
        {
            base.Dispose();
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Marking the stream faulted makes Dispose skip draining and suppress padding errors from
        /// unread data.
        /// </summary>
        internal ValueTask AbandonAsync()
        {
            this.faulted = true;
            base.Dispose();
            return ValueTask.CompletedTask;
        }

        private void DrainToEnd()
        {
            // The buffer holds plaintext, so it is zeroed before going back to the shared pool.
            var buffer = ArrayPool<byte>.Shared.Rent(81920);
            try
            {
                while (this.ReadAsync(buffer, CancellationToken.None).AsTask().GetAwaiter().GetResult() != 0)
                {
                }
            }
            finally
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(buffer);
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }

        private void ThrowIfDisposed()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(Resources.Messages.DecryptingStreamName);
            }
        }
    }
}

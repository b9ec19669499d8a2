/*
 * The read interface every disk, volume and container scan works through, the identity a source is
 * bound to, and the two sources the program opens itself: an image file and a raw volume.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace WeChatDecrypt.Recovery.Core.DiskImages;

/// <summary>
/// A source read at absolute offsets. A read at Length returns zero; VerifyUnchanged throws
/// ImageSourceChangedException once the underlying bytes no longer match Identity.
/// </summary>
public interface IRandomAccessImageSource : IAsyncDisposable
{
    long Length { get; }

    ImageSourceIdentity Identity { get; }

    ValueTask<int> ReadAtAsync(long offset, Memory<byte> buffer, CancellationToken cancellationToken = default);

    void VerifyUnchanged();
}

/// <summary>The path, length, last write time and SHA-256 a source was opened with.</summary>
public sealed record ImageSourceIdentity(string AbsolutePath, long Length, DateTimeOffset LastWriteTimeUtc, string Sha256);

/// <summary>Thrown when a source no longer has the length or content it was bound to.</summary>
public sealed class ImageSourceChangedException : IOException
{
    public ImageSourceChangedException(string message) : base(message)
    {
    }

    public ImageSourceChangedException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>An image file read through one handle, bound to its length, write time and SHA-256.</summary>
public sealed class FileImageSource : IRandomAccessImageSource
{
    private readonly SafeFileHandle handle;
    private readonly string path;
    private readonly IProgress<long>? byteReporter;
    private int disposed;

    private FileImageSource(SafeFileHandle handle, string path, long length, string sha256, IProgress<long>? byteReporter)
    {
        this.handle = handle;
        this.path = path;
        this.byteReporter = byteReporter;
        Length = length;
        Identity = new ImageSourceIdentity(path, length, LastWriteTime(handle), sha256);
    }

    public long Length { get; }

    public ImageSourceIdentity Identity { get; }

    public static ValueTask<FileImageSource> OpenAsync(
        string path,
        IProgress<long>? byteReporter = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        string fullPath = Path.GetFullPath(path);
        SafeFileHandle handle = File.OpenHandle(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.RandomAccess);
        return OpenCoreAsync(handle, fullPath, long.MaxValue, byteReporter, cancellationToken);
    }

    /// <summary>Takes ownership of an open handle; a file longer than maximumBytes is refused.</summary>
    public static ValueTask<FileImageSource> OpenOwnedHandleAsync(
        SafeFileHandle handle,
        long maximumBytes,
        IProgress<long>? byteReporter = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(handle);
        string fullPath;
        try
        {
            fullPath = HandlePath(handle);
        }
        catch
        {
            handle.Dispose();
            throw;
        }

        return OpenCoreAsync(handle, fullPath, maximumBytes, byteReporter, cancellationToken);
    }

    private static async ValueTask<FileImageSource> OpenCoreAsync(
        SafeFileHandle handle, string fullPath, long maximumBytes, IProgress<long>? byteReporter, CancellationToken cancellationToken)
    {
        try
        {
            long length = RandomAccess.GetLength(handle);
            if (length > maximumBytes)
                throw new InvalidDataException(nameof(maximumBytes));
            string sha256 = await HashAsync(handle, length, cancellationToken).ConfigureAwait(false);
            return new FileImageSource(handle, fullPath, length, sha256, byteReporter);
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    public async ValueTask<int> ReadAtAsync(long offset, Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        if (offset < 0 || offset > Length) throw new ArgumentOutOfRangeException(nameof(offset));
        int count = (int)Math.Min(buffer.Length, Length - offset);
        if (count == 0) return 0;
        int read = await RandomAccess.ReadAsync(handle, buffer[..count], offset, cancellationToken).ConfigureAwait(false);
        if (read > 0) byteReporter?.Report(read);
        return read;
    }

    public void VerifyUnchanged()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        if (RandomAccess.GetLength(handle) != Length || LastWriteTime(handle) != Identity.LastWriteTimeUtc)
            throw new ImageSourceChangedException(path);
    }

    public ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) == 0) handle.Dispose();
        return ValueTask.CompletedTask;
    }

    internal static async ValueTask<string> HashAsync(SafeFileHandle handle, long length, CancellationToken cancellationToken)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[1 << 20];
        long offset = 0;
        while (offset < length)
        {
            int read = await RandomAccess.ReadAsync(handle, buffer.AsMemory(0, (int)Math.Min(buffer.Length, length - offset)), offset, cancellationToken).ConfigureAwait(false);
            if (read <= 0) throw new ImageSourceChangedException(nameof(length));
            hash.AppendData(buffer, 0, read);
            offset += read;
        }

        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    private static DateTimeOffset LastWriteTime(SafeFileHandle handle) => new(File.GetLastWriteTimeUtc(handle), TimeSpan.Zero);

    private static string HandlePath(SafeFileHandle handle)
    {
        if (OperatingSystem.IsWindows())
        {
            char[] buffer = new char[32768];
            uint length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Length, 0);
            string path = length == 0 || length >= buffer.Length ? string.Empty : new string(buffer, 0, (int)length);
            return path.StartsWith(@"\\?\UNC\", StringComparison.Ordinal) ? @"\\" + path[8..]
                : path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path[4..] : path;
        }

        // /proc/self/fd names the file behind a handle on Linux.
        return File.ResolveLinkTarget("/proc/self/fd/" + handle.DangerousGetHandle(), false)?.FullName ?? string.Empty;
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle file, char[] path, uint pathLength, uint flags);
}

/// <summary>
/// A mounted volume opened as a device (\\.\X: on Windows). Its content is not hashed, so its
/// identity carries the device path and length, with an empty SHA-256.
/// </summary>
public sealed class RawVolumeImageSource : IRandomAccessImageSource
{
    private readonly SafeFileHandle handle;
    private int disposed;

    private RawVolumeImageSource(SafeFileHandle handle, string path, long length)
    {
        this.handle = handle;
        Length = length;
        Identity = new ImageSourceIdentity(path, length, DateTimeOffset.UnixEpoch, string.Empty);
    }

    public long Length { get; }

    public ImageSourceIdentity Identity { get; }

    public static RawVolumeImageSource Open(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        SafeFileHandle handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        try
        {
            return new RawVolumeImageSource(handle, path, RandomAccess.GetLength(handle));
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    public async ValueTask<int> ReadAtAsync(long offset, Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        if (offset < 0 || offset > Length) throw new ArgumentOutOfRangeException(nameof(offset));
        int count = (int)Math.Min(buffer.Length, Length - offset);
        return count == 0 ? 0 : await RandomAccess.ReadAsync(handle, buffer[..count], offset, cancellationToken).ConfigureAwait(false);
    }

    public void VerifyUnchanged()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        if (RandomAccess.GetLength(handle) != Length)
            throw new ImageSourceChangedException(Identity.AbsolutePath);
    }

    public ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) == 0) handle.Dispose();
        return ValueTask.CompletedTask;
    }
}

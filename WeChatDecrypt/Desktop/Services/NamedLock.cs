using System.Security.Cryptography;
using System.Text;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// A lock on a file or folder path shared by every process of the program: a named mutex whose
/// name is derived from the full path.
/// </summary>
internal sealed class NamedLock : IDisposable
{
    private readonly Mutex mutex;

    private NamedLock(Mutex mutex) => this.mutex = mutex;

    /// <summary>
    /// Waits up to timeoutMilliseconds; throws TimeoutException when the lock stays held. A lock
    /// abandoned by a process that ended is taken over.
    /// </summary>
    public static NamedLock Acquire(string path, int timeoutMilliseconds)
    {
        var key = Path.GetFullPath(path).ToUpperInvariant();
        var name = "WeChatDecrypt.NamedLock." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
        var mutex = new Mutex(false, name);
        try
        {
            if (!mutex.WaitOne(timeoutMilliseconds))
                throw new TimeoutException("Lock on " + path + " was not released within " + timeoutMilliseconds + " ms.");
        }
        catch (AbandonedMutexException)
        {
        }
        catch
        {
            mutex.Dispose();
            throw;
        }
        return new NamedLock(mutex);
    }

    public void Dispose()
    {
        mutex.ReleaseMutex();
        mutex.Dispose();
    }
}

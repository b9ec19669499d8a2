/*
 * Holds one backup job's settings and working area, and releases a file handle together with that
 * area. BackupSession keeps the job's settings and owns an AndroidBackupWorkspace until TakeStream
 * hands it on or disposal releases it. FileHandleSession owns a workspace and an open file handle.
 * Closing it disposes the handle and then checks the workspace lock. If either step fails, it
 * tears the workspace down. Both types clear their fields with Interlocked.Exchange, so each
 * workspace or handle is released at most once.
 */
namespace Backup
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal sealed class BackupSession : System.IDisposable, System.IAsyncDisposable
    {
        /// <summary>
        /// Options, password and metrics must not be null. Both paths are turned into full paths,
        /// so a relative path is resolved against the current directory when the session is built.
        /// leaveOpen is only stored here and returned by LeaveOpen.
        /// </summary>
        internal BackupSession(AndroidBackupWorkspace workspace, ArtifactInfo options, string sourcePath, string outputPath, long totalBytes, string password, FileIdentity primaryChunk, FileIdentity secondaryChunk, long length, WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup.AndroidBackupMetrics metrics, bool leaveOpen = false)
        {
            this.workspace = workspace ?? throw new System.ArgumentNullException(Resources.Messages.atf());
            this.options = options ?? throw new System.ArgumentNullException(Resources.Messages.BHn());
            this.sourcePath = System.IO.Path.GetFullPath(sourcePath);
            this.outputPath = System.IO.Path.GetFullPath(outputPath);
            this.totalBytes = totalBytes;
            this.password = password ?? throw new System.ArgumentNullException(Resources.Messages.Bxi());
            this.primaryChunk = primaryChunk;
            this.secondaryChunk = secondaryChunk;
            this.length = length;
            this.metrics = metrics ?? throw new System.ArgumentNullException(Resources.Messages.BIX());
            this.leaveOpen = leaveOpen;
        }

        internal ArtifactInfo Options()
        {
            return options;
        }

        internal string SourcePath()
        {
            return sourcePath;
        }

        internal string OutputPath()
        {
            return outputPath;
        }

        internal long TotalBytes()
        {
            return totalBytes;
        }

        internal string Password()
        {
            return password;
        }

        internal FileIdentity PrimaryChunk()
        {
            return primaryChunk;
        }

        internal FileIdentity SecondaryChunk()
        {
            return secondaryChunk;
        }

        internal long Length()
        {
            return length;
        }

        internal WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup.AndroidBackupMetrics Metrics()
        {
            return metrics;
        }

        internal bool LeaveOpen()
        {
            return leaveOpen;
        }

        /// <summary>
        /// Hands ownership to the caller by clearing the field, so a later Dispose leaves the
        /// workspace alone. A second call, or a call after disposal, throws
        /// InvalidOperationException.
        /// </summary>
        internal AndroidBackupWorkspace TakeStream()
        {
            return System.Threading.Interlocked.Exchange(ref workspace, null) ?? throw new System.InvalidOperationException(Resources.Messages.BxJ());
        }

        public void Dispose()
        {
            // Blocks the calling thread on the async path, so both disposal routes share one
            // release step.
            DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        public async System.Threading.Tasks.ValueTask DisposeAsync()
        {
            // The atomic swap means only one of TakeStream, Dispose or DisposeAsync gets the
            // workspace, even when they race or repeat.
            var current = System.Threading.Interlocked.Exchange(ref workspace, null);
            if (current is not null)
            {
                await current.DisposeCoreAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Not readonly, because TakeStream and DisposeAsync swap it to null.
        /// </summary>
        private AndroidBackupWorkspace workspace;
        private readonly ArtifactInfo options;
        private readonly string sourcePath;
        private readonly string outputPath;
        private readonly long totalBytes;
        private readonly string password;
        private readonly FileIdentity primaryChunk;
        private readonly FileIdentity secondaryChunk;
        private readonly long length;
        private readonly WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup.AndroidBackupMetrics metrics;
        private readonly bool leaveOpen;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal sealed class FileHandleSession : System.IDisposable, System.IAsyncDisposable
    {
        internal FileHandleSession(AndroidBackupWorkspace workspace, Microsoft.Win32.SafeHandles.SafeFileHandle handle)
        {
            this.workspace = workspace ?? throw new System.ArgumentNullException(Resources.Messages.Bxj());
            this.handle = handle ?? throw new System.ArgumentNullException(Resources.Messages.BxK());
            // A handle that is already closed or invalid is rejected up front, so CloseAsync
            // always starts from an open handle.
            if (handle.IsInvalid || handle.IsClosed)
            {
                throw new System.ArgumentException(Resources.Messages.Bxk(), Resources.Messages.BxK());
            }
        }

        internal void CloseNow()
        {
            CloseAsync().AsTask().GetAwaiter().GetResult();
        }

        internal async System.Threading.Tasks.ValueTask CloseAsync()
        {
            // The flag is set before any work, so later calls return at once, even when the first
            // close threw. A failed close is never retried.
            if (System.Threading.Interlocked.Exchange(ref closed, 1) != 0)
            {
                return;
            }

            var owner = workspace ?? throw new System.InvalidOperationException(Resources.Messages.bmZ());
            var fileHandle = System.Threading.Interlocked.Exchange(ref handle, null) ?? throw new System.InvalidOperationException(Resources.Messages.bmz());
            // Both fields are empty from here on, so the session keeps no reference after the
            // first close.
            workspace = null;

            try
            {
                fileHandle.Dispose();
                // This lock check runs only after this session's handle is released. On success
                // the workspace is left undisposed.
                owner.EnsureNotLocked();
            }
            catch (System.Exception closeError)
            {
                try
                {
                    // After a failed close or lock check, the workspace is disposed so it is not
                    // left behind.
                    await owner.DisposeCoreAsync().ConfigureAwait(false);
                }
                catch (System.Exception disposeError)
                {
                    // When disposal also fails, both errors go into one IOException, close error
                    // first and disposal error second.
                    throw new System.IO.IOException(Resources.Messages.bNA(), new System.AggregateException(closeError, disposeError));
                }

                // Rethrows the first error with its own stack trace kept.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(closeError).Throw();
            }
        }

        public void Dispose()
        {
            CloseNow();
        }

        public System.Threading.Tasks.ValueTask DisposeAsync()
        {
            return CloseAsync();
        }

        private AndroidBackupWorkspace? workspace;
        private Microsoft.Win32.SafeHandles.SafeFileHandle? handle;
        /// <summary>
        /// Set to 1 once CloseAsync has started. It is an int because Interlocked.Exchange needs
        /// one.
        /// </summary>
        private int closed;
    }
}

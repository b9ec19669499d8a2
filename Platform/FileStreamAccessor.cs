/*
 * Adapts FileStream to IFileIo through one shared instance. Opening goes to the archive writer's
 * exclusive-create call, writes and flushes pass straight to the stream, and the access mode is
 * ignored throughout.
 */
namespace Platform
{
    using System;
    using System.IO;
    using System.Runtime.Versioning;
    using System.Threading;
    using System.Threading.Tasks;
    using Backup;
    using Microsoft.Win32.SafeHandles;

	internal sealed class FileStreamAccessor : IFileIo
	{
		internal static FileStreamAccessor GetInstance()
		{
			return instance;
		}

		private FileStreamAccessor()
		{}

		[SupportedOSPlatform("windows")]
		public FileStream OpenStream(ArchiveWriter writer, string path, FileAccessMode mode, out bool existed)
		{
			return writer.OpenExclusiveCreateFileStream(path, out existed);
		}

		/// <summary>
		/// Intentionally empty, so the stream stays open after callers close it.
		/// </summary>
		public void CloseStream(FileStream stream, FileAccessMode mode)
		{}

		public ValueTask WriteAsync(FileStream stream, ReadOnlyMemory<byte> data, FileAccessMode mode, CancellationToken cancellationToken)
		{
			return stream.WriteAsync(data, cancellationToken);
		}

		public ValueTask FlushAsync(FileStream stream, FileAccessMode mode, CancellationToken cancellationToken)
		{
			return new(stream.FlushAsync(cancellationToken));
		}

		public void Release(FileStream stream, FileAccessMode mode)
		{
			// Flush(true) pushes buffered data through to disk, not only out of the stream's
			// buffer.
			stream.Flush(true);
		}

		public SafeFileHandle OpenHandle(string path, FileAccessMode mode)
		{
			return ArchiveFile.OpenHandle(path);
		}

		private static readonly FileStreamAccessor instance = new();
	}
}

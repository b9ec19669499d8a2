using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Caching
{
    /// <summary>
    /// The volume serial and file index of an open file, which name it on its volume whatever its
    /// path.
    /// </summary>
    internal readonly struct FileKeyInfo : IEquatable<FileKeyInfo>
    {
        private readonly uint volumeSerial;
        private readonly ulong fileIndex;

        internal FileKeyInfo(uint volumeSerial, ulong fileIndex)
        {
            this.volumeSerial = volumeSerial;
            this.fileIndex = fileIndex;
        }

        internal uint GetVolumeSerial() => volumeSerial;

        internal ulong GetFileIndex() => fileIndex;

        public bool Equals(FileKeyInfo other) => volumeSerial == other.volumeSerial && fileIndex == other.fileIndex;

        public override bool Equals(object? obj) => obj is FileKeyInfo other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(volumeSerial, fileIndex);
    }

    /// <summary>
    /// Opening a name failed; Status is the system's status code.
    /// </summary>
    internal class OpenFailedException : IOException
    {
        internal OpenFailedException(string message, int status) : base(message) => Status = status;

        internal int Status { get; }
    }

    /// <summary>
    /// The name is open elsewhere without the sharing this open asks for.
    /// </summary>
    internal sealed class SharingViolationException : OpenFailedException
    {
        internal SharingViolationException(string message, int status) : base(message, status)
        {
        }
    }

    /// <summary>
    /// A write probe found the folder unusable.
    /// </summary>
    internal sealed class ProbeFailedException : IOException
    {
        internal ProbeFailedException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// A file opened by handle relative to its folder's handle, and the handle operations that the
    /// leases and stores need: every name is resolved against an already open folder, so a folder
    /// swapped for a link cannot redirect it. Windows only.
    /// </summary>
    internal sealed class OpenedFile : IDisposable
    {
        private const int StatusSharingViolation = unchecked((int)0xC0000043);
        private const uint ObjCaseInsensitive = 0x40;
        private const uint FileAttributeDirectory = 0x10;
        private const uint FileAttributeReparsePoint = 0x400;
        private const int FileRenameInfoClass = 3;
        private const int FileDispositionInfoClass = 4;

        private readonly SafeFileHandle handle;

        internal OpenedFile(SafeFileHandle handle, string path)
        {
            this.handle = handle;
            Path = path;
        }

        internal string Path { get; }

        internal SafeFileHandle GetHandle() => handle;

        public void Dispose() => handle.Dispose();

        /// <summary>
        /// A fully qualified path, made absolute and without a trailing separator (a root keeps
        /// its own).
        /// </summary>
        internal static bool TryCanonicalDirectory(string path, out string canonicalPath)
        {
            canonicalPath = string.Empty;
            if (string.IsNullOrWhiteSpace(path) || !System.IO.Path.IsPathFullyQualified(path) || path.IndexOf('\0') >= 0)
            {
                return false;
            }
            try
            {
                string full = System.IO.Path.GetFullPath(path);
                string root = System.IO.Path.GetPathRoot(full) ?? string.Empty;
                string trimmed = System.IO.Path.TrimEndingDirectorySeparator(full);
                canonicalPath = trimmed.Length < root.Length ? root : trimmed;
                return System.IO.Path.GetRelativePath(root, canonicalPath)
                    .Split(System.IO.Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries)
                    .All(name => name == "." || TryCanonicalChild(name));
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return false;
            }
        }

        /// <summary>
        /// One plain name: not empty, not a dot name, no separator or reserved character, no
        /// trailing dot or space, at most 255 characters.
        /// </summary>
        internal static bool TryCanonicalChild(string? name) =>
            !string.IsNullOrEmpty(name)
            && name.Length <= 255
            && name is not ("." or "..")
            && name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0
            && name.IndexOfAny(['\\', '/', ':', '*', '?', '"', '<', '>', '|']) < 0
            && !name.EndsWith('.') && !name.EndsWith(' ');

        internal static SafeFileHandle OpenAncestor(string root, bool writable)
        {
            SafeFileHandle opened = CreateFileW(
                root,
                writable ? 0xC0000000 : 0x00100081,
                7,
                IntPtr.Zero,
                3,
                0x02000000 | 0x00200000,
                IntPtr.Zero);
            if (opened.IsInvalid)
            {
                int error = Marshal.GetLastPInvokeError();
                opened.Dispose();
                throw new OpenFailedException(new Win32Exception(error).Message, error);
            }
            return opened;
        }

        /// <summary>
        /// Opens name relative to the parent's handle with the system's own access, share,
        /// disposition and option values.
        /// </summary>
        internal static unsafe SafeFileHandle OpenChild(SafeFileHandle parent, string name, uint access, uint share, uint disposition, uint options)
        {
            if (!TryCanonicalChild(name))
            {
                throw new OpenFailedException(name, 0);
            }
            bool added = false;
            try
            {
                parent.DangerousAddRef(ref added);
                fixed (char* buffer = name)
                {
                    var objectName = new UnicodeString
                    {
                        Length = (ushort)(name.Length * 2),
                        MaximumLength = (ushort)(name.Length * 2),
                        Buffer = (IntPtr)buffer
                    };
                    var attributes = new ObjectAttributes
                    {
                        Length = sizeof(ObjectAttributes),
                        RootDirectory = parent.DangerousGetHandle(),
                        ObjectName = (IntPtr)(&objectName),
                        Attributes = ObjCaseInsensitive
                    };
                    int status = NtCreateFile(out SafeFileHandle opened, access, ref attributes, out _, IntPtr.Zero, 0, share, disposition, options, IntPtr.Zero, 0);
                    if (status < 0)
                    {
                        opened.Dispose();
                        string message = $"0x{status:X8}";
                        throw status == StatusSharingViolation
                            ? new SharingViolationException(message, status)
                            : new OpenFailedException(message, status);
                    }
                    return opened;
                }
            }
            finally
            {
                if (added)
                {
                    parent.DangerousRelease();
                }
            }
        }

        internal static void RequireDirectoryNoReparse(SafeFileHandle handle, string path)
        {
            ByHandleFileInformation information = Query(handle);
            if ((information.FileAttributes & FileAttributeDirectory) == 0 || (information.FileAttributes & FileAttributeReparsePoint) != 0)
            {
                throw new IOException(path);
            }
        }

        internal static void RequireRegularAndSingleLink(SafeFileHandle handle, string path)
        {
            ByHandleFileInformation information = Query(handle);
            if ((information.FileAttributes & (FileAttributeDirectory | FileAttributeReparsePoint)) != 0 || information.NumberOfLinks != 1)
            {
                throw new IOException(path);
            }
        }

        internal static FileKeyInfo GetIdentity(SafeFileHandle handle)
        {
            ByHandleFileInformation information = Query(handle);
            return new FileKeyInfo(information.VolumeSerialNumber, ((ulong)information.FileIndexHigh << 32) | information.FileIndexLow);
        }

        internal static FileKeyInfo GetKeyInfo(SafeFileHandle handle) => GetIdentity(handle);

        /// <summary>
        /// The path the system resolves the handle to, without the \\?\ prefix.
        /// </summary>
        internal static string FinalPath(SafeFileHandle handle)
        {
            var buffer = new char[32768];
            uint length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Length, 0);
            if (length == 0 || length >= buffer.Length)
            {
                throw new IOException(new Win32Exception(Marshal.GetLastPInvokeError()).Message);
            }
            string path = new(buffer, 0, (int)length);
            return path.StartsWith(@"\\?\UNC\", StringComparison.Ordinal) ? @"\\" + path[8..]
                : path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path[4..]
                : path;
        }

        /// <summary>
        /// Asks the system to delete the file when its last handle closes.
        /// </summary>
        internal static bool MarkForDeletion(SafeFileHandle handle)
        {
            byte delete = 1;
            return SetFileInformationByHandle(handle, FileDispositionInfoClass, ref delete, 1);
        }

        internal static void DeleteOnClose(SafeFileHandle handle) => MarkForDeletion(handle);

        /// <summary>
        /// Renames the open file to name inside the folder open as directory, replacing a file of
        /// that name.
        /// </summary>
        internal static bool RenameOver(SafeFileHandle file, SafeFileHandle directory, string name)
        {
            if (!TryCanonicalChild(name))
            {
                return false;
            }
            int rootOffset = IntPtr.Size;
            int lengthOffset = rootOffset + IntPtr.Size;
            int nameOffset = lengthOffset + sizeof(uint);
            int size = nameOffset + (name.Length + 1) * sizeof(char);
            IntPtr buffer = Marshal.AllocHGlobal(size);
            bool added = false;
            try
            {
                directory.DangerousAddRef(ref added);
                unsafe
                {
                    new Span<byte>((void*)buffer, size).Clear();
                }
                Marshal.WriteInt32(buffer, 0, 1);
                Marshal.WriteIntPtr(buffer, rootOffset, directory.DangerousGetHandle());
                Marshal.WriteInt32(buffer, lengthOffset, name.Length * sizeof(char));
                Marshal.Copy(name.ToCharArray(), 0, buffer + nameOffset, name.Length);
                return SetFileInformationByHandle(file, FileRenameInfoClass, buffer, (uint)size);
            }
            finally
            {
                if (added)
                {
                    directory.DangerousRelease();
                }
                Marshal.FreeHGlobal(buffer);
            }
        }

        private static ByHandleFileInformation Query(SafeFileHandle handle)
        {
            if (!GetFileInformationByHandle(handle, out ByHandleFileInformation information))
            {
                throw new IOException(new Win32Exception(Marshal.GetLastPInvokeError()).Message);
            }
            return information;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct UnicodeString
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ObjectAttributes
        {
            public int Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct IoStatusBlock
        {
            public IntPtr Status;
            public IntPtr Information;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ByHandleFileInformation
        {
            public uint FileAttributes;
            public long CreationTime;
            public long LastAccessTime;
            public long LastWriteTime;
            public uint VolumeSerialNumber;
            public uint FileSizeHigh;
            public uint FileSizeLow;
            public uint NumberOfLinks;
            public uint FileIndexHigh;
            public uint FileIndexLow;
        }

        [DllImport("ntdll.dll")]
        private static extern int NtCreateFile(out SafeFileHandle handle, uint access, ref ObjectAttributes attributes, out IoStatusBlock ioStatus, IntPtr allocationSize, uint fileAttributes, uint share, uint disposition, uint options, IntPtr eaBuffer, uint eaLength);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out ByHandleFileInformation information);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandleW(SafeFileHandle handle, [Out] char[] path, uint length, uint flags);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetFileInformationByHandle(SafeFileHandle handle, int informationClass, ref byte information, uint size);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetFileInformationByHandle(SafeFileHandle handle, int informationClass, IntPtr information, uint size);
    }
}

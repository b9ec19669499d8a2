using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Caching;
using Microsoft.Win32.SafeHandles;

namespace Caching
{
    /// <summary>
    /// Mutable record of ten fields with value equality: two instances are equal only when every
    /// field matches, and strings are compared ordinally and case-sensitively. Every field has a
    /// setter and every field feeds GetHashCode, so an instance must not be changed while it serves
    /// as a key in a hash-based collection.
    /// </summary>
    internal sealed class FileIdentity : IEquatable<FileIdentity>
    {
        private Guid id;
        private string path;
        private string label;
        private string root;
        private uint volumeSerial;
        private ulong size;
        private uint attributes;
        private ulong capacity;
        private uint flags;
        private ulong stamp;

        public FileIdentity(
            Guid id,
            string path,
            string label,
            string root,
            uint volumeSerial = 0,
            ulong size = 0,
            uint attributes = 0,
            ulong capacity = 0,
            uint flags = 0,
            ulong stamp = 0)
        {
            this.id = id;
            this.path = path;
            this.label = label;
            this.root = root;
            this.volumeSerial = volumeSerial;
            this.size = size;
            this.attributes = attributes;
            this.capacity = capacity;
            this.flags = flags;
            this.stamp = stamp;
        }

        /// <summary>
        /// Copy constructor behind Clone. It copies field by field, so later Set calls on the clone
        /// do not touch the original, while both share the same immutable string instances.
        /// </summary>
        private FileIdentity(FileIdentity original)
        {
            this.id = original.id;
            this.path = original.path;
            this.label = original.label;
            this.root = original.root;
            this.volumeSerial = original.volumeSerial;
            this.size = original.size;
            this.attributes = original.attributes;
            this.capacity = original.capacity;
            this.flags = original.flags;
            this.stamp = original.stamp;
        }

        public Guid GetId() => this.id;

        public void SetId(Guid value) => this.id = value;

        public string GetPath() => this.path;

        public void SetPath(string value) => this.path = value;

        public string GetLabel() => this.label;

        public void SetLabel(string value) => this.label = value;

        public string GetRoot() => this.root;

        public void SetRoot(string value) => this.root = value;

        public uint GetVolumeSerial() => this.volumeSerial;

        public void SetVolumeSerial(uint value) => this.volumeSerial = value;

        public ulong GetSize() => this.size;

        public void SetSize(ulong value) => this.size = value;

        public uint GetAttributes() => this.attributes;

        public void SetAttributes(uint value) => this.attributes = value;

        public ulong GetCapacity() => this.capacity;

        public void SetCapacity(ulong value) => this.capacity = value;

        public uint GetFlags() => this.flags;

        public void SetFlags(uint value) => this.flags = value;

        public ulong GetStamp() => this.stamp;

        public void SetStamp(ulong value) => this.stamp = value;

        /// <summary>
        /// Shows only the id in the D format (hyphen-separated digit groups), so two unequal
        /// instances with the same id print the same text.
        /// </summary>
        public override string ToString()
            => $"Lease {this.GetId():D}";

        public static bool operator !=(FileIdentity? left, FileIdentity? right)
            => !(left == right);

        /// <summary>
        /// ReferenceEquals handles the both-null and same-instance cases first. Otherwise a null
        /// left yields false, and a non-null left defers to Equals, which returns false for a null
        /// right.
        /// </summary>
        public static bool operator ==(FileIdentity? left, FileIdentity? right)
            => ReferenceEquals(left, right) || left is not null && left.Equals(right);

        public override int GetHashCode()
        {
            // Seeds with the type's hash, then folds in each field in the same order Equals
            // compares them, multiplying by a fixed constant at each step. The arithmetic wraps in
            // the default unchecked context, and null strings hash to zero through
            // EqualityComparer.
            var hash = EqualityComparer<Type>.Default.GetHashCode(typeof(FileIdentity));
            hash = hash * -1521134295 + this.id.GetHashCode();
            hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.path);
            hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.label);
            hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.root);
            hash = hash * -1521134295 + this.volumeSerial.GetHashCode();
            hash = hash * -1521134295 + this.size.GetHashCode();
            hash = hash * -1521134295 + this.attributes.GetHashCode();
            hash = hash * -1521134295 + this.capacity.GetHashCode();
            hash = hash * -1521134295 + this.flags.GetHashCode();
            hash = hash * -1521134295 + this.stamp.GetHashCode();
            return hash;
        }

        /// <summary>
        /// Any object that is not a FileIdentity becomes null through the as-cast and so compares
        /// unequal.
        /// </summary>
        public override bool Equals(object? obj)
            => this.Equals(obj as FileIdentity);

        public bool Equals(FileIdentity? other)
        {
            return ReferenceEquals(this, other) ||
                   other is not null &&
                   this.id == other.id &&
                   string.Equals(this.path, other.path) &&
                   string.Equals(this.label, other.label) &&
                   string.Equals(this.root, other.root) &&
                   this.volumeSerial == other.volumeSerial &&
                   this.size == other.size &&
                   this.attributes == other.attributes &&
                   this.capacity == other.capacity &&
                   this.flags == other.flags &&
                   this.stamp == other.stamp;
        }

        public FileIdentity Clone()
            => new FileIdentity(this);

        /// <summary>
        /// Enables positional deconstruction in constructor parameter order, for example var (id,
        /// path, _, _, _, _, _, _, _, _) = identity.
        /// </summary>
        public void Deconstruct(
            out Guid id,
            out string path,
            out string label,
            out string root,
            out uint volumeSerial,
            out ulong size,
            out uint attributes,
            out ulong capacity,
            out uint flags,
            out ulong stamp)
        {
            id = this.GetId();
            path = this.GetPath();
            label = this.GetLabel();
            root = this.GetRoot();
            volumeSerial = this.GetVolumeSerial();
            size = this.GetSize();
            attributes = this.GetAttributes();
            capacity = this.GetCapacity();
            flags = this.GetFlags();
            stamp = this.GetStamp();
        }
    }

    /// <summary>
    /// Outcome of DiskWriteProbe.ResolvePath: four flags recording how far the probe got, the free
    /// space read from the drive, and a reason code that ResolvePath leaves null on success.
    /// Equality and hashing cover all six fields in the same pattern as FileIdentity.
    /// </summary>
    internal sealed class ProbeResult : IEquatable<ProbeResult>
    {
        private bool resolved;
        private bool ready;
        private bool faulted;
        private bool written;
        private long freeSpace;
        private string reason;

        public ProbeResult(
            bool resolved,
            bool ready,
            bool faulted,
            bool written,
            long freeSpace,
            string reason)
        {
            this.resolved = resolved;
            this.ready = ready;
            this.faulted = faulted;
            this.written = written;
            this.freeSpace = freeSpace;
            this.reason = reason;
        }

        private ProbeResult(ProbeResult original)
        {
            this.resolved = original.resolved;
            this.ready = original.ready;
            this.faulted = original.faulted;
            this.written = original.written;
            this.freeSpace = original.freeSpace;
            this.reason = original.reason;
        }

        public bool GetResolved() => this.resolved;

        public void SetResolved(bool value) => this.resolved = value;

        public bool GetReady() => this.ready;

        public void SetReady(bool value) => this.ready = value;

        public bool GetFaulted() => this.faulted;

        public void SetFaulted(bool value) => this.faulted = value;

        public bool GetWritten() => this.written;

        public void SetWritten(bool value) => this.written = value;

        public long GetFreeSpace() => this.freeSpace;

        public void SetFreeSpace(long value) => this.freeSpace = value;

        public string GetReason() => this.reason;

        public void SetReason(string value) => this.reason = value;

        public override string ToString()
        {
            // Builds the name, the opening text, the member list and a closing brace. PrintMembers
            // always returns true, so a space always comes before the brace.
            var builder = new StringBuilder();
            builder.Append(Localization.UiStrings.ProbeResultName());
            builder.Append(Localization.UiStrings.RecordOpen());
            if (this.PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }

        /// <summary>
        /// Appends each label followed by its value in field order. A null reason adds nothing
        /// after its label, because appending a null object appends no text.
        /// </summary>
        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append(Localization.UiStrings.ResolvedLabel());
            builder.Append(this.GetResolved().ToString());
            builder.Append(Localization.UiStrings.ReadyLabel());
            builder.Append(this.GetReady().ToString());
            builder.Append(Localization.UiStrings.FaultedLabel());
            builder.Append(this.GetFaulted().ToString());
            builder.Append(Localization.UiStrings.WrittenLabel());
            builder.Append(this.GetWritten().ToString());
            builder.Append(Localization.UiStrings.FreeSpaceLabel());
            builder.Append(this.GetFreeSpace().ToString());
            builder.Append(Localization.UiStrings.ReasonLabel());
            builder.Append((object?)this.GetReason());
            return true;
        }

        public static bool operator !=(ProbeResult? left, ProbeResult? right)
            => !(left == right);

        public static bool operator ==(ProbeResult? left, ProbeResult? right)
            => ReferenceEquals(left, right) || left is not null && left.Equals(right);

        public override int GetHashCode()
        {
            var hash = EqualityComparer<Type>.Default.GetHashCode(typeof(ProbeResult));
            hash = hash * -1521134295 + this.resolved.GetHashCode();
            hash = hash * -1521134295 + this.ready.GetHashCode();
            hash = hash * -1521134295 + this.faulted.GetHashCode();
            hash = hash * -1521134295 + this.written.GetHashCode();
            hash = hash * -1521134295 + this.freeSpace.GetHashCode();
            hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.reason);
            return hash;
        }

        public override bool Equals(object? obj)
            => this.Equals(obj as ProbeResult);

        public bool Equals(ProbeResult? other)
        {
            return ReferenceEquals(this, other) ||
                   other is not null &&
                   this.resolved == other.resolved &&
                   this.ready == other.ready &&
                   this.faulted == other.faulted &&
                   this.written == other.written &&
                   this.freeSpace == other.freeSpace &&
                   string.Equals(this.reason, other.reason);
        }

        public ProbeResult Clone()
            => new ProbeResult(this);

        public void Deconstruct(
            out bool resolved,
            out bool ready,
            out bool faulted,
            out bool written,
            out long freeSpace,
            out string reason)
        {
            resolved = this.GetResolved();
            ready = this.GetReady();
            faulted = this.GetFaulted();
            written = this.GetWritten();
            freeSpace = this.GetFreeSpace();
            reason = this.GetReason();
        }
    }

    /// <summary>
    /// Holds open handles to a directory so that later operations go through the handle instead of
    /// resolving the path again. It records the directory's volume serial and file index at open
    /// time. VerifyIntact compares those values, and the handle's final path, with what was stored,
    /// both before and after each operation. Instances from OpenDirectory keep every handle from
    /// the volume root down; instances from OpenChild keep only their own handle.
    /// </summary>
    internal sealed class SecureDirectory : IDisposable
    {
        /// <summary>
        /// Access masks, share modes, dispositions and create options passed unchanged to
        /// OpenedFile.OpenChild; this class only combines them. WriteThrough is ORed into the
        /// options for newly created directories and for write-through files.
        /// </summary>
        private const uint DirectoryAccess = 0x001000A1;
        private const uint DeleteAccess = 0x00010000;
        private const uint AttributesAccess = 0x00100080;
        private const uint ReadAccess = 0x80100000;
        private const uint WriteDeleteAccess = 0x40110080;
        private const uint ReadWriteDeleteAccess = 0xC0110000;
        private const uint ShareReadWrite = 3;
        private const uint ShareAll = 7;
        private const uint OpenExisting = 1;
        private const uint CreateNew = 2;
        private const uint OpenOrCreate = 3;
        private const uint DirectoryOptions = 0x00200021;
        private const uint FileOptions = 0x00200060;
        private const uint ProbeOptions = 0x00200020;
        private const uint WriteThrough = 2;

        /// <summary>
        /// When set, receives each current WindowsIdentity before RestrictToOwner or IsOwnerOnly
        /// reads its User. It is static, so it affects every instance.
        /// </summary>
        private static Action<WindowsIdentity>? identityHook;

        /// <summary>
        /// Handles ordered from the outermost directory to the target; the last entry is the one
        /// all operations use. Dispose closes them in reverse order.
        /// </summary>
        private readonly List<SafeFileHandle> ancestors;
        /// <summary>
        /// Gates TryDelete. Only children opened with deletable true, which also adds DeleteAccess,
        /// can be deleted.
        /// </summary>
        private readonly bool deletable;
        /// <summary>
        /// 0 while open and 1 once Dispose has run; it is set atomically with Interlocked.Exchange.
        /// </summary>
        private int disposed;
        private readonly string path;
        /// <summary>
        /// Captured at open time. VerifyIntact requires the live handle to still report the same
        /// values.
        /// </summary>
        private readonly uint volumeSerial;
        private readonly ulong fileIndex;

        private SecureDirectory(List<SafeFileHandle> ancestors, string path, uint volumeSerial, ulong fileIndex, bool deletable)
        {
            this.ancestors = ancestors;
            this.path = path;
            this.volumeSerial = volumeSerial;
            this.fileIndex = fileIndex;
            this.deletable = deletable;
        }

        internal string GetPath() => this.path;

        internal uint GetVolumeSerial() => this.volumeSerial;

        internal ulong GetFileIndex() => this.fileIndex;

        /// <summary>
        /// Returns the deepest handle, the target directory itself, and throws after Dispose so
        /// callers do not receive a closed handle.
        /// </summary>
        internal SafeFileHandle GetHandle()
        {
            if (this.disposed != 0)
            {
                throw new ObjectDisposedException(nameof(SecureDirectory));
            }

            return this.ancestors[^1];
        }

        /// <summary>
        /// Walks from the volume root one component at a time. Each directory is opened relative to
        /// its parent's handle and checked to be a directory that is not a reparse point, so each
        /// step resolves against an already-open handle rather than the full path string. For
        /// C:\a\b, the root is C:\, relative is a\b, and ancestors ends as [C:\, a, b] while
        /// current goes through C:\a to C:\a\b. A path that is not valid throws IOException.
        /// </summary>
        internal static SecureDirectory OpenDirectory(string path)
        {
            if (!OpenedFile.TryCanonicalDirectory(path, out var canonicalPath))
            {
                throw new IOException("backup_path_invalid");
            }

            var root = Path.GetPathRoot(canonicalPath)!;
            var ancestors = new List<SafeFileHandle>();
            try
            {
                // The root handle is added before it is checked, so the finally block disposes it
                // if the check throws.
                var rootHandle = OpenedFile.OpenAncestor(root, writable: false);
                ancestors.Add(rootHandle);
                OpenedFile.RequireDirectoryNoReparse(rootHandle, root);

                var relative = Path.GetRelativePath(root, canonicalPath);
                // Normalizes the root so that Path.Combine builds the same text each step expects.
                // For a drive root such as C:\ the trailing separator is kept.
                var current = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
                // A path that is only a root gives relative ".", which leaves the root handle as
                // the target.
                if (relative != ".")
                {
                    foreach (var name in relative.Split(
                                 Path.DirectorySeparatorChar,
                                 StringSplitOptions.RemoveEmptyEntries))
                    {
                        var parent = ancestors[^1];
                        var child = OpenedFile.OpenChild(
                            parent,
                            name,
                            DirectoryAccess,
                            ShareReadWrite,
                            OpenExisting,
                            DirectoryOptions);
                        ancestors.Add(child);
                        current = Path.Combine(current, name);
                        OpenedFile.RequireDirectoryNoReparse(child, current);
                    }
                }

                var finalHandle = ancestors[^1];
                var identity = OpenedFile.GetIdentity(finalHandle);
                var guard = new SecureDirectory(
                    ancestors,
                    canonicalPath,
                    identity.GetVolumeSerial(),
                    identity.GetFileIndex(),
                    false);
                // Ownership of the handles moves to guard, and clearing the local keeps the
                // finally block from closing them. An exception before this point leaves the list
                // set, so every handle opened so far is closed.
                ancestors = null!;
                return guard;
            }
            finally
            {
                if (ancestors != null)
                {
                    DisposeAncestors(ancestors);
                }
            }
        }

        /// <summary>
        /// Splits a fully qualified path into a validated last component and its parent, then opens
        /// the parent with OpenDirectory. For C:\data\file.bin, name is file.bin and the parent
        /// opened is C:\data. A path with no parent directory throws. Note that name is assigned
        /// before the checks that may throw.
        /// </summary>
        internal static SecureDirectory OpenParentDirectory(string path, out string name)
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            {
                throw new IOException(Localization.UiStrings.PathNotFullyQualified());
            }

            var fullPath = Path.GetFullPath(path);
            name = Path.GetFileName(fullPath);
            if (!OpenedFile.TryCanonicalChild(name))
            {
                throw new IOException(Localization.UiStrings.InvalidFileName());
            }

            var parentPath = Path.GetDirectoryName(fullPath);
            if (string.IsNullOrEmpty(parentPath))
            {
                throw new IOException(Localization.UiStrings.MissingParentDirectory());
            }

            return OpenDirectory(parentPath);
        }

        /// <summary>
        /// Opens an existing child directory. Only OpenFailedException maps to false; a name that
        /// is not valid, or a failed VerifyIntact, still throws IOException.
        /// </summary>
        internal bool TryOpenChild(string name, bool deletable, out SecureDirectory? child)
        {
            child = null;
            try
            {
                child = this.OpenChild(name, OpenExisting, deletable);
                return true;
            }
            catch (OpenFailedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Creates a new child directory with CreateNew, so it fails if the name already exists.
        /// CreateNew also adds WriteThrough to the options.
        /// </summary>
        internal SecureDirectory OpenChild(string name, bool deletable)
            => this.OpenChild(name, CreateNew, deletable);

        /// <summary>
        /// Creates a new file with write and delete access and the caller's share mode. Because the
        /// disposition is CreateNew, an existing name fails.
        /// </summary>
        internal OpenedFile OpenFileAs(string name, bool writeThrough, uint share)
            => this.OpenLeaseFile(name, CreateNew, WriteDeleteAccess, share, writeThrough);

        /// <summary>
        /// Opens an existing file for reading with the caller's share mode and without
        /// write-through.
        /// </summary>
        internal OpenedFile OpenFileWithMode(string name, uint share)
            => this.OpenLeaseFile(name, OpenExisting, ReadAccess, share, false);

        /// <summary>
        /// Opens or creates a file with read, write and delete access, a share mode of zero and
        /// write-through.
        /// </summary>
        internal OpenedFile CreateChildFile(string name)
            => this.OpenLeaseFile(name, OpenOrCreate, ReadWriteDeleteAccess, 0u, true);

        /// <summary>
        /// Uses the same exception mapping as TryOpenChild: only OpenFailedException becomes false.
        /// </summary>
        internal bool TryOpenFile(string name, uint share, out OpenedFile? file)
        {
            file = null;
            try
            {
                file = this.OpenFileWithMode(name, share);
                return true;
            }
            catch (OpenFailedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Probes the name with attribute access and the widest share mode, and the using statement
        /// closes the probe handle at once. Any OpenFailedException counts as missing. Other
        /// exceptions, including a failed VerifyIntact, propagate.
        /// </summary>
        internal bool IsMissing(string name)
        {
            this.VerifyIntact();
            try
            {
                using var handle = OpenedFile.OpenChild(
                    this.GetHandle(),
                    name,
                    AttributesAccess,
                    ShareAll,
                    OpenExisting,
                    ProbeOptions);
                return false;
            }
            catch (OpenFailedException)
            {
                return true;
            }
        }

        internal bool MatchesIdentity(uint volumeSerial, ulong fileIndex)
            => this.GetVolumeSerial() == volumeSerial && this.GetFileIndex() == fileIndex;

        /// <summary>
        /// Replaces the directory's security with the current user as owner and one FullControl
        /// allow rule inherited by subdirectories and files. SetAccessRuleProtection(true, false)
        /// blocks inheritance and drops inherited rules instead of copying them. The ACL is written
        /// by path through DirectoryInfo, so VerifyIntact runs before and after to confirm that the
        /// path still names the handle's directory. An unknown current user throws
        /// UnauthorizedAccessException.
        /// </summary>
        internal void RestrictToOwner()
        {
            this.VerifyIntact();
            using var identity = WindowsIdentity.GetCurrent();
            identityHook?.Invoke(identity);
            var owner = identity.User ?? throw new UnauthorizedAccessException(Localization.UiStrings.CurrentUserUnknown());
            var security = new DirectorySecurity();
            security.SetOwner(owner);
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new FileSystemAccessRule(
                owner,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
            new DirectoryInfo(this.GetPath()).SetAccessControl(security);
            this.VerifyIntact();
        }

        /// <summary>
        /// Returns true only when all four conditions hold: inheritance is blocked, the owner is
        /// the current user, some allow rule grants that user every FullControl bit, and every
        /// allow rule names that user. Deny rules are ignored, and both explicit and inherited
        /// rules are read. A null current user yields false instead of throwing.
        /// </summary>
        internal bool IsOwnerOnly()
        {
            this.VerifyIntact();
            using var identity = WindowsIdentity.GetCurrent();
            identityHook?.Invoke(identity);
            var owner = identity.User;
            if (owner is null)
            {
                return false;
            }

            var security = new DirectoryInfo(this.GetPath()).GetAccessControl(
                AccessControlSections.Access | AccessControlSections.Owner);
            var rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier));
            var ownerOnly = security.AreAccessRulesProtected &&
                            object.Equals(security.GetOwner(typeof(SecurityIdentifier)), owner) &&
                            rules.Cast<FileSystemAccessRule>().Any(rule =>
                                rule.AccessControlType == AccessControlType.Allow &&
                                object.Equals(rule.IdentityReference, owner) &&
                                (rule.FileSystemRights & FileSystemRights.FullControl) == FileSystemRights.FullControl) &&
                            rules.Cast<FileSystemAccessRule>().All(rule =>
                                rule.AccessControlType != AccessControlType.Allow ||
                                object.Equals(rule.IdentityReference, owner));
            this.VerifyIntact();
            return ownerOnly;
        }

        /// <summary>
        /// Reads the volume serial and file index from the handle again and compares them with the
        /// values from open time, then compares the handle's final path with the stored path,
        /// ignoring case. Either mismatch throws IOException. For example, a directory renamed
        /// after opening keeps its file index, but its final path no longer equals the stored one.
        /// </summary>
        internal void VerifyIntact()
        {
            var identity = OpenedFile.GetIdentity(this.GetHandle());
            if (!this.MatchesIdentity(identity.GetVolumeSerial(), identity.GetFileIndex()) ||
                !string.Equals(
                    OpenedFile.FinalPath(this.GetHandle()),
                    this.GetPath(),
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException(Localization.UiStrings.DirectoryIdentityChanged());
            }
        }

        /// <summary>
        /// Returns false for an instance that is not deletable or is already disposed. On success
        /// it disposes the instance, closing its handles. Any exception, including a failed
        /// VerifyIntact, becomes false and leaves the instance open.
        /// </summary>
        internal bool TryDelete()
        {
            if (!this.deletable || this.disposed != 0)
            {
                return false;
            }

            try
            {
                this.VerifyIntact();
                if (!OpenedFile.MarkForDeletion(this.GetHandle()))
                {
                    return false;
                }

                this.Dispose();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void Dispose()
        {
            // Interlocked.Exchange lets only the first call, whether calls are repeated or
            // concurrent, close the handles.
            if (Interlocked.Exchange(ref this.disposed, 1) == 0)
            {
                DisposeAncestors(this.ancestors);
            }
        }

        /// <summary>
        /// Shared by TryOpenChild and the public OpenChild. It validates the name, verifies this
        /// directory, and opens the child relative to this handle. It then checks that the child is
        /// a directory without a reparse point and verifies this directory again. The new instance
        /// owns just the child handle, and any failure after the open disposes that handle before
        /// rethrowing.
        /// </summary>
        private SecureDirectory OpenChild(string name, uint disposition, bool deletable)
        {
            if (!OpenedFile.TryCanonicalChild(name))
            {
                throw new IOException("backup_path_invalid");
            }

            this.VerifyIntact();
            // Deletable children also request DeleteAccess. For example, DiskWriteProbe creates
            // its output directory with deletable true so that TryDelete can remove it later, but
            // opens existing ones with false.
            var access = DirectoryAccess | (deletable ? DeleteAccess : 0u);
            var createOptions = DirectoryOptions | (disposition == CreateNew ? WriteThrough : 0u);
            var handle = OpenedFile.OpenChild(
                this.GetHandle(),
                name,
                access,
                ShareReadWrite,
                disposition,
                createOptions);
            try
            {
                var childPath = Path.Combine(this.GetPath(), name);
                OpenedFile.RequireDirectoryNoReparse(handle, childPath);
                var identity = OpenedFile.GetIdentity(handle);
                this.VerifyIntact();
                return new SecureDirectory(
                    new List<SafeFileHandle> { handle },
                    childPath,
                    identity.GetVolumeSerial(),
                    identity.GetFileIndex(),
                    deletable);
            }
            catch
            {
                handle.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Follows the same pattern for files: the child must be a regular file with a single link,
        /// or else the handle is closed and the exception rethrown. The returned OpenedFile owns
        /// the handle.
        /// </summary>
        private OpenedFile OpenLeaseFile(
            string name,
            uint disposition,
            uint access,
            uint share,
            bool writeThrough)
        {
            if (!OpenedFile.TryCanonicalChild(name))
            {
                throw new IOException("backup_path_invalid");
            }

            this.VerifyIntact();
            var handle = OpenedFile.OpenChild(
                this.GetHandle(),
                name,
                access,
                share,
                disposition,
                FileOptions | (writeThrough ? WriteThrough : 0u));
            try
            {
                var childPath = Path.Combine(this.GetPath(), name);
                OpenedFile.RequireRegularAndSingleLink(handle, childPath);
                this.VerifyIntact();
                return new OpenedFile(handle, childPath);
            }
            catch
            {
                handle.Dispose();
                throw;
            }
        }

        private static void DisposeAncestors(List<SafeFileHandle> handles)
        {
            // Closes from the last handle to the first, so each child is closed before its parent.
            for (var index = handles.Count - 1; index >= 0; index--)
            {
                handles[index].Dispose();
            }
        }
    }
}

namespace App.Http
{
    /// <summary>
    /// Checks whether a path can serve as an output directory. The path must canonicalize, sit on a
    /// ready fixed drive, and open or be created under a parent reached by the handle walk. The
    /// directory must be restricted to the current user and accept a write-through one-byte probe
    /// file, which is then marked for deletion.
    /// </summary>
    internal sealed class DiskWriteProbe : IPathResolver
    {
        /// <summary>
        /// When set, receives progress markers at each step of the probe.
        /// </summary>
        private static Action<string>? nativeWriteProbe;

        /// <summary>
        /// The flags record progress in order: resolved after canonicalization, ready after the
        /// drive check, and written after the probe file round trip. The local Result reads the
        /// flag values at the moment it is called, so a failure reports how far the probe got.
        /// Every failure returns the same reason code; only ProbeFailedException also sets faulted.
        /// </summary>
        public ProbeResult ResolvePath(string path)
        {
            var resolved = false;
            var ready = false;
            var faulted = false;
            var written = false;
            long freeSpace = 0;
            SecureDirectory? parent = null;
            SecureDirectory? output = null;
            var createdOutput = false;
            var completed = false;
            try
            {
                if (!OpenedFile.TryCanonicalDirectory(path, out var canonicalPath))
                {
                    return Result("backup_path_invalid");
                }

                resolved = true;
                var fixedRoot = new DriveInfo(Path.GetPathRoot(canonicalPath)!);
                // Rejects a drive that is not ready or whose type is not Fixed, such as a
                // removable or network drive, before free space is read.
                if (!fixedRoot.IsReady || fixedRoot.DriveType != DriveType.Fixed)
                {
                    return Result("backup_path_invalid");
                }

                ready = true;
                freeSpace = fixedRoot.AvailableFreeSpace;
                var parentPath = Path.GetDirectoryName(canonicalPath);
                // A canonical drive root has no parent, so it is opened directly and never
                // created. Otherwise the parent is opened and the last component is looked up
                // under it.
                if (string.IsNullOrEmpty(parentPath))
                {
                    output = SecureDirectory.OpenDirectory(canonicalPath);
                }
                else
                {
                    parent = SecureDirectory.OpenDirectory(parentPath);
                    var childName = Path.GetFileName(canonicalPath);
                    // An existing output directory is opened as not deletable, so cleanup cannot
                    // remove it. A missing one is created as deletable and flagged as created.
                    if (!parent.TryOpenChild(childName, false, out output))
                    {
                        output = parent.OpenChild(childName, true);
                        createdOutput = true;
                        nativeWriteProbe?.Invoke("output_created");
                    }
                }

                if (output is null)
                {
                    throw new IOException("backup_path_invalid");
                }

                // Only a newly created directory has its ACL replaced. An existing one must
                // already pass IsOwnerOnly, or the probe fails.
                if (createdOutput)
                {
                    output.RestrictToOwner();
                }

                if (!output.IsOwnerOnly())
                {
                    throw new UnauthorizedAccessException(Localization.UiStrings.OutputNotOwnerOnly());
                }

                output.VerifyIntact();
                parent?.VerifyIntact();
                // A new GUID makes the name unique, so the CreateNew open in OpenFileAs does not
                // collide with earlier probe files.
                var probeName = Localization.UiStrings.ProbeFilePrefix() +
                                Guid.NewGuid().ToString("D") +
                                Localization.UiStrings.ProbeFileSuffix();
                // The file is opened with share mode zero and write-through, and the stream below
                // uses a one-byte buffer.
                using (var probeFile = output.OpenFileAs(probeName, true, 0u))
                {
                    nativeWriteProbe?.Invoke(Localization.UiStrings.ProbeFileOpened());
                    using (var stream = new FileStream(probeFile.GetHandle(), FileAccess.Write, 1, false))
                    {
                        stream.WriteByte(81);
                        // Flush(true) also flushes the operating system's file buffers, so the
                        // byte is pushed past the cache before deletion is requested.
                        stream.Flush(true);
                        nativeWriteProbe?.Invoke(Localization.UiStrings.ProbeFileFlushed());
                        // A false result throws, and the general catch turns that into the
                        // invalid-path result.
                        if (!OpenedFile.MarkForDeletion(stream.SafeFileHandle))
                        {
                            throw new IOException(Localization.UiStrings.ProbeDeleteFailed());
                        }

                        nativeWriteProbe?.Invoke(Localization.UiStrings.ProbeDeleteMarked());
                    }

                    // Both directories are verified again after the write, so a directory replaced
                    // during the probe fails the result.
                    output.VerifyIntact();
                    parent?.VerifyIntact();
                    written = true;
                    completed = true;
                    return Result(null);
                }
            }
            catch (ProbeFailedException)
            {
                // ProbeFailedException is the only failure that sets faulted; resolved and ready
                // keep whatever values they had reached.
                faulted = true;
                return Result("backup_path_invalid");
            }
            catch
            {
                // Every other exception, including IOException and UnauthorizedAccessException
                // from the checks above, maps to the same reason with faulted false.
                return Result("backup_path_invalid");
            }
            finally
            {
                // A directory created by this call is removed when the probe did not finish.
                // TryDelete returns false instead of throwing, so cleanup cannot replace the
                // return value. The Dispose calls that follow are harmless after a delete because
                // Dispose acts only once.
                if (createdOutput && !completed)
                {
                    output?.TryDelete();
                }

                output?.Dispose();
                parent?.Dispose();
            }

            // Local function that captures the flags and free space from the enclosing method;
            // passing null gives the success result.
            ProbeResult Result(string? reasonCode)
                => new ProbeResult(resolved, ready, faulted, written, freeSpace, reasonCode!);
        }
    }
}

/*
 * Enumerates, measures and deletes directory trees while treating junctions, symbolic links and
 * mount points as single entries rather than following them into their targets. Every walker first
 * checks the root with IsReparsePointOrLink. When the root is itself a link, a walker returns an
 * empty sequence or null, and a delete method removes only the link object. EnumerateFiles and
 * EnumerateDirectories share CreateEnumerationOptions, and GetFileCountAndSize builds on
 * EnumerateFiles. FindFirstReparsePoint walks a tree with an explicit stack. TryDeleteDirectory
 * swallows IO and permission errors, while ForceDeleteDirectory lets them reach the caller.
 */
namespace Carving
{
	/// <summary>
	/// 不跟随 reparse point（联接 / 符号链接 / 挂载点）的文件系统枚举、统计与删除助手。
	/// </summary>
	internal static class FileSystemHelper
	{
		/// <summary>
		/// Putting ReparsePoint in AttributesToSkip is what stops recursion from entering a
		/// junction. IgnoreInaccessible decides whether a denied subdirectory is skipped or throws
		/// during enumeration.
		/// </summary>
		internal static global::System.IO.EnumerationOptions CreateEnumerationOptions(bool ignoreInaccessible)
		{
			return new global::System.IO.EnumerationOptions
			{
				RecurseSubdirectories = true,
				IgnoreInaccessible = ignoreInaccessible,
				AttributesToSkip = global::System.IO.FileAttributes.ReparsePoint,
				ReturnSpecialDirectories = false,
				MatchCasing = global::System.IO.MatchCasing.PlatformDefault
			};
		}

		/// <summary>
		/// 递归返回给定根下的普通文件，期间不跟随 reparse point；
		/// 根不存在或根本身是 reparse point 时返回空序列。
		/// </summary>
		internal static global::System.Collections.Generic.IEnumerable<string> EnumerateFiles(string root, bool ignoreInaccessible = true)
		{
			if (!global::System.IO.Directory.Exists(root) || FileSystemHelper.IsReparsePointOrLink(root))
			{
				return global::System.Array.Empty<string>();
			}
			// The returned sequence is lazy, so enumeration errors surface while the caller
			// iterates, not when this method returns.
			return global::System.IO.Directory.EnumerateFiles(root, Resources.Messages.ap(), FileSystemHelper.CreateEnumerationOptions(ignoreInaccessible));
		}

		/// <summary>同上，返回给定根下的子目录（不跟随 reparse point）。</summary>
		internal static global::System.Collections.Generic.IEnumerable<string> EnumerateDirectories(string root, bool ignoreInaccessible = true)
		{
			if (!global::System.IO.Directory.Exists(root) || FileSystemHelper.IsReparsePointOrLink(root))
			{
				return global::System.Array.Empty<string>();
			}
			return global::System.IO.Directory.EnumerateDirectories(root, Resources.Messages.ap(), FileSystemHelper.CreateEnumerationOptions(ignoreInaccessible));
		}

		/// <summary>给定 path 本身是不是 reparse point（联接 / 符号链接 / mount point）。</summary>
		internal static bool IsReparsePointOrLink(string path)
		{
			if (string.IsNullOrWhiteSpace(path))
			{
				return false;
			}
			try
			{
				// The first check reads the attribute flag. If reading it throws, control falls
				// through to the LinkTarget check instead of returning.
				if (((global::System.IO.File.GetAttributes(path)) & global::System.IO.FileAttributes.ReparsePoint) != 0)
				{
					return true;
				}
			}
			catch (global::System.IO.IOException)
			{
			}
			catch (global::System.UnauthorizedAccessException)
			{
			}
			catch (global::System.ArgumentException)
			{
			}
			try
			{
				// The second check covers paths whose attribute read failed. LinkTarget is
				// non-null for symbolic links and junctions.
				if (global::System.IO.Directory.Exists(path))
				{
					return new global::System.IO.DirectoryInfo(path).LinkTarget != null;
				}
				if (global::System.IO.File.Exists(path))
				{
					return new global::System.IO.FileInfo(path).LinkTarget != null;
				}
			}
			catch (global::System.IO.IOException)
			{
			}
			catch (global::System.UnauthorizedAccessException)
			{
			}
			// A path that is blank, missing or unreadable by both checks counts as not a link.
			return false;
		}

		/// <summary>递归统计给定根的文件数与字节数，遇到 reparse point 不会递到它的真实目标。</summary>
		internal static (int FileCount, long TotalBytes) GetFileCountAndSize(string root, bool ignoreInaccessible = true)
		{
			int fileCount = 0;
			long totalBytes = 0L;
			foreach (string file in FileSystemHelper.EnumerateFiles(root, ignoreInaccessible))
			{
				// A file that is deleted or locked after enumeration is skipped and adds to
				// neither total. For example, files of 10 and 20 bytes plus one that vanished give
				// (2, 30).
				try
				{
					totalBytes += new global::System.IO.FileInfo(file).Length;
					fileCount++;
				}
				catch (global::System.IO.IOException)
				{
				}
				catch (global::System.UnauthorizedAccessException)
				{
				}
			}
			return (fileCount, totalBytes);
		}

		/// <summary>
		/// 目录存在且至少有一个条目时返回 true；枚举失败时保守地视为非空。
		/// </summary>
		internal static bool DirectoryHasEntries(string path)
		{
			if (!global::System.IO.Directory.Exists(path))
			{
				return false;
			}
			try
			{
				using global::System.Collections.Generic.IEnumerator<string> enumerator = global::System.IO.Directory.EnumerateFileSystemEntries(path).GetEnumerator();
				// Only the first entry is fetched, so even a very large directory costs a single
				// enumeration step.
				return enumerator.MoveNext();
			}
			catch (global::System.IO.IOException)
			{
				return true;
			}
			catch (global::System.UnauthorizedAccessException)
			{
				return true;
			}
		}
		/// <summary>遍历源目录树，一旦遇到 reparse point 立即返回它的完整路径；不会递归进入联接。
		/// 根不存在、根本身是 reparse point 或树里没有联接时返回 <c>null</c>。</summary>
		internal static string FindFirstReparsePoint(string root)
		{
			if (!global::System.IO.Directory.Exists(root) || IsReparsePointOrLink(root))
			{
				return null;
			}
			// The walk is depth-first with an explicit stack, so a deep tree does not grow the
			// call stack.
			global::System.Collections.Generic.Stack<string> pending = new global::System.Collections.Generic.Stack<string>();
			pending.Push(root);
			while (pending.Count > 0)
			{
				string current = pending.Pop();
				global::System.Collections.Generic.IEnumerable<string> entries;
				try
				{
					entries = global::System.IO.Directory.EnumerateFileSystemEntries(current);
				}
				catch (global::System.IO.IOException)
				{
					// A directory that cannot be listed is skipped, and its contents are not
					// searched.
					continue;
				}
				catch (global::System.UnauthorizedAccessException)
				{
					continue;
				}
				foreach (string entry in entries)
				{
					// This test comes before the Directory.Exists test, so a junction is returned
					// instead of being pushed onto the stack and walked.
					if (IsReparsePointOrLink(entry))
					{
						return entry;
					}
					try
					{
						if (global::System.IO.Directory.Exists(entry))
						{
							pending.Push(entry);
						}
					}
					catch (global::System.IO.IOException)
					{
					}
					catch (global::System.UnauthorizedAccessException)
					{
					}
				}
			}
			return null;
		}
		/// <summary>尽力删除目录；根本身是 reparse point 时只删联接对象。IO 与权限错误被忽略。</summary>
		internal static void TryDeleteDirectory(string path)
		{
			try
			{
				if (!global::System.IO.Directory.Exists(path))
				{
					return;
				}
				if (IsReparsePointOrLink(path))
				{
					// A non-recursive delete removes only the link object and leaves the contents
					// of its target untouched.
					global::System.IO.Directory.Delete(path, false);
					return;
				}
				// The recursive delete runs only after the root is known not to be a link.
				global::System.IO.Directory.Delete(path, true);
			}
			catch (global::System.IO.IOException)
			{
			}
			catch (global::System.UnauthorizedAccessException)
			{
			}
		}

		/// <summary>手工删除文件树的安全替代写法：逐个判断，遇到 reparse point 就只删联接对象，不递归进它的真实目标；只读文件先去掉只读属性再删。</summary>
		internal static void ForceDeleteDirectory(string path)
		{
			if (!global::System.IO.Directory.Exists(path))
			{
				return;
			}
			if (IsReparsePointOrLink(path))
			{
				global::System.IO.Directory.Delete(path, false);
				return;
			}
			foreach (string entry in global::System.IO.Directory.EnumerateFileSystemEntries(path))
			{
				// A link entry is removed as an object: a directory link through Directory.Delete
				// without recursion, and a file link through File.Delete.
				if (IsReparsePointOrLink(entry))
				{
					if (global::System.IO.Directory.Exists(entry))
					{
						global::System.IO.Directory.Delete(entry, false);
					}
					else
					{
						global::System.IO.File.Delete(entry);
					}
				}
				else if (global::System.IO.Directory.Exists(entry))
				{
					ForceDeleteDirectory(entry);
				}
				else
				{
					// The read-only attribute is cleared first, because File.Delete fails on
					// read-only files.
					global::System.IO.FileAttributes attributes = global::System.IO.File.GetAttributes(entry);
					if ((attributes & global::System.IO.FileAttributes.ReadOnly) != 0)
					{
						global::System.IO.File.SetAttributes(entry, attributes & ~global::System.IO.FileAttributes.ReadOnly);
					}
					global::System.IO.File.Delete(entry);
				}
			}
			// By this point every child has been removed, so a non-recursive delete of the emptied
			// directory succeeds.
			global::System.IO.Directory.Delete(path, false);
		}
	}
}

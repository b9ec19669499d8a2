/*
 * Manages one per-process temporary directory under "temp" in the log directory, named from
 * SessionPrefix, the process id and 12 hex characters. The directory is created lazily.
 * CreateTempFile hands out unique paths there and remembers them. CleanupAll deletes the
 * remembered files with their SQLite sidecars, while ForceCleanupAll removes the whole directory.
 * CleanupStaleFiles scans the same root for session directories whose owning process has exited
 * and for loose files older than a day.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace WeChatDecrypt.Desktop.Services;

// 临时目录的生命周期

public static class TempFileManager
{
    /// <summary>
    /// The workspace, and so the directory name, is fixed on first use. The directory itself is
    /// made only when a path or the directory is requested.
    /// </summary>
    private static readonly Lazy<TempWorkspace> _session = new(static () =>
    {
        return new TempWorkspace(GetTempRoot());
    });

    /// <summary>
    /// Only a path is returned. The directory exists afterwards, but the file does not.
    /// </summary>
    public static string CreateTempFile(string prefix, string extension = ".db") => _session.Value.CreateTempFilePath(prefix, extension);

    /// <summary>
    /// 删除一个临时文件及其附属文件
    /// </summary>
    public static void DisposeTempFile(string path)
    {
        // WAL, shared-memory and journal files go before the main file. A file that cannot be
        // deleted, for instance one still open, is left and the rest are still tried.
        foreach (string sidecar in new[] { path + "-wal", path + "-shm", path + "-journal", path })
        {
            try { File.Delete(sidecar); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// 释放这次会话的临时文件
    /// </summary>
    public static void CleanupAll()
    {
        // Skips creating a workspace only to find nothing to clean.
        if (_session.IsValueCreated)
        {
            _session.Value.DeleteAllFiles();
        }
    }

    /// <summary>
    /// 删除这次会话的临时目录，返回其中的文件数
    /// </summary>
    public static int ForceCleanupAll() => _session.IsValueCreated ? _session.Value.DeleteDirectoryAndCount() : 0;

    /// <summary>
    /// 这次会话的临时目录，不存在时先创建
    /// </summary>
    public static string GetLocalTempDir() => _session.Value.EnsureDirectory();

    // 清掉已退出进程留下的会话目录和一天前的散落文件
    public static void CleanupStaleFiles()
    {
        // Called at 10:00 UTC, this removes loose files last written before 10:00 the previous
        // day. Session directories are judged only by whether their owner process is alive, not by
        // age.
        CleanupDirectory(GetTempRoot(), IsProcessAlive, DateTime.UtcNow.AddDays(-1));
    }

    // 临时文件专用的根目录，与日志文件分开
    private static string GetTempRoot() => Path.Combine(Records.DataPaths.GetLogDirectory(), "temp");

    internal static void CleanupDirectory(string root, Func<int, bool> isAlive, DateTime olderThan)
    {
        try
        {
            DirectoryInfo dir = new(root);
            // A root that is a junction or symbolic link is not entered, so a recursive delete
            // cannot reach outside it.
            if (!dir.Exists || (dir.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                return;
            }
            foreach (DirectoryInfo session in dir.EnumerateDirectories())
            {
                // Each entry is handled on its own, so one locked directory does not stop the
                // rest.
                RunIgnoringIoFailures(() =>
                {
                    if ((session.Attributes & FileAttributes.ReparsePoint) == 0 && TryExtractProcessId(session.Name, out int owner) && !isAlive(owner))
                    {
                        session.Delete(recursive: true);
                    }
                });
            }
            // Only files directly in the root are considered.
            foreach (FileInfo temp in dir.EnumerateFiles())
            {
                RunIgnoringIoFailures(() =>
                {
                    if ((temp.Attributes & FileAttributes.ReparsePoint) == 0 && temp.LastWriteTimeUtc < olderThan)
                    {
                        temp.Delete();
                    }
                });
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    // 从会话目录名里取出创建它的进程号；名字不是这种形状时返回 false
    private static bool TryExtractProcessId(string name, out int processId)
    {
        processId = 0;
        if (!name.StartsWith(WorkDirectory.SessionPrefix, StringComparison.Ordinal))
        {
            return false;
        }
        int sep = name.IndexOf('-', WorkDirectory.SessionPrefix.Length);
        // For "{prefix}4312-0a1b2c3d4e5f" the separator follows "4312" and exactly 12 characters
        // come after it, giving 4312. NumberStyles.None rejects signs and spaces, and zero is
        // refused.
        if (sep < 0 || name.Length - sep - 1 != 12 || !int.TryParse(name.AsSpan(WorkDirectory.SessionPrefix.Length, sep - WorkDirectory.SessionPrefix.Length), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out processId) || processId <= 0)
        {
            return false;
        }
        ReadOnlySpan<char> random = name.AsSpan(sep + 1);
        // Every one of the 12 characters must be an ASCII hex digit, as produced by the workspace
        // name.
        foreach (char fragment in random.ToString())
        {
            if (!char.IsAsciiHexDigit(fragment))
            {
                return false;
            }
        }
        return true;
    }

    private static bool IsProcessAlive(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            // No process with this id exists, so its directory counts as abandoned.
            return false;
        }
        catch (InvalidOperationException)
        {
            // The state could not be read, so the process is treated as running and its directory
            // is kept.
            return true;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // 拿不到进程信息时按仍在运行处理
            return true;
        }
    }

    private static void RunIgnoringIoFailures(Action callback)
    {
        // Only I/O and access failures are swallowed. Any other exception reaches the caller.
        try { callback(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    // 一个进程的会话临时目录，以及在其中创建的文件。
    internal sealed class TempWorkspace(string runtimeRoot)
    {
        private readonly string _directory = Path.Combine(runtimeRoot, FormattableString.Invariant($"{WorkDirectory.SessionPrefix}{Environment.ProcessId}-{Guid.NewGuid().ToString("N").Substring(0, 12)}"));
        /// <summary>
        /// Concurrent bag lets several threads register paths at once.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentBag<string> _files = new();

        /// <summary>
        /// Recreates the directory if ForceCleanupAll removed it. Otherwise it just returns the
        /// full path.
        /// </summary>
        internal string EnsureDirectory() => Directory.CreateDirectory(_directory).FullName;

        internal string CreateTempFilePath(string prefix, string extension)
        {
            string dir = EnsureDirectory();
            // Prefix "msg" with the default extension gives "msg_<hyphenated guid>.db".
            string file = Path.Combine(dir, $"{prefix}_{Guid.NewGuid()}{extension}");
            _files.Add(file);
            return file;
        }

        internal void DeleteAllFiles()
        {
            // Taking each path removes it from the bag, so a second call does not retry earlier
            // paths.
            while (_files.TryTake(out string? temp))
            {
                TempFileManager.DisposeTempFile(temp);
            }
        }

        /// <summary>
        /// 删除会话目录，返回删除前其中的文件数
        /// </summary>
        internal int DeleteDirectoryAndCount()
        {
            int fileCount = 0;
            TempFileManager.RunIgnoringIoFailures(() =>
            {
                DirectoryInfo dir = new(_directory);
                if (!dir.Exists || (dir.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return;
                }
                // Counts only files directly in the directory. The count is assigned after the
                // delete succeeds, so a failed delete reports 0.
                int count = dir.GetFiles().Length;
                dir.Delete(recursive: true);
                fileCount = count;
            });
            return fileCount;
        }
    }
}

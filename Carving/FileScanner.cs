/*
 * Walks a directory tree depth-first using an explicit stack and collects the files accepted by a
 * caller predicate as pairs of full path and slash-separated path relative to the root.
 * Directories are deduplicated by their normalized full path, and reparse points and devices are
 * skipped at every level. The walk stops at a depth limit and at a cap on files seen. Directories
 * that cannot be read are skipped silently, and reaching the file cap adds a note to the optional
 * diagnostics list.
 */
namespace Carving;

readonly record struct FileEntry(string FullPath, string RelativePath);

static class FileScanner
{
    /// <summary>
    /// The root is depth 0, so directories at this depth still have their files read but their
    /// subdirectories are never pushed.
    /// </summary>
    internal const int DefaultMaxDepth = 12;
    /// <summary>
    /// Counts every file the walk sees, whether or not the predicate accepts it, including files
    /// that are skipped as reparse points.
    /// </summary>
    internal const int DefaultMaxEntries = 200000;

    internal static System.Collections.Generic.List<FileEntry> EnumerateFiles(
        string root,
        System.Func<string, string, bool> include,
        System.Threading.CancellationToken cancellationToken,
        System.Collections.Generic.List<string>? diagnostics = null,
        int maxDepth = DefaultMaxDepth,
        int maxFiles = DefaultMaxEntries)
    {
        System.Collections.Generic.List<FileEntry> files = new();

        if (!System.IO.Directory.Exists(root)) return files;

        // An explicit stack instead of recursion keeps deep trees from growing the call stack, and
        // the last subdirectory pushed is the next one scanned.
        System.Collections.Generic.Stack<(string Path, int Depth)> stack = new();
        stack.Push((root, 0));

        // The comparison ignores case, so two paths that differ only in case count as one
        // directory, and only the first one popped is scanned.
        System.Collections.Generic.HashSet<string> visited = new(System.StringComparer.OrdinalIgnoreCase);
        int scanned = 0;
        bool truncated = false;

        while (stack.Count > 0 && !truncated)
        {
            // Cancellation throws out of the method, so the files gathered so far are not
            // returned.
            cancellationToken.ThrowIfCancellationRequested();
            var (path, depth) = stack.Pop();

            string fullPath;

            try
            {
                // A path that cannot be normalized is dropped without any diagnostic.
                fullPath = System.IO.Path.GetFullPath(path);
            }

            catch (System.Exception exception) when (exception is System.IO.IOException || exception is System.ArgumentException || exception is System.UnauthorizedAccessException)
            {
                continue;
            }

            if (!visited.Add(fullPath))
            {
                continue;
            }

            try
            {
                // This check also applies to the root, so a root that is a link or whose
                // attributes cannot be read gives an empty list.
                if (IsReparsePoint(path))
                {
                    continue;
                }

                foreach (var filePath in System.IO.Directory.EnumerateFiles(path))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    scanned++;

                    // For example, with maxFiles 3 the fourth file sets the flag and is not added.
                    // The outer loop then ends and leaves the remaining stacked directories
                    // unscanned.
                    if (scanned > maxFiles)
                    {
                        truncated = true;
                        break;
                    }

                    if (IsReparsePoint(filePath))
                    {
                        continue;
                    }

                    string relativePath = GetRelativePath(root, filePath);

                    if (include(filePath, relativePath))
                    {
                        files.Add(new FileEntry(filePath, relativePath));
                    }
                }

                if (depth < maxDepth)
                {
                    foreach (string directory in System.IO.Directory.EnumerateDirectories(path))
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        if (IsReparsePoint(directory))
                        {
                            continue;
                        }

                        stack.Push((directory, depth + 1));
                    }
                }
            }

            catch (System.Exception exception) when (exception is System.IO.IOException || exception is System.UnauthorizedAccessException)
            {
            }
        }

        // Only truncation is reported, so skipped unreadable directories leave no trace.
        if (truncated)
        {
            diagnostics?.Add(
                "Recovery scan stopped after " +
                maxFiles.ToString() +
                " files to avoid an unbounded device scan.");
        }

        return files;
    }

    // 相対的なパス文字列を返却しています。
    internal static string GetRelativePath(string root, string path)
    {
        string relativePath;

        try
        {
            relativePath = System.IO.Path.GetRelativePath(root, path);
        }

        catch (System.Exception exception) when (exception is System.ArgumentException || exception is System.IO.IOException || exception is System.NotSupportedException)
        {
            // If no relative form can be computed, the full path is used instead.
            relativePath = path;
        }

        // Gives callers one separator to match on, for example a\b.txt becomes a/b.txt.
        return relativePath.Replace('\\', '/');
    }

    // 相対パスからファイル名を返却しています。
    internal static string GetFileName(string relativePath)
    {
        // Accepts both separators. For example, dir/x.db gives x.db, a path with no separator is
        // returned whole, and a trailing separator gives an empty string.
        int separator = relativePath.LastIndexOfAny(new[] { '/', '\\' });
        return separator < 0 ? relativePath : relativePath[(separator + 1)..];
    }

    // パスとパスの形式を判断しています。
    static bool IsReparsePoint(string path)
    {
        try
        {
            return (System.IO.File.GetAttributes(path) & (System.IO.FileAttributes.ReparsePoint | System.IO.FileAttributes.Device)) != 0;
        }
        catch (System.Exception exception) when (exception is System.IO.IOException || exception is System.UnauthorizedAccessException)
        {
            // An unreadable entry is treated like a link, so the walk skips it instead of failing.
            return true;
        }
    }
}

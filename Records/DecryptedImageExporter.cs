using System.IO;
using System.Security.Cryptography;

namespace Records;

/// <summary>
/// Copies media files of a recovered source folder into a staging directory, once each, within a
/// byte budget, and lists what it wrote so the staging area can verify it.
/// </summary>
internal sealed class DecryptedImageExporter
{
    private readonly string sourcePath;
    private readonly long maxTotalBytes;
    private readonly CancellationToken cancellationToken;
    private readonly IReadOnlySet<string>? sourceFiles;
    private readonly Dictionary<string, string> exportedBySource = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<StagedFileEntry> entries = new();
    private bool finished;

    internal DecryptedImageExporter(
        string sourcePath,
        string workingDirectory,
        string stagingDirectory,
        long maxTotalBytes,
        CancellationToken cancellationToken,
        string cacheDirectory,
        IReadOnlySet<string>? sourceFiles)
    {
        this.sourcePath = Path.GetFullPath(sourcePath);
        WorkingDirectory = workingDirectory;
        CacheDirectory = cacheDirectory;
        // The files are written to a working folder first; the staging area moves it to its
        // final name on commit.
        this.stagingDirectory = Path.Combine(workingDirectory, Path.GetFileName(stagingDirectory));
        this.maxTotalBytes = maxTotalBytes;
        this.cancellationToken = cancellationToken;
        this.sourceFiles = sourceFiles;
    }

    internal string WorkingDirectory { get; }

    internal string CacheDirectory { get; }

    private readonly string stagingDirectory;

    internal string StagingDirectory() => stagingDirectory;

    internal int CachedPathCount() => exportedBySource.Count;

    private long totalBytes;

    internal long TotalBytes() => totalBytes;

    internal int ExportCount() => entries.Count;

    /// <summary>
    /// A path is accepted when it lies inside the source folder and is one of its listed files.
    /// </summary>
    internal bool IsAuthenticated(string path)
    {
        string full = Path.GetFullPath(path);
        return full.StartsWith(sourcePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            && (sourceFiles is null || sourceFiles.Contains(path) || sourceFiles.Contains(full));
    }

    internal string ExportStream(string path, Stream source, string? relativeName)
    {
        using var buffer = new MemoryStream();
        source.CopyTo(buffer);
        return ExportBytes(path, buffer.ToArray(), relativeName, false);
    }

    /// <summary>
    /// Writes the bytes under the staging directory and returns the relative path written. A
    /// source already exported returns its earlier path.
    /// </summary>
    internal string ExportBytes(string path, byte[] bytes, string? relativeName, bool overwrite)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (finished)
        {
            throw new InvalidOperationException(nameof(Finish));
        }
        string full = Path.GetFullPath(path);
        if (!overwrite && exportedBySource.TryGetValue(full, out string? existing))
        {
            return existing;
        }
        if (!IsAuthenticated(full))
        {
            throw new IOException(full);
        }
        string relative = (relativeName ?? Path.GetRelativePath(sourcePath, full)).Replace('\\', '/');
        string target = Path.GetFullPath(Path.Combine(stagingDirectory, relative));
        if (!target.StartsWith(Path.GetFullPath(stagingDirectory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException(relative);
        }
        if (totalBytes + bytes.Length > maxTotalBytes)
        {
            throw new IOException(nameof(maxTotalBytes));
        }
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        if (!MediaExporter.HasNoReparsePoints(Path.GetDirectoryName(target)))
        {
            throw new IOException(target);
        }
        File.WriteAllBytes(target, bytes);
        totalBytes += bytes.Length;
        entries.RemoveAll(entry => string.Equals(entry.RelativePath, relative, StringComparison.OrdinalIgnoreCase));
        entries.Add(new StagedFileEntry(relative, bytes.Length, Convert.ToHexString(SHA256.HashData(bytes))));
        exportedBySource[full] = relative;
        return relative;
    }

    internal IReadOnlyList<StagedFileEntry> Finish()
    {
        finished = true;
        return entries.ToArray();
    }
}

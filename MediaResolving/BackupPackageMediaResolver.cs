namespace MediaResolving;

/// <summary>
/// The files a backup package lists, and the copy of resolved media into an output folder. Each
/// import writes below the output folder at the file's path relative to the backup root, or at
/// the relative path given, and returns the written path.
/// </summary>
internal sealed class BackupPackageMediaResolver
{
    internal enum MediaVariant
    {
        Original = 0,
        Converted = 1
    }

    private readonly string backupRoot;
    private readonly string outputDirectory;
    private readonly HashSet<string> packageFiles;

    internal BackupPackageMediaResolver(string backupRoot, IEnumerable<string> packageFiles, string outputDirectory)
    {
        this.backupRoot = Path.GetFullPath(backupRoot);
        this.outputDirectory = Path.GetFullPath(outputDirectory);
        this.packageFiles = new HashSet<string>(packageFiles.Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase);
    }

    internal bool Contains(string fullPath) => packageFiles.Contains(Path.GetFullPath(fullPath));

    /// <summary>
    /// A converted variant is written beside the original with ".png" added, so both can be kept.
    /// </summary>
    internal string Import(string fullPath, byte[] data, MediaVariant variant, bool isThumbnail) =>
        Write(Path.GetRelativePath(backupRoot, fullPath) + (variant == MediaVariant.Converted ? ".png" : string.Empty),
            target => File.WriteAllBytes(target, data));

    internal string? Import(string fullPath, byte[] data, string relativePath, string sourceKey) =>
        Write(relativePath, target => File.WriteAllBytes(target, data));

    internal string? Import(string fullPath, Stream stream, string? relativePath = null) =>
        Write(relativePath ?? Path.GetRelativePath(backupRoot, fullPath), target =>
        {
            stream.Position = 0;
            using var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None);
            stream.CopyTo(output);
        });

    private string Write(string relativePath, Action<string> write)
    {
        var target = Path.GetFullPath(Path.Combine(outputDirectory, relativePath));
        // A relative path that leaves the output folder is refused.
        if (!target.StartsWith(outputDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException(relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        write(target);
        return target;
    }
}

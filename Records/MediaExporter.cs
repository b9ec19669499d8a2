using System.IO;

namespace Records;

/// <summary>
/// Media export counters of one account root, and the reparse-point test the export paths share.
/// </summary>
internal sealed partial class MediaExporter
{
    internal MediaExporter(string outputDirectory, DecryptedImageExporter? exporter)
    {
        outputDirectoryPath = outputDirectory;
        Exporter = exporter;
    }

    private readonly string outputDirectoryPath;

    internal string OutputDirectory() => outputDirectoryPath;

    internal DecryptedImageExporter? Exporter { get; }

    private int exportedCount;
    private int missingCount;
    private int rejectedCount;
    private int unavailableCount;

    internal int ExportedCount() => exportedCount;

    internal int MissingCount() => missingCount;

    internal int RejectedCount() => rejectedCount;

    internal int UnavailableCount() => unavailableCount;

    /// <summary>
    /// True when no existing directory or file on the path, up to its root, is a reparse point.
    /// </summary>
    internal static bool HasNoReparsePoints(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }
        for (string? current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                return false;
            }
        }
        return true;
    }
}

/*
 * Archive entry names: NormalizeEntryName turns a name into a relative path with '/' separators
 * and no empty segments, or gives an empty string when the name is rooted or steps outside its
 * folder ("." or ".." segments).
 */
namespace Carving;

internal static class ArchiveExtractor
{
    internal static string NormalizeEntryName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }

        var unified = name.Replace('\\', '/');
        if (unified.StartsWith('/') || (unified.Length >= 2 && unified[1] == ':'))
        {
            return string.Empty;
        }

        var segments = unified.Split('/', StringSplitOptions.RemoveEmptyEntries);
        foreach (var segment in segments)
        {
            if (segment is "." or "..")
            {
                return string.Empty;
            }
        }

        return string.Join('/', segments);
    }
}

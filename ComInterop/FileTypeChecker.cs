/*
 * Decides whether a path names a file the program accepts, by case-insensitive extension. A .silk
 * file is accepted only when ImageTranscoder.IsWicSupported() is true. The two existence methods
 * add a File.Exists check and turn any exception into false.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ComInterop;

internal static class FileTypeChecker
{
    /// <summary>
    /// Case-insensitive set, so ".MP3" matches. The .silk entry is never reached, because
    /// IsSupportedFile returns for .silk before it looks in the set.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".amr", ".wav", ".m4a", ".aac", ".silk", ".flac", ".ogg"
    };

    public static bool IsSupportedFile(string path)
    {
        var extension = Path.GetExtension(path);
        // IsLegacyDatFile takes the opposite branch, so for one IsWicSupported result an existing
        // .silk path satisfies exactly one of the two existence checks.
        if (extension.Equals(".silk", StringComparison.OrdinalIgnoreCase))
        {
            return ImageTranscoder.IsWicSupported();
        }

        return SupportedExtensions.Contains(extension);
    }

    public static bool IsExistingSupportedFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // Any exception from the path or file-system calls becomes false instead of reaching the
        // caller.
        try
        {
            return IsSupportedFile(path) && File.Exists(path);
        }
        catch
        {
            return false;
        }
    }

    public static bool IsLegacyDatFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            return Path.GetExtension(path).Equals(".silk", StringComparison.OrdinalIgnoreCase)
                   && !ImageTranscoder.IsWicSupported()
                   && File.Exists(path);
        }
        catch
        {
            return false;
        }
    }
}

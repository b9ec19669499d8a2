using System.Security.Cryptography;

namespace App.DiskPhotos;

/// <summary>
/// The program file that a command line names: its full path, byte length and SHA-256. A process
/// runs the same binary when its file still has all three.
/// </summary>
internal sealed class BinaryIdentity
{
    private BinaryIdentity(string path, long length, string sha256Hex)
    {
        Path = path;
        Length = length;
        Sha256Hex = sha256Hex;
    }

    internal string Path { get; }

    internal long Length { get; }

    internal string Sha256Hex { get; }

    internal static bool TryParse(string path, string length, string sha256Hex, out BinaryIdentity? identity)
    {
        identity = null;
        if (string.IsNullOrWhiteSpace(path) || !System.IO.Path.IsPathFullyQualified(path)
            || !long.TryParse(length, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long parsedLength)
            || sha256Hex is not { Length: 64 } || !sha256Hex.All(Uri.IsHexDigit))
        {
            return false;
        }
        identity = new BinaryIdentity(System.IO.Path.GetFullPath(path), parsedLength, sha256Hex.ToLowerInvariant());
        return true;
    }

    internal bool Matches(string? processPath)
    {
        if (string.IsNullOrEmpty(processPath))
        {
            return false;
        }
        try
        {
            string fullPath = System.IO.Path.GetFullPath(processPath);
            if (!string.Equals(fullPath, Path, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            using FileStream stream = new(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            return stream.Length == Length && Convert.ToHexStringLower(SHA256.HashData(stream)) == Sha256Hex;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }
}

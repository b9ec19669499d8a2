/*
 * Supplies the yes-or-no checks that the manifest code relies on: hex digests, asset ids, relative
 * install paths and http(s) URLs, plus joining a base URL with a relative path. Each returns false
 * instead of throwing, so the caller picks the error message.
 */
using System;
using System.IO;

namespace WeChatDecrypt.Recovery.Core.Packaging.OnDemandAssets;

public static class OnDemandAssetValidation
{
    /// <summary>
    /// Exactly 64 characters, each 0-9, a-f or A-F, so upper- and lower-case digests both pass
    /// without normalization.
    /// </summary>
    public static bool IsValidSha256Hex(string value)
    {
        if (value is null || value.Length != 64)
        {
            return false;
        }

        foreach (var c in value)
        {
            if (!Uri.IsHexDigit(c))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Stable ids become the on-disk staging/extraction directory name, so they must not be
    /// able to escape the staging root or contain path separators/control characters.
    /// </summary>
    public static bool IsSafeAssetId(string? value)
    {
        // Only letters, digits, '-', '.' and '_' are allowed, and "a..b" is refused as well as a
        // bare "..".
        if (string.IsNullOrWhiteSpace(value) || value.Length > 128 || value.Contains("..", StringComparison.Ordinal))
        {
            return false;
        }

        foreach (var c in value)
        {
            if (!(char.IsAsciiLetterOrDigit(c) || c == '-' || c == '.' || c == '_'))
            {
                return false;
            }
        }

        return true;
    }

    public static bool IsSafeRelativeTargetPath(string? value)
    {
        // A colon anywhere is refused, which also covers names like "data.bin:x" that IsPathRooted
        // does not flag.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 512 || value.Contains('\0') || value.Contains(':'))
        {
            return false;
        }

        // The leading-separator checks apply on every OS, since IsPathRooted on Linux does not
        // treat '\' as a root.
        if (Path.IsPathRooted(value) || value[0] == '/' || value[0] == '\\')
        {
            return false;
        }

        // Both separators split, so "a//b", "a/./b", a trailing "a/" and "a\..\b" each yield a
        // rejected segment.
        foreach (var segment in value.Split('/', '\\'))
        {
            if (segment.Length == 0 || segment == "." || segment == "..")
            {
                return false;
            }
        }

        return true;
    }

    public static bool IsAbsoluteHttpUri(string? value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
               (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    public static bool IsSecureDownloadUri(Uri? uri, bool allowLoopbackHttp = false)
    {
        if (uri is null || !uri.IsAbsoluteUri || !string.IsNullOrEmpty(uri.UserInfo))
        {
            return false;
        }

        if (uri.Scheme == Uri.UriSchemeHttps)
        {
            return true;
        }

        return allowLoopbackHttp &&
               uri.Scheme == Uri.UriSchemeHttp &&
               (string.Equals(uri.Host, "127.0.0.1", StringComparison.Ordinal) ||
                string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase));
    }

    public static bool TryCombineUrl(string? baseUrl, string? relativePath, out Uri? result)
    {
        result = null;
        // relativePath must also pass IsSafeRelativeTargetPath, so queries, fragments, '..'
        // segments and leading slashes all fail.
        if (string.IsNullOrWhiteSpace(baseUrl) ||
            string.IsNullOrWhiteSpace(relativePath) ||
            relativePath.IndexOfAny(new[] { '?', '#' }) >= 0 ||
            !IsSafeRelativeTargetPath(relativePath) ||
            !Uri.TryCreate(baseUrl.Trim(), UriKind.Absolute, out var baseUri) ||
            (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps))
        {
            return false;
        }

        var normalizedBase = new Uri(
            baseUri.AbsoluteUri.EndsWith("/", StringComparison.Ordinal)
                ? baseUri.AbsoluteUri
                : baseUri.AbsoluteUri + "/",
            UriKind.Absolute);

        return Uri.TryCreate(normalizedBase, relativePath.TrimStart('/'), out result);
    }
}

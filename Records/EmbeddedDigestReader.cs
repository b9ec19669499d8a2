using System;
using System.Text;
using System.Text.RegularExpressions;
using Localization;

namespace Records;

internal static class EmbeddedDigestReader
{
    private static readonly byte[] DigestFieldMarker = { 18, 34, 10, 32 };

    private static readonly Regex DigestPattern = new Regex(
        UiStrings.xW(),
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static string? ReadDigest(byte[] payload)
    {
        // A 32-character candidate right after the marker wins; the bounds check keeps GetString
        // inside the payload.
        int index = payload.AsSpan().IndexOf(DigestFieldMarker.AsSpan());
        if (index >= 0 && index + DigestFieldMarker.Length + 32 <= payload.Length)
        {
            string candidate = Encoding.ASCII.GetString(payload, index + DigestFieldMarker.Length, 32);
            if (DigestPattern.IsMatch(candidate))
            {
                return candidate.ToLowerInvariant();
            }
        }

        // Otherwise the whole payload is scanned as ASCII, with non-ASCII bytes turned into '?'.
        // The first match wins, and an empty payload yields null.
        Match match = DigestPattern.Match(Encoding.ASCII.GetString(payload));
        if (!match.Success)
        {
            return null;
        }

        return match.Value.ToLowerInvariant();
    }
}

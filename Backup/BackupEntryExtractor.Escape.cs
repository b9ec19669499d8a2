/*
 * Makes one archive path segment usable as a Windows file name: characters Windows refuses
 * (controls, < > : " | ? * \), '%' itself, a trailing dot or space, and the first letter of a
 * reserved device name are written as %XX, so distinct segments stay distinct.
 */
using System.Text;

namespace Backup;

internal sealed partial class BackupEntryExtractor
{
    private static string EscapeWindowsSegment(string segment, out bool escaped)
    {
        var builder = new StringBuilder(segment.Length);
        var reserved = IsReservedDeviceName(segment);
        for (var index = 0; index < segment.Length; index++)
        {
            var character = segment[index];
            var trailing = index == segment.Length - 1 && character is '.' or ' ';
            if (character < 0x20 || character is '<' or '>' or ':' or '"' or '|' or '?' or '*' or '\\' or '%'
                || trailing || (reserved && index == 0))
            {
                builder.Append('%').Append(((int)character).ToString("X2"));
            }
            else
            {
                builder.Append(character);
            }
        }

        var result = builder.ToString();
        escaped = !string.Equals(result, segment, StringComparison.Ordinal);
        return result;
    }
}

/*
 * Extension method that turns any string into a usable file name by swapping each character the
 * platform rejects in file names for an underscore.
 */
using System.IO;
using System.Text;
using System.Text.Json;


namespace Records;

internal static class FileNameSanitizer
{
    // 把文件名里不允许出现的字符都换成下划线。
    public static string SanitizeFileName(this string value)
    {
        char[] invalidChars = Path.GetInvalidFileNameChars();
        StringBuilder builder = new StringBuilder(value);
        foreach (char invalid in invalidChars)
        {
            builder.Replace(invalid, '_');
        }
        return builder.ToString();
    }
}

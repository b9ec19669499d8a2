/*
 * The program's bilingual text: Get picks the Chinese or the English form by the current UI
 * culture. Partial, so other parts of the program can add their named texts beside it.
 */
using System.Globalization;

namespace WeChatDecrypt;

public static partial class AppText
{
    public static string Get(string zh, string en)
        => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh" ? zh : en;
}

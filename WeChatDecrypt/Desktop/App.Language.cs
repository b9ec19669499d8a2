using System.Globalization;

namespace WeChatDecrypt.Desktop;

public partial class App
{
    /// <summary>"zh" when the interface culture is Chinese, else that culture's two-letter name; the view models pick their wording by it.</summary>
    public static string CurrentLanguage => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
}

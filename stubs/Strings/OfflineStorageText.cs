// Stand-in for the program's hidden opaque-key text table Services.Interfaces.OfflineStorageText.Resources:
// a lookup returns its key.
namespace WeChatDecrypt.Desktop.Services.Interfaces;

public static class OfflineStorageText
{
    public static class Resources
    {
        public static string Get(string key) => key;
    }
}

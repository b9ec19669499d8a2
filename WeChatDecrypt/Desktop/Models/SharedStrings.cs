namespace WeChatDecrypt.Desktop.Models;

/// <summary>
/// Shared text lookup by key. No catalog ships with the program, so every lookup answers its fallback.
/// </summary>
public static class SharedStrings
{
    public static string Cs(string key, string fallback, string? neutralFallback = null) => fallback;
}

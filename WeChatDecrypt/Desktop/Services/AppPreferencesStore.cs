/*
 * Keeps a small preferences object as indented JSON, by default inside the DataPaths data
 * directory. Load and Save swallow every exception: a missing, unreadable or malformed file, or
 * JSON null, yields a fresh default instance, and a failed write is dropped silently, so callers
 * cannot tell whether saving succeeded.
 */
using System.IO;
using System.Text.Json;

namespace WeChatDecrypt.Desktop.Services;

public sealed class AppPreferences
{
    /// <summary>
    /// The default applies to new instances and whenever the property is absent from the JSON.
    /// </summary>
    public bool FocusOnlyCurrentAccount { get; set; } = true;
}

public static class AppPreferencesStore
{
    public static string DefaultFilePath => Path.Combine(Records.DataPaths.GetDataDirectory(), Localization.UiStrings.hp());

    public static AppPreferences Load(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return new AppPreferences();
            }

            return JsonSerializer.Deserialize<AppPreferences>(File.ReadAllText(filePath)) ?? new AppPreferences();
        }
        catch (Exception)
        {
            return new AppPreferences();
        }
    }

    public static void Save(string filePath, AppPreferences preferences)
    {
        try
        {
            // GetDirectoryName returns null for a root path, in which case a fixed fallback folder
            // is created instead.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath) ?? Localization.UiStrings.DT());
            File.WriteAllText(filePath, JsonSerializer.Serialize(
                preferences,
                new JsonSerializerOptions
                {
                    WriteIndented = true
                }));
        }
        catch (Exception)
        {
            // Preferences are not critical; failure here should never block the UI.
        }
    }
}

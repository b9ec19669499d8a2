using Records;

namespace MediaResolving;

/// <summary>
/// Where the program keeps its own files: the data root, each account's offline database, the
/// installation key and the profile-owner registry. All of it lies under DataPaths' data directory.
/// </summary>
public static class CacheKeyBuilder
{
    /// <summary>The data root.</summary>
    public static string DataDirectory() => DataPaths.GetDataDirectory();

    /// <summary>The offline database file of one account.</summary>
    public static string AccountDatabasePath(string dataIsolationKey) =>
        Path.Combine(DataPaths.GetAccountDatabaseDirectory(dataIsolationKey), Localization.UiStrings.Gm());

    /// <summary>The installation key file.</summary>
    public static string InstallationKeyPath() => Path.Combine(DataPaths.GetDataDirectory(), "installation.key");

    /// <summary>The registry of the profile folders that this installation owns.</summary>
    public static string ProfileOwnerRegistryPath() => Path.Combine(DataPaths.GetDataDirectory(), Localization.UiStrings.RegistryFileName());

    /// <summary>The program's folder under %LOCALAPPDATA%.</summary>
    public static string AppDataLocalAppName() => Path.Combine(Localization.UiStrings.hF(), Localization.UiStrings.hf());

    /// <summary>The program's folder under %APPDATA%.</summary>
    public static string AppDataRoamingAppName() => Path.Combine(Localization.UiStrings.hF(), Localization.UiStrings.hf());
}

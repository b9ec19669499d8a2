/*
 * Resolves every on-disk location the application uses from one root picked by GetDataDirectory.
 * That root is a fixed folder under the user's local application data, or, in portable mode, a
 * folder beside the executable that ResolvePortableDirectory checks. Portable mode is on when an
 * environment variable equals a fixed value or a marker file sits in the base directory. The
 * remaining getters append a fixed segment to that root, or to a per-account folder built from a
 * sanitized account name, so each call re-reads the environment and marker and nothing is cached.
 * GetAppDataFilePath instead walks up from the base directory.
 */
namespace Records;

/// <summary>取得下列路徑。 Acquires the following paths.</summary>
internal static class DataPaths
{
	private const string AppName = "WeChatDecrypt.Desktop";

	internal const string PreviewMarkerFileName = "media-preview.marker";

	private static bool HasPortableMarker()
	{
		// The marker is looked for only in AppContext.BaseDirectory, not in the current working
		// directory.
		return File.Exists(Path.Combine(AppContext.BaseDirectory, Localization.UiStrings.hE()));
	}

	internal static bool IsPortableMode()
	{
		// Exact, case-sensitive comparison; an unset variable is null, fails the match, and falls
		// through to the marker check.
		if (!(Environment.GetEnvironmentVariable(Localization.UiStrings.he()) == Localization.UiStrings.o()))
		{
			return HasPortableMarker();
		}
		return true;
	}

	public static string GetDataDirectory()
	{
		if (!IsPortableMode())
		{
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Localization.UiStrings.hF(), Localization.UiStrings.hf());
		}
		// The configured location comes from a second environment variable, and the marker is
		// probed again here.
		return ResolvePortableDirectory(AppContext.BaseDirectory, Environment.GetEnvironmentVariable(Localization.UiStrings.hG()), HasPortableMarker());
	}

	/// <summary>
	/// Accepts exactly one folder: a fixed subfolder of baseDirectory, normalized to a full path
	/// without a trailing separator. A blank configured value defaults to it only when the marker
	/// exists. Any other value, a file occupying the path, or a reparse point on it or any existing
	/// ancestor throws InvalidOperationException. The returned path is not created here.
	/// </summary>
	internal static string ResolvePortableDirectory(string baseDirectory, string? configured, bool hasMarker)
	{
		string text = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.Combine(baseDirectory, Localization.UiStrings.hg())));
		if (string.IsNullOrWhiteSpace(configured) && hasMarker)
		{
			configured = text;
		}
		// A relative path is rejected even if it would resolve to the expected folder; trailing
		// separators are trimmed on both sides, so "X\" and "X" compare equal.
		if (string.IsNullOrWhiteSpace(configured) || !Path.IsPathFullyQualified(configured) || !string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(configured)), text, StringComparison.OrdinalIgnoreCase))
		{
			throw new InvalidOperationException(Localization.UiStrings.hH());
		}
		if (File.Exists(text))
		{
			throw new InvalidOperationException(Localization.UiStrings.hh());
		}
		// Climbs through Parent to the root; levels that do not exist are skipped rather than
		// failing.
		for (DirectoryInfo directoryInfo = new DirectoryInfo(text); directoryInfo != null; directoryInfo = directoryInfo.Parent)
		{
			if (directoryInfo.Exists && (directoryInfo.Attributes & FileAttributes.ReparsePoint) != 0)
			{
				throw new InvalidOperationException(Localization.UiStrings.hI());
			}
		}
		return text;
	}

	public static string GetLogDirectory()
	{
		return Path.Combine(GetDataDirectory(), Localization.UiStrings.hi());
	}

	public static string GetCacheDirectory()
	{
		return Path.Combine(GetDataDirectory(), Localization.UiStrings.hJ());
	}

	public static string GetTempDirectory()
	{
		return Path.Combine(GetDataDirectory(), Localization.UiStrings.hj());
	}

	public static string GetExportDirectory()
	{
		return Path.Combine(GetLogDirectory(), Localization.UiStrings.hK());
	}

	public static string GetBackupDirectory()
	{
		return Path.Combine(GetDataDirectory(), Localization.UiStrings.hk());
	}

	public static string GetImageDirectory()
	{
		return Path.Combine(GetDataDirectory(), Localization.UiStrings.hL());
	}

	public static string GetOfflineDatabasePath()
	{
		return Path.Combine(GetDataDirectory(), Localization.UiStrings.Gm());
	}

	public static string GetFileDirectory()
	{
		return Path.Combine(GetDataDirectory(), Localization.UiStrings.hl());
	}

	public static string GetDatabaseDirectory()
	{
		return Path.Combine(GetDataDirectory(), Localization.UiStrings.Ez());
	}

	public static string GetAvatarDirectory()
	{
		return Path.Combine(GetDataDirectory(), Localization.UiStrings.hM());
	}

	public static string GetAccountDirectory(string account)
	{
		return Path.Combine(GetSanitizedAccountDirectory(account), Localization.UiStrings.hm());
	}

	public static string GetSanitizedAccountDirectory(string account)
	{
		char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
		// Each invalid file-name character becomes '_', so "a/b" maps to "a_b"; different accounts
		// can therefore share one folder.
		string fileName = new string((from c in account
			select invalidFileNameChars.Contains(c) ? '_' : c).ToArray());
		return Path.Combine(GetDataDirectory(), Localization.UiStrings.DA(), fileName);
	}

	public static string GetAccountCacheDatabasePath(string account)
	{
		return Path.Combine(GetSanitizedAccountDirectory(account), Localization.UiStrings.Gm());
	}

	public static string GetAccountImageDirectory(string account)
	{
		return Path.Combine(GetSanitizedAccountDirectory(account), Localization.UiStrings.hk());
	}

	public static string GetAccountVideoDirectory(string account)
	{
		return Path.Combine(GetSanitizedAccountDirectory(account), Localization.UiStrings.hN());
	}

	public static string GetAccountDatabaseDirectory(string account)
	{
		return Path.Combine(GetSanitizedAccountDirectory(account), Localization.UiStrings.hL());
	}

	public static string GetAccountFileDirectory(string account)
	{
		return Path.Combine(GetSanitizedAccountDirectory(account), Localization.UiStrings.hn());
	}

	public static string GetAccountBackupDirectory(string account)
	{
		return Path.Combine(GetSanitizedAccountDirectory(account), Localization.UiStrings.hO());
	}

	public static string GetAppDataFilePath()
	{
		return Path.Combine(FindProjectRoot(), Localization.UiStrings.hf());
	}

	private static string FindProjectRoot()
	{
		string baseDirectory = AppContext.BaseDirectory;
		// The loop requires a parent, so the file-system root itself is never tested; a level
		// matches by its name or by containing any file that fits a pattern.
		for (DirectoryInfo directoryInfo = new DirectoryInfo(baseDirectory); directoryInfo.Parent != null; directoryInfo = directoryInfo.Parent)
		{
			if (directoryInfo.Name == Localization.UiStrings.ho() || directoryInfo.Name == Localization.UiStrings.hF() || Directory.GetFiles(directoryInfo.FullName, Localization.UiStrings.hP()).Length != 0)
			{
				return directoryInfo.FullName;
			}
		}
		// Fallback when no ancestor matches: three fixed segments appended to the base directory,
		// then normalized by GetFullPath.
		return Path.GetFullPath(Path.Combine(baseDirectory, Localization.UiStrings.gG(), Localization.UiStrings.gG(), Localization.UiStrings.gG()));
	}
}

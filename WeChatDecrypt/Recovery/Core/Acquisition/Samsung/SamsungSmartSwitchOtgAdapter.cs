/*
 * Parses the two files that a cable-attached backup tool leaves on the phone: an application list
 * in JSON, and a backup result that may be either a JSON object or key-value text. App-list
 * parsing first finds the array, which may be the root itself or sit under one of several wrapper
 * names. It then reads each object's fields through ordered alias lists, trying an exact-case
 * match before a case-insensitive one. Both result formats go through the same state-key test,
 * state-word mapping and artifact-path filter, so each returns a state, an artifact list and an
 * optional message of at most 128 characters. Every member is static, and the only shared state is
 * the read-only alias arrays.
 */
using System.Globalization;
using System.Text.Json;

namespace WeChatDecrypt.Recovery.Core.Acquisition.Samsung;

public static class SamsungSmartSwitchOtgAdapter
{
    public const string ExternalStorageOtgTempDirectory = "/sdcard/SmartSwitch/OtgBackupTemp";

    public const string MtpOtgTempDirectory = "/SmartSwitch/OtgBackupTemp";

    public const string MakeAppListEndpoint = "/MakeAppList";

    public const string AppListFileName = "App_List.json";

    public const string RequestBackupEndpoint = "/RequestBackup";

    public const string BackupResultFileName = "BackupResult.txt";

    public const string ApkDataDirectory = "APKFILE";

    /// <summary>
    /// Both length limits count UTF-16 characters of the string, not bytes on disk, and both are
    /// checked before any parsing starts.
    /// </summary>
    internal const int MaxAppListJsonLength = 8388608;

    internal const int MaxBackupResultTextLength = 1048576;

    /// <summary>
    /// Only accepted entries count toward this cap, so skipped non-object, nameless or duplicate
    /// items never trigger it.
    /// </summary>
    internal const int MaxAppListEntries = 100000;

    /// <summary>
    /// Names are tried in order and the first one holding an array wins, so a root with both "apps"
    /// and "data" arrays uses "apps".
    /// </summary>
    private static readonly string[] AppListRootPropertyNames =
    [
        "apps",
        "appList",
        "applications",
        "data"
    ];

    private static readonly string[] PackagePropertyNames =
    [
        "packageName",
        "package",
        "apk",
        "pkgName"
    ];

    private static readonly string[] AppNamePropertyNames =
    [
        "appName",
        "name",
        "label",
        "appLabel"
    ];

    /// <summary>
    /// The first alias with a usable number or integer string wins; an alias holding any other kind
    /// falls through to the next name.
    /// </summary>
    private static readonly string[] SizePropertyNames =
    [
        "apkSize",
        "size",
        "appSize",
        "bundleSize"
    ];

    /// <summary>
    /// Only the first alias present decides the value, so a present null or "no" returns false
    /// without trying the later names.
    /// </summary>
    private static readonly string[] DataBackupSelectorPropertyNames =
    [
        "includeData",
        "isDataBackupSelected",
        "dataBackupSelected",
        "backupData"
    ];

    /// <summary>
    /// These are compared without regard to case, and IsStateKey also treats an empty key as a
    /// state key.
    /// </summary>
    private static readonly string[] ResultStatePropertyNames =
    [
        "result",
        "status",
        "state",
        "resultCode",
        "statusCode"
    ];

    /// <summary>
    /// In text results only key-value lines with these keys yield artifacts; in JSON a string or an
    /// array of strings under these keys does.
    /// </summary>
    private static readonly string[] ArtifactPropertyNames =
    [
        "paths",
        "files",
        "apkPath",
        "apkFile",
        "copiedFilePath",
        "path"
    ];

    /// <summary>
    /// Returns entries in array order, with duplicate package names dropped and the first
    /// occurrence kept. Non-object items and items without a package name are skipped silently, but
    /// one malformed package name rejects the whole file.
    /// </summary>
    public static IReadOnlyList<SamsungAppListEntry> ParseAppListJson(string json)
    {
        if (json is null)
        {
            throw new ArgumentNullException(nameof(json));
        }

        if (json.Length > MaxAppListJsonLength)
        {
            throw new SamsungSmartSwitchFormatException("Samsung App_List.json exceeds the permitted size.");
        }

        JsonDocument document;
        try
        {
            // Trailing commas and comments are tolerated, and nesting deeper than 32 levels raises
            // JsonException, which is reported as a format error.
            document = JsonDocument.Parse(
                json,
                new JsonDocumentOptions
                {
                    AllowTrailingCommas = true,
                    CommentHandling = JsonCommentHandling.Skip,
                    MaxDepth = 32
                });
        }
        catch (JsonException)
        {
            throw new SamsungSmartSwitchFormatException("Samsung App_List.json is not valid JSON.");
        }

        // The using block releases the document's pooled memory, so every JsonElement read has to
        // happen inside it.
        using (document)
        {
            JsonElement list = ResolveAppListArray(document.RootElement);
            // ResolveAppListArray returns default, whose kind is Undefined, when it finds no
            // array; that case lands here.
            if (list.ValueKind != JsonValueKind.Array)
            {
                throw new SamsungSmartSwitchFormatException("Samsung App_List.json is not valid JSON.");
            }

            List<SamsungAppListEntry> entries = [];
            HashSet<string> packageNames = new(StringComparer.Ordinal);
            foreach (JsonElement item in list.EnumerateArray())
            {
                if (entries.Count >= MaxAppListEntries)
                {
                    throw new SamsungSmartSwitchFormatException("Samsung App_List.json exceeds the permitted size.");
                }

                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // A numeric value is taken as its raw text, so a package of 123 becomes "123",
                // which then fails validation and throws.
                string? packageName = GetStringProperty(item, PackagePropertyNames)?.Trim();
                if (string.IsNullOrEmpty(packageName))
                {
                    continue;
                }

                if (!IsValidPackageName(packageName))
                {
                    throw new SamsungSmartSwitchFormatException("Samsung App_List.json contains an unsafe package name.");
                }

                // The comparison is ordinal, so "com.A.b" and "com.a.b" become two separate
                // entries.
                if (!packageNames.Add(packageName))
                {
                    continue;
                }

                string? appName = GetStringProperty(item, AppNamePropertyNames)?.Trim();
                // A missing size becomes 0 and a missing data selector becomes false.
                entries.Add(new SamsungAppListEntry(
                    packageName,
                    appName,
                    GetInt64Property(item, SizePropertyNames),
                    GetBooleanProperty(item, DataBackupSelectorPropertyNames)));
            }

            return entries.AsReadOnly();
        }
    }

    /// <summary>
    /// Content whose trimmed form starts with '{' goes to the JSON reader. Any other content is
    /// read line by line, where '#' lines are skipped and every other line is split into a key and
    /// a value.
    /// </summary>
    public static SamsungBackupResult ParseBackupResultText(string content)
    {
        if (content is null)
        {
            throw new ArgumentNullException(nameof(content));
        }

        if (content.Length > MaxBackupResultTextLength)
        {
            throw new SamsungSmartSwitchFormatException("Samsung backup result exceeds the permitted size.");
        }

        string trimmed = content.Trim();
        if (trimmed.StartsWith('{'))
        {
            return ParseBackupResultJson(trimmed);
        }

        SamsungBackupResultState state = SamsungBackupResultState.Unknown;
        List<SamsungBackupResultArtifact> artifacts = [];
        string? message = null;

        // Splitting on both CR and LF and dropping empty entries handles CRLF, LF and lone CR line
        // endings in the same way.
        string[] lines = content.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        foreach (string raw in lines)
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }

            // The split is at whichever of '=' or ':' comes first; for example, "path=/sdcard/a:b"
            // gives the key "path" and the value "/sdcard/a:b". A line with no separator, or one
            // starting with a separator, is keyless and keeps its whole text as the value, so a
            // bare "success" line sets the state.
            int separator = line.IndexOfAny(['=', ':']);
            string key = separator > 0 ? line[..separator].Trim() : string.Empty;
            string value = separator > 0 ? line[(separator + 1)..].Trim() : line;

            // A later recognised state overrides an earlier one, and only the first unrecognised
            // non-empty value becomes the message. For example, "status=partial" followed by
            // "result=done" gives the state Succeeded and the message "partial".
            if (IsStateKey(key) || key.Length == 0)
            {
                SamsungBackupResultState candidate = ParseResultState(value);
                if (candidate != SamsungBackupResultState.Unknown)
                {
                    state = candidate;
                }
                else if (message is null && value.Length > 0)
                {
                    message = Limit(value, 128);
                }

                continue;
            }

            // Lines with any other key, such as "size=10", are ignored.
            if (!IsArtifactKey(key) || value.Length == 0)
            {
                continue;
            }

            SamsungBackupResultArtifact? artifact = ParseArtifact(value);
            if (artifact is not null)
            {
                artifacts.Add(artifact);
            }
        }

        return new SamsungBackupResult(state, artifacts.AsReadOnly(), message);
    }

    /// <summary>
    /// Maps "com.example.app" to "APKFILE/com.example.app.data". Validation allows no '/', '\\' or
    /// empty segment, so the result always names one file directly inside APKFILE, and an invalid
    /// name throws ArgumentException.
    /// </summary>
    public static string ResolveApkDataRelativePath(string packageName)
    {
        ValidatePackageName(packageName, nameof(packageName));
        return ApkDataDirectory + "/" + packageName + ".data";
    }

    /// <summary>
    /// Accepts 3 to 200 characters forming at least two dot-separated segments. Each segment starts
    /// with an ASCII letter or underscore and continues with ASCII letters, digits or underscores.
    /// For example, "com.example" passes, while "com", "1com.x" and "com..x" fail, and null fails
    /// on the pattern test.
    /// </summary>
    internal static bool IsValidPackageName(string? packageName)
    {
        if (packageName is not { Length: >= 3 and <= 200 })
        {
            return false;
        }

        // StringSplitOptions.None keeps empty segments, so leading, trailing or doubled dots are
        // caught by the empty-segment check below.
        string[] segments = packageName.Split('.', StringSplitOptions.None);
        if (segments.Length < 2)
        {
            return false;
        }

        foreach (string segment in segments)
        {
            if (segment.Length == 0)
            {
                return false;
            }

            if (!char.IsAsciiLetter(segment[0]) && segment[0] != '_')
            {
                return false;
            }

            ReadOnlySpan<char> rest = segment.AsSpan(1);
            foreach (char character in rest)
            {
                if (!char.IsAsciiLetterOrDigit(character) && character != '_')
                {
                    return false;
                }
            }
        }

        return true;
    }

    private static void ValidatePackageName(string packageName, string? paramName = null)
    {
        if (!IsValidPackageName(packageName))
        {
            throw new ArgumentException(
                "The package name must contain permitted Java package segments.",
                paramName);
        }
    }

    /// <summary>
    /// Only top-level properties are read, and a state counts only when its value is a string, so
    /// "resultCode": 0 is ignored. As in the text form, a later recognised state overrides an
    /// earlier one and the first unrecognised state string becomes the message.
    /// </summary>
    private static SamsungBackupResult ParseBackupResultJson(string json)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(
                json,
                new JsonDocumentOptions { MaxDepth = 32 });
            // This format exception is not a JsonException, so it passes through the catch below
            // unchanged.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new SamsungSmartSwitchFormatException("Samsung backup result JSON is not valid JSON.");
            }

            SamsungBackupResultState state = SamsungBackupResultState.Unknown;
            List<SamsungBackupResultArtifact> artifacts = [];
            string? message = null;
            foreach (JsonProperty property in document.RootElement.EnumerateObject())
            {
                if (IsStateKey(property.Name) && property.Value.ValueKind == JsonValueKind.String)
                {
                    SamsungBackupResultState candidate = ParseResultState(property.Value.GetString() ?? string.Empty);
                    if (candidate != SamsungBackupResultState.Unknown)
                    {
                        state = candidate;
                    }
                    else if (message is null)
                    {
                        message = Limit(property.Value.GetString() ?? string.Empty, 128);
                    }

                    continue;
                }

                if (!IsArtifactKey(property.Name))
                {
                    continue;
                }

                if (property.Value.ValueKind == JsonValueKind.String)
                {
                    SamsungBackupResultArtifact? artifact = ParseArtifact(property.Value.GetString() ?? string.Empty);
                    if (artifact is not null)
                    {
                        artifacts.Add(artifact);
                    }
                }
                else if (property.Value.ValueKind == JsonValueKind.Array)
                {
                    // Array items that are not strings, including nested arrays and objects, are
                    // skipped without descending into them.
                    foreach (JsonElement item in property.Value.EnumerateArray())
                    {
                        if (item.ValueKind == JsonValueKind.String)
                        {
                            SamsungBackupResultArtifact? artifact = ParseArtifact(item.GetString() ?? string.Empty);
                            if (artifact is not null)
                            {
                                artifacts.Add(artifact);
                            }
                        }
                    }
                }
            }

            return new SamsungBackupResult(state, artifacts.AsReadOnly(), message);
        }
        catch (JsonException)
        {
            throw new SamsungSmartSwitchFormatException("Samsung backup result JSON is not valid JSON.");
        }
    }

    /// <summary>
    /// The value is split on ',', '|' or ';', and the first piece is the path while the second, if
    /// present, is the size. For example, "APKFILE/a.b.data|2048" gives that path with size 2048. A
    /// path that is empty, longer than 512 characters, or holds control characters, a backslash or
    /// ".." anywhere returns null instead of throwing.
    /// </summary>
    private static SamsungBackupResultArtifact? ParseArtifact(string value)
    {
        // Split always returns at least one element, so segments[0] always exists, and TrimEntries
        // turns " a | 5 " into "a" and "5".
        string[] segments = value.Split([',', '|', ';'], StringSplitOptions.TrimEntries);
        string path = segments[0];
        if (path.Length is 0 or > 512
            || path.Any(char.IsControl)
            || path.Contains('\\')
            || path.Contains("..", StringComparison.Ordinal))
        {
            return null;
        }

        long? size = null;
        // NumberStyles.None accepts plain digits only, so "-5" or "5 KB" leaves the size null
        // while the path is still kept.
        if (segments.Length > 1
            && long.TryParse(segments[1], NumberStyles.None, CultureInfo.InvariantCulture, out long parsedSize))
        {
            size = parsedSize;
        }

        return new SamsungBackupResultArtifact(path, size);
    }

    /// <summary>
    /// Returns default instead of throwing and leaves the kind check to the caller.
    /// </summary>
    private static JsonElement ResolveAppListArray(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Array)
        {
            return root;
        }

        if (root.ValueKind != JsonValueKind.Object)
        {
            return default;
        }

        foreach (string name in AppListRootPropertyNames)
        {
            if (TryGetProperty(root, name, out JsonElement value)
                && value.ValueKind == JsonValueKind.Array)
            {
                return value;
            }
        }

        return default;
    }

    /// <summary>
    /// A number is returned as its raw text, so 42 becomes "42"; null, object or array values fall
    /// through to the next alias.
    /// </summary>
    private static string? GetStringProperty(
        JsonElement element,
        IReadOnlyList<string> names)
    {
        foreach (string name in names)
        {
            if (!TryGetProperty(element, name, out JsonElement value))
            {
                continue;
            }

            if (value.ValueKind == JsonValueKind.String)
            {
                return value.GetString();
            }

            if (value.ValueKind == JsonValueKind.Number)
            {
                return value.GetRawText();
            }
        }

        return null;
    }

    /// <summary>
    /// Negative values clamp to 0, and fractional numbers are rounded with Math.Round's default
    /// to-even mode, so 12.5 becomes 12. Strings parse with NumberStyles.Integer, which allows a
    /// sign and surrounding whitespace, so " -3" gives 0.
    /// </summary>
    private static long GetInt64Property(
        JsonElement element,
        IReadOnlyList<string> names)
    {
        foreach (string name in names)
        {
            if (!TryGetProperty(element, name, out JsonElement value))
            {
                continue;
            }

            if (value.ValueKind == JsonValueKind.Number)
            {
                if (value.TryGetInt64(out long integer))
                {
                    return Math.Max(0L, integer);
                }

                if (value.TryGetDouble(out double floating))
                {
                    return Math.Max(0L, (long)Math.Round(floating));
                }
            }
            else if (value.ValueKind == JsonValueKind.String
                && long.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed))
            {
                return Math.Max(0L, parsed);
            }
        }

        return 0L;
    }

    /// <summary>
    /// The values true, a non-zero integer, or the strings "true" or "yes" in any case or "1" give
    /// true. The values false, null, 0, "no" and 1.5 (which fails TryGetInt64) give false.
    /// </summary>
    private static bool GetBooleanProperty(
        JsonElement element,
        IReadOnlyList<string> names)
    {
        foreach (string name in names)
        {
            if (!TryGetProperty(element, name, out JsonElement value))
            {
                continue;
            }

            return value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.Number when value.TryGetInt64(out long integer) => integer != 0L,
                JsonValueKind.String when value.GetString() is { } text
                    => text.Equals("true", StringComparison.OrdinalIgnoreCase)
                        || text.Equals("1", StringComparison.Ordinal)
                        || text.Equals("yes", StringComparison.OrdinalIgnoreCase),
                _ => false
            };
        }

        return false;
    }

    /// <summary>
    /// The exact-case lookup runs first; if it fails, the first property in document order whose
    /// name matches without regard to case wins. A non-object element returns false with a default
    /// value.
    /// </summary>
    private static bool TryGetProperty(
        JsonElement element,
        string name,
        out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            if (element.TryGetProperty(name, out value))
            {
                return true;
            }

            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Counting an empty key as a state key is how keyless text lines reach state parsing.
    /// </summary>
    private static bool IsStateKey(string key)
    {
        return key.Length == 0
            || ResultStatePropertyNames.Any(token => string.Equals(token, key, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsArtifactKey(string key)
    {
        return ArtifactPropertyNames.Any(token => string.Equals(token, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The value is trimmed and lowercased invariantly, so " SUCCESS " maps to Succeeded, while
    /// numeric codes such as "0" map to Unknown.
    /// </summary>
    private static SamsungBackupResultState ParseResultState(string value)
    {
        return value.Trim().ToLowerInvariant() switch
        {
            "ok" or "success" or "succeeded" or "done" => SamsungBackupResultState.Succeeded,
            "failed" or "failure" or "fail" or "error" => SamsungBackupResultState.Failed,
            "encrypted" => SamsungBackupResultState.Encrypted,
            "cancel" or "cancelled" or "canceled" => SamsungBackupResultState.Cancelled,
            _ => SamsungBackupResultState.Unknown
        };
    }

    /// <summary>
    /// Returns the first maximum characters, or the string unchanged when it is already short
    /// enough.
    /// </summary>
    private static string Limit(string value, int maximum)
    {
        return value.Length <= maximum ? value : value[..maximum];
    }
}

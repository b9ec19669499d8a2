/*
 * Turns captured process-listing text into a report of adb.exe or hwtransport.exe processes other
 * than the app's own adb. ParseCompetingAdbProcesses walks the text line by line. SplitTasklistLine
 * breaks each line into fields, TryReadHeaderMapping records column positions when a header row
 * appears, and TryParseProcessFields reads name, PID and path from those positions or, when a
 * column is unknown, by the shape of the fields. Column positions persist across lines, so a
 * header applies to every row after it until the next header. Matching rows are de-duplicated by
 * PID, filtered against the managed adb path, sorted and handed to BuildAdoptiveAdvice.
 */
using System.Globalization;

namespace WeChatDecrypt.Recovery.Core.Acquisition.Preflight;

/// <summary>
/// Parsing helpers for process listings that look for ADB processes competing with
/// the app's managed adb. The parser works on captured text only, so it does not
/// depend on <see cref="System.Diagnostics.Process"/>.
/// </summary>
public static class AdbConflictDetector
{
    /// <summary>The leaf executable name of the transport process that also holds the ADB connection.</summary>
    private const string HwTransportExecutableName = "hwtransport.exe";

    /// <summary>
    /// Parses an upstream-script-compatible process-list output and extracts the
    /// competing ADB processes.
    ///
    /// Supported formats:
    /// <list type="bullet">
    ///   <item>CSV format from the original public inspection script probe, for example
    ///   <c>"adb.exe","1234","Console","1","20,000 K"</c>.</item>
    ///   <item>Whitespace-delimited rows with PID + image-name columns and optional
    ///   executable-path column.</item>
    /// </list>
    /// </summary>
    /// <param name="processListOutput">
    /// Raw stdout of a process listing, for example from
    /// <c>tasklist /FO CSV /NH /FI "IMAGENAME eq adb.exe"</c>. Blank lines are skipped;
    /// header rows are used to map the image-name, PID and path columns.
    /// </param>
    /// <param name="expectedAdbPath">
    /// Optional exact ADB path the app owns. When supplied, a process whose path matches
    /// this value is dropped from the conflict list because it is the managed adb,
    /// not a competing one.
    /// </param>
    public static AdbProcessConflictReport ParseCompetingAdbProcesses(string processListOutput, string? expectedAdbPath = null)
    {
        // The expected path is normalized once here so each row compares against the same
        // slash-normalized form.
        var expectedPath = NormalizePath(expectedAdbPath);
        var competing = new List<CompetingAdbProcess>();
        var seenPids = new HashSet<int>();
        // -1 means no header has been seen; rows before any header are parsed purely by field
        // shape.
        var imageNameIndex = -1;
        var processIdIndex = -1;
        var pathIndex = -1;

        foreach (var rawLine in EnumerateLines(processListOutput))
        {
            // Trimming also removes the '\r' left behind when CRLF output is split on '\n'.
            var line = rawLine.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            var fields = SplitTasklistLine(line);
            if (fields.Count == 0)
            {
                continue;
            }

            // A row counts as a header when any field equals a known alias. A header replaces all
            // three positions, and an alias it lacks resets that position to -1. For example,
            // "Image Name","PID" gives indices 0 and 1, with path -1.
            if (TryReadHeaderMapping(fields, ref imageNameIndex, ref processIdIndex, ref pathIndex))
            {
                continue;
            }

            // Rows without a positive PID are dropped here.
            if (!TryParseProcessFields(fields, imageNameIndex, processIdIndex, pathIndex, out string? processName, out int processId, out string? executablePath))
            {
                continue;
            }

            // A row matches on its image column or on the leaf of its path, so a row whose name
            // column is blank or unknown still matches when its path ends in adb.exe.
            if (!IsCompetingAdbProcess(processName) && !IsCompetingAdbProcess(ExtractName(executablePath)))
            {
                continue;
            }

            // The first row for a PID wins and later rows with the same PID are skipped. This runs
            // before the managed-path filter, so a managed adb row still claims its PID.
            if (processId <= 0 || !seenPids.Add(processId))
            {
                continue;
            }

            // Skip the managed ADB path explicitly so a normal healthy child instance of
            // the same app (a leftover listener) does not surface as a conflict.
            if (expectedPath is not null && executablePath is not null &&
                string.Equals(NormalizePath(executablePath), expectedPath, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Display name falls back from the image column to the path leaf, and finally to
            // "adb.exe".
            var displayName = ExtractName(processName);
            if (displayName.Length == 0)
            {
                displayName = ExtractName(executablePath);
            }

            // A blank path is stored as null; ToString then shows "path unknown" and the advice
            // mentions unknown paths.
            competing.Add(new CompetingAdbProcess(
                ProcessId: processId,
                ProcessName: displayName.Length == 0 ? "adb.exe" : displayName,
                ExecutablePath: string.IsNullOrWhiteSpace(executablePath) ? null : executablePath));
        }

        // Sort by PID so the report is deterministic.
        competing.Sort(static (left, right) => left.ProcessId.CompareTo(right.ProcessId));
        // Completed is true even when the input was empty or held no matches; only ProbeFailed
        // produces false.
        return new AdbProcessConflictReport(
            Competing: competing.AsReadOnly(),
            Advice: BuildAdoptiveAdvice(competing),
            Completed: true);
    }

    /// <summary>
    /// Returns false and leaves the current mapping untouched when no field matches an alias.
    /// Otherwise it overwrites all three indices through the ref parameters.
    /// </summary>
    private static bool TryReadHeaderMapping(
        List<string> fields,
        ref int imageNameIndex,
        ref int processIdIndex,
        ref int pathIndex)
    {
        var knownImageNameIndex = FindIndex(fields, ImageNameHeaders);
        var knownProcessIdIndex = FindIndex(fields, ProcessIdHeaders);
        var knownPathIndex = FindIndex(fields, PathHeaders);
        if (knownImageNameIndex < 0 && knownProcessIdIndex < 0 && knownPathIndex < 0)
        {
            return false;
        }

        imageNameIndex = knownImageNameIndex;
        processIdIndex = knownProcessIdIndex;
        pathIndex = knownPathIndex;
        return true;
    }

    /// <summary>
    /// Fills name, PID and path from mapped columns when they are in range, and falls back to
    /// guessing from field shapes. Returns true only for a positive PID.
    /// </summary>
    private static bool TryParseProcessFields(
        List<string> fields,
        int imageNameIndex,
        int processIdIndex,
        int pathIndex,
        out string? processName,
        out int processId,
        out string? executablePath)
    {
        processName = imageNameIndex >= 0 && imageNameIndex < fields.Count
            ? fields[imageNameIndex]
            : null;
        executablePath = pathIndex >= 0 && pathIndex < fields.Count
            ? fields[pathIndex]
            : null;
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            // Without a usable path column, the first field that LooksLikeFullPath is taken as the
            // path.
            executablePath = fields.FirstOrDefault(LooksLikeFullPath);
        }

        if (string.IsNullOrWhiteSpace(processName))
        {
            // Without a usable name column, the first field whose leaf ends in ".exe" is taken as
            // the name, which can be the path itself.
            processName = fields.FirstOrDefault(LooksLikeExecutableName);
        }

        processId = 0;
        if (processIdIndex >= 0 && processIdIndex < fields.Count)
        {
            // When parsing fails, TryParse leaves processId at 0, so the row is rejected by the
            // final check.
            int.TryParse(fields[processIdIndex].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out processId);
        }
        if (processId <= 0)
        {
            // With no PID column, or no positive PID in it, the first token of 1 to 10 ASCII
            // digits that parses to a positive int is used. In "adb.exe 1234 Console 1" that is
            // 1234. Ten-digit values above int.MaxValue fail to parse and are skipped.
            foreach (var token in fields)
            {
                var cleaned = token.Trim();
                if (cleaned.Length > 10 || cleaned.Length == 0)
                {
                    continue;
                }

                if (!cleaned.All(char.IsAsciiDigit))
                {
                    continue;
                }

                if (int.TryParse(cleaned, NumberStyles.Integer, CultureInfo.InvariantCulture, out var candidate) &&
                    candidate > 0)
                {
                    processId = candidate;
                    break;
                }
            }
        }

        return processId > 0;
    }

    /// <summary>
    /// Returns the first column whose trimmed text matches an alias, ignoring case.
    /// </summary>
    private static int FindIndex(List<string> fields, string[] aliases)
    {
        for (var index = 0; index < fields.Count; index++)
        {
            var candidate = fields[index].Trim();
            if (aliases.Contains(candidate, StringComparer.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return -1;
    }

    // tasklist CSV emits each field wrapped in double quotes; some custom watch
    // implementations emit plain whitespace tables. Support both because the parser
    // is given the captured stdout directly.
    // Lines without a comma outside a digit group are split on whitespace, otherwise on commas
    // outside quotes.
    private static List<string> SplitTasklistLine(string line)
    {
        var fields = new List<string>();
        // Any comma not flanked by two digits selects CSV parsing. The whitespace split with a null
        // separator splits on every Unicode whitespace character.
        if (!HasFieldComma(line))
        {
            // Whitespace-delimited fallback. Each column is non-empty so an
            // empty-trim guard would be redundant.
            fields.AddRange(line.Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries));
            return fields;
        }

        // CSV path: handles double-quoted fields with internal commas, e.g.
        // "adb","C:\Users\Me, Computer\adb.exe","1234",...
        var buffer = new System.Text.StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (ch == '"')
            {
                // Inside a quoted field a doubled quote becomes one literal quote, and both
                // characters are consumed.
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    // Doubled quote ESCAPE inside a quoted field
                    buffer.Append('"');
                    i++;
                    continue;
                }

                // Quote characters only toggle the state and are never copied, so
                // "\"adb.exe\",\"1234\"" yields adb.exe and 1234.
                inQuotes = !inQuotes;
                continue;
            }

            if (ch == ',' && !inQuotes)
            {
                fields.Add(buffer.ToString().Trim());
                buffer.Clear();
                continue;
            }

            buffer.Append(ch);
        }

        // The last field is added after the loop, so a trailing comma yields a trailing empty
        // field. An unclosed quote keeps the rest of the line in one field.
        fields.Add(buffer.ToString().Trim());
        return fields;
    }

    private static bool HasFieldComma(string line)
    {
        for (var i = 0; i < line.Length; i++)
        {
            if (line[i] == ',' &&
                !(i > 0 && i + 1 < line.Length && char.IsAsciiDigit(line[i - 1]) && char.IsAsciiDigit(line[i + 1])))
            {
                return true;
            }
        }

        return false;
    }

    private static string BuildAdoptiveAdvice(List<CompetingAdbProcess> processes)
    {
        if (processes.Count == 0)
        {
            return "No competing ADB process is running. The managed adb can be spawned cleanly.";
        }

        // Both flags compare the stored display name as an exact leaf, ignoring case.
        var anyHwTransport = processes.Any(static p => string.Equals(p.ProcessName, HwTransportExecutableName, StringComparison.OrdinalIgnoreCase));
        var anyAdb = processes.Any(static p => string.Equals(p.ProcessName, "adb.exe", StringComparison.OrdinalIgnoreCase));

        // When only hwtransport.exe processes were found, a short message without PIDs is
        // returned.
        if (anyHwTransport && !anyAdb)
        {
            return "Close every running hwtransport.exe — kill them and let the managed adb copy spawn its own listener.";
        }

        // PIDs appear in ascending order because the caller sorts the list first. Example: 1234
        // adb.exe and 5678 hwtransport.exe with no path gives "Kill the 2 listed ADB process(es)
        // with PID(s) 1234, 5678 so ...", followed by the sync-tool hint and "Some paths are
        // unknown."
        var pids = string.Join(", ", processes.Select(static p => p.ProcessId.ToString(CultureInfo.InvariantCulture)));
        var anyWithoutPath = processes.Any(static p => p.ExecutablePath is null);
        var hwTransportHint = anyHwTransport
            ? " Close the phone sync tool that started hwtransport.exe as well."
            : string.Empty;

        return "Kill the " + processes.Count.ToString(CultureInfo.InvariantCulture) + " listed ADB process(es) with PID(s) " + pids +
               " so the managed adb.exe from this app is the only listener for the device." + hwTransportHint +
               (anyWithoutPath ? " Some paths are unknown." : string.Empty);
    }

    private static bool LooksLikeFullPath(string value)
    {
        // && binds tighter than ||, so any value containing a backslash qualifies, as does one
        // with a forward slash plus ".exe". "C:\tools\adb.exe" is true; "20,000 K" is false.
        return value.Contains('\\') || value.Contains('/') && value.Contains(".exe", StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksLikeExecutableName(string value)
    {
        return ExtractName(value).EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsCompetingAdbProcess(string? processName)
    {
        // Compares only the leaf, ignoring case, so "C:\x\ADB.EXE" matches but "adb" without an
        // extension does not.
        return string.Equals(ExtractName(processName), "adb.exe", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(ExtractName(processName), HwTransportExecutableName, StringComparison.OrdinalIgnoreCase);
    }

    private static string ExtractName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var trimmed = value.Trim();
        // Splits at the last separator of either kind, so mixed-slash paths still give the correct
        // leaf.
        var lastSlash = trimmed.LastIndexOfAny(['\\', '/']);
        return lastSlash >= 0 ? trimmed[(lastSlash + 1)..].Trim() : trimmed;
    }

    /// <summary>
    /// Backslashes become forward slashes and trailing slashes are dropped, while case is kept; the
    /// caller compares ignoring case. "C:\Tools\adb.exe" and "c:/tools/adb.exe/" therefore match.
    /// Relative segments are not resolved.
    /// </summary>
    private static string? NormalizePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // Normalise to forward slashes so differently written forms of the same path compare equal.
        return path.Trim().Replace('\\', '/').TrimEnd('/');
    }

    // Walk one line at a time without the regex cost.
    private static IEnumerable<string> EnumerateLines(string text)
    {
        // Only a leading byte-order mark is stripped. Null text becomes a single empty line, so
        // the result is an empty, completed report.
        return (text ?? string.Empty).TrimStart('\uFEFF').Split('\n');
    }

    // Column header aliases recognised in process listings.
    private static readonly string[] ImageNameHeaders = ["Image Name", "ImageName"];
    private static readonly string[] ProcessIdHeaders = ["PID", "ProcessId"];
    private static readonly string[] PathHeaders = ["Image Path", "ExecutablePath", "Path"];
}

/// <summary>One ADB process we found competing with the app's managed instance.</summary>
public sealed record CompetingAdbProcess(
    int ProcessId,
    string ProcessName,
    string? ExecutablePath)
{
    /// <summary>
    /// Formats as, for example, "PID 1234 (adb.exe, path unknown)" when no path was captured.
    /// </summary>
    public override string ToString()
    {
        return "PID " + ProcessId.ToString(CultureInfo.InvariantCulture) + " (" + ProcessName + ", " +
               (ExecutablePath ?? "path unknown") + ")";
    }
}

/// <summary>
/// Result of parsing a process listing for competing ADB processes. The record stays
/// small and serialisable so it can be stored in structured logs without dragging the
/// raw stdout along.
/// </summary>
public sealed record AdbProcessConflictReport(
    IReadOnlyList<CompetingAdbProcess> Competing,
    string Advice,
    bool Completed = true)
{
    /// <summary>True when the host has at least one ADB process the app does not own.</summary>
    public bool HasConflict => Competing.Count > 0;

    /// <summary>Comma-separated PID list useful for log lines and CI summaries.</summary>
    public string PidList => Competing.Count == 0
        ? string.Empty
        : string.Join(", ", Competing.Select(static p => p.ProcessId.ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// Builds a report for a probe that failed: the conflict list is empty and
    /// <see cref="Completed"/> is false.
    /// </summary>
    public static AdbProcessConflictReport ProbeFailed(string reason)
    {
        // Advice carries the failure reason. HasConflict is false here, so callers must check
        // Completed to tell a failed probe from a clean host.
        return new AdbProcessConflictReport(
            Competing: Array.Empty<CompetingAdbProcess>(),
            Advice: reason,
            Completed: false);
    }
}

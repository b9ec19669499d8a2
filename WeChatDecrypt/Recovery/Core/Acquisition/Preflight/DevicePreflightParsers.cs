/*
 * Turns raw text printed by device-listing tools and a Windows service query into preflight
 * results, and never runs a process itself. The adb parser walks the lines, skips banners and
 * malformed rows, counts each recognised state and builds one summary string per device. The hdc
 * parser treats every line that is not a banner as one target. The service parser returns a
 * running flag. All three share SplitLines, which turns null or empty input into one empty line,
 * so they yield zero counts or false instead of throwing.
 */
using System;
using System.Collections.Generic;

namespace WeChatDecrypt.Recovery.Core.Acquisition.Preflight;

/// <summary>
/// Parse-only helpers for preflight probes (slice 1).
/// <para>
/// Zero IO: no <see cref="System.Diagnostics.Process"/>, no <c>adb</c> invocation — callers pass raw stdout.
/// </para>
/// </summary>
public static class DevicePreflightParsers
{
    /// <summary>
    /// Parse <c>adb devices</c> stdout.
    /// <para>
    /// Lines with fewer than two columns or an unknown state token are skipped.
    /// </para>
    /// </summary>
    public static AdbDevicesProbeResult ParseAdbDevicesOutput(string? stdout)
    {
        List<string> summaries = new();
        int online = 0;
        int unauthorized = 0;
        int offline = 0;

        foreach (string rawLine in SplitLines(stdout))
        {
            string tline = rawLine.Trim();
            if (tline.Length == 0)
            {
                continue;
            }

            // Drops banner lines starting with '*' and the header line starting with "List",
            // either of which would otherwise be read as a device row.
            if (tline[0] == '*' || tline.StartsWith("List", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A null separator splits on any whitespace. For example, "abc123 device product:x
            // model:Pixel_7" gives serial abc123, state device and model "Pixel 7".
            string[] cols = tline.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (cols.Length < 2)
            {
                continue;
            }

            string serial = cols[0];
            string state = cols[1];
            string model = ExtractModelTokenFromAdbDevicesRow(cols);

            // The state match is ordinal and case-sensitive, so any other state token is dropped
            // without a count or a summary. Online summaries lead with the model, which may be
            // empty.
            switch (state)
            {
                case "device":
                    online++;
                    summaries.Add(model + " · " + serial + " · 在线");
                    break;
                case "unauthorized":
                    unauthorized++;
                    summaries.Add(serial + " · 未授权（需要在手机上授权 USB 调试）");
                    break;
                case "offline":
                    offline++;
                    summaries.Add(serial + " · 离线");
                    break;
            }
        }

        // Executed is always true here, because parsing cannot fail and errors are never set.
        return new AdbDevicesProbeResult(
            true,
            online,
            unauthorized,
            offline,
            summaries.AsReadOnly());
    }

    /// <summary>Parse <c>hdc list targets</c> stdout for quick availability counting.</summary>
    public static HdcTargetsProbeResult ParseHdcListTargetsOutput(string? stdout)
    {
        List<string> summaries = new();
        foreach (string raw in SplitLines(stdout))
        {
            string line = raw.Trim();
            // Skips a line equal to the result type's name, ignoring case. Every remaining line
            // that is not bracketed counts as one target, so the returned count always equals the
            // number of summaries.
            if (line.Length == 0 || line.Equals(nameof(HdcTargetsProbeResult), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (line[0] == '[' && line[^1] == ']')
            {
                continue;
            }

            summaries.Add(line);
        }

        return new HdcTargetsProbeResult(true, summaries.Count, summaries.AsReadOnly());
    }

    /// <summary>
    /// Parse <c>sc query AppleMobileDeviceService</c> stdout.
    /// <para>
    /// Recognised tokens: <c>STATE</c> + numeric code <c>4</c> (Running) per SCM output, plus literal substrings <c>RUNNING</c> /
    /// <c>STOPPED</c> when localized display blocks are absent.
    /// </para>
    /// </summary>
    public static bool ParseScQueryRunning(string? stdout)
    {
        // Three passes run in order: STATE lines, then RUNNING or STOPPED anywhere in the text,
        // then any number after a colon. The first decisive answer wins, and with none the result
        // is false.
        foreach (string rawLine in SplitLines(stdout))
        {
            string line = rawLine.Trim();
            if (!line.Contains("STATE", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            int colon = line.IndexOf(':');
            if (colon < 0 || colon == line.Length - 1)
            {
                continue;
            }

            string tail = line[(colon + 1)..].Trim();
            // A numeric code settles the line at once. "STATE : 4 RUNNING" gives 4 and true, while
            // "1 STOPPED" gives false before the text checks are reached.
            if (int.TryParse(LeadingDigits(tail, out _), out int code))
            {
                return code == 4;
            }

            if (tail.Contains("RUNNING", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (tail.Contains("STOPPED", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        string corpus = stdout ?? string.Empty;
        // RUNNING is tested before STOPPED, so text containing both counts as running.
        if (corpus.Contains("RUNNING", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (corpus.Contains("STOPPED", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // This pass needs no STATE keyword, so the first line of any kind with leading digits
        // after a colon decides the result.
        foreach (string rawLine in SplitLines(stdout))
        {
            string line = rawLine.Trim();
            int colon = line.IndexOf(':');
            if (colon < 0)
            {
                continue;
            }

            string tail = line[(colon + 1)..].Trim();
            if (int.TryParse(LeadingDigits(tail, out _), out int code))
            {
                return code == 4;
            }
        }

        return false;
    }

    private static string ExtractModelTokenFromAdbDevicesRow(string[] cols)
    {
        // Scans only the columns after the serial and the state. The first model: token with a
        // non-empty value wins.
        for (int i = 2; i < cols.Length; i++)
        {
            if (cols[i].StartsWith("model:", StringComparison.Ordinal))
            {
                string rest = cols[i][6..].Replace('_', ' ').Trim();
                if (rest.Length != 0)
                {
                    return rest;
                }
            }
        }

        return string.Empty;
    }

    private static IEnumerable<string> SplitLines(string? text)
    {
        // Splits only on '\n', so each line keeps a trailing '\r' until the caller trims it. A
        // leading byte-order mark is removed first.
        return (string.IsNullOrEmpty(text) ? string.Empty : text)
            .TrimStart('\uFEFF')
            .Split('\n', StringSplitOptions.None);
    }

    private static string LeadingDigits(string s, out string digits)
    {
        int i = 0;
        // Returns the leading ASCII digits, or empty when s starts with a non-digit, which makes
        // int.TryParse fail.
        while (i < s.Length && char.IsAsciiDigit(s[i]))
        {
            i++;
        }

        digits = s[..i];
        return digits;
    }
}

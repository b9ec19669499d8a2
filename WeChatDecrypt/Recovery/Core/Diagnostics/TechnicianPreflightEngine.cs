/*
 * Produces a redacted recovery pre-check report from the facts returned by one probe call, and can
 * export it as text and JSON inside a zip. Run passes the probe's facts through four summary
 * builders, rates feasibility from the data, disk and phone summaries, then builds a six-field
 * text and hashes it with the timestamp into a diagnostic code. Every free-form string is passed
 * through SanitizeDiagnosticText before it reaches the report or the export, so each output is
 * scrubbed again even when its inputs already were. The only instance state is the probe and the
 * clock; the regexes and JSON options are shared static values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace WeChatDecrypt.Recovery.Core.Diagnostics { public sealed class TechnicianPreflightEngine { public const long SystemDriveTightThresholdBytes = 21474836480L; private const int DefaultVolumeLimit = 10; private const string RedactionNote = "已剔除全部账号名、聊天内容与密钥"; private const string PrivacyNotice = "本诊断单只包含系统与磁盘状态、数据体量与错误码；已剔除全部账号名、聊天内容、密钥与令牌，绝不上传任何聊天明文。"; private readonly ITechnicianPreflightProbe _probe; private readonly Func<DateTimeOffset> _clock; public TechnicianPreflightEngine(ITechnicianPreflightProbe probe) : this(probe, static () => DateTimeOffset.Now) { } internal TechnicianPreflightEngine(ITechnicianPreflightProbe probe, Func<DateTimeOffset> clock) { _probe = probe ?? throw new ArgumentNullException(nameof(probe));
// Both dependencies are null-checked here, so Run never has to guard against a missing probe or
// clock; tests can pass a fixed clock to get repeatable codes.
_clock = clock ?? throw new ArgumentNullException(nameof(clock)); }
/// <summary>
/// Convenience entry point that uses the system probe and the local-time clock.
/// </summary>
public static TechnicianPreflightReport RunDefault() { return new TechnicianPreflightEngine(new SystemTechnicianPreflightProbe()).Run(); }
/// <summary>
/// The clock is read once, so the printed timestamp and the diagnostic code always come from the
/// same instant.
/// </summary>
public TechnicianPreflightReport Run() { return Run(_clock()); }
/// <summary>
/// A null facts object throws rather than producing an empty report. The system summary does not
/// feed Assess. The six-field text is sanitized as a whole after it is built, and the diagnostic
/// code is hashed from that sanitized text, so the code matches exactly what the report shows.
/// </summary>
public TechnicianPreflightReport Run(DateTimeOffset generatedAt) { TechnicianPreflightFacts facts = _probe.Collect() ?? throw new InvalidOperationException("Probe returned null facts."); DataDirectorySummary data = CreateDataDirectorySummary(facts.DataDirectories); DiskSpaceSummary disk = CreateDiskSpaceSummary(facts.Volumes); PhoneEnvironmentSummary phone = CreatePhoneSummary(facts.Phone); SystemAndLocalBackupSummary system = CreateSystemSummary(facts.System); FeasibilityAssessment feasibility = Assess(data, disk, phone); string text = SanitizeDiagnosticText(BuildSixFieldText(system, data, disk, phone)); SanitizedDiagnosticSummary diagnostic = new SanitizedDiagnosticSummary(ComputeDiagnosticCode(generatedAt, text), text, generatedAt.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture), RedactionNote); return new TechnicianPreflightReport(generatedAt, data, disk, phone, system, feasibility, diagnostic); }
/// <summary>
/// Null and empty input both return an empty string, while whitespace-only text goes through the
/// regexes unchanged.
/// </summary>
public static string SanitizeDiagnosticText(string? text) { if (string.IsNullOrEmpty(text)) { return string.Empty; }
// The order of the replacements matters: account tokens go first, then path segments, then hex
// keys. For example, C:\Users\x1\Documents becomes %USERPROFILE%\[已剔除账号名]\Documents, which drops
// the drive and the Users folder. The negative lookaheads in the path patterns stop an inserted
// placeholder from matching again, so running the method a second time, as Run and the export both
// do, does not wrap it again.
string result = text; result = AccountTokenRegex.Replace(result, "[已剔除账号名]"); result = ColonAccountRegex.Replace(result, "[已剔除账号名]"); result = WindowsUserPathRegex.Replace(result, @"%USERPROFILE%\[已剔除账号名]"); result = UnixUserPathRegex.Replace(result, "[已剔除账号名]"); result = HomeUserPathRegex.Replace(result, "[已剔除账号名]"); result = DataRootRegex.Replace(result, @"${label}\[已剔除账号名]"); result = LongHexKeyRegex.Replace(result, "[已剔除密钥]"); return result; }
/// <summary>
/// Throws on any null summary. When there are no volumes the disk field shows "-". The last field
/// is written without a trailing newline, so callers that append the text control the spacing after
/// it.
/// </summary>
public static string BuildSixFieldText(SystemAndLocalBackupSummary system, DataDirectorySummary data, DiskSpaceSummary disk, PhoneEnvironmentSummary phone) { ArgumentNullException.ThrowIfNull(system); ArgumentNullException.ThrowIfNull(data); ArgumentNullException.ThrowIfNull(disk); ArgumentNullException.ThrowIfNull(phone); string diskText = disk.Volumes.Count > 0 ? string.Join(" ", disk.Volumes.Select(static v => v.FreeLineText)) : "-"; StringBuilder builder = new StringBuilder(); AppendLine(builder, "系统:", system.OsVersionText); AppendLine(builder, "磁盘:", diskText); AppendLine(builder, "本机微信:", data.IndexText); AppendLine(builder, "微信 3.9:", data.Legacy39SizeText); AppendLine(builder, "手机链路:", phone.UsbLineText); AppendLine(builder, "本地备份:", $"{TechnicianPreflightFormat.FormatFileCount(system.LocalBackupCount)} {system.LocalBackupSizeText}", false); return builder.ToString(); }
/// <summary>
/// Reads the code, timestamp and six-field text already stored in report.Diagnostic; nothing is
/// recomputed, and the privacy notice always comes last.
/// </summary>
public static string BuildDiagnosticSummaryText(TechnicianPreflightReport report) { ArgumentNullException.ThrowIfNull(report); StringBuilder builder = new StringBuilder(); builder.AppendLine("微信数据恢复体检单"); builder.Append("诊断编号 ").AppendLine(report.Diagnostic.DiagnosticCode); builder.Append("生成时间 ").AppendLine(report.Diagnostic.GeneratedAtText); builder.AppendLine(); builder.AppendLine(report.Diagnostic.SixFieldText); builder.AppendLine(); builder.Append("隐私说明 ").AppendLine(PrivacyNotice); return builder.ToString(); }
public static string BuildDiagnosticJson(TechnicianPreflightReport report) { ArgumentNullException.ThrowIfNull(report); object payload = new { error = "WCD-ENV", message = "微信数据恢复体检单", diagnosticCode = SanitizeDiagnosticText(report.Diagnostic.DiagnosticCode), generatedAt = report.GeneratedAt.ToString("O", CultureInfo.InvariantCulture), sixField = SanitizeDiagnosticText(report.Diagnostic.SixFieldText), system = new { osVersion = SanitizeDiagnosticText(report.SystemAndBackup.OsVersionText), weChatRunning = report.SystemAndBackup.WeChatProcessRunning }, dataDirectories = new { pc4 = new { count = report.DataDirectories.Pc4AccountCount, bytes = report.DataDirectories.Pc4TotalBytes, size = report.DataDirectories.Pc4SizeText, latest = SanitizeDiagnosticText(report.DataDirectories.Pc4LastActiveText) }, legacy39 = new { present = report.DataDirectories.Legacy39Present, bytes = report.DataDirectories.Legacy39TotalBytes, size = report.DataDirectories.Legacy39SizeText }, qq = new { count = report.DataDirectories.QqAccountCount, bytes = report.DataDirectories.QqTotalBytes, size = report.DataDirectories.QqSizeText } }, diskSpace = new { tight = report.DiskSpace.IsSystemDriveTight, target = SanitizeDiagnosticText(report.DiskSpace.RecommendedDrive), volumes = report.DiskSpace.Volumes.Select(static v => new { name = SanitizeDiagnosticText(v.Name), freeBytes = v.FreeBytes, freeText = v.FreeText, isSystem = v.IsSystem, isTight = v.IsTight }).ToArray() }, phone = new { lines = report.Phone.Lines.Select(static l => new { title = SanitizeDiagnosticText(l.Title), state = l.State.ToString(), detail = SanitizeDiagnosticText(l.Detail) }).ToArray(), mtpCode = SanitizeDiagnosticText(report.Phone.MtpCode), adbCode = SanitizeDiagnosticText(report.Phone.AdbCode), adbConflictType = SanitizeDiagnosticText(report.Phone.AdbConflictType) }, localBackup = new { count = report.SystemAndBackup.LocalBackupCount, bytes = report.SystemAndBackup.LocalBackupTotalBytes, size = report.SystemAndBackup.LocalBackupSizeText }, feasibility = new { level = report.Feasibility.Level.ToString(), title = SanitizeDiagnosticText(report.Feasibility.Title), description = SanitizeDiagnosticText(report.Feasibility.Description) }, states = new object[] { new { component = "数据目录", state = report.DataDirectories.State.ToString() }, new { component = "磁盘空间", state = report.DiskSpace.State.ToString() }, new { component = "手机链路", state = report.Phone.State.ToString() }, new { component = "系统与备份", state = report.SystemAndBackup.State.ToString() } } }; return JsonSerializer.Serialize(payload, JsonOptions); }
/// <summary>
/// A blank path is rejected before any file-system access.
/// </summary>
public static void ExportSanitizedZip(TechnicianPreflightReport report, string zipPath) { ArgumentNullException.ThrowIfNull(report); if (string.IsNullOrWhiteSpace(zipPath)) { throw new ArgumentException("Zip path is required.", nameof(zipPath)); }
// The archive is written to a uniquely named temp file next to the target, and CreateNew fails
// instead of overwriting a stray file. The archive stream is disposed before the move so the zip
// is complete. An existing target is replaced only after the new file is fully written. On any
// failure the temp file is removed and the original exception is rethrown.
string targetPath = Path.GetFullPath(zipPath); string? directory = Path.GetDirectoryName(targetPath); if (!string.IsNullOrEmpty(directory)) { Directory.CreateDirectory(directory); } string tempPath = targetPath + ".tmp-" + Guid.NewGuid().ToString("N"); try { using (FileStream stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { using ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create); WriteEntry(archive, "summary.txt", SanitizeDiagnosticText(BuildDiagnosticSummaryText(report))); WriteEntry(archive, "technician-preflight.json", BuildDiagnosticJson(report)); } if (File.Exists(targetPath)) { File.Delete(targetPath); } File.Move(tempPath, targetPath); } catch (Exception) { DeleteTempFile(tempPath); throw; } }
/// <summary>
/// UTF8Encoding(false) writes no byte-order mark, so both entries start directly with their
/// content.
/// </summary>
private static void WriteEntry(ZipArchive archive, string entryName, string content) { ZipArchiveEntry entry = archive.CreateEntry(entryName, CompressionLevel.Optimal); using Stream stream = entry.Open(); using StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false));
writer.Write(content); }
/// <summary>
/// Errors during cleanup are swallowed so that they cannot replace the exception the export is
/// rethrowing.
/// </summary>
private static void DeleteTempFile(string tempPath) { try { if (File.Exists(tempPath)) { File.Delete(tempPath); } } catch (Exception) { } }
/// <summary>
/// PadRight counts characters, not display width, so Chinese and Latin keys of equal length may not
/// line up visually.
/// </summary>
private static void AppendLine(StringBuilder builder, string key, string value, bool newLine = true) { builder.Append(key.PadRight(10)).Append(" ").Append(value); if (newLine) { builder.AppendLine(); } }
/// <summary>
/// The state is Ready when any of the three sources was found. The last-active text is "-" when
/// there are no 4.0 accounts, and "未探测" when the sanitized description comes out empty.
/// </summary>
private static DataDirectorySummary CreateDataDirectorySummary(DataDirectoryFacts facts) { ArgumentNullException.ThrowIfNull(facts); bool anyFound = facts.Pc4AccountCount > 0 || facts.Legacy39Present || facts.QqAccountCount > 0; string lastText = facts.Pc4AccountCount <= 0 ? "-" : (SanitizeDiagnosticText(facts.Pc4LastActiveDescription) is { Length: > 0 } text ? text : "未探测"); return new DataDirectorySummary(facts.Pc4AccountCount, facts.Pc4TotalBytes, lastText, facts.Legacy39Present, facts.Legacy39TotalBytes, facts.QqAccountCount, facts.QqTotalBytes, anyFound ? PreflightCheckState.Ready : PreflightCheckState.Attention); }
/// <summary>
/// Volumes that are null or have blank names are skipped. Each name is sanitized and then
/// normalized, duplicates are compared case-insensitively with the first one kept, and negative
/// free space is clamped to 0. The recommended drive is the non-system volume with the most free
/// space, with ties broken by ordinal name: D: 50 and E: 50 give D:, and with no non-system volume
/// there is no recommendation and the state is Attention.
/// </summary>
private static DiskSpaceSummary CreateDiskSpaceSummary(IReadOnlyList<DiskVolumeFact> volumes) { List<(string Name, long FreeBytes, bool IsSystem)> normalized = new List<(string Name, long FreeBytes, bool IsSystem)>(); HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach (DiskVolumeFact fact in volumes ?? Array.Empty<DiskVolumeFact>()) { if (fact is null || string.IsNullOrWhiteSpace(fact.Name)) { continue; } string name = NormalizeVolumeName(SanitizeDiagnosticText(fact.Name)); if (name.Length == 0 || !seen.Add(name)) { continue; } normalized.Add((name, Math.Max(0L, fact.FreeBytes), fact.IsSystem)); } normalized.Sort(static (left, right) => string.CompareOrdinal(left.Name, right.Name)); bool tight = normalized.Any(static volume => volume.IsSystem && volume.FreeBytes < SystemDriveTightThresholdBytes); string? recommended = normalized.Where(static volume => !volume.IsSystem).OrderByDescending(static volume => volume.FreeBytes).ThenBy(static volume => volume.Name, StringComparer.Ordinal).Select(static volume => volume.Name).FirstOrDefault(); List<DiskVolumeSummary> formatted = normalized.Select(volume => new DiskVolumeSummary(volume.Name, volume.FreeBytes, volume.IsSystem, volume.IsSystem && volume.FreeBytes < SystemDriveTightThresholdBytes, recommended is not null && string.Equals(volume.Name, recommended, StringComparison.Ordinal))).ToList(); return new DiskSpaceSummary(formatted, tight, recommended, tight || recommended is null ? PreflightCheckState.Attention : PreflightCheckState.Ready); }
/// <summary>
/// Null facts are treated as an all-default probe result. The three lines always appear in this
/// fixed order, and an empty detail shows "未探测". The MTP code has two outcomes, while the adb code
/// also distinguishes Attention. The phone state is Attention if any line reports IsAttention.
/// </summary>
private static PhoneEnvironmentSummary CreatePhoneSummary(PhoneEnvironmentFacts facts) { facts ??= new PhoneEnvironmentFacts(); List<PhoneStatusLine> lines = new List<PhoneStatusLine>(); lines.Add(new PhoneStatusLine("Apple 设备驱动", SanitizeDiagnosticText(facts.AppleDriverDetail) is { Length: > 0 } apple ? apple : "未探测", facts.AppleDriverState)); lines.Add(new PhoneStatusLine("安卓照片模式(MTP)", SanitizeDiagnosticText(facts.AndroidMtpDetail) is { Length: > 0 } mtp ? mtp : "未探测", facts.AndroidMtpState)); lines.Add(new PhoneStatusLine("开发者调试(adb)", SanitizeDiagnosticText(facts.AdbDetail) is { Length: > 0 } adb ? adb : "未探测", facts.AdbState)); bool anyAttention = lines.Any(static line => line.IsAttention); string mtpCode = facts.AndroidMtpState == PreflightProbeState.Ready ? "已就绪" : "待联网核实"; string adbCode = facts.AdbState switch { PreflightProbeState.Ready => "就绪", PreflightProbeState.Attention => "需处理", _ => "待联网核实" }; string conflict = SanitizeDiagnosticText(facts.AdbConflictType) is { Length: > 0 } type ? type : "无冲突"; return new PhoneEnvironmentSummary(lines, anyAttention ? PreflightCheckState.Attention : PreflightCheckState.Ready, mtpCode, adbCode, conflict); }
/// <summary>
/// The state is Ready only when an OS version was detected and the chat process is running.
/// Negative backup counts and sizes are clamped to 0.
/// </summary>
private static SystemAndLocalBackupSummary CreateSystemSummary(SystemEnvironmentFacts facts) { facts ??= new SystemEnvironmentFacts(); bool hasOs = !string.IsNullOrWhiteSpace(facts.OsVersion); string os = hasOs ? SanitizeDiagnosticText(facts.OsVersion) : "未探测"; var state = hasOs && facts.WeChatProcessRunning ? PreflightCheckState.Ready : PreflightCheckState.Attention; return new SystemAndLocalBackupSummary(os, facts.WeChatProcessRunning, Math.Max(0, facts.LocalBackupCount), Math.Max(0L, facts.LocalBackupTotalBytes), state); }
/// <summary>
/// The level is High only when 4.0 data exists and a non-system drive is available. Finding nothing
/// at all gives NeedsManualReview, and any other combination, such as 3.9 data alone or 4.0 data
/// with no spare drive, gives Medium. The reasons are joined with "；" and end with "。". Their "并"
/// prefixes are added only when an earlier source was listed, so 4.0 plus QQ reads "发现微信 4.0
/// 本机数据目录；并发现 QQ 消息数据。".
/// </summary>
private static FeasibilityAssessment Assess(DataDirectorySummary data, DiskSpaceSummary disk, PhoneEnvironmentSummary phone) { bool hasPc4 = data.Pc4AccountCount > 0; bool hasLegacy = data.Legacy39Present; bool hasQq = data.QqAccountCount > 0; FeasibilityLevel level; string title; if (!hasPc4 && !hasLegacy && !hasQq) { level = FeasibilityLevel.NeedsManualReview; title = "需进一步核实"; } else if (hasPc4 && disk.HasRecommendedDrive) { level = FeasibilityLevel.High; title = "恢复可行性：高"; } else { level = FeasibilityLevel.Medium; title = "恢复可行性：待处理"; } List<string> reasons = new List<string>(); if (hasPc4) { reasons.Add("发现微信 4.0 本机数据目录"); } if (hasLegacy) { reasons.Add(hasPc4 ? "并检测到旧版微信 3.9 数据" : "检测到旧版微信 3.9 数据"); } if (hasQq) { reasons.Add(hasPc4 || hasLegacy ? "并发现 QQ 消息数据" : "发现 QQ 消息数据"); } if (!hasPc4 && !hasLegacy && !hasQq) { reasons.Add("未探测到任何数据目录"); } if (disk.IsSystemDriveTight) { reasons.Add(disk.HasRecommendedDrive ? "系统盘空间偏紧，建议安全输出到 " + disk.RecommendedDrive : "系统盘空间偏紧且缺少可用安全位置"); } if (phone.State == PreflightCheckState.Attention) { reasons.Add("手机链路尚需处理"); } string description = string.Join("；", reasons) + "。"; return new FeasibilityAssessment(level, title, description); }
/// <summary>
/// A drive-style name collapses to its upper-cased letter and a colon, so "d:\" and "D:" both
/// become "D:" and are then deduplicated. Any other name is only trimmed.
/// </summary>
private static string NormalizeVolumeName(string value) { string trimmed = (value ?? string.Empty).Trim(); if (trimmed.Length >= 2 && char.IsLetter(trimmed[0]) && trimmed[1] == ':') { return char.ToUpperInvariant(trimmed[0]) + ":"; }
return trimmed; }
/// <summary>
/// The input is hashed as the text, a NUL separator, and the round-trip timestamp. The first two
/// digest bytes are read big-endian into 0 to 65535 and printed as four hex digits; for example,
/// bytes 1A 2B give WCD-yyMMdd-HHmmss-1A2B. The same text at the same instant always yields the
/// same code.
/// </summary>
private static string ComputeDiagnosticCode(DateTimeOffset generatedAt, string text) { byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(text + "\0" + generatedAt.ToString("o", CultureInfo.InvariantCulture))); int number = (digest[0] << 8) | digest[1]; return "WCD-" + generatedAt.ToString("yyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + number.ToString("X4", CultureInfo.InvariantCulture); }
/// <summary>
/// Matches tokens that start with wxid_ and have at least six more word characters.
/// </summary>
private static readonly Regex AccountTokenRegex = new Regex(@"\bwxid_[A-Za-z0-9_]{6,}\b", RegexOptions.Compiled | RegexOptions.CultureInvariant);
/// <summary>
/// Covers wx_ and qq_ tokens that may also contain colons or hyphens. The lookarounds take the
/// place of \b, because \b would treat those characters as boundaries.
/// </summary>
private static readonly Regex ColonAccountRegex = new Regex(@"(?<![A-Za-z0-9])(?:wx|qq)_[A-Za-z0-9_:-]{8,}(?![A-Za-z0-9])", RegexOptions.Compiled | RegexOptions.CultureInvariant);
/// <summary>
/// The label group captures the drive and the Users folder, but the replacement text does not reuse
/// it. Only the single segment after Users is removed.
/// </summary>
private static readonly Regex WindowsUserPathRegex = new Regex(@"(?i)(?<label>[A-Z]:[\\/]+Users[\\/]+)(?:(?!\[已剔除账号名\])[^\\/:\r\n]+)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
/// <summary>
/// Removes only the segment after /Users/, leaving the rest of the path in place.
/// </summary>
private static readonly Regex UnixUserPathRegex = new Regex(@"(?i)(?<=/Users/)(?!\[已剔除账号名\])[^\\/:\s\r\n]+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
/// <summary>
/// Does the same for /home/ paths.
/// </summary>
private static readonly Regex HomeUserPathRegex = new Regex(@"(?i)(?<=/home/)(?!\[已剔除账号名\])[^\\/:\s\r\n]+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
/// <summary>
/// Keeps the Documents\xwechat_files label and replaces the next folder name with the placeholder.
/// </summary>
private static readonly Regex DataRootRegex = new Regex(@"(?i)(?<label>Documents[\\/]xwechat_files)[\\/]+(?:(?!\[已剔除账号名\])[^\\/:\r\n]+)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
/// <summary>
/// Matches only lowercase hex runs of 32 or more characters that stand as whole words.
/// </summary>
private static readonly Regex LongHexKeyRegex = new Regex(@"\b[a-f0-9]{32,}\b", RegexOptions.Compiled | RegexOptions.CultureInvariant);
/// <summary>
/// Indented output for readability, with the relaxed encoder so that non-ASCII text stays literal.
/// </summary>
private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
/// <summary>
/// Gives code inside the assembly a shorter name for the same scrubbing as SanitizeDiagnosticText.
/// </summary>
internal static string SanitizeValue(string? value) { return SanitizeDiagnosticText(value); } } }

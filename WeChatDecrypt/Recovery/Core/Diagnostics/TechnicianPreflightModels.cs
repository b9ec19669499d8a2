/*
 * The facts a preflight probe collects, the four summaries and the feasibility that the engine
 * builds from them, the sanitized diagnostic and the whole report, with the display texts that the
 * preflight window and the customer-service chat show. SystemTechnicianPreflightProbe collects the
 * facts of this machine: the OS, the fixed volumes, the chat apps' data folders, whether the chat
 * app runs, the local backup folders that the desktop's locators hand in, and the phone links as the
 * device preflight classes see them (the MTP link has no probe and stays unknown).
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using WeChatDecrypt.Recovery.Core.Acquisition.Preflight;

namespace WeChatDecrypt.Recovery.Core.Diagnostics
{
    public enum PreflightCheckState { Ready, Attention }

    public enum PreflightProbeState { Unknown, Ready, Attention }

    public enum FeasibilityLevel { High, Medium, NeedsManualReview }

    public interface ITechnicianPreflightProbe
    {
        TechnicianPreflightFacts Collect();
    }

    public sealed record DataDirectoryFacts(int Pc4AccountCount, long Pc4TotalBytes, string? Pc4LastActiveDescription, bool Legacy39Present, long Legacy39TotalBytes, int QqAccountCount, long QqTotalBytes);

    public sealed record DiskVolumeFact(string Name, long FreeBytes, bool IsSystem);

    public sealed record PhoneEnvironmentFacts
    {
        public string? AppleDriverDetail { get; init; }
        public PreflightProbeState AppleDriverState { get; init; }
        public string? AndroidMtpDetail { get; init; }
        public PreflightProbeState AndroidMtpState { get; init; }
        public string? AdbDetail { get; init; }
        public PreflightProbeState AdbState { get; init; }
        public string? AdbConflictType { get; init; }
    }

    public sealed record SystemEnvironmentFacts
    {
        public string? OsVersion { get; init; }
        public bool WeChatProcessRunning { get; init; }
        public int LocalBackupCount { get; init; }
        public long LocalBackupTotalBytes { get; init; }
    }

    public sealed record TechnicianPreflightFacts(DataDirectoryFacts DataDirectories, IReadOnlyList<DiskVolumeFact> Volumes, PhoneEnvironmentFacts Phone, SystemEnvironmentFacts System);

    public static class TechnicianPreflightFormat
    {
        public static string FormatAccountCount(int count) => count.ToString(CultureInfo.InvariantCulture) + " 个账号";
        public static string FormatFileCount(int count) => count.ToString(CultureInfo.InvariantCulture) + " 个文件";
        public static string FormatBytes(long bytes)
        {
            string[] units = ["B", "KB", "MB", "GB", "TB"];
            double value = Math.Max(0, bytes);
            int unit = 0;
            while (value >= 1024 && unit < units.Length - 1) { value /= 1024; unit++; }
            return value.ToString(unit == 0 ? "0" : "0.0", CultureInfo.InvariantCulture) + " " + units[unit];
        }
        public static string FormatState(PreflightCheckState state) => state == PreflightCheckState.Ready ? "正常" : "需处理";
    }

    public sealed record DataDirectorySummary(int Pc4AccountCount, long Pc4TotalBytes, string Pc4LastActiveText, bool Legacy39Present, long Legacy39TotalBytes, int QqAccountCount, long QqTotalBytes, PreflightCheckState State)
    {
        public string Pc4SizeText => TechnicianPreflightFormat.FormatBytes(Pc4TotalBytes);
        public string Legacy39SizeText => Legacy39Present ? TechnicianPreflightFormat.FormatBytes(Legacy39TotalBytes) : "-";
        public string QqSizeText => TechnicianPreflightFormat.FormatBytes(QqTotalBytes);
        public string IndexText => $"{TechnicianPreflightFormat.FormatAccountCount(Pc4AccountCount)} {Pc4SizeText}";
        public string Pc4LineText => $"微信 4.0：{IndexText}，最近活跃 {Pc4LastActiveText}";
        public string Legacy39LineText => Legacy39Present ? $"微信 3.9：{Legacy39SizeText}" : "微信 3.9：未发现";
        public string QqLineText => $"QQ：{TechnicianPreflightFormat.FormatAccountCount(QqAccountCount)} {QqSizeText}";
        public string StateText => TechnicianPreflightFormat.FormatState(State);
    }

    public sealed record DiskVolumeSummary(string Name, long FreeBytes, bool IsSystem, bool IsTight, bool IsRecommended)
    {
        public string FreeText => TechnicianPreflightFormat.FormatBytes(FreeBytes);
        public string FreeLineText => $"{Name} 剩余 {FreeText}";
    }

    public sealed record DiskSpaceSummary(IReadOnlyList<DiskVolumeSummary> Volumes, bool IsSystemDriveTight, string? RecommendedDrive, PreflightCheckState State)
    {
        public bool HasRecommendedDrive => RecommendedDrive is not null;
        public string RecommendationText => HasRecommendedDrive ? "建议输出到 " + RecommendedDrive : "没有可用的非系统盘";
        public string StateText => TechnicianPreflightFormat.FormatState(State);
    }

    public sealed record PhoneStatusLine(string Title, string Detail, PreflightProbeState State)
    {
        public bool IsAttention => State == PreflightProbeState.Attention;
    }

    public sealed record PhoneEnvironmentSummary(IReadOnlyList<PhoneStatusLine> Lines, PreflightCheckState State, string MtpCode, string AdbCode, string AdbConflictType)
    {
        public string UsbLineText => $"MTP {MtpCode} / adb {AdbCode} / {AdbConflictType}";
        public string StateText => TechnicianPreflightFormat.FormatState(State);
    }

    public sealed record SystemAndLocalBackupSummary(string OsVersionText, bool WeChatProcessRunning, int LocalBackupCount, long LocalBackupTotalBytes, PreflightCheckState State)
    {
        public string LocalBackupSizeText => TechnicianPreflightFormat.FormatBytes(LocalBackupTotalBytes);
        public string WeChatProcessText => WeChatProcessRunning ? "运行中" : "未运行";
        public string LocalBackupLineText => $"{TechnicianPreflightFormat.FormatFileCount(LocalBackupCount)} {LocalBackupSizeText}";
        public string StateText => TechnicianPreflightFormat.FormatState(State);
    }

    public sealed record FeasibilityAssessment(FeasibilityLevel Level, string Title, string Description);

    public sealed record SanitizedDiagnosticSummary(string DiagnosticCode, string SixFieldText, string GeneratedAtText, string RedactionNote);

    public sealed record TechnicianPreflightReport(DateTimeOffset GeneratedAt, DataDirectorySummary DataDirectories, DiskSpaceSummary DiskSpace, PhoneEnvironmentSummary Phone, SystemAndLocalBackupSummary SystemAndBackup, FeasibilityAssessment Feasibility, SanitizedDiagnosticSummary Diagnostic)
    {
        public string ClipboardText => TechnicianPreflightEngine.BuildDiagnosticSummaryText(this);
        public string SummaryLine => $"{Feasibility.Title} {Feasibility.Description}";
    }

    public sealed class SystemTechnicianPreflightProbe : ITechnicianPreflightProbe
    {
        private readonly Func<IEnumerable<string>>? _localBackupFolders;

        /// <param name="localBackupFolders">The backup folders that the desktop's locators find; the core cannot reach them itself.</param>
        public SystemTechnicianPreflightProbe(Func<IEnumerable<string>>? localBackupFolders = null)
        {
            _localBackupFolders = localBackupFolders;
        }

        public TechnicianPreflightFacts Collect()
        {
            string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            var pc4 = Subfolders(Path.Combine(documents, "xwechat_files"));
            string legacy = Path.Combine(documents, "WeChat Files");
            var qq = Subfolders(Path.Combine(documents, "Tencent Files"));
            DateTime? lastActive = pc4.Count == 0 ? null : pc4.Max(folder => folder.LastWriteTime);
            var data = new DataDirectoryFacts(
                pc4.Count, pc4.Sum(Size), lastActive?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                Directory.Exists(legacy), Directory.Exists(legacy) ? Size(new DirectoryInfo(legacy)) : 0,
                qq.Count, qq.Sum(Size));
            string? systemRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)) is { Length: > 0 } root ? root : Path.GetPathRoot(AppContext.BaseDirectory);
            var volumes = DriveInfo.GetDrives()
                .Where(drive => drive.DriveType == DriveType.Fixed && drive.IsReady)
                .Select(drive => new DiskVolumeFact(drive.Name, drive.AvailableFreeSpace, string.Equals(drive.RootDirectory.FullName, systemRoot, StringComparison.OrdinalIgnoreCase)))
                .ToArray();
            bool running = Process.GetProcessesByName("Weixin").Length > 0 || Process.GetProcessesByName("WeChat").Length > 0;
            var backups = (_localBackupFolders?.Invoke() ?? Enumerable.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase).Select(folder => new DirectoryInfo(folder)).ToList();
            return new TechnicianPreflightFacts(data, volumes, CollectPhone(), new SystemEnvironmentFacts { OsVersion = RuntimeInformation.OSDescription, WeChatProcessRunning = running, LocalBackupCount = backups.Count, LocalBackupTotalBytes = backups.Sum(Size) });
        }

        /// <summary>
        /// The adb line is the device preflight's Android device check and the Apple driver line its
        /// Apple service check: a ready check is Ready, a blocked one Attention, and one that could
        /// not tell (no phone attached, service state unread) Unknown. The conflict type names the
        /// adb and hwtransport processes that the conflict detector finds besides the adb in use.
        /// </summary>
        private static PhoneEnvironmentFacts CollectPhone()
        {
            var probe = new DevicePreflightProbe();
            var engine = new DevicePreflightEngine(probe);
            var conflicts = AdbConflictDetector.ParseCompetingAdbProcesses(ListAdbProcesses(), probe.ProbeTool("adb").ResolvedPath);
            var adb = engine.EvaluateAsync(DevicePreflightProfile.AndroidUsb, string.Empty, false).GetAwaiter().GetResult().Checks.First(check => check.Id == "Android 设备");
            var apple = engine.EvaluateAsync(DevicePreflightProfile.IosDirect, string.Empty).GetAwaiter().GetResult().Checks.First(check => check.Id == "Apple 服务");
            return new PhoneEnvironmentFacts
            {
                AppleDriverDetail = apple.Summary,
                AppleDriverState = ToProbeState(apple.Status),
                AdbDetail = adb.Summary,
                AdbState = ToProbeState(adb.Status),
                AdbConflictType = conflicts.HasConflict ? string.Join("、", conflicts.Competing.Select(process => process.ProcessName).Distinct(StringComparer.OrdinalIgnoreCase)) + " 冲突" : null,
            };
        }

        private static PreflightProbeState ToProbeState(PreflightCheckStatus status) => status switch
        {
            PreflightCheckStatus.Ready => PreflightProbeState.Ready,
            PreflightCheckStatus.Blocked => PreflightProbeState.Attention,
            _ => PreflightProbeState.Unknown,
        };

        /// <summary>The running adb and hwtransport processes as a listing with name, PID and path columns.</summary>
        private static string ListAdbProcesses()
        {
            var rows = new List<string> { "\"Image Name\",\"PID\",\"Image Path\"" };
            foreach (var process in Process.GetProcessesByName("adb").Concat(Process.GetProcessesByName("hwtransport")))
            {
                using (process)
                {
                    string? path = null;
                    try
                    {
                        path = process.MainModule?.FileName;
                    }
                    catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException)
                    {
                    }

                    rows.Add($"\"{process.ProcessName}.exe\",\"{process.Id.ToString(CultureInfo.InvariantCulture)}\",\"{path}\"");
                }
            }

            return string.Join('\n', rows);
        }

        private static List<DirectoryInfo> Subfolders(string path)
            => Directory.Exists(path) ? new DirectoryInfo(path).GetDirectories().Where(folder => !folder.Name.StartsWith('.') && !folder.Name.Equals("All Users", StringComparison.OrdinalIgnoreCase)).ToList() : [];

        private static long Size(DirectoryInfo folder)
        {
            try
            {
                return folder.EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }).Sum(file => file.Length);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return 0;
            }
        }
    }
}

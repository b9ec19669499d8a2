/*
 * The facts a preflight probe collects, the four summaries and the feasibility that the engine
 * builds from them, the sanitized diagnostic and the whole report, with the display texts that the
 * preflight window and the customer-service chat show. SystemTechnicianPreflightProbe collects the
 * facts of this machine: the OS, the fixed volumes, the chat apps' data folders and whether the
 * chat app runs; the phone links are left unprobed until a device check fills them.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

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
            return new TechnicianPreflightFacts(data, volumes, new PhoneEnvironmentFacts(), new SystemEnvironmentFacts { OsVersion = RuntimeInformation.OSDescription, WeChatProcessRunning = running });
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
